using TelriVex.Platform;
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
using UiBrush = System.Windows.Media.Brush;
using UiButton = System.Windows.Controls.Button;
using UiMouseEventArgs = System.Windows.Input.MouseEventArgs;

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
            // The account refresh starts before auto-connect and is awaited only afterwards, so
            // connecting does not wait on the profile, catalog and config requests.
            var startupTask = RefreshStartupAccountAsync();
            // Auto-connect uses the cached profile and server list; a connect failure is only
            // logged so the background refresh still completes.
            if (_store.State.AutoConnect && _store.State.User.VpnAccessActive && _store.SelectedServer() != null)
            {
                try
                {
                    await ConnectAsync();
                }
                catch (Exception ex)
                {
                    LogStore.Write("Автоподключение отложено: " + ex.Message);
                }
            }
            await startupTask;
        }

        private async Task RefreshAccountAsync()
        {
            // Config is requested first so it runs in parallel with the profile and catalog
            // requests; its failure is observed only at the await below.
            var configTask = _api.ConfigAsync(RoutineSyncTimeout);
            // A profile failure propagates to the caller, unlike the catalog and config steps,
            // which only log.
            var user = await MeWithSessionRecoveryAsync(RoutineSyncTimeout);
            MergeAccountTraffic(user);
            _store.UpdateUser(user);

            try
            {
                await RefreshServerCatalogAsync(RoutineSyncTimeout);
            }
            catch (Exception ex)
            {
                LogStore.Write("Не удалось обновить список серверов: " + ex.Message);
            }

            try
            {
                var cfg = await configTask;
                _store.State.PaymentsEnabled = cfg.PaymentsEnabled;
            }
            catch (Exception ex)
            {
                LogStore.Write("Не удалось обновить настройки приложения: " + ex.Message);
            }

            _store.Save();
            StartPingRefresh();
        }
        private async Task RefreshServerCatalogAsync(TimeSpan timeout)
        {
            var token = _store.Token;
            await _serverCatalogLock.WaitAsync();
            try
            {
                // Compares against the token captured before waiting on the lock, so a sign-in or
                // sign-out that happened while this call was queued is rejected instead of loading
                // servers for another account.
                if (string.IsNullOrWhiteSpace(token) || token != _store.Token)
                {
                    throw new InvalidOperationException("Войдите, чтобы обновить список серверов.");
                }
                var servers = await _api.ServersAsync(token, timeout);
                // The token is checked again after the request because the session can change
                // while the server list is in flight; a stale list must not replace the current
                // account's catalog.
                if (token != _store.Token)
                {
                    throw new InvalidOperationException("Аккаунт изменился. Повторите обновление.");
                }
                // An empty list is treated as a failure so the previous catalog stays in place and
                // Servers[0] below always exists.
                if (servers.Count == 0)
                {
                    throw new InvalidOperationException("Сервер не вернул список подключений.");
                }
                _store.State.Servers = BackendApi.CompleteServerCatalog(servers);
                // Favorites flagged by the backend are merged into the local set; local favorites
                // are never removed here.
                foreach (var server in _store.State.Servers.Where(item => item.Favorite))
                {
                    if (!_store.State.Favorites.Contains(server.Id)) _store.State.Favorites.Add(server.Id);
                }
                // If the saved selection is no longer in the catalog, it falls back to the first
                // server, so SelectedServerId always names an existing entry after a successful
                // refresh.
                if (!_store.State.Servers.Any(item => item.Id == _store.State.SelectedServerId)) _store.State.SelectedServerId = _store.State.Servers[0].Id;
            }
            finally
            {
                _serverCatalogLock.Release();
            }
        }
        private async Task<UserProfile> MeWithSessionRecoveryAsync(TimeSpan timeout)
        {
            try
            {
                return await _api.MeAsync(_store.Token, timeout);
            }
            catch (ApiException ex) when (ex.StatusCode == 401)
            {
                // A 401 marks the session as needing re-authentication, then rethrows so each
                // caller still handles the failure its own way.
                _identityReauthRequired = true;
                throw;
            }
        }

        private async void RefreshTrafficAccountAsync()
        {
            _trafficAccountSyncRunning = true;
            // The next sync time is set before the request, so a failed or slow request still
            // waits two minutes before the next attempt.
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

        private async Task RefreshStartupAccountAsync()
        {
            var configTask = _api.ConfigAsync(StartupSyncTimeout);
            try
            {
                var user = await MeWithSessionRecoveryAsync(StartupSyncTimeout);
                MergeAccountTraffic(user);
                _store.UpdateUser(user);
            }
            catch (ApiException ex)
            {
                LogStore.Write("Фоновое обновление профиля отложено: " + ex.Message);
            }
            catch (Exception ex)
            {
                LogStore.Write("Фоновое обновление профиля отложено: " + ex.Message);
            }

            try
            {
                await RefreshServerCatalogAsync(StartupSyncTimeout);
            }
            catch (Exception ex)
            {
                LogStore.Write("Фоновое обновление серверов отложено: " + ex.Message);
            }

            try
            {
                var cfg = await configTask;
                _store.State.PaymentsEnabled = cfg.PaymentsEnabled;
            }
            catch (Exception ex)
            {
                LogStore.Write("Фоновое обновление конфигурации отложено: " + ex.Message);
            }

            _store.Save();
            StartPingRefresh();
            Render();
        }

        private async void StartPingRefresh()
        {
            // The running flag keeps overlapping refreshes from starting a second round of pings.
            if (_previewMode || _pingRefreshRunning || _store.State.Servers.Count == 0) return;
            _pingRefreshRunning = true;
            try
            {
                try
                {
                    // Pings run on a snapshot; results are written back by Id because the catalog
                    // may have been replaced while measuring, and servers that disappeared are
                    // skipped.
                    var servers = _store.State.Servers.ToArray();
                    var pings = await Task.WhenAll(servers.Select(ServerPingService.MeasureAsync));
                    for (var index = 0; index < servers.Length; index++)
                    {
                        var server = servers[index];
                        var current = _store.State.Servers.FirstOrDefault(item => item.Id == server.Id);
                        if (current != null) current.PingMs = pings[index];
                    }
                    _store.Save();
                    // Only the default and server screens show latency, so other screens are not
                    // redrawn.
                    if (_screen == default(AppScreen) || _screen == AppScreen.Servers) Render();
                }
                catch (Exception ex)
                {
                    LogStore.Write("Не удалось обновить пинги серверов: " + ex.Message);
                }
            }
            finally
            {
                _pingRefreshRunning = false;
            }
        }

        private async Task LoginWithDeviceAsync()
        {
            _loading = true;
            _notice = string.Empty;
            Render();
            try
            {
                try
                {
                    var result = await _api.DeviceLoginAsync(_store.GetDeviceId(), _store.GetDeviceName());
                    _store.SetSession(result);
                    // Local traffic tracking restarts from the server total of the new account, or
                    // zero when the login result carries no user.
                    _trafficUsageTracker.ResetToServerTotal(result.User == null ? 0L : result.User.TrafficUsedBytes);
                    await RefreshAccountAsync();
                }
                catch (Exception ex)
                {
                    _notice = ex.Message;
                }
            }
            finally
            {
                _loading = false;
                // The shell is rebuilt in finally so the layout matches the new session state
                // whether sign-in succeeded or failed.
                BuildShell();
                Render();
            }
        }
    }
}
