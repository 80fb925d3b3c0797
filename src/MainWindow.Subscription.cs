using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;

namespace TelriVex.Windows
{
    internal sealed partial class MainWindow
    {
        /// <summary>
        /// Polls every 2 seconds for at most 90 attempts, about three minutes plus request time,
        /// and stops early on exit.
        /// </summary>
        private async void PollPendingPaymentAsync()
        {
            if (this._previewMode || this._paymentPollingRunning || string.IsNullOrWhiteSpace(this._store.Token) || string.IsNullOrWhiteSpace(this._store.State.PendingPaymentOrderId))
            {
                return;
            }
            this._paymentPollingRunning = true;
            // The order and plan are copied so that a later payment that replaces the pending one
            // does not change this loop.
            string orderId = this._store.State.PendingPaymentOrderId;
            string planId = this._store.State.PendingPaymentPlanId;
            try
            {
                for (int attempt = 0; attempt < 90 && !this._exitRequested; attempt++)
                {
                    PaymentResult payment = null;
                    try
                    {
                        payment = await this._api.GetPaymentAsync(this._store.Token, orderId);
                    }
                    catch (Exception b)
                    {
                        LogStore.Write("Не удалось проверить платёж " + orderId + ": " + b.Message);
                    }
                    // A failed request counts as an attempt and waits like a pending status, so
                    // network errors cannot spin the loop.
                    if (payment == null)
                    {
                        await Task.Delay(2000);
                        continue;
                    }
                    if (this._exitRequested)
                    {
                        return;
                    }
                    if (MainWindow.PaymentSucceeded(payment.Status))
                    {
                        bool refreshed = true;
                        try
                        {
                            await this.RefreshAccountAsync();
                        }
                        catch (Exception e)
                        {
                            LogStore.Write("Платёж подтверждён, но профиль ещё не обновлён: " + e.Message);
                            refreshed = false;
                        }
                        // The payment counts as done only once the profile reflects it; until then
                        // the loop keeps polling, using up attempts.
                        if (!refreshed)
                        {
                            await Task.Delay(2000);
                            continue;
                        }
                        // A traffic pack needs only an active subscription; a plan also needs a
                        // current plan id in the profile.
                        bool activated = MainWindow.IsTrafficPayment(planId) ? this._store.State.User.SubscriptionActive : this._store.State.User.SubscriptionActive && !string.IsNullOrWhiteSpace(this._store.State.User.CurrentPlanId);
                        if (!activated)
                        {
                            LogStore.Write("Платёж подтверждён, но тариф ещё не записан в профиль: " + orderId);
                            await Task.Delay(2000);
                            continue;
                        }
                        // The result is recorded before the pending order is cleared, so the
                        // outcome is kept even if clearing ends the retries.
                        this._store.RecordPayment(orderId, planId, "SUCCESS");
                        this.ClearPendingPayment(orderId);
                        this._screen = (MainWindow.IsTrafficPayment(planId) ? AppScreen.Traffic : AppScreen.Subscription);
                        this._notice = (MainWindow.IsTrafficPayment(planId) ? "Оплата прошла успешно. Пакет трафика активирован." : "Оплата прошла успешно. Подписка активирована.");
                        this.BuildShell();
                        this.Render();
                        return;
                    }
                    if (MainWindow.PaymentCanceled(payment.Status))
                    {
                        this._store.RecordPayment(orderId, planId, payment.Status);
                        this.ClearPendingPayment(orderId);
                        this._screen = (MainWindow.IsTrafficPayment(planId) ? AppScreen.Traffic : AppScreen.Subscription);
                        this._notice = "Платёж отменён или не завершён.";
                        this.BuildShell();
                        this.Render();
                        return;
                    }
                    await Task.Delay(2000);
                }
            }
            finally
            {
                this._paymentPollingRunning = false;
            }
        }

        private async Task RestorePurchasesAsync()
        {
            this._loading = true;
            this._notice = "Проверяем оплату в платёжной системе...";
            this.Render();
            try
            {
                PurchaseRestoreResult result = await this.RestorePurchasesCoreAsync();
                this._screen = AppScreen.Subscription;
                // An active subscription takes priority over a pending sync flag when the notice
                // is chosen.
                if (result.User != null && result.User.SubscriptionActive)
                {
                    this._notice = "Покупка восстановлена. Подписка активна.";
                }
                else if (result.PaymentSyncPending)
                {
                    this._notice = "Оплата найдена, но платёжная система пока недоступна. Проверка продолжится автоматически.";
                }
                else
                {
                    this._notice = "Подтверждённая покупка для этого устройства пока не найдена.";
                }
            }
            catch (Exception b)
            {
                this._notice = "Не удалось восстановить покупку: " + b.Message;
            }
            finally
            {
                this._loading = false;
                this.BuildShell();
                this.Render();
            }
        }

        private async Task<PurchaseRestoreResult> RestorePurchasesCoreAsync()
        {
            PurchaseRestoreResult result = await this._api.RestorePurchasesAsync(this._store.Token);
            if (result.User != null)
            {
                // Traffic is merged into the returned profile before it is stored.
                this.MergeAccountTraffic(result.User);
                this._store.UpdateUser(result.User);
            }
            return result;
        }

        /// <summary>
        /// Async void UI entry point; the plan id is read when the handler runs, not when the
        /// payment finishes.
        /// </summary>
        private async void PaySelectedTrafficPlan()
        {
            await this.CreatePaymentAsync(this._selectedTrafficPlanId);
        }

        private async void PaySelectedTrafficPlanWithBonus()
        {
            await this.PayWithBonusAsync(this._selectedTrafficPlanId);
        }
    }
}
