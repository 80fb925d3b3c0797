/*
 * Builds the plan-choice, plan-details, trial, traffic and account-action parts of the main window
 * and runs the purchase, trial, bonus-payment and account-linking flows against _store.Api. The
 * builders read _store.State together with _selectedFamily and _selectedPlanId. Click handlers
 * either change that selection or start an async flow that ends by setting _notice and calling
 * Render, RebuildOnly or SwitchScreen. A checkout that does not succeed at once is saved in
 * _store.State as an order id, plan id and creation time. CheckMixedPaymentAsync and
 * StartPendingPaymentRefresh later query that same order until it succeeds, is canceled or ages
 * out. Telegram linking likewise keeps a pending link token between its start and check steps.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace TelriVex.Windows;

internal sealed partial class MainWindow : Window
{
    /// <summary>
    /// Builds the account menu under the given button, and each header reflects the current link
    /// state of _store.State.User.
    /// </summary>
    private void ShowAccountActions(Button target)
    {
        var user = _store.State.User;
        var menu = new ContextMenu { PlacementTarget = target, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };

        // The header shows the bound address or an invitation to bind one, and either way a click
        // opens the email dialog in linking mode.
        var email = new MenuItem { Header = string.IsNullOrWhiteSpace(user.Email) ? "Привязать электронную почту" : "Почта: " + user.Email };
        email.Click += delegate { ShowUnifiedAuth("email", true); };
        menu.Items.Add(email);

        // There are three header cases. A positive TelegramId shows @username, or the numeric id
        // when the username is blank. With no id, a stored pending link token gives the "check
        // link" label, and otherwise the "bind" label shows. Every case calls
        // StartTelegramLinkAsync, which itself chooses between checking and starting anew.
        var telegram = new MenuItem
        {
            Header = user.TelegramId > 0
                ? "Telegram: " + (string.IsNullOrWhiteSpace(user.TelegramUsername) ? user.TelegramId.ToString() : "@" + user.TelegramUsername)
                : string.IsNullOrWhiteSpace(_store.State.PendingTelegramLinkToken) ? "Привязать Telegram" : "Проверить привязку Telegram"
        };
        telegram.Click += async delegate { await StartTelegramLinkAsync(); };
        menu.Items.Add(telegram);

        var site = new MenuItem { Header = "Открыть кабинет на сайте" };
        site.Click += delegate { OpenUrl("https://telrivex.example/account"); };
        menu.Items.Add(site);
        // The menu is not assigned to the button's ContextMenu, so it is shown by setting IsOpen,
        // placed below PlacementTarget.
        menu.IsOpen = true;
    }

    /// <summary>
    /// Builds the card for one plan family: a header with text in a star column beside a fixed
    /// 76-pixel art column, then traffic and speed feature rows.
    /// </summary>
    private Border PlanFamilyCard(string family)
    {
        var accent = PlanAccent(family); var stack = new StackPanel();
        var header = new Grid(); header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(76) });
        var text = new StackPanel(); text.Children.Add(Label(PlanName(family), 21, Brush(accent), FontWeights.Bold)); text.Children.Add(Label(PlanDescription(family), 13, PrimaryText, FontWeights.Normal, null, new Thickness(0, 6, 4, 0)));
        // The art file name is built from the family, so a family "x" loads "tariff_x.png".
        header.Children.Add(text); var art = AssetImage("tariff_" + family + ".png", 76, 76); Grid.SetColumn(art, 1); header.Children.Add(art); stack.Children.Add(header);
        stack.Children.Add(PlanFeature("icon_traffic.png", PlanTraffic(family), "Доступный трафик", false)); stack.Children.Add(PlanFeature("icon_speed.png", PlanSpeed(family), "Скорость соединения", true));
        var card = new Border { Background = Brush(PlanFill(family)), BorderBrush = Brush(PlanBorder(family)), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10), Padding = new Thickness(15, 14, 13, 13), Margin = new Thickness(0, 12, 0, 0), Effect = CardShadow(), Cursor = System.Windows.Input.Cursors.Hand, Child = stack };
        // A click selects the family. The current plan id is kept only if it already starts with
        // that family's prefix, ignoring case; otherwise it falls back to prefix + "1". For
        // example, prefix "p" with a current id "q3" becomes "p1". The details screen then lists
        // plans by the same prefix.
        card.MouseLeftButtonUp += delegate { _selectedFamily = family; var prefix = FamilyPrefix(family); if (!_selectedPlanId.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) _selectedPlanId = prefix + "1"; SwitchScreen(AppScreen.PlanDetails); };
        return card;
    }

    /// <summary>
    /// Makes an icon, title and subtitle row. When arrow is false, the third column has width 0, so
    /// the text column takes all the remaining space.
    /// </summary>
    private UIElement PlanFeature(string imageName, string title, string subtitle, bool arrow)
    {
        var grid = new Grid { Margin = new Thickness(0, 8, 0, 0) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) }); grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); grid.ColumnDefinitions.Add(new ColumnDefinition { Width = arrow ? new GridLength(24) : new GridLength(0) });
        grid.Children.Add(AssetImage(imageName, 26, 26));
        var text = new StackPanel { Margin = new Thickness(9, 0, 0, 0) }; text.Children.Add(Label(title, 14, PrimaryText, FontWeights.Bold)); text.Children.Add(Label(subtitle, 11, MutedText));
        Grid.SetColumn(text, 1); grid.Children.Add(text);
        if (arrow) { var chev = MobileVisuals.Chevron(MutedText); chev.SetValue(FrameworkElement.WidthProperty, 20d); chev.SetValue(FrameworkElement.HeightProperty, 20d); Grid.SetColumn(chev, 2); grid.Children.Add(chev); }
        return grid;
    }

    /// <summary>
    /// The trial can be used now only if it was never used and no subscription is active. Otherwise
    /// the content is dimmed to 0.56, the button is disabled at 0.65 opacity, and a note explains
    /// why.
    /// </summary>
    private Border TrialCard()
    {
        var used = _store.State.User.TrialUsed;
        var canUseNow = !used && !_store.State.User.SubscriptionActive;
        var stack = new StackPanel { Opacity = canUseNow ? 1 : 0.56 };
        var header = new Grid(); header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.Children.Add(Label("Пробный период", 18, PrimaryText, FontWeights.Bold));
        var badge = Badge("24 часа", "#EBF3FF", "#1867FF"); Grid.SetColumn(badge, 1); header.Children.Add(badge); stack.Children.Add(header);
        stack.Children.Add(PlanFeature("icon_traffic.png", "5 ГБ трафика", string.Empty, false));
        stack.Children.Add(PlanFeature("icon_speed.png", "До 10 Мбит/с", string.Empty, false));
        // The note picks the "already used" text first, so it only falls back to the "before paid
        // subscription" text when the trial is unused but a subscription is active.
        if (!canUseNow) stack.Children.Add(Label(used ? "Пробный период уже был использован." : "Пробный период доступен только до оплаты основной подписки.", 11, MutedText, FontWeights.Normal, null, new Thickness(0, 7, 0, 0)));
        var button = PrimaryButton("Попробовать бесплатно"); button.Margin = new Thickness(0, 11, 0, 0); button.IsEnabled = canUseNow; button.Opacity = canUseNow ? 1 : .65;
        // Errors from the trial flow become the on-screen notice and trigger a full re-render
        // instead of escaping the async handler.
        button.Click += async delegate { try { await StartTrialAsync(); } catch (Exception error) { _notice = error.Message; Render(); } };
        stack.Children.Add(button);
        return new Border { Background = Brush(_store.State.DarkTheme ? "#182743" : "#F1F7FF"), BorderBrush = Brush("#BBD2FF"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10), Padding = new Thickness(15, 13, 15, 13), Margin = new Thickness(0, 14, 0, 0), Effect = CardShadow(), Child = stack };
    }

    /// <summary>
    /// Builds the details screen for _selectedFamily: header, summary, one row per period, pay and
    /// optional bonus buttons, and the legal card, all inside a scroll view.
    /// </summary>
    private UIElement PlanDetailsScreen()
    {
        var body = ScreenBody();
        body.Children.Add(PlanHeader());
        var summary = PlanSummaryCard(); summary.Margin = new Thickness(0, 10, 0, 0); body.Children.Add(summary);
        body.Children.Add(Label("Выберите срок подписки", 14, PrimaryText, FontWeights.Bold, null, new Thickness(0, 20, 0, 0)));
        var prefix = FamilyPrefix(_selectedFamily);
        // Lists every entry of Plans whose Id begins with the family prefix, in the order Plans
        // holds them.
        foreach (var item in Plans.Where(item => item.Id.StartsWith(prefix))) body.Children.Add(PlanPeriodRow(item));
        // The pay button takes the family accent and is disabled when payments are turned off. Its
        // handler reads _selectedPlanId when clicked, not when the screen was built.
        var buy = PrimaryButton("Оплатить"); buy.Background = Brush(PlanAccent(_selectedFamily)); buy.BorderBrush = buy.Background; buy.Margin = new Thickness(0, 16, 0, 0); buy.IsEnabled = _store.State.PaymentsEnabled;
        buy.Click += async delegate { try { await PayAsync(_selectedPlanId); } catch (Exception error) { _notice = error.Message; Render(); } };
        body.Children.Add(buy);
        // The bonus button appears only when the selected id matches a plan and the bonus balance
        // is positive. Its label depends on whether the balance covers the price. For example, 300
        // against a price of 250 offers full bonus payment, while 100 against 250 offers bonuses
        // plus a top-up.
        var selected = Plans.FirstOrDefault(item => item.Id == _selectedPlanId);
        if (selected != null && _store.State.User.BonusBalanceRUB > 0)
        {
            var bonus = PrimaryButton(_store.State.User.BonusBalanceRUB >= selected.PriceRUB ? "Оплатить бонусами" : "Бонусы + доплата");
            bonus.Margin = new Thickness(0, 9, 0, 0);
            bonus.Click += async delegate { try { await PayWithBonusAsync(_selectedPlanId); } catch (Exception error) { _notice = error.Message; Render(); } };
            body.Children.Add(bonus);
        }
        var legal = LegalInformationCard(true);
        legal.Margin = new Thickness(0, 12, 0, 0);
        body.Children.Add(legal);
        return Scroll(body);
    }
    private UIElement PlanHeader()
    {
        // The 48/star/48 columns keep the title centred: the back button sits on the left and the
        // empty right column balances it.
        var grid = new Grid { Height = 54 }; grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(48) }); grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(48) });
        // The back button always returns to the subscription screen.
        var back = IconButton(MobileVisuals.BackIcon(PrimaryText)); back.Click += delegate { SwitchScreen(AppScreen.Subscription); }; grid.Children.Add(back);
        var title = new TextBlock { Text = "Тариф " + PlanName(_selectedFamily), FontSize = 18, FontWeight = FontWeights.Bold, Foreground = PrimaryText, TextAlignment = TextAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(title, 1); grid.Children.Add(title); return grid;
    }
    private Border PlanSummaryCard()
    {
        var stack = new StackPanel();
        // The negative margin pulls the header out by 15, 13 and 15 into the card's padding, so
        // its family fill reaches toward the card edges.
        var header = new Grid { Background = Brush(PlanFill(_selectedFamily)), Margin = new Thickness(-15, -13, -15, 0) }; header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(62) });
        header.Children.Add(Label(PlanDescription(_selectedFamily), 13, PrimaryText, FontWeights.Bold, null, new Thickness(15, 13, 6, 13)));
        var art = AssetImage("tariff_" + _selectedFamily + ".png", 60, 60); art.Margin = new Thickness(0, 6, 6, 6); Grid.SetColumn(art, 1); header.Children.Add(art); stack.Children.Add(header);
        stack.Children.Add(SummaryRow("Доступный трафик", PlanTraffic(_selectedFamily))); stack.Children.Add(Divider()); stack.Children.Add(SummaryRow("Скорость соединения", PlanSpeed(_selectedFamily)));
        return MobileCard(stack, 15);
    }
    private UIElement SummaryRow(string title, string value)
    {
        // Places the title on the left in a star column and the value right-aligned in an auto
        // column.
        var grid = new Grid { Margin = new Thickness(0, 10, 0, 10) }; grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(Label(title, 12, PrimaryText));
        // Values use the selected family's accent colour, matching the pay button.
        var right = Label(value, 12, Brush(PlanAccent(_selectedFamily)), FontWeights.Bold); Grid.SetColumn(right, 1); grid.Children.Add(right); return grid;
    }
    /// <summary>
    /// Builds one selectable period row. The radio glyph and border use the accent only for the
    /// plan that matches _selectedPlanId.
    /// </summary>
    private Border PlanPeriodRow(SubscriptionPlan plan)
    {
        var selected = plan.Id == _selectedPlanId; var accent = PlanAccent(_selectedFamily);
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(25) }); grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(RadioGlyph(selected, accent));
        var title = Label(plan.Period, 14, PrimaryText, FontWeights.Normal, null, new Thickness(9, 1, 0, 0)); Grid.SetColumn(title, 1); grid.Children.Add(title);
        var price = Label(plan.Price, 14, PrimaryText, FontWeights.Bold); Grid.SetColumn(price, 2); grid.Children.Add(price);
        var card = new Border { Background = CardBackground, BorderBrush = Brush(selected ? accent : ColorString(BorderColor)), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(9), Padding = new Thickness(13, 11, 13, 11), Margin = new Thickness(0, 9, 0, 0), Effect = CardShadow(), Cursor = System.Windows.Input.Cursors.Hand, Child = grid };
        // A click stores the plan id and re-renders everything, so the radio marks, borders and
        // bonus-button label all follow the new choice.
        card.MouseLeftButtonUp += delegate { _selectedPlanId = plan.Id; Render(); }; return card;
    }

    /// <summary>
    /// Starts the trial and refreshes keys only if the server reports it started. The profile is
    /// always refreshed so TrialUsed and related flags update. The service page opens in both
    /// cases, and the notice depends on the outcome.
    /// </summary>
    private async Task StartTrialAsync()
    {
        var started = await _store.Api.TrialStartAsync();
        if (started) await _store.Api.RefreshKeysAsync();
        await _store.Api.RefreshProfileAsync();
        OpenUrl("https://telrivex.example/account/service");
        _notice = started ? "Пробный период подготовлен. Остались только последние шаги." : "Пробный период уже был использован.";
        Render();
    }

    /// <summary>
    /// Refreshes keys, connects free access if available, then saves. Any exception is caught and
    /// turned into a "subscription active but keys not refreshed" notice and a false result.
    /// Callers therefore never fail a confirmed payment because of this step.
    /// </summary>
    private async Task<bool> ReconcileActiveAccessAsync()
    {
        try { await _store.Api.RefreshKeysAsync(); await _store.Api.ConnectFreeIfAvailableAsync(); _store.Save(); return true; }
        catch (Exception error) { _notice = "Подписка активна. Не удалось обновить ключи: " + error.Message; Render(); return false; }
    }

    private async Task PayAsync(string planId)
    {
        // The price comes from Plans. An unknown id, or a price of zero or less, returns without
        // contacting the API.
        var amount = Plans.FirstOrDefault(item => item.Id == planId)?.PriceRUB ?? 0;
        if (amount <= 0) return;
        var checkout = await _store.Api.CreatePaymentAsync(planId, amount);
        // If the checkout is already "succeeded" (case ignored), access is reconciled at once and
        // nothing is stored as pending.
        if (string.Equals(checkout.Status, "succeeded", StringComparison.OrdinalIgnoreCase))
        {
            var active = await ReconcileActiveAccessAsync();
            _notice = active ? "Платеж подтвержден. Подписка активна." : "Платеж подтвержден.";
            SwitchScreen(AppScreen.Subscription); return;
        }
        // Otherwise the order id, plan id and creation time are stored and saved, so later checks
        // can query the same order and judge its age.
        _store.State.PendingPaymentOrderId = checkout.OrderId;
        _store.State.PendingPaymentPlanId = planId;
        _store.State.PendingPaymentCreatedUtc = DateTime.UtcNow;
        _store.Save();
        OpenUrl(checkout.ConfirmationUrl);
        // Only an exact, case-sensitive "pending" status gives the "confirmation in a few minutes"
        // text; any other status asks the user to check after returning.
        _notice = checkout.Status == "pending" ? "Перешли к оплате. ЮKassa подтвердит платеж за несколько минут." : "Перешли к оплате. После возврата проверьте статус.";
        SwitchScreen(AppScreen.Subscription);
    }

    private async Task PayWithBonusAsync(string planId)
    {
        // Pays from the bonus balance, then reconciles access.
        var response = await _store.Api.BonusPayAsync(planId);
        // The success notice is set only if reconciliation worked; otherwise the notice it set
        // remains. The order number is appended only when OrderId is non-empty.
        if (await ReconcileActiveAccessAsync()) _notice = "Подписка оплачена бонусами." + (response.OrderId.Length > 0 ? " Заказ №" + response.OrderId + "." : "");
        SwitchScreen(AppScreen.Subscription);
    }

    /// <summary>
    /// Re-checks the stored pending order by passing its order id back to CreatePaymentAsync with
    /// the saved plan and its current price. It throws when the saved plan is no longer in Plans.
    /// </summary>
    private async Task CheckMixedPaymentAsync(bool openCheckout)
    {
        var amount = Plans.FirstOrDefault(item => item.Id == _store.State.PendingPaymentPlanId)?.PriceRUB ?? 0;
        if (amount <= 0) throw new InvalidOperationException("Сохраненный тариф не найден.");
        var checkout = await _store.Api.CreatePaymentAsync(_store.State.PendingPaymentPlanId, amount, _store.State.PendingPaymentOrderId);
        // A canceled order, or one the server says needs replacing, clears the pending state and
        // throws. The caller then shows the "create a new order" message.
        if (checkout.Canceled || checkout.ShouldCreateNewOrder) { ClearPendingPaymentOnly(); throw new InvalidOperationException("Платеж отменен или истек. Создайте новый заказ."); }
        if (PaymentSucceeded(checkout.Status))
        {
            var active = await ReconcileActiveAccessAsync();
            // Clears all three pending fields; DateTime.MinValue marks "no pending time".
            _store.State.PendingPaymentOrderId = string.Empty; _store.State.PendingPaymentPlanId = string.Empty; _store.State.PendingPaymentCreatedUtc = DateTime.MinValue;
            _notice = active ? "Платеж подтвержден. Подписка активна." : "Платеж подтвержден."; _store.Save(); SwitchScreen(AppScreen.Subscription);
            return;
        }
        // With openCheckout true, the confirmation page is reopened if the server gave a URL. With
        // false, this is a silent status check that only updates the notice.
        if (openCheckout && !string.IsNullOrWhiteSpace(checkout.ConfirmationUrl)) OpenUrl(checkout.ConfirmationUrl);
        _notice = openCheckout ? "ЮKassa открыта. После оплаты подписка активируется автоматически." : "Платеж еще не подтвержден. Пробуем снова.";
        _store.Save(); Render();
    }

    /// <summary>
    /// Shows a modal email or Telegram dialog that is used for both login and linking. Its single
    /// button works in two phases: the first click begins the session, the second confirms it.
    /// </summary>
    private void ShowUnifiedAuth(string method, bool linking)
    {
        // Preview mode returns before any dialog is built.
        if (_previewMode) return;
        // For linking, the session token is captured when the dialog opens and passed on
        // confirmation as the origin session.
        var originSession = linking ? _store.Token : string.Empty;
        var dialog = new Window { Owner = this, Title = linking ? "Привязка аккаунта" : "Вход в TelriVex", Width = 430, Height = 400, WindowStartupLocation = WindowStartupLocation.CenterOwner, ResizeMode = ResizeMode.NoResize, Background = CardBackground };
        var panel = new StackPanel { Margin = new Thickness(22) };
        var note = new TextBlock { Text = method == "email" ? "Введите почту. Отправим одноразовый код, действующий 10 минут." : "Подтвердите запрос в Telegram, затем вернитесь в это окно.", TextWrapping = TextWrapping.Wrap, Foreground = PrimaryText };
        panel.Children.Add(note);
        var input = new TextBox { Margin = new Thickness(0, 14, 0, 12), FontSize = 16, Height = 34 };
        // The text box is only shown for email. For Telegram it stays hidden and empty but is
        // still passed to the API calls.
        if (method == "email") panel.Children.Add(input);
        var action = PrimaryButton(method == "email" ? "Получить код" : "Открыть Telegram");
        panel.Children.Add(action);
        var errorLabel = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = PrimaryText, Margin = new Thickness(0,12,0,0) };
        panel.Children.Add(errorLabel);
        // secret and approved are shared across clicks. approved becomes true only after the begin
        // call succeeds, so a failed first click leaves the next click starting over.
        var secret = string.Empty; var approved = false;
        action.Click += async delegate
        {
            try
            {
                if (!approved)
                {
                    action.IsEnabled = false;
                    // Linking begins with the current session token, while login begins
                    // anonymously. The returned secret is kept for the confirm step.
                    var session = linking ? await _store.Api.BeginLinkAuthAsync(method, input.Text, _store.Token) : await _store.Api.BeginAuthAsync(method, input.Text);
                    secret = session.Secret;
                    if (method == "telegram") OpenUrl(session.TelegramUrl);
                    note.Text = method == "email" ? "Код отправлен. Введите его и нажмите «Подтвердить»." : "После подтверждения в Telegram нажмите эту кнопку еще раз.";
                    // Switches the button to its confirm label, clears the input for the code, and
                    // re-enables the button for the second phase.
                    input.Text = string.Empty; action.Content = method == "email" ? "Подтвердить" : "Проверить подтверждение"; approved = true; action.IsEnabled = true;
                    input.Focus(); return;
                }

                if (linking)
                {
                    // Linking confirmation also passes the store's pending link token, then
                    // refreshes the profile so the new binding shows.
                    await _store.Api.ConfirmLinkAuthAsync(method, input.Text, secret, _store.PendingLinkToken, originSession);
                    await _store.Api.RefreshProfileAsync();
                    _notice = method == "email" ? "Почта успешно добавлена в профиль." : "Telegram привязан. Настройки синхронизированы.";
                }
                else
                {
                    // Login runs in this order: complete auth, register this device, refresh the
                    // profile, then refresh keys.
                    await _store.Api.CompleteAuthAsync(method, input.Text, secret);
                    await _store.Api.EnsureCurrentDeviceInfoAsync();
                    await _store.Api.RefreshProfileAsync();
                    await _store.Api.RefreshKeysAsync();
                    _notice = "Вход выполнен.";
                }
                // The dialog closes only on success. An error shows in errorLabel, and the finally
                // block re-enables the button so the user can retry.
                dialog.Close(); Render();
            }
            catch (Exception error) { errorLabel.Text = error.Message; }
            finally { action.IsEnabled = true; }
        };
        // ShowDialog blocks until the dialog closes.
        dialog.Content = panel; dialog.ShowDialog();
    }
    /// <summary>
    /// Starts Telegram linking or checks a link already started. Any error becomes the notice.
    /// </summary>
    private async Task StartTelegramLinkAsync()
    {
        try
        {
            var pending = _store.State.PendingTelegramLinkToken;
            // A check is offered only when a pending token exists and the account has no Telegram
            // username or id. Choosing OK runs the status check without waiting for it. Cancel
            // falls through and starts a new link, replacing the token.
            if (!string.IsNullOrWhiteSpace(pending) && string.IsNullOrWhiteSpace(_store.State.User.TelegramUsername) && _store.State.User.TelegramId <= 0)
            {
                var confirmed = MessageBox.Show("Проверить, завершили ли вы подтверждение в Telegram?", "Привязка Telegram", MessageBoxButton.OKCancel) == MessageBoxResult.OK;
                if (confirmed) { CheckTelegramLinkAsync(true); return; }
            }
            var started = await _store.Api.StartTelegramLinkAsync();
            // The new token is stored in both the saved state and _store.PendingLinkToken. The
            // second copy is what the linking dialog sends on confirmation.
            _store.State.PendingTelegramLinkToken = started.LinkToken; _store.PendingLinkToken = started.LinkToken; _store.Save(); OpenUrl(started.TelegramUrl);
            _notice = "Telegram-бот открыт. После подтверждения вернитесь в профиль и проверьте привязку.";
            Render();
        }
        catch (Exception error) { _notice = error.Message; Render(); }
    }

    /// <summary>
    /// Checks link status with the pending token, then restores state for the linked account and
    /// applies its profile JSON. It then registers the device, refreshes keys and saves.
    /// </summary>
    private async void CheckTelegramLinkAsync(bool showWaiting)
    {
        try
        {
            var account = await _store.Api.TelegramLinkStatusAsync(_store.State.PendingTelegramLinkToken);
            // Both token copies are cleared as soon as the status call returns, before the restore
            // steps, so a later failure still leaves them cleared.
            _store.State.PendingTelegramLinkToken = string.Empty; _store.PendingLinkToken = string.Empty;
            var chat = await _store.Api.RestoreStateAsync(_store.Token, account);
            await _store.Api.ApplyProfileRemoteAsync(chat.Bootstrap.ProfileJSON);
            await _store.Api.EnsureCurrentDeviceInfoAsync(); await _store.Api.RefreshKeysAsync();
            _notice = "Telegram привязан. В профиле обновлены все аккаунты, доступы и настройки."; _store.Save(); Render();
        }
        catch
        {
            // Any failure re-renders, but the "not confirmed yet" notice is set only when
            // showWaiting is true.
            if (showWaiting) _notice = "Подтверждение еще не найдено. Подтвердите запрос в Telegram и проверьте ещё раз.";
            Render();
        }
    }

    private void CopyReferralLink(string link)
    {
        // An empty or whitespace link reports that the invite link comes with a profile refresh,
        // and does not touch the clipboard.
        if (string.IsNullOrWhiteSpace(link)) { _notice = "Ссылка приглашения появится после обновления профиля."; Render(); return; }
        // Clipboard errors are reported in the notice rather than thrown, and both paths end in
        // one Render.
        try { Clipboard.SetText(link); _notice = "Ссылка приглашения скопирована."; }
        catch (Exception error) { _notice = "Не удалось скопировать ссылку: " + error.Message; }
        Render();
    }

    /// <summary>
    /// Polls a saved pending order until it resolves. A failed or still-pending check retries every 6 seconds, but
    /// only while an order id is still stored and it is under 30 minutes old. The method calls
    /// itself again without awaiting, so each failed round starts a new check rather than looping.
    /// </summary>
    private async void StartPendingPaymentRefresh()
    {
        try
        {
            // Prices the saved plan from Plans and queries the stored order by its id; an unknown
            // plan throws into the retry path.
            var amount = Plans.FirstOrDefault(item => item.Id == _store.State.PendingPaymentPlanId)?.PriceRUB ?? 0;
            if (amount <= 0) throw new InvalidOperationException("Сохраненный тариф не найден.");
            var checkout = await _store.Api.CreatePaymentAsync(_store.State.PendingPaymentPlanId, amount, _store.State.PendingPaymentOrderId);
            // A canceled or replace-needed order is cleared only if the stored id still matches.
            // It then goes straight to the render step without retrying.
            if (checkout.Canceled || checkout.ShouldCreateNewOrder) ClearPendingPayment(_store.State.PendingPaymentOrderId);
            else if (PaymentSucceeded(checkout.Status))
            {
                var active = await ReconcileActiveAccessAsync();
                _store.State.PendingPaymentOrderId = string.Empty; _store.State.PendingPaymentPlanId = string.Empty; _store.State.PendingPaymentCreatedUtc = DateTime.MinValue;
                _notice = active ? "Платеж подтвержден. Подписка активна." : "Платеж подтвержден.";
                _store.Save();
            }
            // A still-pending order goes to the retry below.
            else throw new InvalidOperationException("Платеж еще не подтвержден.");
            // After the order resolves, other screens get a full Render, while the subscription
            // screen only rebuilds in place.
            if (Screen != AppScreen.Subscription) Render(); else RebuildOnly();
        }
        catch
        {
            // Retries only while an order id is stored and it is under 30 minutes old. For
            // example, an order created 29 minutes ago is retried after 6 seconds, while one
            // created 31 minutes ago stops. A MinValue creation time gives a huge age, so it never
            // retries.
            if (_store.State.PendingPaymentOrderId.Length > 0 && DateTime.UtcNow - _store.State.PendingPaymentCreatedUtc < TimeSpan.FromMinutes(30))
            {
                await Task.Delay(TimeSpan.FromSeconds(6));
                // The id is checked again after the delay because another flow, such as restoring
                // purchases, may have cleared the order in the meantime.
                if (_store.State.PendingPaymentOrderId.Length > 0) { RebuildOnly(); StartPendingPaymentRefresh(); }
            }
            else if (Screen != AppScreen.Subscription) Render();
        }
    }

    /// <summary>
    /// Restores access after payment. An active subscription just refreshes keys, and a stored
    /// pending order is cleared before the server is asked again.
    /// </summary>
    private async Task RestorePurchasesAsync()
    {
        if (_store.State.User.SubscriptionActive) { await ReconcileActiveAccessAsync(); _notice = "Доступ уже активен. Ключи обновлены."; Render(); return; }
        if (_store.State.PendingPaymentOrderId.Length > 0) { ClearPendingPayment(_store.State.PendingPaymentOrderId); if (Screen != AppScreen.Subscription) Render(); }
        // The token cancels the wait after 7 seconds and WaitAsync times out after 9. Either way
        // the catch shows the no-response notice. Only the wait stops; the core task is not given
        // the token.
        using var cancel = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(7));
        try { RestoreResult(await RestorePurchasesCoreAsync().WaitAsync(TimeSpan.FromSeconds(9), cancel.Token)); }
        catch { _notice = "Не получили ответ за 7 секунд. Проверьте интернет и нажмите «Уже оплатил».";  if (Screen != AppScreen.Subscription) Render(); else RebuildOnly(); }
    }

    /// <summary>
    /// Decides the restore outcome in order: active status reconciles keys first; with no email,
    /// Telegram username or id it reports no account; with no orders it reports no payments;
    /// otherwise it returns the orders as needing payment.
    /// </summary>
    private async Task<PurchaseRestoreResult> RestorePurchasesCoreAsync()
    {
        var status = await _store.Api.RefreshStatusAsync();
        if (status.Active) { await ReconcileActiveAccessAsync(); return new PurchaseRestoreResult(PurchaseRestoreKind.ActiveSubscription); }
        if (_store.State.User.Email.Length == 0 && _store.State.User.TelegramUsername.Length == 0 && _store.State.User.TelegramId <= 0) return new PurchaseRestoreResult(PurchaseRestoreKind.NoEmailAccount);
        var orders = await _store.Api.LoadOrdersAsync();
        if (!orders.Orders.Any()) return new PurchaseRestoreResult(PurchaseRestoreKind.NoPayments);
        return new PurchaseRestoreResult(PurchaseRestoreKind.NeedsPayment, orders: orders);
    }
    /// <summary>
    /// Clears the pending order only when the stored id equals the given one, ignoring case, so an
    /// older id cannot wipe a newer order.
    /// </summary>
    private void ClearPendingPayment(string orderId)
    {
        if (!string.Equals(_store.State.PendingPaymentOrderId, orderId, StringComparison.OrdinalIgnoreCase)) return;
        _store.State.PendingPaymentOrderId = string.Empty; _store.State.PendingPaymentPlanId = string.Empty; _store.State.PendingPaymentCreatedUtc = DateTime.MinValue; _store.Save();
    }

    /// <summary>
    /// Accepts both "succeeded" and "success", ignoring case.
    /// </summary>
    internal static bool PaymentSucceeded(string status) => string.Equals(status, "succeeded", StringComparison.OrdinalIgnoreCase) || string.Equals(status, "success", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Treats canceled in either spelling, failed and expired as canceled outcomes, ignoring case.
    /// </summary>
    internal static bool PaymentCanceled(string status) =>
        string.Equals(status, "canceled", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(status, "cancelled", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(status, "failed", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(status, "expired", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A null plan id is treated as empty, so it is not a traffic payment.
    /// </summary>
    private static bool IsTrafficPayment(string planId) => (planId ?? string.Empty).StartsWith("traffic_", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Stacks the current traffic, subscription traffic and top-up cards with spacing, and appends
    /// the notice when one is set. The panel is returned without a scroll wrapper.
    /// </summary>
    private UIElement TrafficScreen()
    {
        var body = ScreenBody();
        body.Children.Add(MainHeader("Трафик"));
        var current = CurrentTrafficCard();
        current.Margin = new Thickness(0, 10, 0, 0);
        body.Children.Add(current);
        var subscription = SubscriptionTrafficCard();
        subscription.Margin = new Thickness(0, 12, 0, 0);
        body.Children.Add(subscription);
        var topUp = TrafficTopUpCard();
        topUp.Margin = new Thickness(0, 12, 0, 0);
        body.Children.Add(topUp);
        if (!string.IsNullOrWhiteSpace(_notice)) body.Children.Add(Notice(_notice));
        return body;
    }
}
