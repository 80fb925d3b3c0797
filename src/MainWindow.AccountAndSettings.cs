/*
 * Drives account sign-in and account linking by e-mail code or Telegram, persisted Telegram-link
 * and pending-payment checks, purchase restore, and the traffic and settings screens of the main
 * window. Network calls go through _store.Api. Progress that must outlive a single call (the
 * pending link secret, origin token and time, and the pending payment order) is written into
 * _store.State and saved. User-facing results are written to _notice and shown by the next Render,
 * which rebuilds the screens from current state. Click handlers on the built screens therefore
 * change state or the selection and then call Render rather than editing controls in place.
 */
using Microsoft.Win32;
using System;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using WpfApplication = System.Windows.Application;
using WpfClipboard = System.Windows.Clipboard;
using WpfPoint = System.Windows.Point;

namespace TelriVex.Windows
{
    internal sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Shows a modal dialog for one of two flows: method "email" runs a two-step code flow, and
        /// any other value is treated as Telegram. One action button moves a small state machine
        /// held in the closure variables, so the same handler requests on the first click and
        /// confirms on a later one. With linking true the outcome is attached to the signed-in
        /// account instead of creating a new session. The call returns only after the dialog
        /// closes, because ShowDialog blocks.
        /// </summary>
        private void ShowUnifiedAuth(string method, bool linking)
        {
            // In preview mode no dialog is shown at all.
            if (_previewMode) return;
            // The session token is captured before any request, so linking targets the account
            // that was signed in when the dialog opened. For a plain sign-in it stays empty.
            var originSession = linking ? _store.Token : string.Empty;
            var dialog = new Window
            {
                Owner = this,
                Title = linking ? "Привязка аккаунта" : "Вход в TelriVex",
                Width = 430,
                Height = WindowWidth,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.NoResize,
                Background = CardBackground,
            };
            StackPanel panel = new StackPanel { Margin = new Thickness(22) };
            TextBlock note = new TextBlock
            {
                Text = method == "email"
                    ? "Введите почту. Отправим одноразовый код, действующий 10 минут."
                    : "Подтвердите запрос в Telegram, затем вернитесь в это окно.",
                TextWrapping = TextWrapping.Wrap,
                Foreground = PrimaryText,
            };
            panel.Children.Add(note);
            TextBox input = new TextBox { Margin = new Thickness(0, 14, 0, 12), FontSize = 16, Height = 34 };
            // One text box holds the address first and the six-digit code later. The Telegram flow
            // adds no input.
            if (method == "email") panel.Children.Add(input);
            Button action = PrimaryButton(method == "email" ? "Получить код" : "Открыть Telegram");
            panel.Children.Add(action);
            TextBlock errorLabel = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                Foreground = PrimaryText,
                Margin = new Thickness(0, 12, 0, 0),
            };
            panel.Children.Add(errorLabel);
            // State shared between clicks: an empty secret means no code has been requested yet,
            // and approved marks that the Telegram request was already opened.
            string secret = string.Empty;
            string email = string.Empty;
            bool approved = false;
            action.Click += async (sender, args) =>
            {
                // A failed request, a rejected code or an unconfirmed Telegram sign-in is shown
                // in the dialog, which stays open for another try.
                try
                {
                    if (method == "email")
                    {
                        // The address is validated only while secret is empty. After that, email keeps
                        // the value normalized on the first step, and the box is read only as the
                        // code.
                        if (secret == string.Empty && !TryNormalizeEmail(input.Text, out email))
                        {
                            ShowInlineFormError("auth", "Введите корректный адрес электронной почты.");
                            errorLabel.Text = "Введите корректный адрес электронной почты.";
                            return;
                        }
                        if (secret == string.Empty)
                        {
                            // The server answers with a secret that must be returned together with the
                            // code on confirmation, plus a debug flag.
                            JsonObject result = await _store.Api.RequestEmailCode(email);
                            bool debug = Convert.ToBoolean(result["debug"]);
                            secret = Convert.ToString(result["secret"]);
                            // In debug mode the box is prefilled so the next click can confirm at
                            // once. Otherwise it is cleared so the address left in the box is not read
                            // as the code.
                            input.Text = debug ? "123456" : string.Empty;
                            action.Content = "Подтвердить";
                            note.Text = debug
                                ? "Включен тестовый режим: код подставлен автоматически."
                                : "Код отправлен на почту. Проверьте входящие и папку «Спам».";
                            // Returning leaves the dialog open and waiting for the second click.
                            return;
                        }
                        // The whole input must be exactly six digits. For example, "12345" or "123
                        // 456" is rejected with a hint and the dialog stays open. A null text is
                        // treated as empty and also fails.
                        if (!System.Text.RegularExpressions.Regex.IsMatch(input.Text ?? string.Empty, "^\\d{6}$")) { note.Text = "Введите шестизначный код из письма."; return; }
                        string code = input.Text;
                        // Confirmation runs before either branch. If it throws, the linking or sign-in
                        // steps below are skipped and the dialog stays open.
                        await _store.Api.ConfirmEmailCode(email, code, secret);
                        if (linking)
                        {
                            // The code and the captured origin session are sent together so the
                            // address is merged into the account that opened the dialog.
                            JsonObject data = await _store.Api.LinkEmailToAccount(email, code, originSession);
                            // The same response is parsed twice: once to apply it, and once below to
                            // build the message text.
                            ApplyPurchaseRestoreResult(ParsePurchaseRestoreResult(data));
                            _store.SaveProfileSnapshot();
                            RememberActivatedPreview();
                            note.Text = PurchaseRestoreDescription(ParsePurchaseRestoreResult(data));
                        }
                        else
                        {
                            await _store.SignInWithEmailAsync(email, code);
                            _store.DismissSignInWelcome();
                            SubscribePendingPlan();
                            note.Text = "Вход выполнен на этом устройстве.";
                        }
                        dialog.Close();
                    }
                    else
                    {
                        // First click: starts the Telegram request, opens its URL and keeps the
                        // returned secret for the check made on the next click.
                        if (!approved)
                        {
                            JsonObject link = await _store.Api.StartTelegramAuth();
                            OpenUrl(Convert.ToString(link["url"]));
                            secret = Convert.ToString(link["secret"]);
                            approved = true;
                            action.Content = linking ? "Проверить привязку" : "Проверить вход";
                            note.Text = "После подтверждения в Telegram нажмите кнопку проверки.";
                            return;
                        }
                        // Second click: linking completes the request against the captured origin
                        // session and applies the result, while sign-in turns the secret into a
                        // session on this device.
                        if (linking)
                        {
                            PurchaseRestoreResult linked = ParsePurchaseRestoreResult(await _store.Api.CompleteTelegramAuth(secret, originSession));
                            // "link_required" means the request is not confirmed yet: nothing is
                            // applied and the dialog stays open for another check.
                            if (string.Equals(linked.Status, "link_required", StringComparison.OrdinalIgnoreCase))
                            {
                                note.Text = "Подтвердите запрос в Telegram, затем нажмите кнопку проверки еще раз.";
                                return;
                            }
                            ApplyPurchaseRestoreResult(linked);
                        }
                        else
                        {
                            await _store.SignInWithTelegramAsync(secret);
                            _store.DismissSignInWelcome();
                        }
                        // After linking the profile snapshot is saved, and after sign-in
                        // SubscribePendingPlan runs. In both cases the dialog then closes.
                        if (linking) _store.SaveProfileSnapshot();
                        else SubscribePendingPlan();
                        dialog.Close();
                    }
                }
                catch (Exception error)
                {
                    errorLabel.Text = _store.Api.UserMessage(error, "Не удалось выполнить запрос. Повторите попытку.");
                }
            };
            dialog.Content = panel;
            dialog.ShowDialog();
        }

        /// <summary>
        /// Starts a Telegram link that does not block the window. The secret, the current token and
        /// the start time are stored in _store.State and saved, so CheckTelegramLinkAsync can pick
        /// the request up later. Any failure while starting only changes the notice.
        /// </summary>
        private async Task StartTelegramLinkAsync()
        {
            try
            {
                JsonObject link = await _store.Api.StartTelegramAuth();
                OpenUrl(Convert.ToString(link["url"]));
                string secret = Convert.ToString(link["secret"]);
                _store.State.PendingLinkSecret = secret;
                _store.State.PendingLinkOriginToken = _store.Token;
                _store.State.PendingLinkCreatedUtc = DateTime.UtcNow;
                _store.Save();
                _notice = "Проверьте запрос в Telegram. Это окно не блокируется.";
                Render();
                // Checked once right away without the waiting message. A "link_required" answer at
                // this point returns quietly and leaves the request pending.
                CheckTelegramLinkAsync(false);
            }
            catch (Exception error)
            {
                _notice = _store.Api.UserMessage(error, "Telegram сейчас недоступен. Повторите попытку через несколько секунд.");
                Render();
            }
        }

        /// <summary>
        /// Checks the stored Telegram link request. It is async void, so callers can neither await
        /// it nor see its exceptions. showWaiting decides whether the "not yet confirmed" state and
        /// errors reach the notice; silent checks leave the notice unchanged in those cases.
        /// </summary>
        private async void CheckTelegramLinkAsync(bool showWaiting)
        {
            string secret = _store.State.PendingLinkSecret ?? string.Empty;
            // With no stored secret there is nothing pending, so it returns without a request.
            if (string.IsNullOrWhiteSpace(secret)) return;
            // Requests older than 16 minutes are dropped: all three pending fields are reset and
            // saved. For example, a request started 17 minutes ago is discarded, while one started
            // 15 minutes ago is still sent.
            if (DateTime.UtcNow - _store.State.PendingLinkCreatedUtc > TimeSpan.FromMinutes(16))
            {
                _store.State.PendingLinkSecret = string.Empty;
                _store.State.PendingLinkOriginToken = string.Empty;
                _store.State.PendingLinkCreatedUtc = DateTime.MinValue;
                _store.Save();
                _notice = "Срок подтверждения истек. Нажмите кнопку привязки еще раз.";
                Render();
                return;
            }
            try
            {
                // The stored origin token is used rather than the current one, so the result goes
                // to the account that started the link.
                PurchaseRestoreResult result = ParsePurchaseRestoreResult(await _store.Api.CompleteTelegramAuth(
                    secret, _store.State.PendingLinkOriginToken ?? string.Empty));
                // "link_required", compared case-insensitively, means the user has not confirmed
                // yet. The pending fields are kept so a later check can retry.
                if (string.Equals(result.Status, "link_required", StringComparison.OrdinalIgnoreCase))
                {
                    if (showWaiting)
                    {
                        _notice = "Подтвердите запрос в Telegram, затем вернитесь в лаунчер.";
                        Render();
                    }
                    return;
                }
                // From here the link has resolved, so the pending fields are cleared before the
                // result is applied.
                _store.State.PendingLinkSecret = string.Empty;
                _store.State.PendingLinkOriginToken = string.Empty;
                _store.State.PendingLinkCreatedUtc = DateTime.MinValue;
                ApplyPurchaseRestoreResult(result);
                _store.SaveSession();
                RememberActivatedPreview();
                // After a successful link, the pending-payment check is restarted and the profile
                // screen is shown with the result message.
                StartPendingPaymentRefresh();
                _notice = PurchaseRestoreDescription(result);
                ActivateScreen("profile");
            }
            catch (Exception error)
            {
                // On failure the pending fields remain, so the next check retries the same
                // request.
                if (showWaiting)
                {
                    _notice = _store.Api.UserMessage(error, "Не удалось проверить привязку Telegram.");
                    Render();
                }
            }
        }

        /// <summary>
        /// Copies the invitation link to the clipboard. An empty or blank link shows a hint
        /// instead. Clipboard exceptions are caught and their message is shown. Render runs once on
        /// every path.
        /// </summary>
        private void CopyReferralLink(string link)
        {
            if (string.IsNullOrWhiteSpace(link))
            {
                _notice = "Ссылка приглашения появится после обновления профиля.";
                Render();
                return;
            }
            try
            {
                WpfClipboard.SetText(link);
                _notice = "Ссылка приглашения скопирована.";
            }
            catch (Exception error)
            {
                _notice = "Не удалось скопировать ссылку: " + error.Message;
            }
            Render();
        }

        /// <summary>
        /// Checks the pending payment recorded in State and keeps checking every 10 seconds until
        /// it resolves. Each pass re-reads the order id, so the chain stops by itself once the
        /// order is cleared elsewhere. The chain also ends on success, cancellation, the 3-hour
        /// expiry or any exception.
        /// </summary>
        private async void StartPendingPaymentRefresh()
        {
            string orderId = _store.State.PendingPaymentOrderId ?? string.Empty;
            // There is no order to check when the id is empty or the creation time was never set.
            if (orderId.Length == 0 || _store.State.PendingPaymentCreatedUtc == DateTime.MinValue) return;
            // Orders older than 3 hours are dropped locally without asking the server. For
            // example, an order created 2 h 59 min ago is still checked, but one created 3 h 1 min
            // ago is cleared.
            if (DateTime.UtcNow - _store.State.PendingPaymentCreatedUtc > TimeSpan.FromHours(3))
            {
                ClearPendingPayment(orderId);
                _notice = "Ссылка оплаты истекла. Создайте счет заново.";
                Render();
                return;
            }
            try
            {
                JsonObject result = await _store.Api.RefreshPendingPayment(orderId);
                string status = Convert.ToString(result["status"]);
                if (PaymentSucceeded(status))
                {
                    // The plan id is read before the order is cleared. Traffic packages start with
                    // "traffic_" and skip the profile snapshot, which is saved only for other
                    // plans.
                    bool trafficPayment = IsTrafficPayment(Convert.ToString(result["planId"]));
                    ClearPendingPayment(orderId);
                    if (!trafficPayment) _store.SaveProfileSnapshot();
                    RememberActivatedPreview();
                    _notice = "Оплата получена. Доступ обновлен.";
                    Render();
                }
                else if (PaymentCanceled(status))
                {
                    ClearPendingPayment(orderId);
                    _notice = "Счет отменен в СБП. Выберите тариф и воспользуйтесь ссылкой на оплату в Telegram-боте.";
                    Render();
                }
                else
                {
                    // Any status that is neither success nor cancellation counts as still pending:
                    // it waits 10 seconds and starts a fresh pass.
                    await Task.Delay(TimeSpan.FromSeconds(10));
                    StartPendingPaymentRefresh();
                }
            }
            catch (Exception error)
            {
                // An error ends the chain; no further check is scheduled after it.
                _notice = _store.Api.UserMessage(error, "Не удалось проверить оплату. Повторите позже.");
                Render();
            }
        }

        /// <summary>
        /// Wraps the restore: on success it saves the profile snapshot and shows the result. Every
        /// exception, including the not-signed-in one from the core method, becomes a notice
        /// through UserMessage with the given fallback text.
        /// </summary>
        private async Task RestorePurchasesAsync()
        {
            try
            {
                PurchaseRestoreResult result = await RestorePurchasesCoreAsync();
                _store.SaveProfileSnapshot();
                _notice = PurchaseRestoreDescription(result);
                Render();
            }
            catch (Exception error)
            {
                _notice = _store.Api.UserMessage(error, "Не удалось запросить восстановление. Повторите позже.");
                Render();
            }
        }

        private async Task<PurchaseRestoreResult> RestorePurchasesCoreAsync()
        {
            // Without a token this throws before any request is made; the caller turns the
            // exception into a notice.
            if (string.IsNullOrWhiteSpace(_store.Token)) throw new InvalidOperationException("Сначала выполните вход.");
            return ParsePurchaseRestoreResult(await _store.Api.RestorePurchases(_store.Token));
        }

        private void ClearPendingPayment(string orderId)
        {
            // Clears only when the stored order matches, ignoring case. A pass for an older order
            // therefore cannot wipe a newer pending payment; for example, clearing "A1" while
            // State holds "B2" changes nothing.
            if (!string.Equals(_store.State.PendingPaymentOrderId, orderId, StringComparison.OrdinalIgnoreCase)) return;
            _store.State.PendingPaymentOrderId = string.Empty;
            _store.State.PendingPaymentPlanId = string.Empty;
            _store.State.PendingPaymentCreatedUtc = DateTime.MinValue;
            _store.Save();
        }

        internal static bool PaymentSucceeded(string status)
        {
            // Both spellings are accepted in any case; null matches neither and yields false.
            return string.Equals(status, "succeeded", StringComparison.OrdinalIgnoreCase)
                || string.Equals(status, "success", StringComparison.OrdinalIgnoreCase);
        }

        internal static bool PaymentCanceled(string status)
        {
            // Either spelling of cancel, plus "failed" and "expired", all end the payment without
            // success. Any other status, such as "pending", keeps the check going.
            return string.Equals(status, "canceled", StringComparison.OrdinalIgnoreCase)
                || string.Equals(status, "cancelled", StringComparison.OrdinalIgnoreCase)
                || string.Equals(status, "failed", StringComparison.OrdinalIgnoreCase)
                || string.Equals(status, "expired", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsTrafficPayment(string planId)
        {
            // A null plan id is treated as empty and yields false.
            return (planId ?? string.Empty).StartsWith("traffic_", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Stacks the session, plan-usage and top-up cards, then the notice if one is set. This
        /// screen is not wrapped in a scroll view, unlike settings.
        /// </summary>
        private UIElement TrafficScreen()
        {
            StackPanel body = ScreenBody();
            body.Children.Add(MainHeader("Трафик", true, null));
            Border current = CurrentTrafficCard();
            current.Margin = new Thickness(0, 10, 0, 0);
            body.Children.Add(current);
            Border usage = SubscriptionTrafficCard();
            usage.Margin = new Thickness(0, 12, 0, 0);
            body.Children.Add(usage);
            Border topUp = TrafficTopUpCard();
            topUp.Margin = new Thickness(0, 12, 0, 0);
            body.Children.Add(topUp);
            if (!string.IsNullOrWhiteSpace(_notice)) body.Children.Add(Notice(_notice, true));
            return body;
        }

        private Border CurrentTrafficCard()
        {
            StackPanel stack = new StackPanel();
            Grid top = new Grid();
            top.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            top.Children.Add(Label("Текущий трафик", 15, PrimaryText, FontWeights.Bold));
            // The label reference is stored in _trafficSummaryText; every rebuild replaces it with
            // the new label.
            _trafficSummaryText = Label("↓ " + FormatBytes(_vpn.SessionDownloadBytes) + "   ↑ " + FormatBytes(_vpn.SessionUploadBytes), 13, PrimaryText, FontWeights.Bold);
            Grid.SetColumn(_trafficSummaryText, 1);
            top.Children.Add(_trafficSummaryText);
            stack.Children.Add(top);
            stack.Children.Add(TrafficBar("Получено", "#1867FF", true));
            stack.Children.Add(TrafficBar("Отправлено", "#19B552", false));
            return MobileCard(stack, 12);
        }

        /// <summary>
        /// The download flag picks both the session counter shown and the field that receives the
        /// label. The track is drawn at a fixed 0.02 fill, not from the byte counts.
        /// </summary>
        private UIElement TrafficBar(string title, string color, bool download)
        {
            StackPanel row = new StackPanel { Margin = new Thickness(0, 7, 0, 0) };
            Grid labels = new Grid();
            labels.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            labels.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            labels.Children.Add(Label(title, 11, MutedText));
            TextBlock value = Label(FormatBytes(download ? _vpn.SessionDownloadBytes : _vpn.SessionUploadBytes), 11, PrimaryText, FontWeights.Bold);
            if (download) _trafficDownloadText = value; else _trafficUploadText = value;
            Grid.SetColumn(value, 1);
            labels.Children.Add(value);
            row.Children.Add(labels);
            row.Children.Add(ProgressTrack(0.02, color, 5));
            return row;
        }

        /// <summary>
        /// Plan usage card. Used bytes come from _trafficUsageTracker when it exists, otherwise
        /// from the profile value floored at zero. A negative limit is treated as zero.
        /// </summary>
        private Border SubscriptionTrafficCard()
        {
            UserProfile user = _store.State.User;
            long limitBytes = Math.Max(0, user.TrafficLimitBytes);
            long usedBytes = _trafficUsageTracker == null ? Math.Max(0, user.TrafficUsedBytes) : _trafficUsageTracker.UsedBytes;
            bool unlimitedPlan = IsUnlimitedTrafficPlan(user);
            bool exceeded = IsTrafficExceeded(usedBytes, limitBytes);
            // Fill ratio with a 0.02 floor, so the bar is never empty, and a cap of 1. For
            // example, 3 GB of 10 GB gives 0.3, 50 MB of 10 GB gives 0.005 which is raised to
            // 0.02, 12 GB of 10 GB gives 1, and a zero limit gives 0.02.
            double value = limitBytes <= 0 ? 0.02 : Math.Max(0.02, Math.Min(1, (double)usedBytes / limitBytes));
            StackPanel card = new StackPanel();
            card.Children.Add(Label("Расход трафика", 17, PrimaryText, FontWeights.Bold));
            // When the limit is exceeded, both the text and the bar turn red.
            _trafficUsageText = Label(TrafficUsageSummary(usedBytes, limitBytes, unlimitedPlan), 14, exceeded ? Brush("#D93434") : PrimaryText, FontWeights.Bold, null, new Thickness(0, 4, 0, 0));
            card.Children.Add(_trafficUsageText);
            card.Children.Add(TrafficUsageProgressTrack(value, exceeded ? "#D93434" : "#1867FF", 7));
            return MobileCard(card, 15);
        }

        private Border TrafficTopUpCard()
        {
            // Top-ups need an active subscription, a positive traffic limit and payments enabled.
            // Without all three the card is dimmed, a hint is shown, rows cannot be picked and the
            // buy button is disabled.
            bool available = _store.State.User.SubscriptionActive
                && _store.State.User.TrafficLimitBytes > 0
                && _store.State.PaymentsEnabled;
            StackPanel stack = new StackPanel { Opacity = available ? 1 : 0.62 };
            stack.Children.Add(Label("Дополнительный трафик", 17, PrimaryText, FontWeights.Bold));
            if (!available)
                stack.Children.Add(Label("Пакеты ГБ можно докупить после оплаты основной подписки.", 11, MutedText, FontWeights.Normal, null, new Thickness(0, 4, 0, 5)));
            for (int index = 0; index < TrafficPlans.Length; index++)
            {
                if (index > 0) stack.Children.Add(Divider());
                stack.Children.Add(TrafficPlanRow(TrafficPlans[index], available));
            }
            Button buy = PrimaryButton("Купить");
            buy.Margin = new Thickness(0, 12, 0, 0);
            buy.IsEnabled = available;
            // false means pay with money; the bonus button passes true.
            buy.Click += async (sender, args) => await PurchaseSelectedTrafficPlanAsync(false);
            stack.Children.Add(buy);
            // FirstOrDefault gives null when no plan id matches, so the bonus button appears only
            // with a valid selection, an available card and a positive bonus balance.
            SubscriptionPlan selected = TrafficPlans.FirstOrDefault(item => item.Id == _selectedTrafficPlanId);
            if (available && selected != null && _store.State.User.BonusBalanceRUB > 0)
            {
                Button bonus = PrimaryButton("Оплатить бонусами");
                bonus.Margin = new Thickness(0, 8, 0, 0);
                bonus.Click += async (sender, args) => await PurchaseSelectedTrafficPlanAsync(true);
                stack.Children.Add(bonus);
            }
            return MobileCard(stack, 15);
        }

        private UIElement TrafficPlanRow(SubscriptionPlan plan, bool available)
        {
            // A row counts as selected when its id equals _selectedTrafficPlanId. A click stores
            // the id and calls Render, so the highlight and the bonus button follow the new
            // choice.
            bool selected = plan.Id == _selectedTrafficPlanId;
            Grid grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            StackPanel text = new StackPanel();
            text.Children.Add(Label(plan.Period, 15, PrimaryText, FontWeights.Bold));
            text.Children.Add(Label(TrafficPlanSubtitle(plan.Id), 11, MutedText));
            grid.Children.Add(text);
            StackPanel price = new StackPanel();
            price.Children.Add(Label(plan.Price, 15, selected ? Brush("#1867FF") : PrimaryText, FontWeights.Bold, null, new Thickness(0), TextAlignment.Right));
            TextBlock selectedLabel = Label("Выбран", 11, Brush("#1867FF"), FontWeights.Bold, null, new Thickness(0, 2, 0, 0), TextAlignment.Right);
            // Hidden rather than Collapsed keeps the label's space, so row heights do not shift
            // when the selection moves.
            selectedLabel.Visibility = selected ? Visibility.Visible : Visibility.Hidden;
            price.Children.Add(selectedLabel);
            Grid.SetColumn(price, 1);
            grid.Children.Add(price);
            Border row = new Border
            {
                Background = selected ? SoftBlue : Brushes.Transparent,
                BorderBrush = selected ? Brush("#B6CFFF") : Brushes.Transparent,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(7),
                Padding = new Thickness(9, 10, 9, 10),
                Cursor = available ? Cursors.Hand : Cursors.Arrow,
                Child = grid,
            };
            if (available) row.MouseLeftButtonUp += (sender, args) =>
            {
                _selectedTrafficPlanId = plan.Id;
                Render();
            };
            return row;
        }

        /// <summary>
        /// Settings screen. Each switch callback writes one field of State and saves it, and
        /// SettingSwitchRow calls Render afterwards so the row is rebuilt from the new value.
        /// </summary>
        private UIElement SettingsScreen()
        {
            StackPanel body = ScreenBody();
            body.Children.Add(MainHeader("Настройки", true, null));
            StackPanel main = new StackPanel();
            main.Children.Add(Label("Основные", 17, PrimaryText, FontWeights.Bold));
            // Startup is handed to ConfigureStartup instead of setting the flag directly.
            main.Children.Add(SettingSwitchRow("Запускать при включении", _store.State.StartWithWindows, value => _store.ConfigureStartup(value)));
            main.Children.Add(Divider());
            main.Children.Add(SettingSwitchRow("Автоподключение", _store.State.AutoConnect, value =>
            {
                _store.State.AutoConnect = value;
                _store.Save();
            }));
            Border mainCard = MobileCard(main, 15);
            mainCard.Margin = new Thickness(0, 8, 0, 0);
            body.Children.Add(mainCard);
            StackPanel notifications = new StackPanel();
            notifications.Children.Add(Label("Уведомления", 17, PrimaryText, FontWeights.Bold));
            notifications.Children.Add(SettingSwitchRow("Уведомлять об окончании подписки", _store.State.NotifySubscriptionEnd, value =>
            {
                _store.State.NotifySubscriptionEnd = value;
                _store.Save();
            }));
            notifications.Children.Add(Divider());
            // The reminder and language rows get no action, so they only display a value.
            notifications.Children.Add(ChoiceRow("Напоминать за:", _store.State.ReminderDays + " дней", null));
            Border notificationsCard = MobileCard(notifications, 15);
            notificationsCard.Margin = new Thickness(0, 12, 0, 0);
            body.Children.Add(notificationsCard);
            StackPanel appearance = new StackPanel();
            appearance.Children.Add(Label("Интерфейс", 17, PrimaryText, FontWeights.Bold));
            appearance.Children.Add(SettingSwitchRow("Темная тема", _store.State.DarkTheme, value =>
            {
                _store.State.DarkTheme = value;
                _store.Save();
                // The theme switch rebuilds the shell through BuildShell before Render; the other
                // switches only need Render.
                BuildShell();
                Render();
            }));
            appearance.Children.Add(Divider());
            appearance.Children.Add(ChoiceRow("Язык", "Русский", null));
            Border appearanceCard = MobileCard(appearance, 15);
            appearanceCard.Margin = new Thickness(0, 12, 0, 0);
            body.Children.Add(appearanceCard);
            StackPanel support = new StackPanel();
            support.Children.Add(Label("Поддержка", 17, PrimaryText, FontWeights.Bold));
            support.Children.Add(Label("Обновления, техработы и новые функции публикуются в Telegram-канале приложения.", 11, MutedText, FontWeights.Normal, null, new Thickness(0, 5, 0, 5)));
            support.Children.Add(ActionRow("Новости приложения", "@telrivex_news", () => OpenUrl("https://t.me/telrivex_news")));
            support.Children.Add(Divider());
            support.Children.Add(ActionRow("Написать в Telegram", string.Empty, () => OpenUrl("https://t.me/sup_telrivex_bot")));
            support.Children.Add(Divider());
            // The log folder is opened through the same OpenUrl helper, with a directory path.
            support.Children.Add(ActionRow("Открыть журнал", string.Empty, () => OpenUrl(AppPaths.LogDirectory)));
            Border supportCard = MobileCard(support, 15);
            supportCard.Margin = new Thickness(0, 12, 0, 0);
            body.Children.Add(supportCard);
            Border legalCard = LegalInformationCard(false);
            legalCard.Margin = new Thickness(0, 12, 0, 0);
            body.Children.Add(legalCard);
            StackPanel about = new StackPanel();
            about.Children.Add(Label("О приложении", 17, PrimaryText, FontWeights.Bold));
            about.Children.Add(ActionRow("Версия", Version, null));
            about.Children.Add(Divider());
            about.Children.Add(ActionRow("Проверить обновления", string.Empty, async () =>
            {
                try
                {
                    // Sends the current version and picks the message from the "available" flag. A
                    // failure becomes a notice, and Render runs either way.
                    JsonObject update = await _store.Api.CheckForUpdate(Version);
                    _notice = Convert.ToBoolean(update["available"]) ? "Доступна новая версия " + update["version"] + "." : "Установлена актуальная версия.";
                }
                catch (Exception error)
                {
                    _notice = _store.Api.UserMessage(error, "Не удалось проверить обновления.");
                }
                Render();
            }));
            about.Children.Add(Divider());
            about.Children.Add(ActionRow("Выйти на этом компьютере", AccountLabel(), async () =>
            {
                // Errors from sign-out are ignored, so the message and the sign-in screen always
                // follow.
                try { await _store.SignOut(); } catch (Exception) { }
                _notice = "Вы вышли. Локальные данные входа удалены с этого устройства.";
                ShowAuth();
            }));
            Border aboutCard = MobileCard(about, 15);
            aboutCard.Margin = new Thickness(0, 12, 0, 0);
            body.Children.Add(aboutCard);
            return Scroll(body);
        }

        /// <summary>
        /// paymentContext adds a consent line for payment screens; settings passes false.
        /// </summary>
        private Border LegalInformationCard(bool paymentContext)
        {
            StackPanel stack = new StackPanel();
            stack.Children.Add(Label("Правовая информация", 17, PrimaryText, FontWeights.Bold));
            if (paymentContext)
                stack.Children.Add(Label("Нажимая «Оплатить», вы принимаете пользовательское соглашение и политику конфиденциальности.", 11, MutedText, FontWeights.Normal, null, new Thickness(0, 5, 0, 5)));
            stack.Children.Add(ActionRow("Пользовательское соглашение", "telrivex.example/offer", () => OpenUrl(UserAgreementUrl)));
            stack.Children.Add(Divider());
            stack.Children.Add(ActionRow("Политика конфиденциальности", "telrivex.example/privacy", () => OpenUrl(PrivacyPolicyUrl)));
            return MobileCard(stack, 15);
        }

        /// <summary>
        /// The row captures value when it is built and a click passes its negation. Because Render
        /// rebuilds the row from current state, the next click sees the stored value, not the old
        /// capture.
        /// </summary>
        private UIElement SettingSwitchRow(string title, bool value, Action<bool> changed)
        {
            Grid row = new Grid { MinHeight = 50, Cursor = Cursors.Hand };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(44) });
            row.Children.Add(Label(title, 14, PrimaryText, FontWeights.Normal, null, new Thickness(0, 0, 6, 0)));
            Border toggle = ToggleGlyph(value);
            Grid.SetColumn(toggle, 1);
            row.Children.Add(toggle);
            row.MouseLeftButtonUp += (sender, args) =>
            {
                changed(!value);
                Render();
            };
            return row;
        }

        /// <summary>
        /// Visual only, with no input handling: on shows a green knob on the right, off shows a
        /// grey knob on the left.
        /// </summary>
        private Border ToggleGlyph(bool value)
        {
            Grid track = new Grid { Width = 40, Height = 20 };
            Ellipse knob = new Ellipse
            {
                Width = 18,
                Height = 18,
                Fill = value ? Brush("#158F76") : Brush("#ECEDEF"),
                HorizontalAlignment = value ? HorizontalAlignment.Right : HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center,
                Effect = new DropShadowEffect { BlurRadius = 2, Opacity = 0.16, ShadowDepth = 1 },
            };
            track.Children.Add(knob);
            return new Border
            {
                Width = 40,
                Height = 20,
                CornerRadius = new CornerRadius(10),
                Background = value ? Brush("#BFE6DE") : Brush("#C7C9CD"),
                VerticalAlignment = VerticalAlignment.Center,
                Child = track,
            };
        }

        private UIElement ChoiceRow(string title, string value, Action action)
        {
            // The hand cursor and the click handler appear only with a non-null action, while the
            // chevron is always drawn.
            Grid row = new Grid { MinHeight = 52, Cursor = action == null ? Cursors.Arrow : Cursors.Hand };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(22) });
            row.Children.Add(Label(title, 14, PrimaryText));
            TextBlock choice = Label(value, 13, MutedText, FontWeights.Normal, null, new Thickness(6, 0, 5, 0));
            Grid.SetColumn(choice, 1);
            row.Children.Add(choice);
            UIElement chevron = MobileVisuals.Chevron(MutedText);
            // SetValue is used because Chevron returns a UIElement, which has no Width or Height
            // property of its own.
            chevron.SetValue(FrameworkElement.WidthProperty, 18d); chevron.SetValue(FrameworkElement.HeightProperty, 18d);
            Grid.SetColumn(chevron, 2);
            row.Children.Add(chevron);
            if (action != null) row.MouseLeftButtonUp += (sender, args) => action();
            return row;
        }
    }
}
