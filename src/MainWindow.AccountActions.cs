/*
 * Handles the main window's account actions: restoring purchases, paying for the selected plan,
 * refreshing the server catalog, checking for updates and signing out. The button handlers only
 * forward to async methods. Those methods call _api, update _store and then Render so the shell
 * shows the new state. Server refresh shares _serverRefreshRunning, _serverRefreshMessage and
 * _serverRefreshFailed with Render. Sign-out stops the VPN and calls logout before the session is
 * cleared, because that call still reads _store.Token.
 */
using System;
using System.Threading.Tasks;
using System.Windows;

namespace TelriVex.Windows
{
    internal sealed partial class MainWindow : Window
    {

        private async void PayButton_Click(object sender, RoutedEventArgs e)
        {
            await CreatePaymentAsync(_selectedTrafficPlanId);
        }

        private async void PayWithBonusButton_Click(object sender, RoutedEventArgs e)
        {
            await PayWithBonusAsync(_selectedTrafficPlanId);
        }

        private async void CheckUpdatesButton_Click(object sender, RoutedEventArgs e)
        {
            await CheckUpdatesAsync();
        }

        private async void LogoutButton_Click(object sender, RoutedEventArgs e)
        {
            await LogoutAsync();
        }

        private async Task RefreshServersAsync()
        {
            // A call made while a refresh is still running returns at once instead of starting a
            // second one.
            if (_serverRefreshRunning)
            {
                return;
            }
            _serverRefreshRunning = true;
            _serverRefreshMessage = string.Empty;
            // Renders before the await so the running state and the cleared message show while the
            // catalog loads.
            Render();
            try
            {
                await RefreshServerCatalogAsync(TimeSpan.FromSeconds(20));
                _store.Save();
                StartPingRefresh();
                _serverRefreshMessage = "Список серверов обновлён.";
                _serverRefreshFailed = false;
            }
            catch (Exception ex)
            {
                // Any exception lands here, including one from Save or StartPingRefresh after a
                // successful download.
                _serverRefreshMessage = ex.Message;
                _serverRefreshFailed = true;
            }
            finally
            {
                _serverRefreshRunning = false;
                Render();
            }
        }

        private async Task CheckUpdatesAsync()
        {
            try
            {
                AppConfig config = await _api.ConfigAsync();
                // Plain string equality: a config value of "1.2" against a Version of "1.2.0"
                // reports a newer version, and a blank value counts as current.
                string message = string.IsNullOrWhiteSpace(config.AppVersion) || config.AppVersion == Version
                    ? "Установлена актуальная версия TelriVex."
                    : "Доступна версия " + config.AppVersion + ". Следите за новостями TelriVex.";
                MessageBox.Show(message, "Обновления", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Обновления", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private async Task LogoutAsync()
        {
            if (MessageBox.Show("Отключить VPN и выйти из аккаунта на этом компьютере? Подписка, ГБ и бонусы сохранятся. Для нового входа потребуется Telegram или код из письма.", "TelriVex", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }
            // A VPN service that cannot stop the tunnel does not keep the session: its error is
            // shown and the sign-out on this computer still goes on. The logout call never throws.
            CaptureLiveTrafficUsage();
            try { await _vpn.StopAsync(); }
            catch (Exception ex) { MessageBox.Show(ex.Message, "TelriVex", MessageBoxButton.OK, MessageBoxImage.Warning); }
            await _api.LogoutAsync(_store.Token);
            _store.ClearSession();
            _trafficUsageTracker.ResetToServerTotal(0L);
            _screen = AppScreen.Home;
            BuildShell();
            Render();
        }
    }
}
