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

        async System.Threading.Tasks.Task StartTrialAsync()
        {
            _loading=true;Render();
            Exception failure=null;
            // An error from starting the trial or refreshing the account is stored instead of
            // shown right away, so the account can be checked again first.
            try{_store.UpdateUser(await _api.StartTrialAsync(_store.Token));await RefreshAccountAsync();}catch(Exception ex){failure=ex;}
            // A failed call still counts as success if the re-read account is active. This covers
            // a request that succeeded on the server but whose response was lost.
            if(failure==null||await ReconcileActiveAccessAsync())_notice="Пробный период активирован. Теперь можно подключаться.";
            else _notice=failure.Message;
            _loading=false;Render();
        }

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

        async System.Threading.Tasks.Task SelectPlanAsync(string planId)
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
                    ? AppScreen.TrafficManagement
                    : AppScreen.Dashboard;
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

        /// <summary>
        /// An existing mixed payment always takes priority: the click resumes checking it. The
        /// bonus used is min(price, balance); for a price of 300 and a balance of 120 that is 120,
        /// leaving 180 for the card. A bonus of 0 does nothing, and a bonus equal to the price
        /// falls through to the full-bonus path.
        /// </summary>
        async Task PayWithBonusAsync(string planId){if(_bonusPaymentBusy)return;if(_store.State.PendingMixedPayment!=null){await CheckMixedPaymentAsync(true);return;}var p=Plans.Concat(TrafficPlans).FirstOrDefault(i=>i.Id==planId);if(p==null)return;var bonus=Math.Min(p.PriceRUB,_store.State.User.BonusBalanceRUB);if(bonus<=0)return;if(bonus<p.PriceRUB){if(MessageBox.Show("Стоимость: "+p.PriceRUB+" ₽.\nБонусами: "+bonus+" ₽.\nДоплатить: "+(p.PriceRUB-bonus)+" ₽.\n\nБонусы будут зарезервированы за счётом. Покупка появится после доплаты. При подтверждённой отмене счёта бонусы вернутся.","Бонусы + доплата",MessageBoxButton.YesNo,MessageBoxImage.Question)!=MessageBoxResult.Yes)return;
                // The request key is created once and saved with the request, so every later check
                // sends the same key.
                var state=_store.State;state.PendingMixedPayment=new MixedPaymentRequest{PlanId=p.Id,Price=p.PriceRUB,Bonus=bonus,RequestKey=Guid.NewGuid().ToString("N")};_store.Save();await CheckMixedPaymentAsync(true);return;}
            _bonusPaymentBusy=true;
            if(MessageBox.Show("Списать "+p.PriceRUB+" ₽ бонусами?\nДеньги с карты не списываются.","Оплата бонусами",MessageBoxButton.YesNo,MessageBoxImage.Question)!=MessageBoxResult.Yes){_bonusPaymentBusy=false;return;}
            try{
                if(_store.State.PendingBonusRequests==null)_store.State.PendingBonusRequests=new Dictionary<string,string>();
                // Keeping one key per plan means a retry after a timeout reuses it. It is removed
                // only on success or on price_changed and insufficient_bonus; any other error
                // keeps it.
                string requestKey;if(!_store.State.PendingBonusRequests.TryGetValue(p.Id,out requestKey)){requestKey=Guid.NewGuid().ToString("N");_store.State.PendingBonusRequests[p.Id]=requestKey;_store.Save();}
                var userAfterPayment=await _api.PayWithBonusAsync(_store.Token,p.Id,requestKey,p.PriceRUB);
                _store.State.PendingBonusRequests.Remove(p.Id);
                _store.UpdateUser(userAfterPayment);
                _screen = IsTrafficPayment(p.Id)?AppScreen.TrafficManagement:AppScreen.Dashboard;
                _notice="Бонусы списаны, покупка активирована.";
            }catch(Exception ex){var e=ex as ApiException;if(e!=null&&(e.ErrorCode=="price_changed"||e.ErrorCode=="insufficient_bonus")){_store.State.PendingBonusRequests.Remove(p.Id);_store.Save();}_notice=ex.Message;}finally{_bonusPaymentBusy=false;}Render();}

        async System.Threading.Tasks.Task CheckMixedPaymentAsync(bool openCheckout)
        {
            var state=_store.State;
            var pending=state.PendingMixedPayment;
            // Nothing runs in preview mode.
            if(_bonusPaymentBusy||pending==null||_previewMode)return;
            _bonusPaymentBusy=true;
            try{
                PaymentResult result;
                // Once an order id is known, the order is only polled. A new mixed order is
                // created only when no id has been stored yet.
                if(!string.IsNullOrWhiteSpace(pending.OrderId))
                    result=await _api.GetPaymentAsync(_store.Token,pending.OrderId);
                else
                    result=await _api.CreateMixedPaymentAsync(_store.Token,pending);
                if(string.IsNullOrWhiteSpace(result.OrderId))throw new InvalidOperationException("Не удалось получить номер заказа. Повторите проверку доплаты.");
                // The order id is saved right away, so later checks poll the same order instead of
                // creating another.
                pending.OrderId=result.OrderId;
                _store.Save();
                if(result.User!=null)_store.UpdateUser(result.User);
                // Both success and cancellation end the mixed request. The account is then
                // refreshed to show the purchase or the returned bonuses.
                if(PaymentSucceeded(result.Status)||PaymentCanceled(result.Status)){
                    _store.RecordPayment(result.OrderId,pending.PlanId,result.Status);
                    _store.State.PendingMixedPayment=null;
                    _store.Save();
                    await RefreshAccountAsync();
                    _notice=PaymentSucceeded(result.Status)?"Доплата подтверждена. Покупка активирована.":"Счёт закрыт. Проверьте доступный бонусный баланс.";
                }else{
                    // For a price of 300 with 120 in bonuses, this shows 180 ₽ to pay.
                    _notice="Доплата: "+(pending.Price-pending.Bonus)+" ₽. Бонусы зарезервированы: "+pending.Bonus+" ₽. Заказ: "+pending.OrderId;
                    if(openCheckout&&!string.IsNullOrWhiteSpace(result.CheckoutUrl))OpenUrl(result.CheckoutUrl);
                    else if(openCheckout)_notice+="\nСсылка ещё не получена. Не создавайте повторную оплату. Повторите проверку или сообщите номер заказа поддержке.";
                }
            }catch(Exception ex){var api=ex as ApiException;if(api!=null&&(api.ErrorCode=="price_changed"||api.ErrorCode=="insufficient_bonus"||api.ErrorCode=="mixed_unavailable"||api.ErrorCode=="subscription_required")){_store.State.PendingMixedPayment=null;_store.Save();}_notice=ex.Message;}finally{_bonusPaymentBusy=false;Render();}
        }
    }
}
