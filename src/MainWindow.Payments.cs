/*
 * Runs the purchase flows behind the main window: starting the trial, card checkout through an
 * external page, full payment with bonuses, and bonus payment with a card top-up. Progress that
 * must survive a restart, such as pending order ids and request keys, is kept in _store.State and
 * saved as soon as it changes. The _bonusPaymentBusy flag is shared by both bonus paths and keeps
 * a second bonus or mixed-payment call from starting while one is still running. Each flow ends by
 * setting _notice and calling Render.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace TelriVex.Windows
{
    internal sealed partial class MainWindow : Window
    {
        /// <summary>
        /// async void lets this run as a plain UI handler. It pays for the plan that
        /// _selectedPlanId holds at the moment of the call.
        /// </summary>
        async void PayWithBonus(){await PayWithBonusAsync(_selectedPlanId);}

        async Task<bool> ReconcileActiveAccessAsync()
        {
            await Task.Delay(700);
            try{
                var user=await MeWithSessionRecoveryAsync(RoutineSyncTimeout);_store.UpdateUser(user);
                // Both flags must be true. Any error is logged and returns false, so the caller
                // shows the original failure.
                return user.SubscriptionActive&&user.VpnAccessActive;
            }catch(Exception ex){LogStore.Write("Не удалось сверить пробный период: "+ex.Message);return false;}
        }

        async Task SelectPlanAsync(string planId)
        {
            try
            {
                PaymentResult result = await _api.CreatePaymentAsync(_store.Token, planId);
                // Both the checkout URL and the order id are checked before anything is stored, so
                // a bad response leaves no pending payment behind.
                if (string.IsNullOrWhiteSpace(result.CheckoutUrl))
                    throw new InvalidOperationException("Сервер не вернул ссылку оплаты.");
                if (string.IsNullOrWhiteSpace(result.OrderId))
                    throw new InvalidOperationException("Сервер не вернул номер платежа.");
                // The pending order is saved before the page opens, so status refreshes can track
                // it.
                _store.State.PendingPaymentOrderId = result.OrderId;
                _store.State.PendingPaymentPlanId = planId ?? string.Empty;
                _store.State.PendingPaymentCreatedUtc = DateTime.UtcNow;
                _store.RecordPayment(
                    result.OrderId,
                    planId,
                    result.Status);
                _store.Save();
                _screen = IsTrafficPayment(planId)
                    ? AppScreen.Traffic
                    : AppScreen.PlanDetails;
                _notice = "Страница оплаты открыта. Статус обновится автоматически.";
                BuildShell(); Render();
                // If the page cannot be opened, the order is marked open_failed and pending is
                // cleared. The throw then sends control to the catch block, which replaces the
                // notice set earlier.
                if(!OpenUrl(result.CheckoutUrl))
                {
                    _store.RecordPayment(result.OrderId, planId, "open_failed");
                    ClearPendingPayment(result.OrderId);
                    throw new InvalidOperationException("Не удалось открыть страницу оплаты.");
                }
                StartPendingPaymentRefresh();
            }
            catch (Exception ex)
            {
                _notice = ex.Message;
                Render();
            }
        }
    }
}
