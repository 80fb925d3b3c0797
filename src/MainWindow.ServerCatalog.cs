/*
 * Main-window actions for refreshing the server catalog and for the startup update notice. Both
 * report their results through shared fields and Render calls, or through message boxes.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using System.Windows.Automation;
namespace TelriVex.Windows
{
    internal sealed partial class MainWindow : Window
    {
        private async Task RefreshServerCatalogAsync()
        {
            // The running flag makes overlapping calls return at once. It is cleared only in
            // finally, so a failed refresh cannot leave the flag stuck.
            if (_serverRefreshRunning) return;
            _serverRefreshRunning = true;
            _serverRefreshMessage = string.Empty;
            // Rendering here, with the flag set and the message cleared, shows the in-progress
            // state before the network wait begins.
            Render();
            try
            {
                await RefreshServerCatalogAsync(TimeSpan.FromSeconds(20));
                // Saving and restarting pings happen only after the 20-second fetch succeeds. Any
                // exception skips them, and its message becomes the shown error.
                _store.Save();
                StartPingRefresh();
                _serverRefreshMessage = "Список серверов обновлён.";
                _serverRefreshFailed = false;
            }
            catch (Exception exception)
            {
                _serverRefreshMessage = exception.Message;
                _serverRefreshFailed = true;
            }
            finally
            {
                _serverRefreshRunning = false;
                Render();
            }
        }

        private async Task ShowStartupUpdateNoticeAsync()
        {
            try
            {
                AppConfig config = await _api.ConfigAsync();
                // A blank server version, or one equal to Version, counts as current. Any other
                // string is announced as available; versions are not ordered.
                string message = string.IsNullOrWhiteSpace(config.AppVersion) || config.AppVersion == Version
                    ? "Установлена актуальная версия TelriVex."
                    : "Доступна версия " + config.AppVersion + ". Следите за новостями TelriVex.";
                MessageBox.Show(message, "Обновления", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception exception)
            {
                MessageBox.Show(exception.Message, "Обновления", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }
}
