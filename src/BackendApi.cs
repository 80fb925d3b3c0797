/*
 * Wraps the desktop client's JSON HTTP backend. Each public method builds a dictionary payload,
 * sends it through RequestAsync, and maps the reply into result objects with the lenient Text,
 * Boolean, Long and Object readers, which return defaults instead of throwing on missing or
 * mistyped keys. RequestAsync first tries the origin that last answered successfully. When a call
 * is marked safe to replay, it then tries the other configured origins and records the one that
 * succeeds in _activeBaseUrl for later calls. A packaged server list fills fields the backend
 * catalogue leaves empty and replaces the catalogue when no active server remains.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace TelriVex.Windows
{
    /// <summary>
    /// One instance shares a single HttpClient and the mutable _activeBaseUrl across all calls. The
    /// field is written without locking whenever a request succeeds, so concurrent calls each move
    /// it to the origin they last reached.
    /// </summary>
    internal sealed class BackendApi
    {
        /// <summary>
        /// TELRIVEX_API_URL, read like TELRIVEX_DATA_DIR, replaces the published origins with its
        /// own comma-separated list, tried in the same order.
        /// </summary>
        private readonly string[] BaseUrls = ResolveBaseUrls();
        /// <summary>
        /// Packaged catalogue used in two ways by CompleteServerCatalog: as a per-id source for
        /// fields the backend left empty and, cloned, as the whole list when the backend yields no
        /// active server. Entries carrying the MissingProfilePlaceholder marker are still listed,
        /// and IsMissingServerProfile is what recognises that marker.
        /// </summary>
        private static readonly ServerProfile[] BuiltInServers = new[]
        {
            new ServerProfile
            {
                // Only this entry sets FavoriteByDefault. FillMissingServerFields ORs that flag
                // into a backend row with the same id, so nl stays a favourite even if the backend
                // sends false.
                Id = "nl", Flag = "🇳🇱", Country = "Нидерланды", PingMs = 23,
                IpAddress = "203.0.113.10", Protocol = "3X-UI подписка",
                ProfileLink = "https://203.0.113.10:2096/SUBSCRIPTION_PATH_PLACEHOLDER/Iphone",
                FavoriteByDefault = true
            },
            new ServerProfile
            {
                Id = "fi", Flag = "🇫🇮", Country = "Финляндия", PingMs = 42,
                IpAddress = "203.0.113.20", Protocol = "3X-UI подписка",
                ProfileLink = "https://203.0.113.20:2096/sub/SUBSCRIPTION_ID_PLACEHOLDER"
            },
            new ServerProfile
            {
                Id = "de", Flag = "🇩🇪", Country = "Германия", PingMs = 31,
                IpAddress = "203.0.113.30", Protocol = "3X-UI подписка",
                ProfileLink = "PASTE_SUBSCRIPTION_AFTER_PAYMENT"
            },
            new ServerProfile
            {
                Id = "cz", Flag = "🇨🇿", Country = "Чехия", City = "Прага", PingMs = 0,
                IpAddress = "203.0.113.40", Protocol = "3X-UI подписка",
                ProfileLink = "PASTE_SUBSCRIPTION_AFTER_PAYMENT"
            }
        };

        /// <summary>
        /// Compared case-insensitively after trimming in IsMissingServerProfile. Any value starting
        /// with PASTE_ counts as missing too, so this exact string is only one of the recognised
        /// markers.
        /// </summary>
        private const string MissingProfilePlaceholder = "PASTE_SUBSCRIPTION_AFTER_PAYMENT";
        /// <summary>
        /// Shared for the instance's lifetime. Its own timeout is disabled in the constructor
        /// because every call sets its own deadline with a CancellationTokenSource.
        /// </summary>
        private readonly HttpClient _client;
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer();
        /// <summary>
        /// Origin that last returned a success status. ApiCandidates puts it first so later
        /// requests skip origins that already failed. It starts as BaseUrls[0], the first
        /// configured or published origin.
        /// </summary>
        private string _activeBaseUrl;

        private static string[] ResolveBaseUrls()
        {
            string configured = Environment.GetEnvironmentVariable("TELRIVEX_API_URL");
            return string.IsNullOrWhiteSpace(configured)
                ? new[] { "https://api.vpn-backend.example", "https://vpn-backend.example" }
                : configured.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries).Select(url => url.Trim().TrimEnd('/')).ToArray();
        }

        public BackendApi()
        {
            _activeBaseUrl = BaseUrls[0];
            // Assigns rather than ORs the flag, so outgoing TLS for the whole process is limited
            // to 1.2, not only for this client.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            // Without this .NET caps concurrent requests to one host at 2, so a
            // slow config fetch would stall a profile request behind it.
            System.Net.ServicePointManager.DefaultConnectionLimit = Math.Max(System.Net.ServicePointManager.DefaultConnectionLimit, 8);
            _client = new HttpClient();
            // Disabled so HttpClient's built-in 100-second limit never cuts a call short; the
            // per-attempt deadline in RequestAsync is the only bound.
            _client.Timeout = Timeout.InfiniteTimeSpan;
            _client.DefaultRequestHeaders.Accept.ParseAdd("application/json");
            _client.DefaultRequestHeaders.UserAgent.ParseAdd("TelriVex-Windows/0.4.19");
        }

        /// <summary>
        /// Delegates to the explicit-timeout overload, which always permits trying every origin.
        /// </summary>
        public async Task<AuthResult> DeviceLoginAsync(string deviceId, string deviceName)
        {
            // The backend may answer a fresh query while the database is
            // waking up. Keep the route short and retryable, but not so short
            // that a valid non-Premium answer is mistaken for a transport miss.
            return await DeviceLoginAsync(deviceId, deviceName, TimeSpan.FromSeconds(45));
        }

        /// <summary>
        /// Sends an empty device_aliases array and always allows replay across origins. Text and
        /// ParseUser fall back to empty values, so a response without token or user yields an
        /// AuthResult with an empty Token rather than an exception.
        /// </summary>
        public async Task<AuthResult> DeviceLoginAsync(string deviceId, string deviceName, TimeSpan timeout)
        {
            var payload = new Dictionary<string, object>();
            payload["device_id"] = deviceId;
            payload["device_aliases"] = new string[0];
            payload["device_name"] = deviceName;
            payload["platform"] = "windows";
            // Device sign-in is safe to repeat, so it may be retried across origins.
            var json = await RequestAsync(HttpMethod.Post, "/v1/auth/device", string.Empty, payload, timeout, true);
            var auth = new AuthResult();
            auth.Token = Text(json, "token");
            auth.User = ParseUser(Object(json, "user"));
            return auth;
        }

        /// <summary>
        /// Goes through the four-argument RequestAsync, which treats every GET as replayable.
        /// Unlike the timeout overload below, it may try each origin with 45 seconds apiece.
        /// </summary>
        public async Task<UserProfile> MeAsync(string token)
        {
            var json = await RequestAsync(HttpMethod.Get, "/v1/me", token, null);
            return ParseUser(Object(json, "user"));
        }

        // Unified login/registration: starts/completes the Windows flow for
        // web-created accounts (register, password, link) via the same
        // unified/* endpoints the site uses (v0.4.9).
        public Task<Dictionary<string, object>> UnifiedAuthAsync(string action, string session, object body)
        {
            // The action "link" maps to the identity start endpoint; every other action is
            // appended verbatim, so "complete" posts to /v1/auth/unified/complete. As a POST
            // outside the replay list, it is sent only to the active origin.
            var path = action == "link" ? "/v1/account/identity/start" : "/v1/auth/unified/" + action;
            return RequestAsync(HttpMethod.Post, path, session, body);
        }

        /// <summary>
        /// The anonymous body serializes to the keys secret and consent_accepted, and consent is
        /// always sent as true.
        /// </summary>
        public async Task<AuthResult> CompleteUnifiedAuthAsync(string session, string secret)
        {
            var json = await UnifiedAuthAsync("complete", session, new { secret = secret, consent_accepted = true });
            var auth = new AuthResult();
            auth.Token = Text(json, "token");
            auth.User = ParseUser(Object(json, "user"));
            return auth;
        }


        public async Task<UserProfile> MeAsync(string token, TimeSpan timeout)
        {
            // The GET is idempotent; bound it and stay on the active origin.
            var json = await RequestAsync(HttpMethod.Get, "/v1/me", token, null, timeout, false);
            return ParseUser(Object(json, "user"));
        }

        /// <summary>
        /// Through the four-argument RequestAsync this GET may be tried on each origin with 45
        /// seconds per attempt. A missing payments_enabled reads as false and a missing app_version
        /// as an empty string.
        /// </summary>
        public async Task<AppConfig> ConfigAsync()
        {
            // Platform discovery is public but not part of login, payment creation,
            // trial activation or subscription refresh. Keep it GET-only, no token.
            var json = await RequestAsync(HttpMethod.Get, "/v1/config", string.Empty, null);
            var config = new AppConfig();
            config.PaymentsEnabled = Boolean(json, "payments_enabled");
            config.AppVersion = Text(json, "app_version");
            return config;
        }

        public async Task<AppConfig> ConfigAsync(TimeSpan timeout)
        {
            // The desktop client needs an early, deliberate answer to distinguish an
            // Android-only commercial cutover from an ordinary account or network
            // outage. Keep this bounded and short; a slow catalogue must not hide the
            // login or account screen behind a spinner.
            var json = await RequestAsync(HttpMethod.Get, "/v1/config", string.Empty, null, timeout, false);
            // Because the request above stays on one origin, a failure here reflects only the
            // active origin, and BaseUrls are not consulted.
            var config = new AppConfig();
            config.PaymentsEnabled = Boolean(json, "payments_enabled");
            config.AppVersion = Text(json, "app_version");
            return config;
        }

        /// <summary>
        /// Replayable GET with the default 45-second limit per origin. Rows lacking an id or
        /// country are dropped by ParseServers.
        /// </summary>
        public async Task<List<ServerProfile>> ServersAsync(string token)
        {
            var json = await RequestAsync(HttpMethod.Get, "/v1/servers", token, null);
            return ParseServers(json);
        }

        public async Task<List<ServerProfile>> ServersAsync(string token, TimeSpan timeout)
        {
            // Startup needs a bounded place to fall back to the packaged server list
            // when both the backend and every published route are unavailable.
            var json = await RequestAsync(HttpMethod.Get, "/v1/servers", token, null, timeout, false);
            return ParseServers(json);
        }

        /// <summary>
        /// Returns an empty list, never null, when servers is absent, null or not enumerable. A
        /// JSON string would enumerate as characters, each failing the dictionary cast and being
        /// skipped. Duplicate ids are not filtered here; CompleteServerCatalog does that.
        /// </summary>
        private static List<ServerProfile> ParseServers(Dictionary<string, object> json)
        {
            var servers = new List<ServerProfile>();
            object rows;
            if (!json.TryGetValue("servers", out rows) || rows == null)
            {
                return servers;
            }
            var enumerable = rows as IEnumerable;
            if (enumerable == null)
            {
                return servers;
            }
            foreach (var row in enumerable)
            {
                // JavaScriptSerializer turns JSON objects into Dictionary<string, object>, so
                // numbers, strings or arrays in the list are skipped.
                var source = row as Dictionary<string, object>;
                if (source == null)
                {
                    continue;
                }
                var serverId = Text(source, "id");
                // Computed before the initializer because it needs the id. A blank or marker link
                // for nl or fi is swapped for the packaged link.
                var profileLink = NormalizeServerProfileLink(serverId, Text(source, "profile_link"));
                // Integer caps ping_ms at int.MaxValue and reads a missing, fractional or
                // non-numeric value as 0. Flag and Protocol get defaults when absent, but id and
                // country do not.
                var server = new ServerProfile
                {
                    Id = serverId,
                    Flag = Text(source, "flag", "🌐"),
                    Country = Text(source, "country"),
                    City = Text(source, "city"),
                    PingMs = Integer(source, "ping_ms"),
                    IpAddress = Text(source, "ip_address"),
                    Protocol = Text(source, "protocol", "3X-UI подписка"),
                    // The catalogue may briefly contain a deployment placeholder even when a
                    // known public profile exists; that profile replaces the marker.
                    ProfileLink = profileLink,
                    FavoriteByDefault = Boolean(source, "favorite_by_default")
                };
                // Applied after the defaults, so only rows that supplied their own id and country
                // survive.
                if (!string.IsNullOrWhiteSpace(server.Id) && !string.IsNullOrWhiteSpace(server.Country))
                {
                    servers.Add(server);
                }
            }
            return servers;
        }

        /// <summary>
        /// Posts an empty JSON object rather than no body. Not being in the replay list, it is sent
        /// to the active origin only.
        /// </summary>
        public async Task<UserProfile> StartTrialAsync(string token)
        {
            var json = await RequestAsync(HttpMethod.Post, "/v1/trial", token, new Dictionary<string, object>());
            return ParseUser(Object(json, "user"));
        }

        /// <summary>
        /// A single-origin POST, so a timeout or 5xx is raised at once instead of being re-sent to
        /// another origin.
        /// </summary>
        public async Task<PaymentResult> CreatePaymentAsync(string token, string planId)
        {
            var payload = new Dictionary<string, object>();
            payload["plan_id"] = planId;
            var json = await RequestAsync(HttpMethod.Post, "/v1/payments", token, payload);
            var result = new PaymentResult();
            result.OrderId = Text(json, "order_id");
            result.CheckoutUrl = Text(json, "checkout_url");
            result.Status = Text(json, "status");
            return result;
        }

        /// <summary>
        /// requestKey is sent as idempotency_key together with the price the client expects. The
        /// result is the user from the reply, with empty fields if the reply carries none.
        /// </summary>
        public async Task<UserProfile> PayWithBonusAsync(string token, string planId, string requestKey, int expectedPrice)
        {
            var payload = new Dictionary<string, object>();
            payload["plan_id"] = planId;
            payload["idempotency_key"] = requestKey;
            payload["expected_price_rub"] = expectedPrice;
            var json = await RequestAsync(HttpMethod.Post, "/v1/payments/bonus", token, payload);
            return ParseUser(Object(json, "user"));
        }

        /// <summary>
        /// An empty or whitespace linkToken starts linking with an empty body. Any other value
        /// polls the status endpoint, so TelegramLinkAsync(t, "abc") posts {"token":"abc"} to
        /// /v1/account/telegram/link/status. TelegramId reads as 0 when absent.
        /// </summary>
        public async Task<AccountLinkResult> TelegramLinkAsync(string token, string linkToken = "")
        {
            var payload = new Dictionary<string, object>();
            var startLink = string.IsNullOrWhiteSpace(linkToken);
            if (!startLink)
            {
                payload["token"] = linkToken;
            }
            var json = await RequestAsync(HttpMethod.Post, startLink ? "/v1/account/telegram/link" : "/v1/account/telegram/link/status", token, payload);
            return new AccountLinkResult { Token = Text(json, "token"), Status = Text(json, "status"), TelegramId = Long(json, "telegram_id"), TelegramUsername = Text(json, "telegram_username") };
        }

        /// <summary>
        /// Reads the order fields from the nested payment object and the user from the top level. A
        /// missing payment object yields empty order fields, not an exception.
        /// </summary>
        public async Task<PaymentResult> CreateMixedPaymentAsync(string token, MixedPaymentRequest input)
        {
            var payload = new Dictionary<string, object>();
            payload["plan_id"] = input.PlanId;
            payload["idempotency_key"] = input.RequestKey;
            payload["expected_price_rub"] = input.Price;
            payload["bonus_rub"] = input.Bonus;
            var response = await RequestAsync(HttpMethod.Post, "/v1/payments/mixed", token, payload);
            var paymentValue = Object(response, "payment");
            return new PaymentResult
            {
                OrderId = Text(paymentValue, "order_id"),
                CheckoutUrl = Text(paymentValue, "checkout_url"),
                Status = Text(paymentValue, "status"),
                User = ParseUser(Object(response, "user"))
            };
        }

        public async Task<UserProfile> CompleteTelegramLinkAsync(string token, string linkToken)
        {
            var json = await RequestAsync(HttpMethod.Post, "/v1/account/telegram/link/complete", token, new Dictionary<string, object> { { "token", linkToken } });
            var userValue = Object(json, "user");
            // If the server ever changes shape, fail rather than presenting an
            // empty account as linked.
            if (string.IsNullOrWhiteSpace(Text(userValue, "id")))
            {
                throw new InvalidOperationException("Не удалось загрузить общий аккаунт. Повторите проверку привязки.");
            }
            return ParseUser(userValue);
        }

        /// <summary>
        /// Rejects a blank id before any request. The id is trimmed and percent-escaped, so "a/b "
        /// requests /v1/payments/a%2Fb.
        /// </summary>
        public async Task<PaymentResult> GetPaymentAsync(string token, string orderId)
        {
            if (string.IsNullOrWhiteSpace(orderId))
            {
                throw new InvalidOperationException("Не указан номер платежа.");
            }

            var json = await RequestAsync(HttpMethod.Get, "/v1/payments/" + Uri.EscapeDataString(orderId.Trim()), token, null);
            return new PaymentResult
            {
                OrderId = Text(json, "order_id"),
                CheckoutUrl = Text(json, "checkout_url"),
                Status = Text(json, "status")
            };
        }

        /// <summary>
        /// This POST is one of the two paths that the four-argument RequestAsync marks as
        /// replayable, so it may be sent to every origin in turn.
        /// </summary>
        public async Task<PurchaseRestoreResult> RestorePurchasesAsync(string token)
        {
            var json = await RequestAsync(HttpMethod.Post, "/v1/payments/restore", token, new Dictionary<string, object>());
            return new PurchaseRestoreResult
            {
                User = ParseUser(Object(json, "user")),
                Restored = Boolean(json, "restored"),
                PaymentSyncPending = Boolean(json, "payment_sync_pending")
            };
        }

        /// <summary>
        /// Returns the trimmed link unless IsMissingServerProfile flags it. In that case only the
        /// ids nl and fi, matched trimmed and case-insensitively, get their packaged link, and any
        /// other id gets the trimmed marker or empty string back. So (" NL ", "PASTE_X") returns
        /// the nl link, while ("de", null) returns "".
        /// </summary>
        internal static string NormalizeServerProfileLink(string serverId, string profileLink)
        {
            var value = (profileLink ?? string.Empty).Trim();
            if (!IsMissingServerProfile(value))
            {
                return value;
            }
            switch ((serverId ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "nl":
                    return "https://203.0.113.10:2096/SUBSCRIPTION_PATH_PLACEHOLDER/Iphone";
                case "fi":
                    return "https://203.0.113.20:2096/sub/SUBSCRIPTION_ID_PLACEHOLDER";
                default:
                    return value;
            }
        }

        /// <summary>
        /// Blank text, the exact marker, and any PASTE_ prefix all count as missing, each checked
        /// case-insensitively after trimming. So "paste_later" is missing but an https link is not.
        /// </summary>
        internal static bool IsMissingServerProfile(string profileLink)
        {
            var value = (profileLink ?? string.Empty).Trim();
            return string.IsNullOrWhiteSpace(value)
                || value.Equals(MissingProfilePlaceholder, StringComparison.OrdinalIgnoreCase)
                || value.StartsWith("PASTE_", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Keeps the first occurrence of each active id (case-insensitive), dropping null entries
        /// and ids that IsActiveServerId rejects. Each kept server is completed from the packaged
        /// entry with the same id, in place, so the caller's objects change too. Only when nothing
        /// survives is the packaged list returned, as clones, so those results never share objects
        /// with BuiltInServers.
        /// </summary>
        internal static List<ServerProfile> CompleteServerCatalog(IEnumerable<ServerProfile> servers)
        {
            var complete = new List<ServerProfile>();
            var seenIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (servers != null)
            {
                foreach (var server in servers)
                {
                    // seenIds.Add is evaluated last, so a null or inactive entry never reserves an
                    // id that a later valid row could use.
                    if (server == null || !IsActiveServerId(server.Id) || !seenIds.Add(server.Id))
                    {
                        continue;
                    }
                    // The lookup is case-insensitive. An id with no packaged entry is kept exactly
                    // as the backend sent it.
                    var fallback = Array.Find(BuiltInServers, item => item.Id.Equals(server.Id, StringComparison.OrdinalIgnoreCase));
                    if (fallback != null)
                    {
                        FillMissingServerFields(server, fallback);
                    }
                    complete.Add(server);
                }
            }
            if (complete.Count == 0)
            {
                foreach (var server in BuiltInServers)
                {
                    complete.Add(CloneServer(server));
                }
            }
            return complete;
        }

        /// <summary>
        /// Trims and lower-cases the id, then rejects empty ids and us, uk and gb. Every other id
        /// counts as active, including ids absent from BuiltInServers.
        /// </summary>
        private static bool IsActiveServerId(string serverId)
        {
            var id = (serverId ?? string.Empty).Trim().ToLowerInvariant();
            return id.Length > 0 && id != "us" && id != "uk" && id != "gb";
        }

        private static ServerProfile CloneServer(ServerProfile source)
        {
            return new ServerProfile
            {
                Id = source.Id,
                Flag = source.Flag,
                Country = source.Country,
                City = source.City,
                PingMs = source.PingMs,
                IpAddress = source.IpAddress,
                Protocol = source.Protocol,
                ProfileLink = source.ProfileLink,
                FavoriteByDefault = source.FavoriteByDefault
            };
        }

        /// <summary>
        /// Whitespace-only strings count as empty, except City, which is replaced only when null,
        /// so an empty City stays empty. A ProfileLink holding a PASTE_ marker is not blank and is
        /// kept. A PingMs of 0 or less takes the packaged value, so a backend de with 0 gets 31,
        /// while cz stays 0 because its packaged value is 0. FavoriteByDefault can only turn on.
        /// </summary>
        private static void FillMissingServerFields(ServerProfile target, ServerProfile fallback)
        {
            target.Flag = string.IsNullOrWhiteSpace(target.Flag) ? fallback.Flag : target.Flag;
            target.Country = string.IsNullOrWhiteSpace(target.Country) ? fallback.Country : target.Country;
            target.City = target.City ?? fallback.City;
            target.PingMs = target.PingMs > 0 ? target.PingMs : fallback.PingMs;
            target.IpAddress = string.IsNullOrWhiteSpace(target.IpAddress) ? fallback.IpAddress : target.IpAddress;
            target.Protocol = string.IsNullOrWhiteSpace(target.Protocol) ? fallback.Protocol : target.Protocol;
            target.ProfileLink = string.IsNullOrWhiteSpace(target.ProfileLink) ? fallback.ProfileLink : target.ProfileLink;
            target.FavoriteByDefault = target.FavoriteByDefault || fallback.FavoriteByDefault;
        }

        /// <summary>
        /// Swallows every failure, including timeouts and 401, so the call never throws. It is a
        /// single-origin POST with the 45-second limit.
        /// </summary>
        public async Task LogoutAsync(string token)
        {
            try
            {
                await RequestAsync(HttpMethod.Post, "/v1/auth/logout", token, new Dictionary<string, object>());
            }
            catch
            {
                // Local credentials must still be cleared even if the server session is already gone.
            }
        }

        /// <summary>
        /// Replay is allowed for every GET plus the restore and device sign-in POSTs, matched
        /// case-insensitively on the exact path. The 45 seconds apply per attempt, not in total, so
        /// a GET over two origins can take about 90 seconds.
        /// </summary>
        private async Task<Dictionary<string, object>> RequestAsync(HttpMethod method, string path, string token, object body)
        {
            var safeReplay = method == HttpMethod.Get
                || path.Equals("/v1/payments/restore", StringComparison.OrdinalIgnoreCase)
                || path.Equals("/v1/auth/device", StringComparison.OrdinalIgnoreCase);
            return await RequestAsync(method, path, token, body, TimeSpan.FromSeconds(45), safeReplay).ConfigureAwait(false);
        }

        private async Task<Dictionary<string, object>> RequestAsync(HttpMethod method, string path, string token, object body, TimeSpan timeout, bool retryAcrossOrigins)
        {
            // Serialized once, outside the loop. Each attempt still builds a fresh
            // HttpRequestMessage and StringContent, because HttpClient refuses to send the same
            // request message twice.
            var serializedBody = body == null ? null : _json.Serialize(body);
            var candidates = ApiCandidates();
            // Without replay, only the first candidate, the active origin, is tried.
            if (!retryAcrossOrigins && candidates.Count > 1)
            {
                candidates.RemoveRange(1, candidates.Count - 1);
            }
            // Holds the most recent transport or 5xx failure so it can be thrown once no further
            // origin will be tried.
            ApiException networkError = null;

            for (var index = 0; index < candidates.Count; index++)
            {
                var baseUrl = candidates[index];
                using (var request = new HttpRequestMessage(method, baseUrl + path))
                {
                    if (!string.IsNullOrWhiteSpace(token))
                    {
                        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                    }
                    if (serializedBody != null)
                    {
                        request.Content = new StringContent(serializedBody, Encoding.UTF8, "application/json");
                    }

                    try
                    {
                        // With the default completion option, SendAsync buffers the whole body, so
                        // this deadline covers the body too and ReadAsStringAsync reads from
                        // memory.
                        using (var timeoutCts = new CancellationTokenSource(timeout))
                        using (var response = await _client.SendAsync(request, timeoutCts.Token).ConfigureAwait(false))
                        {
                            var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                            Dictionary<string, object> dictionaryValue;
                            try
                            {
                                // An empty body becomes an empty dictionary, so a success with no
                                // content returns no fields. A literal JSON null deserializes to
                                // null and is turned into an empty dictionary on return.
                                dictionaryValue = string.IsNullOrWhiteSpace(text)
                                    ? new Dictionary<string, object>()
                                    : _json.Deserialize<Dictionary<string, object>>(text);
                            }
                            catch
                            {
                                // A non-JSON success body, such as an intercepting proxy page, is
                                // no answer and fails like a network error below. On an error
                                // status it is read as an empty object, so the status-based
                                // default message is used instead.
                                if (response.IsSuccessStatusCode) throw;
                                dictionaryValue = new Dictionary<string, object>();
                            }

                            if (!response.IsSuccessStatusCode)
                            {
                                // Message precedence is error.message, then top-level message,
                                // then a status default, with 401 getting the session-expired
                                // text. Text returns any present value, so an empty message string
                                // wins over the default.
                                var message = Text(dictionaryValue, "message", response.StatusCode == HttpStatusCode.Unauthorized ? "Сессия истекла, войдите снова" : "Сервер временно недоступен");
                                var error = Object(dictionaryValue, "error");
                                message = Text(error, "message", message);
                                var failure = new ApiException(message, (int)response.StatusCode, Text(error, "code"));
                                // Only status 500 or above moves on, and only when replay is
                                // allowed and another origin remains. For example, a 503 from the
                                // first of two origins on a GET tries the second, while a 404 is
                                // thrown at once.
                                if (retryAcrossOrigins && index + 1 < candidates.Count && failure.StatusCode >= 500)
                                {
                                    networkError = failure;
                                    continue;
                                }
                                throw failure;
                            }

                            // Only a success updates the active origin, so the next call starts
                            // from here.
                            _activeBaseUrl = baseUrl;
                            return dictionaryValue ?? new Dictionary<string, object>();
                        }
                    }
                    catch (ApiException)
                    {
                        // Rethrown as is, so an HTTP error is not rewrapped by the generic handler
                        // below.
                        throw;
                    }
                    catch (TaskCanceledException)
                    {
                        // The only token passed is timeoutCts, so this is the per-attempt
                        // deadline. Status 0 marks it as a transport failure rather than an HTTP
                        // answer.
                        networkError = new ApiException("Сервер не ответил вовремя", 0, "");
                        LogStore.Write("Таймаут API " + baseUrl + path + ".");
                    }
                    catch (Exception exception)
                    {
                        // Also reached by the rethrown parse error of a non-JSON success body, and
                        // by DNS, TLS or connection errors.
                        networkError = new ApiException("Не удалось связаться с сервером", 0, "");
                        LogStore.Write("Ошибка API " + baseUrl + path + ": " + exception);
                    }
                    // After a transport failure, the loop goes on only when replay is allowed and
                    // another origin remains; otherwise that failure is thrown.
                    if (!retryAcrossOrigins || index + 1 >= candidates.Count)
                    {
                        throw networkError;
                    }
                }
            }
            throw networkError ?? new ApiException("Не удалось связаться с сервером", 0, "");
        }

        /// <summary>
        /// Puts the active origin first, then each configured origin in order without duplicates.
        /// With active b and BaseUrls [a, b] the result is [b, a]. Contains compares
        /// case-sensitively.
        /// </summary>
        private List<string> ApiCandidates()
        {
            var candidates = new List<string> { _activeBaseUrl };
            foreach (var baseUrl in BaseUrls)
            {
                if (!candidates.Contains(baseUrl))
                {
                    candidates.Add(baseUrl);
                }
            }
            return candidates;
        }

        /// <summary>
        /// DisplayName takes the first non-blank of email, display_name and device_name, and
        /// otherwise a fixed local label. VpnAccessActive falls back to subscription_active when
        /// vpn_access_active is absent or not a boolean.
        /// </summary>
        private static UserProfile ParseUser(Dictionary<string, object> json)
        {
            return new UserProfile
            {
                Id = Text(json, "id"),
                DisplayName = First(Text(json, "email"), Text(json, "display_name"), Text(json, "device_name"), "Этот компьютер"),
                Email = Text(json, "email"),
                IdentityLoginOnly = Boolean(json, "identity_login_only"),
                CurrentPlanId = Text(json, "current_plan_id"),
                SubscriptionActive = Boolean(json, "subscription_active"),
                SubscriptionUntil = Text(json, "subscription_until"),
                VpnAccessActive = Boolean(json, "vpn_access_active", Boolean(json, "subscription_active")),
                TrafficLimitBytes = Long(json, "traffic_limit_bytes"),
                TrafficUsedBytes = Long(json, "traffic_used_bytes"),
                TrafficRemainingBytes = Long(json, "traffic_remaining_bytes"),
                TrafficExceeded = Boolean(json, "traffic_exceeded"),
                TrialUsed = Boolean(json, "trial_used"),
                BonusBalanceRUB = Integer(json, "bonus_balance_rub"),
                BonusReservedRUB = Integer(json, "bonus_reserved_rub"),
                ReferralLink = Text(json, "referral_link"),
                TelegramId = Long(json, "telegram_id"),
                TelegramUsername = Text(json, "telegram_username")
            };
        }

        /// <summary>
        /// Never returns null: an absent, null or non-object value gives a fresh empty dictionary,
        /// so chained reads such as Text(Object(json, "user"), "id") cannot throw.
        /// </summary>
        private static Dictionary<string, object> Object(Dictionary<string, object> source, string key)
        {
            object value;
            if (source == null || !source.TryGetValue(key, out value) || value == null)
            {
                return new Dictionary<string, object>();
            }
            return value as Dictionary<string, object> ?? new Dictionary<string, object>();
        }

        /// <summary>
        /// A present value goes through Convert.ToString, so a number 5 becomes "5" and a JSON true
        /// becomes "True". The fallback applies only when the key is absent or null.
        /// </summary>
        private static string Text(Dictionary<string, object> source, string key, string fallback = "")
        {
            object value;
            if (source == null || !source.TryGetValue(key, out value) || value == null)
            {
                return fallback;
            }
            return Convert.ToString(value);
        }

        /// <summary>
        /// Accepts real booleans and the strings true and false in any case, since
        /// Convert.ToString(true) is "True". Numbers such as 1 give the fallback.
        /// </summary>
        private static bool Boolean(Dictionary<string, object> source, string key, bool fallback = false)
        {
            object value;
            if (source == null || !source.TryGetValue(key, out value) || value == null)
            {
                return fallback;
            }
            bool parsed;
            return bool.TryParse(Convert.ToString(value), out parsed) ? parsed : fallback;
        }

        /// <summary>
        /// Caps at int.MaxValue, so 3000000000 becomes 2147483647.
        /// </summary>
        private static int Integer(Dictionary<string, object> source, string key)
        {
            return (int)Math.Min(int.MaxValue, Long(source, key));
        }

        /// <summary>
        /// Parses the string form, so integers and numeric strings work. A fractional value such as
        /// 1.5, or one outside long range, gives 0.
        /// </summary>
        private static long Long(Dictionary<string, object> source, string key)
        {
            object value;
            if (source == null || !source.TryGetValue(key, out value) || value == null)
            {
                return 0;
            }
            long parsed;
            return long.TryParse(Convert.ToString(value), out parsed) ? parsed : 0;
        }

        /// <summary>
        /// Returns the first non-blank argument untrimmed, or an empty string when all are blank.
        /// </summary>
        private static string First(params string[] values)
        {
            foreach (var value in values)
            {
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value;
                }
            }
            return string.Empty;
        }
    }
}
