/*
 * Integration tests for VpnEngine against the TelriVex service process. ServiceFixture starts
 * TelriVex.Service.exe once for the VpnEngineTests class and waits for its pipe announcement line.
 * The tests then connect, poll the traffic counters and disconnect, and they also check that an
 * unbuildable profile leaves the engine in the Error state. VpnEngineWithoutServiceTests uses no
 * fixture and expects StopAsync to report the service as unavailable.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using TelriVex.Windows;
using Xunit;

namespace TelriVex.Tests
{
    /// <summary>The VPN service from service/, which runs the sing-box stand-in copied beside it.</summary>
    public sealed class ServiceFixture : IDisposable
    {
        /// <summary>
        /// As a field initializer, the process starts when xunit builds the fixture, before the
        /// first test of the class runs.
        /// </summary>
        public readonly ChildProcess Process = new ChildProcess("TelriVex.Service.exe", string.Empty, "TelriVex service on pipe");

        public void Dispose() { Process.Dispose(); }
    }

    public class VpnEngineTests : IClassFixture<ServiceFixture>
    {
        private static ServerProfile Server(string id, string link)
        {
            // Only Id and ProfileLink vary between tests; Country is fixed.
            return new ServerProfile { Id = id, Country = "Нидерланды", ProfileLink = link };
        }

        [Fact]
        public async Task ConnectCountsTrafficAndDisconnects()
        {
            using (var engine = new VpnEngine())
            {
                int changes = 0;
                // Interlocked guards the counter because the event may be raised off the test
                // thread.
                engine.StateChanged += delegate { Interlocked.Increment(ref changes); };
                // A vless link to loopback with security=none; its fragment matches the Id.
                await engine.StartAsync(Server("nl", "vless://11111111-2222-3333-4444-555555555555@127.0.0.1:443?security=none#nl"));
                Assert.Equal(VpnState.Connected, engine.State);
                Assert.Equal("nl", engine.ActiveServerId);
                Assert.NotEqual(DateTime.MinValue, engine.ConnectedAt);

                // Polls up to 50 times with 200 ms between rounds, about 10 seconds, refreshing
                // the stats each round until download bytes become nonzero.
                for (int i = 0; i < 50 && engine.SessionDownloadBytes == 0; i++)
                {
                    engine.RefreshTrafficStats();
                    await Task.Delay(200);
                }
                Assert.True(engine.SessionDownloadBytes > 0);
                Assert.True(engine.SessionUploadBytes > 0);

                await engine.StopAsync();
                Assert.Equal(VpnState.Disconnected, engine.State);
                Assert.Equal(string.Empty, engine.ActiveServerId);
                // The total counter keeps its value after the stop, while the active server id is
                // cleared.
                Assert.True(engine.TotalDownloadBytes > 0);
                // The exact count is pinned, so any added or removed StateChanged raise during
                // start or stop fails this test.
                Assert.Equal(3, changes);
            }
        }

        [Fact]
        public async Task ProfileThatCannotBeBuiltLeavesTheErrorState()
        {
            using (var engine = new VpnEngine())
            {
                // The ftp scheme is rejected, and the same message is kept in LastError.
                var error = await Assert.ThrowsAsync<InvalidOperationException>(() => engine.StartAsync(Server("x", "ftp://127.0.0.1/x")));
                Assert.Equal("Формат профиля не поддерживается.", error.Message);
                Assert.Equal(VpnState.Error, engine.State);
                Assert.Equal(error.Message, engine.LastError);
                // A whitespace-only link is rejected too, even though the engine is already in the
                // Error state.
                await Assert.ThrowsAsync<InvalidOperationException>(() => engine.StartAsync(Server("x", " ")));
            }
        }
    }

    public class VpnEngineWithoutServiceTests
    {
        [Fact]
        public async Task MissingServiceIsReported()
        {
            using (var engine = new VpnEngine())
            {
                // With no service reachable, StopAsync throws and moves the engine to the Error
                // state.
                var error = await Assert.ThrowsAsync<InvalidOperationException>(() => engine.StopAsync());
                Assert.Equal("Служба TelriVex недоступна. Перезапустите компьютер или переустановите приложение.", error.Message);
                Assert.Equal(VpnState.Error, engine.State);
            }
        }
    }
}
