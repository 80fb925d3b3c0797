/*
 * Starts a signed-in session and keeps traffic and server latency figures current. Without a token
 * it only renders; otherwise it renders, starts the payment and account refreshes, may
 * auto-connect, then awaits the account task. The traffic and ping refreshes use flags that are
 * cleared in finally, so a failed run is logged and does not leave its flag set.
 */
using Microsoft.Win32;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace TelriVex.Windows
{
    internal sealed partial class MainWindow : Window
    {
        private async Task InitializeSessionAsync()
        {
            if (string.IsNullOrWhiteSpace(_store.Token))
            {
                Render();
                return;
            }
            Render();
            StartPendingPaymentRefresh();
            // Not awaited yet, so the account refresh runs alongside auto-connect; awaiting it at
            // the end lets its exceptions reach the caller.
            var startupTask = RefreshStartupAccountAsync();
            if (_store.State.AutoConnect && _store.State.User.VpnAccessActive && _store.SelectedServer() != null)
            {
                try
                {
                    await ConnectAsync();
                }
                catch (Exception ex)
                {
                    // A failed auto-connect is only logged, so startup still waits for the account
                    // refresh.
                    LogStore.Write("Автоподключение отложено: " + ex.Message);
                }
            }
            await startupTask;
        }

        private async void RefreshTrafficAccountAsync()
        {
            _trafficAccountSyncRunning = true;
            // The next sync time moves two minutes ahead before the request, so it is pushed back
            // whether or not the request succeeds.
            _nextTrafficAccountSyncUtc = DateTime.UtcNow.AddMinutes(2);
            try
            {
                var user = await MeWithSessionRecoveryAsync(TrafficSyncTimeout);
                MergeAccountTraffic(user);
                _store.UpdateUser(user);
                UpdateTrafficUsageViews();
            }
            catch (Exception ex)
            {
                LogStore.Write("Не удалось обновить расход трафика: " + ex.Message);
            }
            finally
            {
                _trafficAccountSyncRunning = false;
            }
        }

        private async void StartPingRefresh()
        {
            if (_previewMode || _pingRefreshRunning || _store.State.Servers.Count == 0) return;
            _pingRefreshRunning = true;
            try
            {
                // Task.WhenAll keeps input order, so pings[i] belongs to servers[i] of this
                // snapshot.
                var servers = _store.State.Servers.ToArray();
                var pings = await Task.WhenAll(servers.Select(ServerPingService.MeasureAsync));
                for (var index = 0; index < servers.Length; index++)
                {
                    var server = servers[index];
                    // Matched by Id in the current list because the list may change during the
                    // await; servers no longer present are skipped.
                    var current = _store.State.Servers.FirstOrDefault(item => item.Id == server.Id);
                    if (current != null) current.PingMs = pings[index];
                }
                _store.Save();
                // Only the home and server screens show latency, so other screens are not
                // redrawn.
                if (_screen == AppScreen.Home || _screen == AppScreen.Servers) Render();
            }
            catch (Exception ex)
            {
                LogStore.Write("Не удалось обновить пинги серверов: " + ex.Message);
            }
            finally
            {
                _pingRefreshRunning = false;
            }
        }
    }
}
