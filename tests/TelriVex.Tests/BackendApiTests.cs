using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using TelriVex.Windows;
using Xunit;

namespace TelriVex.Tests
{
    /// <summary>The stand-in backend from stubs/backend, started once; new accounts get 400 RUB of bonus.</summary>
    public sealed class BackendFixture : IDisposable
    {
        public readonly int Port = TestHost.FreePort();
        public readonly ChildProcess Process;

        public BackendFixture()
        {
            Process = new ChildProcess("TelriVex.StubBackend.exe", Port + " 400", "stub backend on");
            Environment.SetEnvironmentVariable("TELRIVEX_API_URL", "http://127.0.0.1:" + Port);
        }

        public void Dispose()
        {
            // Clearing the variable keeps later test classes from reaching a backend that is about
            // to be stopped.
            Environment.SetEnvironmentVariable("TELRIVEX_API_URL", null);
            Process.Dispose();
        }
    }

    public class BackendApiTests : IClassFixture<BackendFixture>
    {
        private readonly BackendFixture _backend;
        private readonly BackendApi _api = new BackendApi();

        public BackendApiTests(BackendFixture backend)
        {
            _backend = backend;
            // This restores the single origin for BackendApi instances made later, because
            // OnlyRepeatableCallsMoveOnToTheNextOrigin leaves a two-origin list in the variable.
            Environment.SetEnvironmentVariable("TELRIVEX_API_URL", "http://127.0.0.1:" + backend.Port);
        }

        private async Task<string> NewDeviceToken()
        {
            // A new 32-hex-digit device id gives a new account, so the full bonus and an unused
            // trial are available.
            return (await _api.DeviceLoginAsync(Guid.NewGuid().ToString("N"), "Test PC (Windows)")).Token;
        }

        private static async Task<ApiException> Fails(Func<Task> call, int status, string code)
        {
            var error = await Assert.ThrowsAsync<ApiException>(call);
            Assert.Equal(status, error.StatusCode);
            Assert.Equal(code, error.ErrorCode);
            return error;
        }

        [Fact]
        public async Task DeviceSignInLoadsAccountAndServers()
        {
            var store = new AppStore();
            AuthResult auth = await _api.DeviceLoginAsync(store.GetDeviceId(), store.GetDeviceName());
            store.SetSession(auth);

            Assert.Equal(auth.User.Id, (await _api.MeAsync(store.Token)).Id);
            // Signing in again with the same device id must return the same user.
            Assert.Equal(auth.User.Id, (await _api.DeviceLoginAsync(store.GetDeviceId(), store.GetDeviceName())).User.Id);
            var servers = BackendApi.CompleteServerCatalog(await _api.ServersAsync(store.Token));
            Assert.Equal(new[] { "nl", "fi", "de" }, servers.Select(server => server.Id));
            Assert.StartsWith("vless://", servers[0].ProfileLink);
            Assert.True(servers[0].FavoriteByDefault);
            Assert.Equal("1.0.0", (await _api.ConfigAsync()).AppVersion);
        }

        [Fact]
        public async Task EmailSignInNeedsTheMailedCode()
        {
            var start = await _api.UnifiedAuthAsync("start", string.Empty, new { method = "email", value = "anna@mail.test" });
            string secret = Convert.ToString(start["token"]);
            // The mailed code is read from the stub's output line that starts with this text.
            string code = _backend.Process.WaitLine("auth code for email anna@mail.test: ");

            var wrong = await _api.UnifiedAuthAsync("email/verify", string.Empty, new { token = secret, code = "000000" });
            Assert.False(Convert.ToBoolean(wrong["approved"]));
            // A wrong code leaves the request unapproved, so completing it must fail with 409.
            await Fails(() => _api.CompleteUnifiedAuthAsync(string.Empty, secret), 409, "not_approved");

            var right = await _api.UnifiedAuthAsync("email/verify", string.Empty, new { token = secret, code });
            Assert.True(Convert.ToBoolean(right["approved"]));
            AuthResult result = await _api.CompleteUnifiedAuthAsync(string.Empty, secret);
            Assert.Equal("anna@mail.test", result.User.Email);
            Assert.Equal("anna@mail.test", (await _api.MeAsync(result.Token)).Email);
        }

