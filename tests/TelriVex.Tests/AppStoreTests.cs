/*
 * Checks that AppStore keeps its state in state.json under TestHost.DataDirectory: each test
 * changes one store, then opens a fresh AppStore whose view must show what was saved. xUnit runs
 * the constructor before every test, and it deletes the state file and its .bak and .tmp siblings,
 * so each test starts with no saved state.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TelriVex.Windows;
using Xunit;

namespace TelriVex.Tests
{
    public class AppStoreTests
    {
        private static readonly string StatePath = Path.Combine(TestHost.DataDirectory, "state.json");

        public AppStoreTests()
        {
            // File.Delete does not throw for a missing file. A leftover .bak would let the
            // fallback test read another test's state.
            foreach (string suffix in new[] { "", ".bak", ".tmp" }) File.Delete(StatePath + suffix);
        }

        private static AuthResult Session(string token, string userId)
        {
            return new AuthResult { Token = token, User = new UserProfile { Id = userId } };
        }

        [Fact]
        public void SessionSurvivesRestartWithoutPlainToken()
        {
            new AppStore().SetSession(Session("secret-token-1", "u1"));

            var reopened = new AppStore();
            Assert.Equal("secret-token-1", reopened.Token);
            Assert.Equal("u1", reopened.State.User.Id);
            // The reopened store still yields the token, but the raw file must not contain it, so
            // the token is saved in some form other than plain text.
            Assert.DoesNotContain("secret-token-1", File.ReadAllText(StatePath));

            reopened.ClearSession();
            Assert.Equal(string.Empty, new AppStore().Token);
        }

        [Fact]
        public void UnreadableStateFallsBackToBackup()
        {
            var store = new AppStore();
            store.SelectServer("nl");
            store.SelectServer("fi");
            // Trace: selecting nl saves nl, then selecting fi saves fi. The test expects the
            // backup to still hold nl, so breaking the main file must bring back the state from
            // one save earlier.
            File.WriteAllText(StatePath, "{not json");

            Assert.Equal("nl", new AppStore().State.SelectedServerId);
        }

        [Fact]
        public void RecentServersMoveToFrontAndKeepFive()
        {
            var store = new AppStore();
            foreach (string id in new[] { "a", "b", "c", "d", "e", "f", "c" }) store.SelectServer(id);
            // Trace: a to f give f,e,d,c,b, because the cap of five drops a. Selecting c again
            // moves it from fourth place to the front: c,f,e,d,b.
            Assert.Equal(new[] { "c", "f", "e", "d", "b" }, store.State.RecentServers);

            store.ToggleFavorite("nl");
            store.ToggleFavorite("fi");
            store.ToggleFavorite("nl");
            Assert.Equal(new[] { "fi" }, new AppStore().State.Favorites);
        }

        [Fact]
        public void SelectedServerFallsBackToFastestKnownPing()
        {
            var store = new AppStore();
            store.State.Servers = new List<ServerProfile>
            {
                new ServerProfile { Id = "cz", PingMs = 0 },
                new ServerProfile { Id = "fi", PingMs = 42 },
                new ServerProfile { Id = "nl", PingMs = 23 }
            };
            store.State.SelectedServerId = "gone";
            // gone matches no server, so the fastest ping wins. cz's 0 counts as unknown, which
            // lets nl at 23 beat fi at 42.
            Assert.Equal("nl", store.SelectedServer().Id);
            store.State.SelectedServerId = "fi";
            Assert.Equal("fi", store.SelectedServer().Id);
        }

        [Fact]
        public void PaymentHistoryUpdatesKnownOrdersAndKeepsNewestTwenty()
        {
            var store = new AppStore();
            for (int i = 0; i < 22; i++) store.RecordPayment("ord_" + i, "month_1", "pending");
            // Trace: 22 records leave ord_21 first and ord_2 last after the cap of 20. ORD_21 must
            // update ord_21 regardless of case while its null plan keeps month_1, and the blank id
            // must add nothing.
            store.RecordPayment("ORD_21", null, "paid");
            store.RecordPayment(" ", "month_1", "paid");

            List<PurchaseRecord> history = new AppStore().State.PurchaseHistory;
            Assert.Equal(20, history.Count);
            Assert.Equal("ord_21", history[0].OrderId);
            Assert.Equal("paid", history[0].Status);
            Assert.Equal("month_1", history[0].PlanId);
            Assert.Equal("ord_2", history.Last().OrderId);
        }

        [Fact]
        public void AnotherAccountDropsPendingWorkOfThePreviousOne()
        {
            var store = new AppStore();
            store.State.PendingTelegramLinkToken = "link";
            store.SetSession(Session("t1", "u1"));
            Assert.Equal("link", store.State.PendingTelegramLinkToken);

            store.State.PendingMixedPayment = new MixedPaymentRequest { PlanId = "pro_1" };
            store.State.PendingBonusRequests["month_1"] = "key";
            store.SetSession(Session("t1b", "u1"));
            Assert.NotNull(store.State.PendingMixedPayment);

            // Pending work survives a new token for the same user u1 and is dropped only when the
            // user id changes to u2.
            store.SetSession(Session("t2", "u2"));
            Assert.Equal(string.Empty, store.State.PendingTelegramLinkToken);
            Assert.Null(store.State.PendingMixedPayment);
            Assert.Empty(store.State.PendingBonusRequests);
        }
    }
}
