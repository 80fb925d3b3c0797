/*
 * Drives three account flows in the main window, all reporting through `_notice` or the dialog's
 * error label and `Render`. The unified sign-in or link dialog moves through three button presses,
 * tracked by `secret` and `approved`. Messenger linking is split into starting a link token, which
 * is persisted in the store state, and checking or completing it later. A pending payment is
 * polled until it succeeds, fails or the attempts run out. Purchase restore shows a progress
 * notice, then one of three outcomes. The flags `_telegramLinkBusy` and `_paymentPollingRunning`
 * stop each flow from overlapping itself.
 */
using System;
using System.Net.Http;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace TelriVex.Windows
{
    internal sealed partial class MainWindow : Window
    {
        private sealed partial class UnifiedAuthDialogState
        {
            // Авторизация
            internal async void StartAuth()
            {
                // The button stays disabled for the whole request and is re-enabled in `finally`,
                // so a double click cannot send the same step twice; the old error is cleared
                // first.
                action.IsEnabled = false; errorLabel.Text = string.Empty;
                try
                {
                    // When linking, the session captured as `originSession` must still be the
                    // current token, otherwise the link would attach to whichever account is
                    // signed in now.
                    if (linking && originSession != up._store.Token) throw new InvalidOperationException("Аккаунт изменился. Начните привязку заново.");
                    // The press is routed by state: no `secret` means start the request, a
                    // `secret` without approval means check it, and an approved `secret` means
                    // complete.
                    if (string.IsNullOrEmpty(secret))
                    {
                        // The route is "link" when linking and `FamilyStart` otherwise; the
                        // trimmed input is sent as the e-mail even for the messenger method.
                        var start = await up._api.UnifiedAuthAsync(linking ? "link" : FamilyStart, originSession, new { method, email = input.Text.Trim() });
                        secret = Convert.ToString(start["token"]);
                        // The messenger method opens the returned URL, while e-mail clears the
                        // input so the same box can take the code from the letter.
                        if (method == "telegram") OpenUrl(Convert.ToString(start["url"]));
                        else
                        {
                            input.Text = string.Empty; note.Text = "Введите код из письма. Проверьте также папку «Спам».";
                        }
                        action.Content = "Проверить";
                    }
                    else if (!approved)
                    {
                        // E-mail sends the typed code to "email/verify", and the messenger method
                        // asks "status"; both identify the request only by `secret`, with an empty
                        // session.
                        var check = await up._api.UnifiedAuthAsync(method == "email" ? "email/verify" : "status", string.Empty, new { token = secret, code = input.Text.Trim() });
                        // Returning here keeps `secret`, so the next press repeats the check, and
                        // `finally` still re-enables the button.
                        if (!Convert.ToBoolean(check["approved"])) { errorLabel.Text = "Сначала подтвердите запрос в боте."; return; }
                        // The input is hidden because the final step needs only confirmation of
                        // the shown identity.
                        approved = true; input.Visibility = Visibility.Collapsed;
                        note.Text = "Аккаунт: " + Convert.ToString(check["identity"]) + (linking ? "\nСвязать его с текущим аккаунтом? Подписки и бонусы будут объединены. При конфликте потребуется поддержка." : "\nПроверьте, что это ваш аккаунт, и продолжите вход.");
                        action.Content = "Продолжить";
                    }
                    else
                    {
                        // Completion uses the original session with `secret`, and the returned
                        // result replaces the stored session.
                        var result = await up._api.CompleteUnifiedAuthAsync(originSession, secret);
                        up._store.SetSession(result);
                        up._identityReauthRequired = false;
                        // The traffic tracker restarts from the server's total, or 0 when the
                        // result carries no user.
                        up._trafficUsageTracker.ResetToServerTotal(result.User == null ? 0 : result.User.TrafficUsedBytes);
                        dialog.Close();
                        await up.RefreshAccountAsync();
                        up.BuildShell(); up.Render();
                    }
                }
                catch (Exception error) { errorLabel.Text = error.Message; }
                finally { action.IsEnabled = true; }
            }
        }

        /// <summary>
        /// Fire-and-forget check of a pending link; it quietly returns when a link call is already
        /// running, in preview mode, without a session or without a pending token.
        /// </summary>
        private async void CheckTelegramLinkAsync(bool showWaiting)
        {
            if (_telegramLinkBusy || _previewMode || string.IsNullOrWhiteSpace(_store.Token) || string.IsNullOrWhiteSpace(_store.State.PendingTelegramLinkToken)) return;
            _telegramLinkBusy = true;
            // The token is copied before any await, so the calls below all use the same value.
            var token = _store.State.PendingTelegramLinkToken;
            try
            {
                var result = await _api.TelegramLinkAsync(_store.Token, token);
                // "complete" goes straight to completion, "approved" first asks the user with a
                // Yes/No box, and any other status completes nothing.
                var approved = result.Status == "complete";
                if (result.Status == "approved")
                {
                    var account = !string.IsNullOrWhiteSpace(result.TelegramUsername) ? "@" + result.TelegramUsername : result.TelegramId.ToString();
                    approved = MessageBox.Show(
                        "Telegram: " + account + "\n\nБонусные балансы объединятся. Оставшиеся оплаченные сроки сохранятся последовательно: сначала подписка приложения, затем подписка бота. После привязки обновите VPN-подключение.",
                        "Связать аккаунты?",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Question) == MessageBoxResult.Yes;
                }
                // After completion the pending token is cleared and the account refreshed, so a
                // later check does not try the same token again.
                if (approved)
                {
                    var user = await _api.CompleteTelegramLinkAsync(_store.Token, token);
                    _store.State.PendingTelegramLinkToken = string.Empty;
                    _store.UpdateUser(user);
                    await RefreshAccountAsync();
                    _notice = "Аккаунты связаны. Обновите VPN-подключение.";
                }
                else if (showWaiting && result.Status == "waiting")
                {
                    _notice = "Сначала подтвердите Telegram в боте, затем вернитесь в приложение.";
                    OpenUrl("https://t.me/example_link_robot?start=link_" + token);
                }
            }
            catch (Exception error)
            {
                // Only "link_expired" and "link_owner" drop and save the pending token; other
                // errors keep it, so a later check can retry.
                if (error is ApiException apiError && (apiError.ErrorCode == "link_expired" || apiError.ErrorCode == "link_owner"))
                {
                    _store.State.PendingTelegramLinkToken = string.Empty;
                    _store.Save();
                }
                _notice = error.Message;
            }
            finally { _telegramLinkBusy = false; Render(); }
        }

        /// <summary>
        /// If a token is pending, it is rechecked; if the user already has a messenger id, the bot
        /// is just opened; otherwise a new link token is requested.
        /// </summary>
        private async Task BeginTelegramLinkAsync()
        {
            if (_telegramLinkBusy || _previewMode) return;
            if (!string.IsNullOrWhiteSpace(_store.State.PendingTelegramLinkToken)) { CheckTelegramLinkAsync(true); return; }
            if (_store.State.User.TelegramId > 0) { OpenUrl("https://t.me/example_link_robot"); return; }
            _telegramLinkBusy = true;
            try
            {
                var result = await _api.TelegramLinkAsync(_store.Token, "");
                // The token must be exactly 32 lowercase hex characters, because it is put into
                // the bot start parameter.
                if (result.Token == null || !Regex.IsMatch(result.Token, "^[0-9a-f]{32}$")) throw new InvalidOperationException("Не удалось создать привязку.");
                // The token is saved before the bot opens, so `CheckTelegramLinkAsync` can find it
                // later.
                _store.State.PendingTelegramLinkToken = result.Token; _store.Save();
                OpenUrl("https://t.me/example_link_robot?start=link_" + result.Token);
                _notice = "Подтвердите Telegram в боте, затем вернитесь в приложение.";
            }
            catch (Exception error) { _notice = error.Message; }
            finally { _telegramLinkBusy = false; Render(); }
        }

        /// <summary>
        /// Polls the saved order up to 90 times with 2-second pauses, stopping early when the app
        /// exits; if attempts run out, the pending order stays stored for another call.
        /// </summary>
        private async void StartPendingPaymentRefresh()
        {
            if (_previewMode || _paymentPollingRunning || string.IsNullOrWhiteSpace(_store.Token) || string.IsNullOrWhiteSpace(_store.State.PendingPaymentOrderId)) return;
            _paymentPollingRunning = true;
            // Order and plan ids are copied so that clearing the stored ones later does not change
            // this loop.
            var orderId = _store.State.PendingPaymentOrderId;
            var planId = _store.State.PendingPaymentPlanId;
            try
            {
                for (var attempt = 0; attempt < 90 && !_exitRequested; attempt++)
                {
                    PaymentResult result = null;
                    try
                    {
                        result = await _api.GetPaymentAsync(_store.Token, orderId);
                    }
                    catch (Exception error)
                    {
                        // A failed request is only logged; it uses up an attempt and waits like
                        // any other.
                        LogStore.Write("Не удалось проверить платёж " + orderId + ": " + error.Message);
                    }

                    if (result == null) { await Task.Delay(2000); continue; }
                    // The exit flag is checked again because it may have been set during the
                    // request.
                    if (_exitRequested) break;
                    if (PaymentSucceeded(result.Status))
                    {
                        var confirmed = false;
                        try
                        {
                            await RefreshAccountAsync();
                            confirmed = true;
                        }
                        catch (Exception error)
                        {
                            LogStore.Write("Платёж подтверждён, но профиль ещё не обновлён: " + error.Message);
                        }

                        // A failed profile refresh counts as an attempt and retries, so success is
                        // never reported without fresh account data.
                        if (!confirmed) { await Task.Delay(2000); continue; }
                        // A traffic pack needs only an active subscription, while a plan payment
                        // also needs a non-empty current plan id.
                        var paymentApplied = IsTrafficPayment(planId) ? _store.State.User.SubscriptionActive
                            : _store.State.User.SubscriptionActive && !string.IsNullOrWhiteSpace(_store.State.User.CurrentPlanId);
                        if (!paymentApplied)
                        {
                            // A slow backend may confirm the payment before the subscription row is observable.
                            LogStore.Write("Платёж подтверждён, но тариф ещё не записан в профиль: " + orderId);
                            await Task.Delay(2000);
                            continue;
                        }

                        // The payment is recorded before the pending order is cleared and the
                        // matching screen is shown.
                        _store.RecordPayment(orderId, planId, "SUCCESS");
                        ClearPendingPayment(orderId);
                        _screen = IsTrafficPayment(planId) ? AppScreen.Traffic : AppScreen.Subscription;
                        _notice = IsTrafficPayment(planId) ? "Оплата прошла успешно. Пакет трафика активирован." : "Оплата прошла успешно. Подписка активирована.";
                        BuildShell(); Render();
                        return;
                    }
                    if (PaymentCanceled(result.Status))
                    {
                        // The actual cancel or failure status is recorded, not a fixed value.
                        _store.RecordPayment(orderId, planId, result.Status);
                        ClearPendingPayment(orderId);
                        _screen = IsTrafficPayment(planId) ? AppScreen.Traffic : AppScreen.Subscription;
                        _notice = "Платёж отменён или не завершён.";
                        BuildShell(); Render();
                        return;
                    }
                    // Any other status, such as still in progress, waits and polls again.
                    await Task.Delay(2000);
                }
            }
            finally { _paymentPollingRunning = false; }
        }

        private async Task RestorePurchases()
        {
            // The progress notice is rendered before the await; `finally` clears `_loading` and
            // rebuilds the shell whatever the outcome.
            _loading = true;
            _notice = "Проверяем оплату в платёжной системе...";
            Render();
            try
            {
                var result = await RestorePurchasesCoreAsync();
                _screen = AppScreen.Subscription;
                // An active subscription takes priority over a pending payment sync; with neither,
                // no purchase was found.
                if (result.User != null && result.User.SubscriptionActive) _notice = "Покупка восстановлена. Подписка активна.";
                else if (result.PaymentSyncPending) _notice = "Оплата найдена, но платёжная система пока недоступна. Проверка продолжится автоматически.";
                else _notice = "Подтверждённая покупка для этого устройства пока не найдена.";
            }
            catch (Exception error) { _notice = "Не удалось восстановить покупку: " + error.Message; }
            finally { _loading = false; BuildShell(); Render(); }
        }
    }
}