        [Fact]
        public async Task TrialStartsOnce()
        {
            string token = await NewDeviceToken();
            UserProfile user = await _api.StartTrialAsync(token);
            Assert.True(user.SubscriptionActive && user.TrialUsed);
            Assert.Equal("trial", user.CurrentPlanId);
            // A second trial start on the same account is refused with 409 trial_used.
            await Fails(() => _api.StartTrialAsync(token), 409, "trial_used");
        }

        [Fact]
        public async Task CardPaymentIsCreatedAndPolled()
        {
            string token = await NewDeviceToken();
            PaymentResult order = await _api.CreatePaymentAsync(token, "month_1");
            Assert.Equal("pending", order.Status);
            Assert.Contains(order.OrderId, order.CheckoutUrl);

            // The spaces around the id must be trimmed, since the poll has to find the order.
            PaymentResult polled = await _api.GetPaymentAsync(token, " " + order.OrderId + " ");
            Assert.Equal(order.OrderId, polled.OrderId);
            Assert.Equal("pending", polled.Status);
            await Fails(() => _api.GetPaymentAsync(token, "ord_missing"), 404, "order_not_found");
            string stranger = await NewDeviceToken();
            // Another account gets the same 404 as a missing order.
            await Fails(() => _api.GetPaymentAsync(stranger, order.OrderId), 404, "order_not_found");
            // A whitespace-only id fails with InvalidOperationException, not ApiException.
            await Assert.ThrowsAsync<InvalidOperationException>(() => _api.GetPaymentAsync(token, " "));
            await Fails(() => _api.CreatePaymentAsync(token, "month_2"), 400, "unknown_plan");
        }

        [Fact]
        public async Task BonusPaymentChargesOncePerRequestKey()
        {
            string token = await NewDeviceToken();
            // The balance is 400. Sending 90 for lite_1, whose price is 100, gives price_changed,
            // and 1350 for pro_3 exceeds 400. Neither failed call may charge anything.
            await Fails(() => _api.PayWithBonusAsync(token, "lite_1", "k0", 90), 409, "price_changed");
            await Fails(() => _api.PayWithBonusAsync(token, "pro_3", "k0", 1350), 409, "insufficient_bonus");

            UserProfile paid = await _api.PayWithBonusAsync(token, "lite_1", "k1", 100);
            Assert.Equal(300, paid.BonusBalanceRUB);
            Assert.Equal("lite_1", paid.CurrentPlanId);
            Assert.True(paid.SubscriptionActive);
            // Repeating request key k1 returns the same user at 300 instead of charging a second
            // 100.
            Assert.Equal(300, (await _api.PayWithBonusAsync(token, "lite_1", "k1", 100)).BonusBalanceRUB);
        }

        [Fact]
        public async Task MixedPaymentReservesBonusAndReusesItsOrder()
        {
            string token = await NewDeviceToken();
            var request = new MixedPaymentRequest { PlanId = "pro_1", RequestKey = "m1", Price = 500, Bonus = 400 };
            PaymentResult first = await _api.CreateMixedPaymentAsync(token, request);
            Assert.Equal("pending", first.Status);
            Assert.Equal(0, first.User.BonusBalanceRUB);
            // The bonus of 400 moves from the balance to the reserve, which leaves a balance of 0.
            Assert.Equal(400, first.User.BonusReservedRUB);
            Assert.Equal(first.OrderId, (await _api.CreateMixedPaymentAsync(token, request)).OrderId);

            request.RequestKey = "m2";
            request.Bonus = 500;
            // A new key asking for a bonus of 500 is refused with mixed_unavailable.
            await Fails(() => _api.CreateMixedPaymentAsync(token, request), 409, "mixed_unavailable");
        }

