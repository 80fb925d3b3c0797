/*
 * Runs the main window's background refreshes and user actions against the local store, the
 * backend API and the VPN controller. Ping refresh measures every stored server in parallel and
 * writes each result back by server id. Traffic sync and device login pull account data and move
 * traffic usage onto the server's figure. Connect paths refuse to start without VPN access or a
 * usable profile link, and stop or switch paths record live traffic before the VPN changes. The
 * click handlers are async void wrappers around task-returning flows.
 */
using Microsoft.Win32;
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Effects;

namespace TelriVex.Windows;

internal sealed partial class MainWindow : Window
{
    private async void RefreshServerPingsAsync()
    {
        // The running flag keeps refreshes from overlapping, and preview mode or an empty server
        // list skips the network work.
        if (_previewMode || _pingRefreshRunning || _store.State.Servers.Count == 0) return;
        _pingRefreshRunning = true;
        try
        {
            // The array snapshot gives the awaited measurements a fixed list even if the store's
            // list changes in the meantime.
            var servers = _store.State.Servers.ToArray();
            // Task.WhenAll returns results in input order, so pings[index] belongs to
            // servers[index].
            var pings = await Task.WhenAll(servers.Select(ServerPingService.MeasureAsync));
            for (var index = 0; index < servers.Length; index++)
            {
                var server = servers[index];
                // The match is looked up by Id in the current state, so a server removed during
                // the await is skipped.
                var current = _store.State.Servers.FirstOrDefault(item => item.Id == server.Id);
                if (current != null) current.PingMs = pings[index];
            }
            _store.Save();
            // Only screens that display pings are redrawn.
            if (_screen is AppScreen.Home or AppScreen.Servers) Render();
        }
        catch (Exception error)
        {
            LogStore.Write($"Не удалось обновить пинги серверов: {error.Message}");
        }
        finally
        {
            // Clearing the flag in finally means a failed refresh does not block later ones.
            _pingRefreshRunning = false;
        }
    }

    private async void RefreshTrafficFromAccountAsync()
    {
        _trafficAccountSyncRunning = true;
        // The next sync is scheduled before the request, so it stays two minutes out even if this
        // call fails.
        _nextTrafficAccountSyncUtc = DateTime.UtcNow.AddMinutes(2);
        try
        {
            var latest = await MeWithSessionRecoveryAsync(TrafficSyncTimeout);
            MergeAccountTraffic(latest);
            _store.UpdateUser(latest);
            UpdateTrafficUsageViews();
        }
        catch (Exception error)
        {
            // Failures are only logged and never shown as a notice.
            LogStore.Write($"Не удалось обновить расход трафика: {error.Message}");
        }
        finally
        {
            _trafficAccountSyncRunning = false;
        }
    }

    private async Task LoginWithDeviceAsync()
    {
        _loading = true;
        _notice = string.Empty;
        Render();
        try
        {
            var result = await _api.DeviceLoginAsync(_store.GetDeviceId(), _store.GetDeviceName());
            _store.SetSession(result);
            // If the session carries no user, the tracker resets to 0 bytes.
            _trafficUsageTracker.ResetToServerTotal(result.User == null ? 0L : result.User.TrafficUsedBytes);
            await RefreshAccountAsync();
        }
        catch (Exception error)
        {
            _notice = error.Message;
        }
        finally
        {
            _loading = false;
            // The shell is rebuilt in finally so it reflects the new session or the error either
            // way.
            BuildShell();
            Render();
        }
    }

    private async void OnConnectionButtonMouseDown(object sender, MouseButtonEventArgs args)
    {
        args.Handled = true;
        // Clicks during Disconnecting are ignored, Connected or Connecting leads to a disconnect,
        // and any other state connects.
        if (_vpn.State == VpnState.Disconnecting) return;
        if (_vpn.State == VpnState.Connected || _vpn.State == VpnState.Connecting)
        {
            await DisconnectAsync();
        }
        else
        {
            await ConnectAsync();
        }
    }

    private async Task ConnectSelectedAsync()
    {
        // Without access, TrafficExceeded chooses which notice to show, and the user is sent to
        // the subscription screen instead of connecting.
        if (!_store.State.User.VpnAccessActive)
        {
            _notice = _store.State.User.TrafficExceeded
                ? "Лимит трафика исчерпан. Пополните трафик или выберите новый тариф."
                : "Для подключения нужна активная подписка или пробный период.";
            SwitchScreen(AppScreen.Subscription);
            return;
        }
        var target = SelectedConnectionProfile();
        if (target == null) { _notice = "Список серверов пока пуст. Обновите данные."; Render(); return; }
        // The normalized link is written back to the profile before it is checked for absence.
        target.ProfileLink = BackendApi.NormalizeServerProfileLink(target.Id, target.ProfileLink);
        if (BackendApi.IsMissingServerProfile(target.ProfileLink))
        {
            _notice = "Для этого сервера пока нет ссылки подключения. Обновите список серверов.";
            Render();
            return;
        }
        _notice = string.Empty;
        try { await _vpn.StartAsync(target); } catch (Exception error) { _notice = error.Message; Render(); }
    }

    private async Task StopAsync()
    {
        // Usage is captured before and after the stop so traffic up to shutdown is counted before
        // saving.
        try { CaptureLiveTrafficUsage(); await _vpn.StopAsync(); CaptureLiveTrafficUsage(); _store.Save(); } catch (Exception error) { _notice = error.Message; Render(); }
    }

    private async void OnRestorePurchasesClick(object sender, RoutedEventArgs args)
    {
        await RestorePurchasesAsync();
    }

    private async void OnCheckPaymentClick(object sender, RoutedEventArgs args)
    {
        await CheckMixedPaymentAsync(true);
    }

    private async void OnLinkTelegramClick(object sender, RoutedEventArgs args)
    {
        await BeginTelegramLinkAsync();
    }

    private async void OnStartTrialClick(object sender, RoutedEventArgs args)
    {
        await StartTrialAsync();
    }

    private async void OnPayClick(object sender, RoutedEventArgs args)
    {
        await CreatePaymentAsync(_selectedPlanId);
    }
}
