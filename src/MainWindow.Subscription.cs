/*
 * Polls one pending payment order until the server reports success or cancellation, or the
 * attempts run out. On either outcome it records the payment, clears the pending order, picks the
 * traffic or subscription screen, sets a notice, then rebuilds and renders. The pending order and
 * plan ids live in _store.State, and _paymentPollingRunning keeps a second loop from starting.
 * Restoring purchases follows the same pattern: show progress, call the API, merge the user into
 * the store, then rebuild the shell.
 */
using System;
using System.Threading.Tasks;
using System.Windows;

namespace TelriVex.Windows
{
    internal sealed partial class MainWindow
    {
        private async void PollPendingPaymentAsync()
        {
            // Nothing is polled without a token and a pending order id, and only one loop runs at
            // a time.
            if (_previewMode || _paymentPollingRunning || string.IsNullOrWhiteSpace(_store.Token) || string.IsNullOrWhiteSpace(_store.State.PendingPaymentOrderId))
            {
                return;
            }
            _paymentPollingRunning = true;
            // Both ids are captured once, so changes to the stored pending state during the loop
            // do not redirect it.
            string orderId = _store.State.PendingPaymentOrderId;
            string planId = _store.State.PendingPaymentPlanId;
            try
            {
                // At most 90 attempts, mostly 2 seconds apart. When they run out, the pending
                // order is left set, so a later call can poll it again.
                for (int attempt = 0; attempt < 90 && !_exitRequested; attempt++)
                {
                    PaymentResult payment = null;
                    try
                    {
                        payment = await _api.GetPaymentAsync(_store.Token, orderId);
                    }
                    catch (Exception ex)
                    {
                        LogStore.Write("Не удалось проверить платёж " + orderId + ": " + ex.Message);
                    }
                    // A failed or empty request still uses up one attempt before the retry.
                    if (payment == null)
                    {
                        await Task.Delay(2000);
                        continue;
                    }
                    // This is checked again because an exit can be requested while the request is
                    // awaited.
                    if (_exitRequested)
                    {
                        return;
                    }
                    if (PaymentSucceeded(payment.Status))
                    {
                        bool refreshed = true;
                        try
                        {
                            await RefreshAccountAsync();
                        }
                        catch (Exception e)
                        {
                            LogStore.Write("Платёж подтверждён, но профиль ещё не обновлён: " + e.Message);
                            refreshed = false;
                        }
                        // A confirmed payment is not reported until the profile refresh succeeds.
                        // A failed refresh counts as another attempt.
                        if (!refreshed)
                        {
                            await Task.Delay(2000);
                            continue;
                        }
                        // A traffic payment needs only an active subscription. A plan payment also
                        // needs a non-empty CurrentPlanId, so a profile not yet updated keeps the
                        // loop waiting.
                        bool activated = IsTrafficPayment(planId) ? _store.State.User.SubscriptionActive : _store.State.User.SubscriptionActive && !string.IsNullOrWhiteSpace(_store.State.User.CurrentPlanId);
                        if (!activated)
                        {
                            LogStore.Write("Платёж подтверждён, но тариф ещё не записан в профиль: " + orderId);
                            await Task.Delay(2000);
                            continue;
                        }
                        _store.RecordPayment(orderId, planId, "SUCCESS");
                        ClearPendingPayment(orderId);
                        _screen = IsTrafficPayment(planId) ? AppScreen.Traffic : AppScreen.Subscription;
                        _notice = IsTrafficPayment(planId) ? "Оплата прошла успешно. Пакет трафика активирован." : "Оплата прошла успешно. Подписка активирована.";
                        BuildShell();
                        Render();
                        return;
                    }
                    if (PaymentCanceled(payment.Status))
                    {
                        // The server's own status string is recorded, not a fixed value.
                        _store.RecordPayment(orderId, planId, payment.Status);
                        ClearPendingPayment(orderId);
                        _screen = IsTrafficPayment(planId) ? AppScreen.Traffic : AppScreen.Subscription;
                        _notice = "Платёж отменён или не завершён.";
                        BuildShell();
                        Render();
                        return;
                    }
                    // Any other status means the payment is still in progress.
                    await Task.Delay(2000);
                }
            }
            finally
            {
                // This runs on every exit path, including the early returns, so polling can start
                // again.
                _paymentPollingRunning = false;
            }
        }

        private async Task RestorePurchasesAsync()
        {
            // The progress notice is rendered before the await, so the user sees it during the
            // request.
            _loading = true;
            _notice = "Проверяем оплату в платёжной системе...";
            Render();
            try
            {
                PurchaseRestoreResult result = await RestorePurchasesCoreAsync();
                // A successful call always lands on the subscription screen. The notice reports an
                // active subscription, a sync still pending, or nothing found, in that order of
                // priority.
                _screen = AppScreen.Subscription;
                if (result.User != null && result.User.SubscriptionActive)
                {
                    _notice = "Покупка восстановлена. Подписка активна.";
                }
                else if (result.PaymentSyncPending)
                {
                    _notice = "Оплата найдена, но платёжная система пока недоступна. Проверка продолжится автоматически.";
                }
                else
                {
                    _notice = "Подтверждённая покупка для этого устройства пока не найдена.";
                }
            }
            catch (Exception ex)
            {
                _notice = "Не удалось восстановить покупку: " + ex.Message;
            }
            finally
            {
                // Loading is cleared and the shell rebuilt whether the restore succeeded or threw.
                _loading = false;
                BuildShell();
                Render();
            }
        }

        private async Task<PurchaseRestoreResult> RestorePurchasesCoreAsync()
        {
            // Traffic is merged into the returned user before it is stored. The result is returned
            // even when it carries no user.
            PurchaseRestoreResult result = await _api.RestorePurchasesAsync(_store.Token);
            if (result.User != null)
            {
                MergeAccountTraffic(result.User);
                _store.UpdateUser(result.User);
            }
            return result;
        }

        private async void PaySelectedTrafficPlan()
        {
            // The currently selected traffic plan id is passed on as it stands.
            await CreatePaymentAsync(_selectedTrafficPlanId);
        }

        private async void PaySelectedTrafficPlanWithBonus()
        {
            await PayWithBonusAsync(_selectedTrafficPlanId);
        }
    }
}