        [Fact]
        public async Task RestoreReportsPaidAndPendingPurchases()
        {
            string token = await NewDeviceToken();
            PurchaseRestoreResult nothing = await _api.RestorePurchasesAsync(token);
            Assert.False(nothing.Restored || nothing.PaymentSyncPending);

            await _api.CreatePaymentAsync(token, "month_1");
            await _api.PayWithBonusAsync(token, "lite_1", "r1", 100);
            PurchaseRestoreResult restored = await _api.RestorePurchasesAsync(token);
            // A bonus purchase makes Restored true, and the card order that is still pending makes
            // PaymentSyncPending true.
            Assert.True(restored.Restored && restored.PaymentSyncPending);
            Assert.Equal("lite_1", restored.User.CurrentPlanId);
        }

        [Fact]
        public async Task TelegramLinkCompletesAfterTheBotApproves()
        {
            string token = await NewDeviceToken();
            AccountLinkResult link = await _api.TelegramLinkAsync(token);
            Assert.Equal("waiting", link.Status);
            await Fails(() => _api.CompleteTelegramLinkAsync(token, link.Token), 409, "link_not_approved");
            string stranger = await NewDeviceToken();
            // Polling someone else's link token is refused with 403 link_owner.
            await Fails(() => _api.TelegramLinkAsync(stranger, link.Token), 403, "link_owner");

            using (var client = new HttpClient())
            {
                string body = "{\"token\":\"" + link.Token + "\",\"telegram_id\":\"777\",\"telegram_username\":\"anna_t\"}";
                // This posts to the stub's own approval endpoint in place of the bot, with
                // Telegram id 777 and username anna_t.
                var answer = await client.PostAsync("http://127.0.0.1:" + _backend.Port + "/stub/telegram/approve", new StringContent(body, Encoding.UTF8, "application/json"));
                answer.EnsureSuccessStatusCode();
            }
            Assert.Equal("approved", (await _api.TelegramLinkAsync(token, link.Token)).Status);
            UserProfile user = await _api.CompleteTelegramLinkAsync(token, link.Token);
            Assert.Equal(777L, user.TelegramId);
            Assert.Equal("anna_t", user.TelegramUsername);
            // Completing the same link a second time must fail with link_expired.
            await Fails(() => _api.CompleteTelegramLinkAsync(token, link.Token), 404, "link_expired");
        }

        [Fact]
        public async Task LogoutEndsTheServerSession()
        {
            var store = new AppStore();
            store.SetSession(await _api.DeviceLoginAsync(Guid.NewGuid().ToString("N"), "PC"));
            string token = store.Token;
            await _api.LogoutAsync(token);
            store.ClearSession();

            Assert.Equal(string.Empty, new AppStore().Token);
            await Fails(() => _api.MeAsync(token), 401, "unauthorized");
            // Logging out again with the dead token must not throw.
            await _api.LogoutAsync(token);
        }

        [Fact]
        public async Task OnlyRepeatableCallsMoveOnToTheNextOrigin()
        {
            // Nothing listens on a freshly found free port, so this origin fails without an HTTP
            // answer. The list also tests the space after the comma and the trailing slash.
            string dead = "http://127.0.0.1:" + TestHost.FreePort();
            Environment.SetEnvironmentVariable("TELRIVEX_API_URL", dead + ", http://127.0.0.1:" + _backend.Port + "/");
            var trial = new BackendApi();
            var error = await Assert.ThrowsAsync<ApiException>(async () => await trial.StartTrialAsync("t"));
            // Status 0 means no HTTP answer came. StartTrial must not move on to the second
            // origin.
            Assert.Equal(0, error.StatusCode);

            var api = new BackendApi();
            AuthResult auth = await api.DeviceLoginAsync(Guid.NewGuid().ToString("N"), "PC");
            // After device login has reached the backend through the second origin, StartTrial on
            // the same instance is expected to succeed.
            Assert.True((await api.StartTrialAsync(auth.Token)).TrialUsed);
        }
    }
}
