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
        private Border SubscriptionStatusCard()
        {
            var user = _store.State.User;
            var active = user.SubscriptionActive;
            var planName = SubscriptionPlanName(user.CurrentPlanId);
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(52) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var icon = AssetImage(active ? "subscription_active.png" : "subscription_inactive.png", 52, 52);
            grid.Children.Add(icon);
            var text = new StackPanel { Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            text.Children.Add(Label(active ? "Подписка активна" : "Подписка неактивна", 17, Brush(active ? "#0F7741" : "#434E5E"), FontWeights.Bold));
            if (active)
            {
                // When the subscription is active but the plan name resolves to blank, a
                // placeholder line is shown instead of an empty "Тариф: " label.
                text.Children.Add(Label(string.IsNullOrWhiteSpace(planName) ? "Тариф обновляется..." : "Тариф: " + planName, 13, PrimaryText, FontWeights.Bold, null, new Thickness(0, 2, 0, 0)));
            }
            text.Children.Add(Label(active ? "Действует до " + FormatDate(user.SubscriptionUntil) : "Выберите тариф и подключитесь", 12, MutedText, FontWeights.Normal, null, new Thickness(0, 2, 0, 0)));
            text.Children.Add(Label("Бонусный баланс: " + user.BonusBalanceRUB + " ₽", 12, Brush("#0868FF"), FontWeights.Bold, null, new Thickness(0, 4, 0, 0)));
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
            Grid.SetColumn(text, 1);
            var outer = new StackPanel();
            outer.Children.Add(grid);
            var actions = new UniformGrid { Columns = 2, Margin = new Thickness(0, 12, 0, 0) };
            var account = StyledButton(Label("Личный кабинет", 11, Brush("#0868FF"), FontWeights.Bold, null, null, TextAlignment.Center), SurfaceBackground, BorderColor, new Thickness(8), 8);
            account.Margin = new Thickness(0, 0, 5, 0);
            account.MinHeight = 40;
            // The button itself is passed as the menu's placement target, so the account menu
            // opens directly below it.
            account.Click += (_, __) => ShowAccountActions(account);
            actions.Children.Add(account);
            var referral = StyledButton(Label("Пригласить друга", 11, Brush("#0868FF"), FontWeights.Bold, null, null, TextAlignment.Center), SurfaceBackground, BorderColor, new Thickness(8), 8);
            referral.Margin = new Thickness(5, 0, 0, 0);
            referral.MinHeight = 40;
            // The handler captures the user object read when the card was built. If the state's
            // User is replaced later, the link copied is still the one from that snapshot until
            // the card is rebuilt.
            referral.Click += (_, __) => CopyReferralLink(user.ReferralLink);
            actions.Children.Add(referral);
            outer.Children.Add(actions);
            return new Border
            {
                Background = Brush(active ? (_store.State.DarkTheme ? "#193D2B" : "#EBF9F0") : (_store.State.DarkTheme ? "#222B3C" : "#F2F5F8")),
                BorderBrush = Brush(active ? (_store.State.DarkTheme ? "#2D6949" : "#BEE7CC") : (_store.State.DarkTheme ? "#3B465C" : "#D8DFE8")),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(15, 13, 13, 13),
                Effect = CardShadow(),
                Child = outer
            };
        }

        /// <summary>
        /// Builds a fresh context menu on each click, anchored below the given button, and opens it
        /// by setting IsOpen. Headers reflect the state at the moment the menu opens.
        /// </summary>
        private void ShowAccountActions(Button target)
        {
            var user = _store.State.User;
            var menu = new ContextMenu { PlacementTarget = target, Placement = PlacementMode.Bottom };
            var email = new MenuItem { Header = string.IsNullOrWhiteSpace(user.Email) ? "Привязать электронную почту" : "Почта: " + user.Email };
            email.Click += (_, __) => OpenUnifiedAuth("email");
            menu.Items.Add(email);
            // Three-way header. A linked account (TelegramId > 0) shows "@username", or the
            // numeric id when the username is blank. An unlinked account shows "link" when no
            // token is pending, and "check link" once a link token is stored.
            var telegram = new MenuItem { Header = user.TelegramId > 0 ? "Telegram: " + (string.IsNullOrWhiteSpace(user.TelegramUsername) ? user.TelegramId.ToString() : "@" + user.TelegramUsername) : (string.IsNullOrWhiteSpace(_store.State.PendingTelegramLinkToken) ? "Привязать Telegram" : "Проверить привязку Telegram") };
            telegram.Click += async (_, __) => await BeginTelegramLinkAsync();
            menu.Items.Add(telegram);
            var cabinet = new MenuItem { Header = "Открыть кабинет на сайте" };
            cabinet.Click += (_, __) => OpenUrl("https://vpn-service.example/account");
            menu.Items.Add(cabinet);
            menu.IsOpen = true;
        }

        /// <summary>
        /// Builds one clickable card per tariff family. The text, colours and feature values all
        /// come from the family key, and the picture is looked up as "tariff_" + family + ".png".
        /// </summary>
        private Border PlanFamilyCard(string family)
        {
            var accent = PlanAccent(family);
            var cardContent = new StackPanel();
            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(76) });
            var text = new StackPanel();
            text.Children.Add(Label(PlanName(family), 21, Brush(accent), FontWeights.Bold));
            text.Children.Add(Label(PlanDescription(family), 13, PrimaryText, FontWeights.Normal, null, new Thickness(0, 6, 4, 0)));
            row.Children.Add(text);
            var image = AssetImage("tariff_" + family + ".png", 76, 76);
            Grid.SetColumn(image, 1);
            row.Children.Add(image);
            cardContent.Children.Add(row);
            cardContent.Children.Add(PlanFeature("icon_traffic.png", PlanTraffic(family), "Доступный трафик", false));
            cardContent.Children.Add(PlanFeature("icon_speed.png", PlanSpeed(family), "Скорость соединения", true));
            var card = new Border
            {
                Background = Brush(PlanFill(family)),
                BorderBrush = Brush(PlanBorder(family)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(15, 14, 13, 13),
                Margin = new Thickness(0, 12, 0, 0),
                Effect = CardShadow(),
                Cursor = Cursors.Hand,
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
        private UIElement PlanFeature(string imageName, string title, string subtitle, bool arrow)
        {
            var grid = new Grid { Margin = new Thickness(0, 8, 0, 0) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = arrow ? new GridLength(24) : new GridLength(0) });
            grid.Children.Add(AssetImage(imageName, 26, 26));
            var textPanel = new StackPanel { Margin = new Thickness(9, 0, 0, 0) };
            textPanel.Children.Add(Label(title, 14, PrimaryText, FontWeights.Bold));
            textPanel.Children.Add(Label(subtitle, 11, MutedText, FontWeights.Normal));
            Grid.SetColumn(textPanel, 1);
            grid.Children.Add(textPanel);
            if (arrow)
            {
                var chevron = MobileVisuals.Chevron(MutedText);
                // The values are written as doubles (20d) because WidthProperty and HeightProperty
                // are double-typed. SetValue with a boxed int would be rejected.
                chevron.SetValue(FrameworkElement.WidthProperty, 20d);
                chevron.SetValue(FrameworkElement.HeightProperty, 20d);
                Grid.SetColumn(chevron, 2);
                grid.Children.Add(chevron);
            }
            return grid;
        }

        /// <summary>
        /// The trial counts as available only when it has not been used and no subscription is
        /// active. Otherwise the content is dimmed to 0.56 opacity and the button is disabled and
        /// faded. StartTrialAsync checks both conditions again on its own.
        /// </summary>
        private Border TrialCard()
        {
            var used = _store.State.User.TrialUsed;
            var available = !used && !_store.State.User.SubscriptionActive;
            var content = new StackPanel { Opacity = available ? 1 : 0.56 };
            var top = new Grid();
            top.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            top.Children.Add(Label("Пробный период", 18, PrimaryText, FontWeights.Bold));
            var badge = Badge("3 дня", "#EBF3FF", "#1867FF");
            Grid.SetColumn(badge, 1);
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
            return new Border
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
        private UIElement PlanDetailsScreen()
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
            pay.Click += async (_, __) => await CreatePaymentAsync(_selectedPlanId);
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

        private UIElement PlanHeader()
        {
            // Equal 48-pixel side columns keep the title centred. Only the left column holds a
            // control, the back button to the subscription screen.
            var grid = new Grid { Height = 54 };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(48) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(48) });
            var back = IconButton(MobileVisuals.BackIcon(PrimaryText));
            back.Click += (_, __) => SwitchScreen(AppScreen.Subscription);
            grid.Children.Add(back);
            var title = new TextBlock { Text = "Тариф " + PlanName(_selectedFamily), FontSize = 18, FontWeight = FontWeights.Bold, Foreground = PrimaryText, TextAlignment = TextAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(title, 1);
            grid.Children.Add(title);
            return grid;
        }

        private Border PlanSummaryCard()
        {
            var stack = new StackPanel();
            // The negative margins stretch the tinted strip 15 pixels past each side and 13 pixels
            // past the top of its slot, so the tint spans the card's edge.
            var top = new Grid { Background = Brush(PlanFill(_selectedFamily)), Margin = new Thickness(-15, -13, -15, 0) };
            top.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            top.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(62) });
            top.Children.Add(Label(PlanDescription(_selectedFamily), 13, PrimaryText, FontWeights.Bold, null, new Thickness(15, 13, 6, 13)));
            var image = AssetImage("tariff_" + _selectedFamily + ".png", 60, 60);
            image.Margin = new Thickness(0, 6, 6, 6);
            Grid.SetColumn(image, 1);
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
        private UIElement SummaryRow(string title, string value)
        {
            var row = new Grid { Margin = new Thickness(0, 10, 0, 10) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.Children.Add(Label(title, 12, PrimaryText, FontWeights.Normal));
            var valueLabel = Label(value, 12, Brush(PlanAccent(_selectedFamily)), FontWeights.Bold);
            Grid.SetColumn(valueLabel, 1);
            row.Children.Add(valueLabel);
            return row;
        }

        /// <summary>
        /// Builds one selectable term row. It is marked selected when its id equals
        /// _selectedPlanId, which gives it a filled radio glyph and an accent-coloured border.
        /// </summary>
        private Border PlanPeriodRow(SubscriptionPlan plan)
        {
            var selected = plan.Id == _selectedPlanId;
            var accent = PlanAccent(_selectedFamily);
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(25) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.Children.Add(RadioGlyph(selected, accent));
            var period = Label(plan.Period, 14, PrimaryText, FontWeights.Normal, null, new Thickness(9, 1, 0, 0));
            Grid.SetColumn(period, 1);
            grid.Children.Add(period);
            var price = Label(plan.Price, 14, PrimaryText, FontWeights.Bold);
            Grid.SetColumn(price, 2);
            grid.Children.Add(price);
            var card = new Border
            {
                Background = CardBackground,
                BorderBrush = Brush(selected ? accent : ColorString(BorderColor)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(9),
                Padding = new Thickness(13, 11, 13, 11),
                Margin = new Thickness(0, 9, 0, 0),
                Effect = CardShadow(),
                Cursor = Cursors.Hand,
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
    }
}
