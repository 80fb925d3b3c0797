/*
 * Stand-in for the TelriVex backend (the HTTP JSON API that src/BackendApi.cs calls), for runs and
 * tests on this machine. It keeps accounts, sessions, orders and link requests in memory and
 * listens on 127.0.0.1 only. Card orders are never paid here: they stay "pending". Sign-in codes
 * and messenger link tokens are printed to standard output instead of being sent by e-mail or a
 * bot, and POST /stub/telegram/approve stands in for confirming a link in the bot.
 * Usage: TelriVex.StubBackend <port> [starting bonus in RUB for new accounts]
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace TelriVex.Stubs
{
    internal sealed class Account
    {
        public string Id, Email = "", DeviceName = "", CurrentPlanId = "", TelegramUsername = "";
        public bool SubscriptionActive, TrialUsed;
        public DateTime Until = DateTime.MinValue;
        public long LimitBytes, UsedBytes, TelegramId;
        public int Bonus, Reserved;
        public readonly HashSet<string> BonusKeys = new HashSet<string>();
    }

    internal sealed class Order
    {
        public string Id, AccountId, PlanId, Key, Status = "pending";
        public int Bonus;
    }

    internal sealed class AuthRequest
    {
        public string Secret, Method, Value, Code, LinkAccountId;
        public bool Approved;
    }

    internal sealed class TelegramLink
    {
        public string Token, AccountId, Username = "";
        public long TelegramId;
        public bool Approved;
    }

    internal sealed class Failure : Exception
    {
        public readonly int Status;
        public readonly string Code;
        public Failure(int status, string code, string message) : base(message) { Status = status; Code = code; }
    }

    internal static class StubBackend
    {
        private const long GB = 1024L * 1024 * 1024;
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        private static readonly Dictionary<string, int> Prices = new Dictionary<string, int>
        {
            { "lite_1", 100 }, { "lite_3", 270 }, { "lite_6", 480 }, { "lite_12", 840 },
            { "month_1", 300 }, { "month_3", 810 }, { "month_6", 1440 }, { "month_12", 2520 },
            { "pro_1", 500 }, { "pro_3", 1350 }, { "pro_6", 2400 }, { "pro_12", 4200 },
            { "traffic_1", 10 }, { "traffic_3", 27 }, { "traffic_5", 40 }, { "traffic_10", 70 }
        };
        private static readonly Dictionary<string, Account> Accounts = new Dictionary<string, Account>();
        private static readonly Dictionary<string, string> Devices = new Dictionary<string, string>();
        private static readonly Dictionary<string, string> Sessions = new Dictionary<string, string>();
        private static readonly Dictionary<string, Order> Orders = new Dictionary<string, Order>();
        private static readonly Dictionary<string, AuthRequest> AuthRequests = new Dictionary<string, AuthRequest>();
        private static readonly Dictionary<string, TelegramLink> Links = new Dictionary<string, TelegramLink>();
        private static int _port;
        private static int _startingBonus;

        private static int Main(string[] args)
        {
            if (args.Length < 1 || !int.TryParse(args[0], out _port) || (args.Length > 1 && !int.TryParse(args[1], out _startingBonus)))
            {
                Console.Error.WriteLine("usage: TelriVex.StubBackend <port> [starting bonus]");
                return 2;
            }
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + _port + "/");
            listener.Start();
            Console.WriteLine("stub backend on http://127.0.0.1:" + _port);
            while (true)
            {
                var context = listener.GetContext();
                ThreadPool.QueueUserWorkItem(delegate { Serve(context); });
            }
        }

        private static void Serve(HttpListenerContext context)
        {
            var status = 200;
            object body;
            try
            {
                string text;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8)) text = reader.ReadToEnd();
                var input = (string.IsNullOrWhiteSpace(text) ? null : Json.Deserialize<Dictionary<string, object>>(text)) ?? new Dictionary<string, object>();
                var header = context.Request.Headers["Authorization"] ?? string.Empty;
                var token = header.StartsWith("Bearer ", StringComparison.Ordinal) ? header.Substring(7).Trim() : string.Empty;
                lock (Accounts) body = Route(context.Request.HttpMethod, context.Request.Url.AbsolutePath, token, input);
            }
            catch (Failure failure)
            {
                status = failure.Status;
                body = new { error = new { code = failure.Code, message = failure.Message } };
            }
            catch (Exception error)
            {
                status = 400;
                body = new { error = new { code = "bad_request", message = error.Message } };
            }
            var bytes = Encoding.UTF8.GetBytes(Json.Serialize(body));
            try
            {
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
            catch (Exception error)
            {
                // The listener may already have answered and closed a malformed request itself.
                Console.Error.WriteLine("response not sent: " + error.Message);
            }
        }

        private static object Route(string method, string path, string token, Dictionary<string, object> input)
        {
            if (method == "GET" && path == "/v1/config") return new { payments_enabled = true, app_version = "1.0.0" };
            if (method == "POST" && path == "/v1/auth/device") return DeviceLogin(input);
            if (method == "POST" && path == "/v1/auth/unified/start") return StartAuth(input, null);
            if (method == "POST" && (path == "/v1/auth/unified/status" || path == "/v1/auth/unified/email/verify")) return CheckAuth(input);
            if (method == "POST" && path == "/v1/auth/unified/complete") return CompleteAuth(token, input);
            if (method == "POST" && path == "/stub/telegram/approve") return ApproveTelegram(input);
            if (method == "GET" && path.StartsWith("/checkout/", StringComparison.Ordinal)) return new { order_id = path.Substring(10), status = "pending", message = "Оплата картой в заглушке не проводится." };
            var me = Require(token);
            if (method == "GET" && path == "/v1/me") return new { user = UserJson(me) };
            if (method == "POST" && path == "/v1/auth/logout") { Sessions.Remove(token); return new { }; }
            if (method == "GET" && path == "/v1/servers") return new { servers = Servers() };
            if (method == "POST" && path == "/v1/account/identity/start") return StartAuth(input, me);
            if (method == "POST" && path == "/v1/trial") return StartTrial(me);
            if (method == "POST" && path == "/v1/payments") return CreateOrder(me, input);
            if (method == "POST" && path == "/v1/payments/bonus") return PayWithBonus(me, input);
            if (method == "POST" && path == "/v1/payments/mixed") return CreateMixedOrder(me, input);
            if (method == "POST" && path == "/v1/payments/restore") return new { user = UserJson(me), restored = me.SubscriptionActive, payment_sync_pending = Orders.Values.Any(o => o.AccountId == me.Id && o.Status == "pending") };
            if (method == "GET" && path.StartsWith("/v1/payments/", StringComparison.Ordinal)) return OrderJson(FindOrder(me, Uri.UnescapeDataString(path.Substring(13))));
            if (method == "POST" && path == "/v1/account/telegram/link") return StartTelegramLink(me);
            if (method == "POST" && path == "/v1/account/telegram/link/status") { var link = FindLink(me, input); return new { token = link.Token, status = link.Approved ? "approved" : "waiting", telegram_id = link.TelegramId, telegram_username = link.Username }; }
            if (method == "POST" && path == "/v1/account/telegram/link/complete") return CompleteTelegramLink(me, input);
            throw new Failure(404, "not_found", "Метод не найден: " + method + " " + path);
        }

        private static object DeviceLogin(Dictionary<string, object> input)
        {
            var deviceId = Text(input, "device_id");
            if (deviceId.Length == 0) throw new Failure(400, "device_required", "Не передан идентификатор устройства.");
            string accountId;
            if (!Devices.TryGetValue(deviceId, out accountId))
            {
                var account = NewAccount();
                account.DeviceName = Text(input, "device_name");
                accountId = account.Id;
                Devices[deviceId] = accountId;
            }
            return Session(Accounts[accountId]);
        }

        private static object StartAuth(Dictionary<string, object> input, Account linking)
        {
            var request = new AuthRequest
            {
                Secret = Hex(16),
                Method = Text(input, "method") == "telegram" ? "telegram" : "email",
                Value = Text(input, "value").Length > 0 ? Text(input, "value") : Text(input, "email"),
                Code = RandomNumber(100000, 999999).ToString(),
                LinkAccountId = linking == null ? null : linking.Id
            };
            if (request.Method == "email" && !request.Value.Contains("@")) throw new Failure(400, "invalid_email", "Введите адрес электронной почты.");
            AuthRequests[request.Secret] = request;
            Console.WriteLine("auth code for " + request.Method + " " + request.Value + ": " + request.Code);
            return new { token = request.Secret, url = "http://127.0.0.1:" + _port + "/stub/auth/" + request.Secret };
        }

        private static object CheckAuth(Dictionary<string, object> input)
        {
            AuthRequest request;
            if (!AuthRequests.TryGetValue(Text(input, "token"), out request)) throw new Failure(404, "auth_expired", "Запрос входа устарел. Начните заново.");
            if (Text(input, "code") == request.Code) request.Approved = true;
            return new { approved = request.Approved, identity = request.Value };
        }

        private static object CompleteAuth(string token, Dictionary<string, object> input)
        {
            AuthRequest request;
            if (!AuthRequests.TryGetValue(Text(input, "secret"), out request)) throw new Failure(404, "auth_expired", "Запрос входа устарел. Начните заново.");
            if (!request.Approved) throw new Failure(409, "not_approved", "Запрос еще не подтвержден.");
            Account account;
            if (request.LinkAccountId != null)
            {
                account = Require(token);
                if (account.Id != request.LinkAccountId) throw new Failure(403, "link_owner", "Запрос принадлежит другому аккаунту.");
            }
            else
            {
                account = (request.Value.Length == 0 ? null : Accounts.Values.FirstOrDefault(item => request.Method == "email" ? item.Email == request.Value : item.TelegramUsername == request.Value)) ?? NewAccount();
            }
            if (request.Method == "email") account.Email = request.Value;
            else account.TelegramUsername = request.Value;
            AuthRequests.Remove(request.Secret);
            return request.LinkAccountId != null ? new { token = token, user = UserJson(account) } : Session(account);
        }

        private static object StartTrial(Account me)
        {
            if (me.TrialUsed) throw new Failure(409, "trial_used", "Пробный период уже был использован");
            if (me.SubscriptionActive) throw new Failure(409, "subscription_active", "Пробный период доступен только до оплаты основной подписки.");
            me.TrialUsed = true;
            me.SubscriptionActive = true;
            me.CurrentPlanId = "trial";
            me.Until = DateTime.UtcNow.AddDays(3);
            me.LimitBytes = 5 * GB;
            return new { user = UserJson(me) };
        }

        private static object CreateOrder(Account me, Dictionary<string, object> input)
        {
            var planId = Text(input, "plan_id");
            Price(planId);
            var order = new Order { Id = "ord_" + Hex(6), AccountId = me.Id, PlanId = planId };
            Orders[order.Id] = order;
            return OrderJson(order);
        }

        private static object PayWithBonus(Account me, Dictionary<string, object> input)
        {
            var planId = Text(input, "plan_id");
            var key = Text(input, "idempotency_key");
            if (me.BonusKeys.Contains(key)) return new { user = UserJson(me) };
            var price = CheckPrice(planId, input);
            if (me.Bonus < price) throw new Failure(409, "insufficient_bonus", "Недостаточно бонусов для оплаты.");
            Activate(me, planId);
            me.Bonus -= price;
            me.BonusKeys.Add(key);
            return new { user = UserJson(me) };
        }

        private static object CreateMixedOrder(Account me, Dictionary<string, object> input)
        {
            var key = Text(input, "idempotency_key");
            var existing = Orders.Values.FirstOrDefault(item => item.AccountId == me.Id && item.Key == key);
            if (existing == null)
            {
                var planId = Text(input, "plan_id");
                var price = CheckPrice(planId, input);
                int bonus;
                int.TryParse(Text(input, "bonus_rub"), out bonus);
                if (bonus <= 0 || bonus >= price) throw new Failure(409, "mixed_unavailable", "Для этой суммы доплата не нужна.");
                if (bonus > me.Bonus) throw new Failure(409, "insufficient_bonus", "Недостаточно бонусов для оплаты.");
                me.Bonus -= bonus;
                me.Reserved += bonus;
                existing = new Order { Id = "ord_" + Hex(6), AccountId = me.Id, PlanId = planId, Key = key, Bonus = bonus };
                Orders[existing.Id] = existing;
            }
            return new { payment = OrderJson(existing), user = UserJson(me) };
        }

        private static object StartTelegramLink(Account me)
        {
            var link = new TelegramLink { Token = Hex(16), AccountId = me.Id };
            Links[link.Token] = link;
            Console.WriteLine("telegram link token: " + link.Token);
            return new { token = link.Token, status = "waiting" };
        }

        private static object ApproveTelegram(Dictionary<string, object> input)
        {
            TelegramLink link;
            if (!Links.TryGetValue(Text(input, "token"), out link)) throw new Failure(404, "link_expired", "Ссылка привязки устарела.");
            long id;
            link.TelegramId = long.TryParse(Text(input, "telegram_id"), out id) && id > 0 ? id : RandomNumber(100000, 999999);
            link.Username = Text(input, "telegram_username");
            link.Approved = true;
            return new { status = "approved" };
        }

        private static object CompleteTelegramLink(Account me, Dictionary<string, object> input)
        {
            var link = FindLink(me, input);
            if (!link.Approved) throw new Failure(409, "link_not_approved", "Сначала подтвердите Telegram в боте.");
            me.TelegramId = link.TelegramId;
            me.TelegramUsername = link.Username;
            Links.Remove(link.Token);
            return new { user = UserJson(me) };
        }

        private static TelegramLink FindLink(Account me, Dictionary<string, object> input)
        {
            TelegramLink link;
            if (!Links.TryGetValue(Text(input, "token"), out link)) throw new Failure(404, "link_expired", "Ссылка привязки устарела. Начните заново.");
            if (link.AccountId != me.Id) throw new Failure(403, "link_owner", "Ссылка привязки принадлежит другому аккаунту.");
            return link;
        }

        private static Order FindOrder(Account me, string orderId)
        {
            Order order;
            if (!Orders.TryGetValue(orderId, out order) || order.AccountId != me.Id) throw new Failure(404, "order_not_found", "Платеж не найден.");
            return order;
        }

        private static void Activate(Account me, string planId)
        {
            if (planId.StartsWith("traffic_", StringComparison.Ordinal))
            {
                if (!me.SubscriptionActive) throw new Failure(409, "subscription_required", "Пакеты ГБ можно докупить после оплаты основной подписки.");
                me.LimitBytes += int.Parse(planId.Substring(8)) * GB;
                return;
            }
            var months = int.Parse(planId.Substring(planId.IndexOf('_') + 1));
            me.Until = (me.SubscriptionActive && me.Until > DateTime.UtcNow ? me.Until : DateTime.UtcNow).AddDays(30 * months);
            me.SubscriptionActive = true;
            me.CurrentPlanId = planId;
            me.LimitBytes = planId.StartsWith("lite_", StringComparison.Ordinal) ? 50 * GB : 0;
        }

        private static int Price(string planId)
        {
            int price;
            if (planId == null || !Prices.TryGetValue(planId, out price)) throw new Failure(400, "unknown_plan", "Тариф не найден.");
            return price;
        }

        private static int CheckPrice(string planId, Dictionary<string, object> input)
        {
            var price = Price(planId);
            if (Text(input, "expected_price_rub") != price.ToString()) throw new Failure(409, "price_changed", "Цена изменилась: " + price + " ₽.");
            return price;
        }

        private static Account Require(string token)
        {
            string accountId;
            if (string.IsNullOrEmpty(token) || !Sessions.TryGetValue(token, out accountId)) throw new Failure(401, "unauthorized", "Сессия истекла, войдите снова");
            return Accounts[accountId];
        }

        private static Account NewAccount()
        {
            var account = new Account { Id = "u_" + Hex(6), Bonus = _startingBonus };
            Accounts[account.Id] = account;
            return account;
        }

        private static object Session(Account account)
        {
            var token = Hex(24);
            Sessions[token] = account.Id;
            return new { token = token, user = UserJson(account) };
        }

        private static object[] Servers()
        {
            var host = "127.0.0.1:" + _port;
            return new object[]
            {
                new { id = "nl", flag = "🇳🇱", country = "Нидерланды", city = "Амстердам", ip_address = "127.0.0.1", protocol = "VLESS", favorite_by_default = true, profile_link = "vless://5f1c2a4e-8d3b-4c1e-9a7f-2b6d8e0c1a3f@" + host + "?type=tcp&security=none#nl" },
                new { id = "fi", flag = "🇫🇮", country = "Финляндия", city = "Хельсинки", ip_address = "127.0.0.1", protocol = "Trojan", favorite_by_default = false, profile_link = "trojan://stub-password@" + host + "?security=tls&sni=localhost#fi" },
                new { id = "de", flag = "🇩🇪", country = "Германия", city = "Франкфурт", ip_address = "127.0.0.1", protocol = "Shadowsocks", favorite_by_default = false, profile_link = "ss://" + Convert.ToBase64String(Encoding.UTF8.GetBytes("aes-256-gcm:stub-password")) + "@" + host + "#de" }
            };
        }

        private static object OrderJson(Order order)
        {
            return new { order_id = order.Id, checkout_url = "http://127.0.0.1:" + _port + "/checkout/" + order.Id, status = order.Status };
        }

        private static Dictionary<string, object> UserJson(Account account)
        {
            if (account.SubscriptionActive && account.Until <= DateTime.UtcNow) account.SubscriptionActive = false;
            var exceeded = account.LimitBytes > 0 && account.UsedBytes >= account.LimitBytes;
            return new Dictionary<string, object>
            {
                { "id", account.Id }, { "email", account.Email }, { "device_name", account.DeviceName },
                { "current_plan_id", account.CurrentPlanId }, { "subscription_active", account.SubscriptionActive },
                { "subscription_until", account.Until == DateTime.MinValue ? "" : account.Until.ToString("yyyy-MM-ddTHH:mm:ssZ") },
                { "vpn_access_active", account.SubscriptionActive && !exceeded }, { "traffic_limit_bytes", account.LimitBytes },
                { "traffic_used_bytes", account.UsedBytes }, { "traffic_remaining_bytes", account.LimitBytes > 0 ? Math.Max(0, account.LimitBytes - account.UsedBytes) : 0 },
                { "traffic_exceeded", exceeded }, { "trial_used", account.TrialUsed }, { "bonus_balance_rub", account.Bonus },
                { "bonus_reserved_rub", account.Reserved }, { "referral_link", "http://127.0.0.1:" + _port + "/r/" + account.Id },
                { "telegram_id", account.TelegramId }, { "telegram_username", account.TelegramUsername }
            };
        }

        private static string Text(Dictionary<string, object> source, string key)
        {
            object value;
            return source.TryGetValue(key, out value) && value != null ? Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) : string.Empty;
        }

        private static string Hex(int bytes)
        {
            var data = new byte[bytes];
            using (var random = RandomNumberGenerator.Create()) random.GetBytes(data);
            return BitConverter.ToString(data).Replace("-", string.Empty).ToLowerInvariant();
        }

        private static int RandomNumber(int min, int max)
        {
            var data = new byte[4];
            using (var random = RandomNumberGenerator.Create()) random.GetBytes(data);
            return min + (int)(BitConverter.ToUInt32(data, 0) % (uint)(max - min));
        }
    }
}
