/*
 * Handles the main window's connect/disconnect toggle, server selection and several account
 * actions by calling the VPN controller (_vpn), the local store (_store) and the backend API
 * (_api). The toggle reads the VPN state to decide whether to connect or disconnect. Before
 * starting, connecting checks access, the selected server and its profile link, and each failure
 * is written to _notice and re-rendered. Several click handlers are async void wrappers that await
 * Task-returning methods.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace TelriVex.Windows
{
    internal sealed partial class MainWindow : Window
    {
        private async void OnConnectToggle(object sender, MouseButtonEventArgs args)
        {
            args.Handled = true;
            // Clicks are ignored while disconnecting. Connected or Connecting leads to a
            // disconnect, and any other state leads to a connect attempt.
            if (_vpn.State == VpnState.Disconnecting)
            {
                return;
            }

            if (_vpn.State == VpnState.Connected || _vpn.State == VpnState.Connecting)
            {
                await DisconnectAsync();
            }
            else
            {
                await ConnectAsync();
            }
        }

        private async Task ConnectAsync()
        {
            // Without active access the user is sent to the subscription screen. The notice text
            // depends on whether the traffic limit was exceeded.
            if (!_store.State.User.VpnAccessActive)
            {
                _notice = _store.State.User.TrafficExceeded ? "Лимит трафика исчерпан. Пополните трафик или выберите новый тариф." : "Для подключения нужна активная подписка или пробный период.";
                SwitchScreen(AppScreen.Subscription);
                return;
            }

            ServerProfile selectedServer = _store.SelectedServer();
            if (selectedServer == null)
            {
                _notice = "Список серверов пока пуст. Обновите данные.";
                Render();
                return;
            }

            // The normalized link is written back into the profile before the missing-link check,
            // so the check and StartAsync both see the normalized value.
            selectedServer.ProfileLink = BackendApi.NormalizeServerProfileLink(selectedServer.Id, selectedServer.ProfileLink);
            if (BackendApi.IsMissingServerProfile(selectedServer.ProfileLink))
            {
                _notice = "Для этого сервера пока нет ссылки подключения. Обновите список серверов.";
                Render();
                return;
            }

            // Clearing the notice first means an earlier message stays hidden unless StartAsync
            // throws.
            _notice = string.Empty;
            try
            {
                await _vpn.StartAsync(selectedServer);
            }
            catch (Exception ex)
            {
                _notice = ex.Message;
                Render();
            }
        }

        private async Task DisconnectAsync()
        {
            try
            {
                // Usage is captured both before and after stopping, and the store is saved only
                // after that. An exception from any of these steps becomes the notice.
                CaptureLiveTrafficUsage();
                await _vpn.StopAsync();
                CaptureLiveTrafficUsage();
                _store.Save();
            }
            catch (Exception ex)
            {
                _notice = ex.Message;
                Render();
            }
        }

        private async Task SelectServerAsync(ServerProfile server)
        {
            _store.SelectServer(server.Id);
            // The selection is stored even when disconnected. Only a connected session on a
            // different server is restarted on the new one, with usage captured first. An error
            // stays in the notice and is shown by the final Render.
            if (_vpn.State == VpnState.Connected && _vpn.ActiveServerId != server.Id)
            {
                try
                {
                    CaptureLiveTrafficUsage();
                    await _vpn.StartAsync(server);
                }
                catch (Exception ex)
                {
                    _notice = ex.Message;
                }
            }

            Render();
        }

        private async void AutoSelectFastestServerAsync()
        {
            // Servers with a ping of zero or less sort as int.MaxValue, so pings of 0, 40 and 25
            // pick the 25 ms server. An unmeasured server wins only when none has a positive ping.
            // An empty list returns without changing screens.
            ServerProfile fastest = _store.State.Servers.OrderBy(item => item.PingMs <= 0 ? int.MaxValue : item.PingMs).FirstOrDefault();
            if (fastest == null)
            {
                return;
            }

            await SelectServerAsync(fastest);
            SwitchScreen(AppScreen.Home);
        }

        private void OnFavoriteClick(ServerProfile server, RoutedEventArgs args)
        {
            args.Handled = true;
            _store.ToggleFavorite(server.Id);
            Render();
        }

        private async void OnServerRowClick(ServerProfile server, bool compact)
        {
            await SelectServerAsync(server);
            // In compact mode the current screen is kept after selecting.
            if (!compact)
            {
                SwitchScreen(AppScreen.Home);
            }
        }

        private async void OnRestorePurchasesClick()
        {
            await RestorePurchasesAsync();
        }

        private async void OnCheckPaymentClick()
        {
            await CheckMixedPaymentAsync(true);
        }

        private async void OnTelegramLinkClick()
        {
            await BeginTelegramLinkAsync();
        }

        private async void OnStartTrialClick()
        {
            await StartTrialAsync();
        }

        private async void OnPayClick()
        {
            await CreatePaymentAsync(_selectedPlanId);
        }

        private async void OnPayWithBonusClick()
        {
            await PayWithBonusAsync(_selectedPlanId);
        }

        private async Task StartTrialAsync()
        {
            _loading = true;
            Render();
            Exception error = null;
            try
            {
                UserProfile profile = await _api.StartTrialAsync(_store.Token);
                _store.UpdateUser(profile);
                await RefreshAccountAsync();
            }
            catch (Exception ex)
            {
                error = ex;
            }

            // ReconcileActiveAccessAsync runs only after an error. If it returns true, a failed
            // trial start is still reported as activated. _loading is reset on both paths.
            if (error == null || await ReconcileActiveAccessAsync())
            {
                _notice = "Пробный период активирован. Теперь можно подключаться.";
            }
            else
            {
                _notice = error.Message;
            }

            _loading = false;
            Render();
        }
    }
}
