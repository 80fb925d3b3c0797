/*
 * Partial main window that runs startup and background sync of the account profile, server catalog
 * and payment flag, and moves tray, store and timer events onto the UI dispatcher. On load,
 * InitializeAsync renders first, then starts the account refresh alongside an optional
 * auto-connect and awaits it afterwards. Both refresh paths start the config request first, fetch
 * the profile and catalog, then read the config result, save the store and restart pinging.
 * Catalog writes are serialized by a semaphore and dropped if the stored token changes
 * mid-request.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace TelriVex.Windows
{
    internal sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Startup passes the shortest timeout; routine and background refreshes pass the
        /// ten-second one.
        /// </summary>
        private static readonly TimeSpan StartupSyncTimeout = TimeSpan.FromSeconds(6);
        private static readonly TimeSpan RoutineSyncTimeout = TimeSpan.FromSeconds(10);
        private static readonly TimeSpan TrafficSyncTimeout = TimeSpan.FromSeconds(8);
        /// <summary>
        /// Each tier discounts longer terms by 10, 20 and 30 percent, e.g. month_3 is 3 × 300 = 900
        /// less 10% = 810, and pro_12 is 12 × 500 = 6000 less 30% = 4200.
        /// </summary>
        private static readonly SubscriptionPlan[] Plans = new SubscriptionPlan[]
        {
            new SubscriptionPlan("lite_1", "1 месяц", "100 ₽"),
            new SubscriptionPlan("lite_3", "3 месяца", "270 ₽"),
            new SubscriptionPlan("lite_6", "6 месяцев", "480 ₽"),
            new SubscriptionPlan("lite_12", "12 месяцев", "840 ₽"),
            new SubscriptionPlan("month_1", "1 месяц", "300 ₽"),
            new SubscriptionPlan("month_3", "3 месяца", "810 ₽"),
            new SubscriptionPlan("month_6", "6 месяцев", "1440 ₽"),
            new SubscriptionPlan("month_12", "12 месяцев", "2520 ₽"),
            new SubscriptionPlan("pro_1", "1 месяц", "500 ₽"),
            new SubscriptionPlan("pro_3", "3 месяца", "1350 ₽"),
            new SubscriptionPlan("pro_6", "6 месяцев", "2400 ₽"),
            new SubscriptionPlan("pro_12", "12 месяцев", "4200 ₽")
        };
        /// <summary>
        /// Same discount ladder by volume: 3 GB is 30 less 10% = 27, 5 GB is 50 less 20% = 40, 10
        /// GB is 100 less 30% = 70.
        /// </summary>
        private static readonly SubscriptionPlan[] TrafficPlans = new SubscriptionPlan[]
        {
            new SubscriptionPlan("traffic_1", "1 ГБ", "10 ₽"),
            new SubscriptionPlan("traffic_3", "3 ГБ", "27 ₽"),
            new SubscriptionPlan("traffic_5", "5 ГБ", "40 ₽"),
            new SubscriptionPlan("traffic_10", "10 ГБ", "70 ₽")
        };

        /// <summary>
        /// UseShellExecute lets the shell open a URL with its default handler; any failure becomes
        /// a warning box and a false result instead of an exception.
        /// </summary>
        private static bool OpenUrl(string value)
        {
            try
            {
                Process.Start(new ProcessStartInfo(value) { UseShellExecute = true });
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Не удалось открыть: " + ex.Message, "TelriVex", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
        }

        private static Brush Brush(string value)
        {
            return new SolidColorBrush(ColorOf(value));
        }

        private static Color ColorOf(string value)
        {
            return (Color)ColorConverter.ConvertFromString(value);
        }

        private static string ColorString(Brush brush)
        {
            SolidColorBrush s = brush as SolidColorBrush;
            // Gradient brushes and null both fail the cast, so they get the fixed fallback color.
            return s != null ? s.Color.ToString() : "#E2E7F0";
        }

        private void OnTrayOpenRequested()
        {
            // BeginInvoke queues the restore on the window's dispatcher and returns without
            // waiting for it.
            Dispatcher.BeginInvoke(new Action(() => RestoreFromTray()));
        }

        private void OnTrayExitRequested()
        {
            Dispatcher.BeginInvoke(new Action(() => ExitFromTray()));
        }

        private void OnSessionEnding(object sender, SessionEndingCancelEventArgs e)
        {
            // Only records the flag; the session end is not cancelled here.
            _exitRequested = true;
        }

        private void OnStoreChanged(object sender, EventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(() => Render()));
        }

        private void OnConnectionMetricsTick(object sender, EventArgs e)
        {
            UpdateConnectionMetrics();
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Exceptions escaping InitializeAsync surface on the dispatcher, since this handler is
            // async void.
            await InitializeAsync();
        }

        private void OnWindowActivated(object sender, EventArgs e)
        {
            // Every activation restarts the pending-payment refresh and the Telegram link check.
            StartPendingPaymentRefresh();
            CheckTelegramLinkAsync(false);
        }

        private async void OnServerRefreshTick(object sender, EventArgs e)
        {
            await RefreshServerCatalogInBackgroundAsync();
        }

        private async Task InitializeAsync()
        {
            // With no token there is nothing to sync, so the window just renders.
            if (string.IsNullOrWhiteSpace(_store.Token))
            {
                Render();
                return;
            }
            Render();
            StartPendingPaymentRefresh();
            // Not awaited yet, so the profile and catalog refresh overlaps the auto-connect; a
            // failed connect is only logged and the refresh is still awaited below.
            Task startupRefresh = RefreshStartupAccountAsync();
            if (_store.State.AutoConnect && _store.State.User.VpnAccessActive && SelectedConnectionProfile() != null)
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
            await startupRefresh;
        }

        private async Task RefreshStartupAccountAsync()
        {
            UserProfile profile = null;
            AppConfig config = null;
            // Started before the profile call so both requests are in flight together.
            Task<AppConfig> configTask = _api.ConfigAsync(StartupSyncTimeout);
            try
            {
                profile = await MeWithSessionRecoveryAsync(StartupSyncTimeout);
                MergeAccountTraffic(profile);
                _store.UpdateUser(profile);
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
                // A faulted config task rethrows here and is logged, leaving PaymentsEnabled
                // unchanged.
                config = await configTask;
                _store.State.PaymentsEnabled = config.PaymentsEnabled;
            }
            catch (Exception ex)
            {
                LogStore.Write("Фоновое обновление конфигурации отложено: " + ex.Message);
            }
            // Runs even when every step above failed, then rerenders from whatever state is
            // stored.
            _store.Save();
            StartPingRefresh();
            Render();
        }

        private async Task RefreshAccountAsync()
        {
            Task<AppConfig> configTask = _api.ConfigAsync(RoutineSyncTimeout);
            // Unlike the startup path, a profile failure propagates to the caller and skips the
            // catalog and config steps.
            UserProfile profile = await MeWithSessionRecoveryAsync(RoutineSyncTimeout);
            MergeAccountTraffic(profile);
            _store.UpdateUser(profile);
            try { await RefreshServerCatalogAsync(RoutineSyncTimeout); }
            catch (Exception ex) { LogStore.Write("Не удалось обновить список серверов: " + ex.Message); }
            try { _store.State.PaymentsEnabled = (await configTask).PaymentsEnabled; }
            catch (Exception ex) { LogStore.Write("Не удалось обновить настройки приложения: " + ex.Message); }
            _store.Save();
            StartPingRefresh();
        }

        private async Task RefreshServerCatalogInBackgroundAsync()
        {
            // Keeps overlapping ticks from starting a second refresh while one is running.
            if (_serverRefreshRunning || string.IsNullOrWhiteSpace(_store.Token)) return;
            _serverRefreshRunning = true;
            try
            {
                await RefreshServerCatalogAsync(RoutineSyncTimeout);
                _store.Save();
                StartPingRefresh();
            }
            catch (Exception ex)
            {
                LogStore.Write("Фоновое обновление серверов отложено: " + ex.Message);
            }
            finally
            {
                _serverRefreshRunning = false;
                // Renders even after a failure so the view matches the stored state.
                Render();
            }
        }

        private async Task RefreshServerCatalogAsync(TimeSpan timeout)
        {
            // Captured before waiting on the lock and compared after it and after the request, so
            // a login change in between discards the result instead of writing another account's
            // servers.
            string token = _store.Token;
            await _serverCatalogLock.WaitAsync();
            try
            {
                if (string.IsNullOrWhiteSpace(token) || token != _store.Token) throw new InvalidOperationException("Войдите, чтобы обновить список серверов.");
                List<ServerProfile> fresh = await _api.ServersAsync(token, timeout);
                if (token != _store.Token) throw new InvalidOperationException("Аккаунт изменился. Повторите обновление.");
                // An empty reply keeps the previous catalog rather than replacing it.
                if (fresh.Count == 0) throw new InvalidOperationException("Сервер не вернул список подключений.");
                _store.State.Servers = BackendApi.CompleteServerCatalog(fresh);
                // Default favorites are added without duplicates; one the user removed is added
                // back on each refresh.
                foreach (ServerProfile item in _store.State.Servers.Where(item => item.FavoriteByDefault))
                    if (!_store.State.Favorites.Contains(item.Id)) _store.State.Favorites.Add(item.Id);
                // "auto" is kept as is; any other selection that no longer exists falls back to
                // the first server in the completed catalog.
                if (_store.State.SelectedServerId != "auto" && !_store.State.Servers.Any(item => item.Id == _store.State.SelectedServerId))
                    _store.State.SelectedServerId = _store.State.Servers[0].Id;
            }
            finally { _serverCatalogLock.Release(); }
        }

        private async Task<UserProfile> MeWithSessionRecoveryAsync(TimeSpan timeout)
        {
            try
            {
                return await _api.MeAsync(_store.Token, timeout);
            }
            catch (ApiException ex)
            {
                // A 401 only flags that reauthentication is needed; the exception is rethrown so
                // callers still see the failure.
                if (ex.StatusCode == 401) _identityReauthRequired = true;
                throw;
            }
        }
    }
}
