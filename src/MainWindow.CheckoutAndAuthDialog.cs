/*
 * Runs the purchase flows for a plan or traffic package (card checkout, full bonus payment, and
 * bonus plus card top-up) and a modal dialog that signs in or links an account by Telegram or
 * email. Each flow calls the API with the stored token and keeps pending state in _store.State,
 * saving it so an interrupted flow can be resumed or retried with the same request key. Each flow
 * then sets _notice and re-renders. The bonus and mixed flows share the _bonusPaymentBusy flag, so
 * only one of them talks to the server at a time. The auth dialog moves forward one step per
 * click: start, check approval, complete the session.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace TelriVex.Windows
{
    internal sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Waits 700 ms, then re-reads the user with session recovery and stores it. Returns true
        /// only when both the subscription and VPN access are active. Any exception is logged and
        /// returned as false, so a failed check looks the same as a trial that is not yet active.
        /// </summary>
        private async Task<bool> RefreshPendingTrialAsync()
        {
            try
            {
                await Task.Delay(700).ConfigureAwait(true);
                var user = await MeWithSessionRecoveryAsync(RoutineSyncTimeout).ConfigureAwait(true);
                _store.UpdateUser(user);
                return user.SubscriptionActive && user.VpnAccessActive;
            }
            catch (Exception exception)
            {
                LogStore.Write("Не удалось сверить пробный период: " + exception.Message);
                return false;
            }
        }

        /// <summary>
        /// Creates a card payment for planId. Both the checkout URL and the order id must be
        /// present; otherwise nothing is stored and the exception message becomes the notice. The
        /// pending order is saved and the screen switched before the browser opens, so this state
        /// is already on disk when the open is tried.
        /// </summary>
        private async Task CreatePaymentAsync(string planId)
        {
            try
            {
                var payment = await _api.CreatePaymentAsync(_store.Token, planId).ConfigureAwait(true);
                if (string.IsNullOrWhiteSpace(payment.CheckoutUrl))
                {
                    throw new InvalidOperationException("Сервер не вернул ссылку оплаты.");
                }
                if (string.IsNullOrWhiteSpace(payment.OrderId))
                {
                    throw new InvalidOperationException("Сервер не вернул номер платежа.");
                }

                _store.State.PendingPaymentOrderId = payment.OrderId;
                // A null planId is stored as an empty string in the pending fields, while
                // RecordPayment still receives it as passed.
                _store.State.PendingPaymentPlanId = planId ?? string.Empty;
                _store.State.PendingPaymentCreatedUtc = DateTime.UtcNow;
                _store.RecordPayment(payment.OrderId, planId, payment.Status);
                _store.Save();
                _screen = IsTrafficPayment(planId) ? AppScreen.Traffic : AppScreen.PlanDetails;
                _notice = "Страница оплаты открыта. Статус обновится автоматически.";
                BuildShell();
                Render();

                // If the browser cannot open the page, the order is recorded as open_failed and
                // the pending order is cleared, so no refresh starts for a page the user never
                // saw. The thrown message reaches the catch below.
                if (!OpenUrl(payment.CheckoutUrl))
                {
                    _store.RecordPayment(payment.OrderId, planId, "open_failed");
                    ClearPendingPayment(payment.OrderId);
                    throw new InvalidOperationException("Не удалось открыть страницу оплаты.");
                }
                // Automatic status refresh starts only after the checkout page opened.
                StartPendingPaymentRefresh();
            }
            catch (Exception exception)
            {
                _notice = exception.Message;
                Render();
            }
        }
        /// <summary>
        /// Pays for a plan from the bonus balance. A click while a request is running is ignored,
        /// and an existing mixed request is resumed instead of starting another. If the balance
        /// covers the full price, it is charged directly; if it covers only part, the user confirms
        /// a mixed payment that CheckMixedPaymentAsync handles. An unknown plan id or a zero
        /// balance does nothing.
        /// </summary>
        private async Task PayWithBonusAsync(string planId)
        {
            if (_bonusPaymentBusy)
            {
                return;
            }
            if (_store.State.PendingMixedPayment != null)
            {
                await CheckMixedPaymentAsync(true).ConfigureAwait(true);
                return;
            }

            // The lookup searches both subscription plans and traffic packages and takes the first
            // matching id.
            var plan = Plans.Concat(TrafficPlans).FirstOrDefault(item => item.Id == planId);
            if (plan == null)
            {
                return;
            }

            var oldBalance = _store.State.User.BonusBalanceRUB;
            // Example: price 300 with balance 120 gives bonusAmount 120 and a mixed payment asking
            // for 180 more. Balance 500 gives 300 and a full bonus payment. Balance 0 or less
            // returns early.
            var bonusAmount = Math.Min(plan.PriceRUB, oldBalance);
            if (bonusAmount <= 0)
            {
                return;
            }
            if (bonusAmount < plan.PriceRUB)
            {
                var message = "Стоимость: " + plan.PriceRUB + " ₽.\n"
                    + "Бонусами: " + bonusAmount + " ₽.\n"
                    + "Доплатить: " + (plan.PriceRUB - bonusAmount) + " ₽.\n\n"
                    + "Бонусы будут зарезервированы за счётом. Покупка появится после доплаты. "
                    + "При подтверждённой отмене счёта бонусы вернутся.";
                if (MessageBox.Show(message, "Бонусы + доплата",
                        MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                {
                    return;
                }
                // The mixed request gets a fresh key and no OrderId yet. It is saved before the
                // check, so a later call resumes this request instead of creating a new one.
                _store.State.PendingMixedPayment = new MixedPaymentRequest
                {
                    PlanId = planId,
                    Price = plan.PriceRUB,
                    Bonus = bonusAmount,
                    RequestKey = Guid.NewGuid().ToString("N")
                };
                _store.Save();
                await CheckMixedPaymentAsync(true).ConfigureAwait(true);
                return;
            }

            // The busy flag is set before the confirmation box, so clicks while the box is open
            // are ignored. Declining resets it.
            _bonusPaymentBusy = true;
            var confirmation = "Списать " + plan.PriceRUB + " ₽ бонусами?\n"
                + "Деньги с карты не списываются.";
            if (MessageBox.Show(confirmation, "Оплата бонусами",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                _bonusPaymentBusy = false;
                return;
            }

            try
            {
                if (_store.State.PendingBonusRequests == null)
                {
                    _store.State.PendingBonusRequests = new Dictionary<string, string>();
                }
                string requestKey;
                // Reuses the key saved for this plan by an earlier unfinished attempt, so a retry
                // after a lost response sends the same key. A new key is saved before the request
                // goes out.
                if (!_store.State.PendingBonusRequests.TryGetValue(planId, out requestKey))
                {
                    requestKey = Guid.NewGuid().ToString("N");
                    _store.State.PendingBonusRequests[planId] = requestKey;
                    _store.Save();
                }
                var user = await _api.PayWithBonusAsync(
                    _store.Token,
                    planId,
                    requestKey,
                    plan.PriceRUB).ConfigureAwait(true);
                // After success the key is dropped, so the next purchase of the same plan gets a
                // new key.
                _store.State.PendingBonusRequests.Remove(planId);
                _store.UpdateUser(user);
                _screen = IsTrafficPayment(planId) ? AppScreen.Traffic : AppScreen.PlanDetails;
                _notice = "Бонусы списаны, покупка активирована.";
            }
            catch (Exception exception)
            {
                var apiException = exception as ApiException;
                // Only price_changed and insufficient_bonus discard the saved key. On any other
                // error the key stays, so the next attempt for this plan reuses it.
                if (apiException != null && (apiException.ErrorCode == "price_changed"
                    || apiException.ErrorCode == "insufficient_bonus"))
                {
                    _store.State.PendingBonusRequests.Remove(planId);
                    _store.Save();
                }
                _notice = exception.Message;
            }
            finally
            {
                // Защита от повторного списания действует только на время запроса.
                _bonusPaymentBusy = false;
            }
            // Runs after the finally block on both the success and the error path.
            Render();
        }

        /// <summary>
        /// Creates or polls the mixed payment held in state. Without an OrderId it asks the server
        /// to create the order; with one it fetches the order's status. The returned order id is
        /// saved at once, so later calls only poll. A succeeded or canceled status records the
        /// payment, clears the request and refreshes the account. Any other status keeps the
        /// request, shows the amounts and can open checkout. Returns early in preview mode, while
        /// busy, or with no pending request.
        /// </summary>
        private async Task CheckMixedPaymentAsync(bool openCheckout)
        {
            var pending = _store.State.PendingMixedPayment;
            if (_bonusPaymentBusy || pending == null || _previewMode)
            {
                return;
            }

            _bonusPaymentBusy = true;
            try
            {
                PaymentResult payment;
                if (!string.IsNullOrWhiteSpace(pending.OrderId))
                {
                    payment = await _api.GetPaymentAsync(_store.Token, pending.OrderId)
                        .ConfigureAwait(true);
                }
                else
                {
                    payment = await _api.CreateMixedPaymentAsync(_store.Token, pending)
                        .ConfigureAwait(true);
                }
                // An order id must come back in either branch. Without one, OrderId stays empty,
                // so the next check sends the create call again with the same request, including
                // its RequestKey.
                if (string.IsNullOrWhiteSpace(payment.OrderId))
                {
                    throw new InvalidOperationException(
                        "Не удалось получить номер заказа. Повторите проверку доплаты.");
                }
                pending.OrderId = payment.OrderId;
                _store.Save();

                if (payment.User != null)
                {
                    _store.UpdateUser(payment.User);
                }
                // Both final outcomes end the pending request. Only the notice differs: after a
                // cancel it points the user to the bonus balance.
                if (PaymentSucceeded(payment.Status) || PaymentCanceled(payment.Status))
                {
                    _store.RecordPayment(payment.OrderId, pending.PlanId, payment.Status);
                    _store.State.PendingMixedPayment = null;
                    _store.Save();
                    await RefreshAccountAsync().ConfigureAwait(true);
                    _notice = PaymentSucceeded(payment.Status)
                        ? "Доплата подтверждена. Покупка активирована."
                        : "Счёт закрыт. Проверьте доступный бонусный баланс.";
                }
                else
                {
                    // Example: price 300 with bonus 120 shows a top-up of 180 and 120 reserved,
                    // together with the order number.
                    _notice = "Доплата: " + (pending.Price - pending.Bonus) + " ₽. "
                        + "Бонусы зарезервированы: " + pending.Bonus + " ₽. "
                        + "Заказ: " + pending.OrderId;
                    if (openCheckout && !string.IsNullOrWhiteSpace(payment.CheckoutUrl))
                    {
                        OpenUrl(payment.CheckoutUrl);
                    }
                    else if (openCheckout)
                    {
                        _notice += "\nСсылка ещё не получена. Не создавайте повторную оплату. "
                            + "Повторите проверку или сообщите номер заказа поддержке.";
                    }
                }
            }
            catch (Exception exception)
            {
                var apiException = exception as ApiException;
                // These four codes drop the pending request so the user can start over. Any other
                // failure keeps it for another check.
                if (apiException != null && (apiException.ErrorCode == "price_changed"
                    || apiException.ErrorCode == "insufficient_bonus"
                    || apiException.ErrorCode == "mixed_unavailable"
                    || apiException.ErrorCode == "subscription_required"))
                {
                    _store.State.PendingMixedPayment = null;
                    _store.Save();
                }
                _notice = exception.Message;
            }
            finally
            {
                // Releases the shared busy flag and re-renders on every path that got past the
                // early-return checks.
                _bonusPaymentBusy = false;
                Render();
            }
        }

        /// <summary>
        /// Shows a modal dialog for signing in or linking with the given method. One button drives
        /// three steps, tracked by the captured secret and approved locals. The first click starts
        /// the flow and gets a token, then opens a Telegram link or switches to code entry for
        /// email. The second click checks approval, and the third completes the auth and replaces
        /// the session. Errors appear under the input.
        /// </summary>
        private void OpenUnifiedAuth(string method)
        {
            // An existing session means linking to the current account, otherwise it is a sign-in.
            var linking = !string.IsNullOrEmpty(_store.Token);
            // The token captured at opening, used later to detect an account switch while the
            // dialog is open.
            var originSession = _store.Token;
            string secret = null;
            var approved = false;
            var dialog = new Window
            {
                Title = linking ? "Связать аккаунт" : "Метод входа",
                Width = 520,
                Height = 370,
                ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = this,
                Background = DialogBackground
            };
            var stack = new StackPanel { Margin = new Thickness(28) };
            var note = new TextBlock
            {
                Text = "После выбора способа можно отсканировать QR и войти в Telegram. "
                     + "На почту сразу приходит ссылка и резервный код.",
                Foreground = Brushes.White,
                FontSize = 13,
                Opacity = 0.82,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 18)
            };
            stack.Children.Add(note);
            var input = new TextBox
            {
                Style = (Style)FindResource("DialogTextBox"),
                MinHeight = 52, FontSize = 17
            };
            stack.Children.Add(input);
            var errorLabel = new TextBlock
            {
                Foreground = DialogErrorText, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 10, 0, 0)
            };
            stack.Children.Add(errorLabel);
            var action = new Button
            {
                Style = (Style)FindResource("DialogBlueButton"),
                Content = "Начать",
                Margin = new Thickness(0, 18, 0, 0)
            };
            stack.Children.Add(action);
            dialog.Content = stack;
            action.Click += async delegate
            {
                // Disabling the button while a call runs stops a second click from running the
                // same step at the same time.
                action.IsEnabled = false;
                errorLabel.Text = string.Empty;
                try
                {
                    // If the stored token changed since the dialog opened, linking is refused,
                    // because it would target a different account than the one the dialog started
                    // for.
                    if (linking && originSession != _store.Token)
                    {
                        throw new InvalidOperationException(
                            "Аккаунт изменился. Начните привязку заново.");
                    }
                    if (string.IsNullOrEmpty(secret))
                    {
                        // Sends "link" with the current session when linking, otherwise
                        // FamilyStart. The value is the trimmed input, such as an email address.
                        var data = await _api.UnifiedAuthAsync(linking ? "link" : FamilyStart,
                            originSession, new
                            {
                                method,
                                value = input.Text.Trim()
                            }).ConfigureAwait(true);
                        // Once the secret is set, later clicks skip this branch and go to
                        // approval.
                        secret = Convert.ToString(data["token"]);
                        if (method == "telegram")
                        {
                            OpenUrl(Convert.ToString(data["url"]));
                        }
                        else
                        {
                            input.Text = string.Empty;
                            note.Text = "Введите код из письма. Проверьте также папку «Спам».";
                        }
                        action.Content = "Проверить";
                    }
                    else if (!approved)
                    {
                        // Email verifies the entered code; other methods query "status" with an
                        // empty session. Both requests send the token and the trimmed input as the
                        // code.
                        var status = await _api.UnifiedAuthAsync(method == "email"
                            ? "email/verify" : "status", string.Empty, new
                            {
                                token = secret,
                                code = input.Text.Trim()
                            }).ConfigureAwait(true);
                        // Without approval, approved stays false, so the next click runs this
                        // check again; the finally block still re-enables the button.
                        if (!Convert.ToBoolean(status["approved"]))
                        {
                            errorLabel.Text = "Сначала подтвердите запрос в боте.";
                            return;
                        }
                        approved = true;
                        input.Visibility = System.Windows.Visibility.Collapsed;
                        note.Text = "Аккаунт: " + Convert.ToString(status["identity"])
                                  + (linking ? "\nСвязать его с текущим аккаунтом? "
                                           + "Подписки и бонусы будут объединены. "
                                           + "При конфликте потребуется поддержка."
                                     : "\nПроверьте, что это ваш аккаунт, и продолжите вход.");
                        action.Content = "Продолжить";
                    }
                    else
                    {
                        // Completion sends the session captured at opening, not whatever token is
                        // stored now.
                        var result = await _api.CompleteUnifiedAuthAsync(originSession, secret)
                            .ConfigureAwait(true);
                        _store.SetSession(result);
                        _identityReauthRequired = false;
                        // The traffic tracker restarts from the server's total for the new user,
                        // or from 0 if the result has no user.
                        _trafficUsageTracker.ResetToServerTotal(result.User == null
                            ? 0L : result.User.TrafficUsedBytes);
                        // The dialog closes before the account refresh, and the main window is
                        // then rebuilt for the new session.
                        dialog.Close();
                        await RefreshAccountAsync().ConfigureAwait(true);
                        BuildShell();
                        Render();
                    }
                }
                catch (Exception exception)
                {
                    errorLabel.Text = exception.Message;
                }
                finally { action.IsEnabled = true; }
            };
            // Blocks until the dialog closes, either after completion or when the user closes it.
            // Closing it early leaves the current session unchanged.
            dialog.ShowDialog();
        }
    }
}
