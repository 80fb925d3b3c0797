/*
 * Builds the subscription part of the main window as WPF element trees in code. It covers a status
 * card with the bonus balance and account actions, cards for the tariff families and the trial,
 * and a details screen where the user picks a term and pays. The screens read shared state from
 * _store.State and from the fields _selectedFamily and _selectedPlanId. Family cards set both
 * fields, term rows change the plan id, and the pay buttons pass that id on. A bonus-plus-card
 * order is held in PendingMixedPayment, which blocks new payments until CheckMixedPaymentAsync
 * clears it.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace TelriVex.Windows
{
    internal sealed partial class MainWindow
    {
        /// <summary>
        /// Builds the status card as a two-column grid: a 52-pixel icon column and a text column.
        /// Below it sit two equal action buttons. The icon, the text lines and the card colours all
        /// switch on SubscriptionActive. Background and border colours also switch on DarkTheme,
        /// which gives four colour pairs.
        /// </summary>
        private System.Windows.Controls.Border SubscriptionStatusCard()
        {
            var user = _store.State.User;
            var active = user.SubscriptionActive;
            var planName = SubscriptionPlanName(user.CurrentPlanId);
            var grid = new System.Windows.Controls.Grid();
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(52) });
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
            var icon = AssetImage(active ? "subscription_active.png" : "subscription_inactive.png", 52, 52);
            grid.Children.Add(icon);
            var text = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(12, 0, 0, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center };
            text.Children.Add(Label(active ? "Подписка активна" : "Подписка неактивна", 17, Brush(active ? "#0F7741" : "#434E5E"), FontWeights.Bold));
            if (active)
            {
                // When the subscription is active but the plan name resolves to blank, a
                // placeholder line is shown instead of an empty "Тариф: " label.
                text.Children.Add(Label(String.IsNullOrWhiteSpace(planName) ? "Тариф обновляется..." : "Тариф: " + planName, 13, PrimaryText, FontWeights.Bold, null, new System.Windows.Thickness(0, 2, 0, 0)));
            }
            text.Children.Add(Label(active ? "Действует до " + FormatDate(user.SubscriptionUntil) : "Выберите тариф и подключитесь", 12, MutedText, FontWeights.Normal, null, new System.Windows.Thickness(0, 2, 0, 0)));
            text.Children.Add(Label("Бонусный баланс: " + user.BonusBalanceRUB + " ₽", 12, Brush("#0868FF"), FontWeights.Bold, null, new System.Windows.Thickness(0, 4, 0, 0)));
            // The reserved line appears only for a positive amount. PayWithBonusAsync sets this
            // amount to the bonus part of a pending mixed order.
            if (user.BonusReservedRUB > 0)
            {
                text.Children.Add(Label("В счетах зарезервировано: " + user.BonusReservedRUB + " ₽", 11, MutedText, FontWeights.Normal));
            }
            // The check button exists only while a mixed order is pending. It passes false, so a
            // check that finds nothing paid does not reopen the checkout page.
            if (_store.State.PendingMixedPayment != null)
            {
                var check = PrimaryButton("Проверить доплату");
                check.Click += async (_, __) => await CheckMixedPaymentAsync(false);
                text.Children.Add(check);
            }
            grid.Children.Add(text);
            // Grid.Column is an attached property, so it can be set after the element is added to
            // Children.
            System.Windows.Controls.Grid.SetColumn(text, 1);
            var outer = new System.Windows.Controls.StackPanel();
            outer.Children.Add(grid);
            var actions = new System.Windows.Controls.Primitives.UniformGrid { Columns = 2, Margin = new System.Windows.Thickness(0, 12, 0, 0) };
            var account = StyledButton(Label("Личный кабинет", 11, Brush("#0868FF"), FontWeights.Bold, null, null, System.Windows.TextAlignment.Center), SurfaceBackground, BorderColor, new System.Windows.Thickness(8), 8);
            account.Margin = new System.Windows.Thickness(0, 0, 5, 0);
            account.MinHeight = 40;
            // The button itself is passed as the menu's placement target, so the account menu
            // opens directly below it.
            account.Click += (_, __) => ShowAccountActions(account);
            actions.Children.Add(account);
            var referral = StyledButton(Label("Пригласить друга", 11, Brush("#0868FF"), FontWeights.Bold, null, null, System.Windows.TextAlignment.Center), SurfaceBackground, BorderColor, new System.Windows.Thickness(8), 8);
            referral.Margin = new System.Windows.Thickness(5, 0, 0, 0);
            referral.MinHeight = 40;
            // The handler captures the user object read when the card was built. If the state's
            // User is replaced later, the link copied is still the one from that snapshot until
            // the card is rebuilt.
            referral.Click += (_, __) => CopyReferralLink(user.ReferralLink);
            actions.Children.Add(referral);
            outer.Children.Add(actions);
            return new System.Windows.Controls.Border
            {
                Background = Brush(active ? (_store.State.DarkTheme ? "#193D2B" : "#EBF9F0") : (_store.State.DarkTheme ? "#222B3C" : "#F2F5F8")),
                BorderBrush = Brush(active ? (_store.State.DarkTheme ? "#2D6949" : "#BEE7CC") : (_store.State.DarkTheme ? "#3B465C" : "#D8DFE8")),
                BorderThickness = new System.Windows.Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new System.Windows.Thickness(15, 13, 13, 13),
                Effect = CardShadow(),
                Child = outer
            };
        }

        /// <summary>
        /// Builds a fresh context menu on each click, anchored below the given button, and opens it
        /// by setting IsOpen. Headers reflect the state at the moment the menu opens.
        /// </summary>
        private void ShowAccountActions(System.Windows.Controls.Button target)
        {
            var user = _store.State.User;
            var menu = new System.Windows.Controls.ContextMenu { PlacementTarget = target, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
            var email = new System.Windows.Controls.MenuItem { Header = String.IsNullOrWhiteSpace(user.Email) ? "Привязать электронную почту" : "Почта: " + user.Email };
            email.Click += (_, __) => ShowUnifiedAuth("email", true);
            menu.Items.Add(email);
            // Three-way header. A linked account (TelegramId > 0) shows "@username", or the
            // numeric id when the username is blank. An unlinked account shows "link" when no
            // token is pending, and "check link" once a link token is stored.
            var telegram = new System.Windows.Controls.MenuItem { Header = user.TelegramId > 0 ? "Telegram: " + (String.IsNullOrWhiteSpace(user.TelegramUsername) ? user.TelegramId.ToString() : "@" + user.TelegramUsername) : (String.IsNullOrWhiteSpace(_store.State.PendingTelegramLinkToken) ? "Привязать Telegram" : "Проверить привязку Telegram") };
            telegram.Click += async (_, __) => await RunAsync(async delegate
            {
                // The handler re-reads _store.State.User rather than the captured user, because
                // the account may have been linked between opening the menu and clicking.
                if (_store.State.User.TelegramId > 0)
                {
                    ShowError("Telegram уже привязан.");
                    return;
                }
                // On the first click a link token is requested, stored in state and its URL
                // opened. The click returns there, so the check branch only runs on a later click
                // while the token is still set.
                if (String.IsNullOrWhiteSpace(_store.State.PendingTelegramLinkToken))
                {
                    var attach = await _api.StartTelegramAttachAsync();
                    _store.State.PendingTelegramLinkToken = attach.Token;
                    OpenUrl(attach.Url);
                    ShowError("После подтверждения в Telegram вернитесь сюда или дождитесь проверки кабинета.");
                    // Render rebuilds the screen so the stored token is reflected before the user
                    // comes back.
                    Render();
                    return;
                }
                // After the refresh, the message is decided by reading TelegramId again, so it
                // reports whatever the refresh left in state.
                await RefreshPendingMobileLinkAsync();
                ShowError(_store.State.User.TelegramId > 0 ? "Telegram привязан." : "Telegram еще не подтвержден.");
            });
            menu.Items.Add(telegram);
            var cabinet = new System.Windows.Controls.MenuItem { Header = "Открыть кабинет на сайте" };
            cabinet.Click += (_, __) => OpenUrl("https://vpn-service.example/account");
            menu.Items.Add(cabinet);
            menu.IsOpen = true;
        }

        /// <summary>
        /// Builds one clickable card per tariff family. The text, colours and feature values all
        /// come from the family key, and the picture is looked up as "tariff_" + family + ".png".
        /// </summary>
        private System.Windows.Controls.Border PlanFamilyCard(string family)
        {
            var accent = PlanAccent(family);
            var cardContent = new System.Windows.Controls.StackPanel();
            var row = new System.Windows.Controls.Grid();
            row.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
            row.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(76) });
            var text = new System.Windows.Controls.StackPanel();
            text.Children.Add(Label(PlanName(family), 21, Brush(accent), FontWeights.Bold));
            text.Children.Add(Label(PlanDescription(family), 13, PrimaryText, FontWeights.Normal, null, new System.Windows.Thickness(0, 6, 4, 0)));
            row.Children.Add(text);
            var image = AssetImage("tariff_" + family + ".png", 76, 76);
            System.Windows.Controls.Grid.SetColumn(image, 1);
            row.Children.Add(image);
            cardContent.Children.Add(row);
            cardContent.Children.Add(PlanFeature("icon_traffic.png", PlanTraffic(family), "Доступный трафик", false));
            cardContent.Children.Add(PlanFeature("icon_speed.png", PlanSpeed(family), "Скорость соединения", true));
            var card = new System.Windows.Controls.Border
            {
                Background = Brush(PlanFill(family)),
                BorderBrush = Brush(PlanBorder(family)),
                BorderThickness = new System.Windows.Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new System.Windows.Thickness(15, 14, 13, 13),
                Margin = new System.Windows.Thickness(0, 12, 0, 0),
                Effect = CardShadow(),
                Cursor = System.Windows.Input.Cursors.Hand,
                Child = cardContent
            };
            // Clicking keeps the current plan id if it already belongs to this family; otherwise
            // it picks that family's first term, prefix + "1". The prefix test is ordinal and
            // ignores case, and _selectedPlanId must not be null here. The details screen is then
            // shown with that selection.
            card.MouseLeftButtonUp += (_, __) =>
            {
                _selectedFamily = family;
                var prefix = FamilyPrefix(family);
                if (!_selectedPlanId.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    _selectedPlanId = prefix + "1";
                }
                SwitchScreen(AppScreen.PlanDetails);
            };
            return card;
        }

        /// <summary>
        /// Lays out one feature line: a 28-pixel icon column, a text column and an optional chevron
        /// column. When arrow is false the third column has zero width, so the text spans the rest
        /// of the row.
        /// </summary>
        private System.Windows.UIElement PlanFeature(string imageName, string title, string subtitle, bool arrow)
        {
            var grid = new System.Windows.Controls.Grid { Margin = new System.Windows.Thickness(0, 8, 0, 0) };
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(28) });
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = arrow ? new System.Windows.GridLength(24) : new System.Windows.GridLength(0) });
            grid.Children.Add(AssetImage(imageName, 26, 26));
            var textPanel = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(9, 0, 0, 0) };
            textPanel.Children.Add(Label(title, 14, PrimaryText, FontWeights.Bold));
            textPanel.Children.Add(Label(subtitle, 11, MutedText, FontWeights.Normal));
            System.Windows.Controls.Grid.SetColumn(textPanel, 1);
            grid.Children.Add(textPanel);
            if (arrow)
            {
                var chevron = MobileVisuals.Chevron(MutedText);
                // The values are written as doubles (20d) because WidthProperty and HeightProperty
                // are double-typed. SetValue with a boxed int would be rejected.
                chevron.SetValue(System.Windows.FrameworkElement.WidthProperty, 20d);
                chevron.SetValue(System.Windows.FrameworkElement.HeightProperty, 20d);
                System.Windows.Controls.Grid.SetColumn(chevron, 2);
                grid.Children.Add(chevron);
            }
            return grid;
        }

        /// <summary>
        /// The trial counts as available only when it has not been used and no subscription is
        /// active. Otherwise the content is dimmed to 0.56 opacity and the button is disabled and
        /// faded. StartTrialAsync checks both conditions again on its own.
        /// </summary>
        private System.Windows.Controls.Border TrialCard()
        {
            var used = _store.State.User.TrialUsed;
            var available = !used && !_store.State.User.SubscriptionActive;
            var content = new System.Windows.Controls.StackPanel { Opacity = available ? 1 : 0.56 };
            var top = new System.Windows.Controls.Grid();
            top.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
            top.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });
            top.Children.Add(Label("Пробный период", 18, PrimaryText, FontWeights.Bold));
            var badge = Badge("3 дня", "#EBF3FF", "#1867FF");
            System.Windows.Controls.Grid.SetColumn(badge, 1);
            top.Children.Add(badge);
            content.Children.Add(top);
            content.Children.Add(PlanFeature("icon_traffic.png", "5 ГБ трафика", String.Empty, false));
            content.Children.Add(PlanFeature("icon_speed.png", "До 30 Мбит/с", String.Empty, false));
            if (!available)
            {
                // When both conditions block the trial, the "already used" text wins because
                // `used` is tested first.
                content.Children.Add(Label(used ? "Пробный период уже был использован." : "Пробный период доступен только до оплаты основной подписки.", 11, MutedText, FontWeights.Normal, null, new Thickness(0, 7, 0, 0)));
            }
            var action = PrimaryButton("Попробовать бесплатно");
            action.Margin = new Thickness(0, 11, 0, 0);
            action.IsEnabled = available;
            action.Opacity = available ? 1 : 0.65;
            action.Click += async (_, __) => await StartTrialAsync();
            content.Children.Add(action);
            return new System.Windows.Controls.Border
            {
                Background = Brush(_store.State.DarkTheme ? "#182743" : "#F1F7FF"),
                BorderBrush = Brush("#BBD2FF"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(15, 13, 15, 13),
                Margin = new Thickness(0, 14, 0, 0),
                Effect = CardShadow(),
                Child = content
            };
        }

        /// <summary>
        /// Composes the details screen for _selectedFamily. It lists every plan whose id starts
        /// with the family prefix, then adds the pay button and, when a bonus balance exists, a
        /// bonus button. The pay button is disabled when PaymentsEnabled is false.
        /// </summary>
        private System.Windows.UIElement PlanDetailsScreen()
        {
            var panel = ScreenBody();
            panel.Children.Add(PlanHeader());
            var summary = PlanSummaryCard();
            summary.Margin = new Thickness(0, 10, 0, 0);
            panel.Children.Add(summary);
            panel.Children.Add(Label("Выберите срок подписки", 14, PrimaryText, FontWeights.Bold, null, new Thickness(0, 20, 0, 0)));
            var prefix = FamilyPrefix(_selectedFamily);
            // Unlike the family card click, this prefix match uses the default culture-sensitive,
            // case-sensitive StartsWith.
            foreach (var plan in Plans.Where(item => item.Id.StartsWith(prefix)))
            {
                panel.Children.Add(PlanPeriodRow(plan));
            }
            var pay = PrimaryButton("Оплатить");
            pay.Background = Brush(PlanAccent(_selectedFamily));
            pay.BorderBrush = pay.Background;
            pay.Margin = new Thickness(0, 16, 0, 0);
            pay.IsEnabled = _store.State.PaymentsEnabled;
            // _selectedPlanId is read when the button is clicked, so the id passed is the current
            // selection rather than a value fixed when the screen was built.
            pay.Click += async (_, __) => await PayAsync(_selectedPlanId);
            panel.Children.Add(pay);
            var selected = Plans.FirstOrDefault(item => item.Id == _selectedPlanId);
            // The bonus button needs the selected id to match a known plan and a positive balance.
            // Its caption compares balance with price: a balance of 300 against a price of 290
            // gives "pay with bonuses", while 100 gives "bonuses + top-up". PayWithBonusAsync
            // takes its branch from the same comparison.
            if (selected != null && _store.State.User.BonusBalanceRUB > 0)
            {
                var mixed = PrimaryButton(_store.State.User.BonusBalanceRUB >= selected.PriceRUB ? "Оплатить бонусами" : "Бонусы + доплата");
                mixed.Margin = new Thickness(0, 9, 0, 0);
                mixed.Click += async (_, __) => await PayWithBonusAsync(_selectedPlanId);
                panel.Children.Add(mixed);
            }
            var notice = LegalInformationCard(true);
            notice.Margin = new Thickness(0, 12, 0, 0);
            panel.Children.Add(notice);
            return Scroll(panel);
        }

        private System.Windows.UIElement PlanHeader()
        {
            // Equal 48-pixel side columns keep the title centred. Only the left column holds a
            // control, the back button to the subscription screen.
            var grid = new System.Windows.Controls.Grid { Height = 54 };
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(48) });
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(48) });
            var back = IconButton(MobileVisuals.BackIcon(PrimaryText));
            back.Click += (_, __) => SwitchScreen(AppScreen.Subscription);
            grid.Children.Add(back);
            var title = new System.Windows.Controls.TextBlock { Text = "Тариф " + PlanName(_selectedFamily), FontSize = 18, FontWeight = FontWeights.Bold, Foreground = PrimaryText, TextAlignment = System.Windows.TextAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            System.Windows.Controls.Grid.SetColumn(title, 1);
            grid.Children.Add(title);
            return grid;
        }

        private System.Windows.Controls.Border PlanSummaryCard()
        {
            var stack = new System.Windows.Controls.StackPanel();
            // The negative margins stretch the tinted strip 15 pixels past each side and 13 pixels
            // past the top of its slot, so the tint spans the card's edge.
            var top = new System.Windows.Controls.Grid { Background = Brush(PlanFill(_selectedFamily)), Margin = new System.Windows.Thickness(-15, -13, -15, 0) };
            top.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
            top.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(62) });
            top.Children.Add(Label(PlanDescription(_selectedFamily), 13, PrimaryText, FontWeights.Bold, null, new System.Windows.Thickness(15, 13, 6, 13)));
            var image = AssetImage("tariff_" + _selectedFamily + ".png", 60, 60);
            image.Margin = new System.Windows.Thickness(0, 6, 6, 6);
            System.Windows.Controls.Grid.SetColumn(image, 1);
            top.Children.Add(image);
            stack.Children.Add(top);
            stack.Children.Add(SummaryRow("Доступный трафик", PlanTraffic(_selectedFamily)));
            stack.Children.Add(Divider());
            stack.Children.Add(SummaryRow("Скорость соединения", PlanSpeed(_selectedFamily)));
            return MobileCard(stack, 15);
        }

        /// <summary>
        /// The value is painted in the selected family's accent colour, so summary rows always
        /// follow _selectedFamily and not the plan they sit beside.
        /// </summary>
        private System.Windows.UIElement SummaryRow(string title, string value)
        {
            var row = new System.Windows.Controls.Grid { Margin = new System.Windows.Thickness(0, 10, 0, 10) };
            row.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
            row.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });
            row.Children.Add(Label(title, 12, PrimaryText, FontWeights.Normal));
            var valueLabel = Label(value, 12, Brush(PlanAccent(_selectedFamily)), FontWeights.Bold);
            System.Windows.Controls.Grid.SetColumn(valueLabel, 1);
            row.Children.Add(valueLabel);
            return row;
        }

        /// <summary>
        /// Builds one selectable term row. It is marked selected when its id equals
        /// _selectedPlanId, which gives it a filled radio glyph and an accent-coloured border.
        /// </summary>
        private System.Windows.Controls.Border PlanPeriodRow(SubscriptionPlan plan)
        {
            var selected = plan.Id == _selectedPlanId;
            var accent = PlanAccent(_selectedFamily);
            var grid = new System.Windows.Controls.Grid();
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(25) });
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });
            grid.Children.Add(RadioGlyph(selected, accent));
            var period = Label(plan.Period, 14, PrimaryText, FontWeights.Normal, null, new System.Windows.Thickness(9, 1, 0, 0));
            System.Windows.Controls.Grid.SetColumn(period, 1);
            grid.Children.Add(period);
            var price = Label(plan.Price, 14, PrimaryText, FontWeights.Bold);
            System.Windows.Controls.Grid.SetColumn(price, 2);
            grid.Children.Add(price);
            var card = new System.Windows.Controls.Border
            {
                Background = CardBackground,
                BorderBrush = Brush(selected ? accent : ColorString(BorderColor)),
                BorderThickness = new System.Windows.Thickness(1),
                CornerRadius = new System.Windows.CornerRadius(9),
                Padding = new System.Windows.Thickness(13, 11, 13, 11),
                Margin = new System.Windows.Thickness(0, 9, 0, 0),
                Effect = CardShadow(),
                Cursor = System.Windows.Input.Cursors.Hand,
                Child = grid
            };
            // Clicking only changes the selection and calls Render. The radio glyphs and borders
            // update because the rows are rebuilt, not edited in place.
            card.MouseLeftButtonUp += (_, __) =>
            {
                _selectedPlanId = plan.Id;
                Render();
            };
            return card;
        }

        /// <summary>
        /// Activates the trial after repeating the card's two checks, since state may have changed
        /// after the card was drawn. On success it reloads the user, clears BlockedByAccount,
        /// preselects the "standard" family with plan "standard_3d" and opens the details screen.
        /// ShowError is also used here to show the success notice.
        /// </summary>
        private async System.Threading.Tasks.Task StartTrialAsync()
        {
            await RunAsync(async delegate
            {
                if (_store.State.User.TrialUsed)
                {
                    ShowError("Пробный период уже был использован");
                    return;
                }
                if (_store.State.User.SubscriptionActive)
                {
                    ShowError("Пробный период доступен только до оплаты основной подписки.");
                    return;
                }
                await _api.ActivateTrialAsync();
                _store.State.User = await _api.GetUserAsync();
                _store.State.BlockedByAccount = false;
                _selectedFamily = "standard";
                _selectedPlanId = "standard_3d";
                SwitchScreen(AppScreen.PlanDetails);
                ShowError("Пробный период активирован");
            });
        }

        /// <summary>
        /// Checks the configured tunnel server against the server catalog of the current
        /// subscription. It returns true only when a mismatch was handled; every other path returns
        /// false. It needs an active subscription and a non-blank CurrentSubscriptionCode,
        /// otherwise it returns false without calling the API.
        /// </summary>
        private async System.Threading.Tasks.Task<bool> ReconcileActiveAccessAsync()
        {
            if (!_store.State.User.SubscriptionActive || String.IsNullOrWhiteSpace(_store.State.CurrentSubscriptionCode))
            {
                return false;
            }
            SubscriptionServerCatalog catalog;
            try
            {
                // Any failure while fetching the catalog is swallowed and reported as false,
                // leaving state unchanged.
                catalog = await _api.GetSubscriptionServersAsync(null);
            }
            catch (Exception)
            {
                return false;
            }
            // A blank SubscriptionUntil in the catalog keeps the old expiry date instead of
            // clearing it.
            _store.State.User.SubscriptionUntil = String.IsNullOrWhiteSpace(catalog.SubscriptionUntil) ? _store.State.User.SubscriptionUntil : catalog.SubscriptionUntil;
            // With no server configured there is nothing to compare. The possibly updated expiry
            // date is saved and the method stops.
            if (_store.State.ActiveTunnelServer <= 0)
            {
                await _store.SaveAsync();
                return false;
            }
            var matching = false;
            var contains = false;
            // Only entries from the "subscription" source with a positive ServerId count.
            // `contains` records whether any such entry exists, and `matching` whether one equals
            // the configured server.
            foreach (var item in catalog.Items)
            {
                if (item == null || item.Source != "subscription" || item.ServerId <= 0)
                {
                    continue;
                }
                contains = true;
                if (item.ServerId == _store.State.ActiveTunnelServer)
                {
                    matching = true;
                }
            }
            // A configured server found in the catalog means access is consistent, so nothing more
            // is done.
            if (matching || (_store.State.ActiveTunnelServer <= 0 && contains && (String.IsNullOrWhiteSpace(catalog.CurrentConfigServer) || catalog.CurrentConfigServer == "auto"))) return false;
            // A mismatch while connected disconnects and tells the user to choose a server again.
            // While disconnected, the configured server is reset to 0, the automatic-selection
            // penalties are cleared and the state is saved.
            if (_store.State.Connected)
            {
                await DisconnectAsync();
                ShowError("Настроенный сервер входит в другую подписку. Подключите сервер текущей подписки и выберите его заново.");
            }
            else
            {
                _store.State.ActiveTunnelServer = 0;
                _store.State.AutoServerPenalties.Clear();
                await _store.SaveAsync();
            }
            // Both mismatch branches store the fetched catalog as the current subscription and
            // re-render.
            _store.State.Subscription = catalog;
            SafeRender();
            return true;
        }

        /// <summary>
        /// Starts a card payment for one plan. It refuses when payments are disabled, when the id
        /// matches no plan, or when a mixed order is pending, so bonuses reserved there are not
        /// tied up by a second order. An invoice is accepted only when Ok is set and a payment URL
        /// is present.
        /// </summary>
        private async System.Threading.Tasks.Task PayAsync(string planId)
        {
            await RunAsync(async delegate
            {
                if (!_store.State.PaymentsEnabled)
                {
                    ShowError("Оплата завершается разработчиками приложения.");
                    return;
                }
                var plan = Plans.FirstOrDefault(item => item.Id == planId);
                if (plan == null)
                {
                    return;
                }
                if (_store.State.PendingMixedPayment != null)
                {
                    ShowError("Завершите или отмените текущий заказ с доплатой, чтобы избежать блокировки бонусов.");
                    return;
                }
                var result = await _api.CreatePaymentAsync(new PaymentRequest { PlanId = planId, ServerId = 0 });
                if (!result.Ok || String.IsNullOrWhiteSpace(result.PaymentUrl))
                {
                    ShowError("Не удалось создать счет. Попробуйте еще раз.");
                    return;
                }
                var paymentId = result.PaymentId;
                // paymentId is captured in the check callback, so each checkout window confirms
                // its own invoice. The "payment_" + id key is passed to ShowPayment alongside it.
                ShowPayment(plan.Title, result.PaymentUrl, "payment_" + paymentId, async delegate
                {
                    await RunAsync(async delegate
                    {
                        var status = await _api.GetPaymentStatusAsync(paymentId);
                        // Only these two status strings count as confirmed. Any other status
                        // leaves the screen as it is and asks the user to retry later.
                        if (status.Status == "Завершено" || status.Status == "Активировано")
                        {
                            _store.State.User = await _api.GetUserAsync();
                            _store.State.BlockedByAccount = false;
                            SwitchScreen(AppScreen.Main);
                            ShowError("Оплата подтверждена");
                        }
                        else
                        {
                            ShowError("Оплата еще не подтверждена. Дождитесь подтверждения от платежной системы и повторите попытку.");
                        }
                    });
                });
            });
        }

        /// <summary>
        /// Pays by bonuses, choosing the route by comparing balance with price. A balance of 500
        /// against a price of 299 pays fully from bonuses. A balance of 100 against 299 creates a
        /// mixed order whose bonus and external amounts come from the server response.
        /// </summary>
        private async System.Threading.Tasks.Task PayWithBonusAsync(string planId)
        {
            await RunAsync(async delegate
            {
                var plan = Plans.FirstOrDefault(item => item.Id == planId);
                if (plan == null)
                {
                    return;
                }
                if (_store.State.PendingMixedPayment != null)
                {
                    ShowError("У вас уже есть неоплаченный заказ с бонусной частью. Завершите его или отмените.");
                    return;
                }
                if (_store.State.User.BonusBalanceRUB <= 0)
                {
                    ShowError("На бонусном балансе нет средств.");
                    return;
                }
                if (_store.State.User.BonusBalanceRUB >= plan.PriceRUB)
                {
                    var result = await _api.CreateBonusPaymentAsync(new PaymentRequest { PlanId = planId, ServerId = 0 });
                    // A full bonus payment succeeds only when Success is set and a subscription
                    // code comes back. The code is stored before the user is reloaded and access
                    // is refreshed.
                    if (result.Success && !String.IsNullOrWhiteSpace(result.SubscriptionCode))
                    {
                        _store.State.CurrentSubscriptionCode = result.SubscriptionCode;
                        _store.State.User = await _api.GetUserAsync();
                        if (!String.IsNullOrWhiteSpace(result.SubscriptionUntil))
                        {
                            // A non-blank expiry date from the payment result overrides the one in
                            // the reloaded user.
                            _store.State.User.SubscriptionUntil = result.SubscriptionUntil;
                        }
                        await RefreshSubscriptionAccessAsync();
                        SwitchScreen(AppScreen.Main);
                        ShowError("Подписка оплачена бонусами");
                    }
                    else
                    {
                        ShowError("Не удалось оплатить бонусами. Попробуйте еще раз.");
                    }
                    return;
                }
                var mixed = await _api.CreateMixedPaymentAsync(new PaymentRequest { PlanId = planId, ServerId = 0 });
                // The mixed order goes ahead when either Success or Ok is set. It fails only when
                // both are false.
                if (!mixed.Success && !mixed.Ok)
                {
                    ShowError("Не удалось создать заказ с бонусной частью.");
                    return;
                }
                // The pending order is recorded in state and saved, and the reserved bonus shown
                // on the status card is set to the order's bonus part. From here on, PayAsync and
                // this method refuse new orders until CheckMixedPaymentAsync clears the record.
                _store.State.PendingMixedPayment = new PendingMixedPayment { OrderId = mixed.OrderId, PaymentId = mixed.PaymentId, BonusAmountRUB = mixed.BonusAmountRUB, ExternalAmountRUB = mixed.ExternalAmountRUB, PaymentUrl = mixed.PaymentUrl };
                _store.State.User.BonusReservedRUB = mixed.BonusAmountRUB;
                await _store.SaveAsync();
                // The checkout window gets two callbacks: a check that does not reopen the page
                // (false) and a cancel, both bound to the stored pending order.
                ShowPayment(plan.Title + " с бонусной частью", mixed.PaymentUrl, "mixed_" + mixed.OrderId, delegate { return CheckMixedPaymentAsync(false); }, delegate { return CancelMixedPaymentAsync(false); });
            });
        }

        /// <summary>
        /// Asks the server whether the pending mixed order is paid, and does nothing when no order
        /// is pending. On success it clears the pending order and stores the new code. It then
        /// reloads the user, refreshes access, closes the checkout window and returns to the main
        /// screen.
        /// </summary>
        private async System.Threading.Tasks.Task CheckMixedPaymentAsync(bool openCheckout)
        {
            await RunAsync(async delegate
            {
                if (_store.State.PendingMixedPayment == null)
                {
                    return;
                }
                var result = await _api.CheckMixedPaymentAsync(new PaymentRequest { OrderId = _store.State.PendingMixedPayment.OrderId, PaymentId = _store.State.PendingMixedPayment.PaymentId });
                if (result.Success && !String.IsNullOrWhiteSpace(result.SubscriptionCode))
                {
                    _store.State.PendingMixedPayment = null;
                    _store.State.CurrentSubscriptionCode = result.SubscriptionCode;
                    _store.State.User = await _api.GetUserAsync();
                    if (!String.IsNullOrWhiteSpace(result.SubscriptionUntil))
                    {
                        _store.State.User.SubscriptionUntil = result.SubscriptionUntil;
                    }
                    await RefreshSubscriptionAccessAsync();
                    SubscriptionCheckoutWindow.CloseCurrent();
                    SwitchScreen(AppScreen.Main);
                    ShowError("Оплата подтверждена");
                    return;
                }
                // When not yet paid, the checkout URL is reopened only if openCheckout is true and
                // a URL is stored; otherwise only the not-confirmed notice is shown.
                if (openCheckout && !String.IsNullOrWhiteSpace(_store.State.PendingMixedPayment.PaymentUrl))
                {
                    OpenUrl(_store.State.PendingMixedPayment.PaymentUrl);
                    ShowError("Доплата еще не подтверждена. Страница доплаты открыта снова.");
                }
                else
                {
                    ShowError("Доплата еще не подтверждена.");
                }
            });
        }
    }
}
