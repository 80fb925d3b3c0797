/*
 * Builds the traffic, top-up and settings screens as WPF element trees assembled in code, using
 * the shared MobileCard, Label and Divider helpers. The cards read user, payment and preference
 * data from _store.State and session counters from _vpn at build time. Some text blocks are kept
 * in fields so they can be reached after the card is built. Click handlers change store state or
 * the selected traffic plan and then call Render or BuildShell, so every visual state shown here
 * comes from the values read when the element tree was last built.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace TelriVex.Windows
{
    internal sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Builds a header with the combined session download and upload totals, then one bar per
        /// direction. Each call replaces the reference held in _trafficSummaryText with the newly
        /// created text block.
        /// </summary>
        private Border CurrentTrafficCard()
        {
         StackPanel panel=new StackPanel();
         // The star column gives the title all spare width, and the auto column sizes the summary
         // to its own text, which pushes the summary to the right edge.
         Grid header=new Grid();header.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1,GridUnitType.Star)});header.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
         header.Children.Add(Label("Текущий трафик",15,PrimaryText,FontWeights.Bold));
         _trafficSummaryText=Label("↓ "+FormatBytes(_vpn.SessionDownloadBytes)+"   ↑ "+FormatBytes(_vpn.SessionUploadBytes),13,PrimaryText,FontWeights.Bold);Grid.SetColumn(_trafficSummaryText,1);header.Children.Add(_trafficSummaryText);panel.Children.Add(header);
         panel.Children.Add(TrafficBar("Получено","#1867FF",true));panel.Children.Add(TrafficBar("Отправлено","#19B552",false));
         return MobileCard(panel,12);
        }
        /// <summary>
        /// The download flag chooses which session counter is formatted and which field
        /// (_trafficDownloadText or _trafficUploadText) receives the value text block.
        /// </summary>
        private UIElement TrafficBar(string title,string color,bool download)
        {
         StackPanel row=new StackPanel{Margin=new Thickness(0,7,0,0)};
         Grid top=new Grid();top.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1,GridUnitType.Star)});top.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
         top.Children.Add(Label(title,11,MutedText));
         TextBlock value=Label(FormatBytes(download?_vpn.SessionDownloadBytes:_vpn.SessionUploadBytes),11,PrimaryText,FontWeights.Bold);if(download)_trafficDownloadText=value;else _trafficUploadText=value;Grid.SetColumn(value,1);top.Children.Add(value);row.Children.Add(top);row.Children.Add(ProgressTrack(.02,color,5));
         return row;
        }
        /// <summary>
        /// Computes used and limit bytes, picks the unlimited and exceeded states, and draws a
        /// summary line plus a proportional track. Negative limits count as zero.
        /// </summary>
        private Border SubscriptionTrafficCard()
        {
         UserProfile p=_store.State.User;long limit=Math.Max(0,p.TrafficLimitBytes);
         // When a usage tracker exists, its UsedBytes takes precedence over the profile value.
         // Only the profile value is clamped to zero here.
         long used=_trafficUsageTracker==null?Math.Max(0,p.TrafficUsedBytes):_trafficUsageTracker.UsedBytes;
         bool unlimited=IsUnlimitedTrafficPlan(p);bool exceeded=IsTrafficExceeded(used,limit);
         // The fill fraction is clamped to the range 0.02 to 1, so some fill always shows. For
         // example, a limit of 0 gives 0.02, 5 GB used of 50 GB gives 0.1, 0 used gives 0.02, and
         // 60 GB used of 50 GB clamps to 1.
         double ratio=limit<=0?0.02:Math.Max(0.02,Math.Min(1,(double)used/limit));
         StackPanel panel=new StackPanel();
         panel.Children.Add(Label("Расход трафика",17,PrimaryText,FontWeights.Bold));
         // The exceeded flag drives both the text brush and the track colour, so the label and the
         // bar always switch together.
         _trafficUsageText=Label(TrafficUsageSummary(used,limit,unlimited),14,exceeded?Brush("#D93434"):PrimaryText,FontWeights.Bold,default,new Thickness(0,4,0,0));
         panel.Children.Add(_trafficUsageText);
         panel.Children.Add(TrafficUsageProgressTrack(ratio,exceeded?"#D93434":"#1867FF",7));
         return MobileCard(panel,15);
        }
        /// <summary>
        /// Top-up is available only when the subscription is active, the plan has a positive
        /// traffic limit and payments are enabled. Otherwise the panel is dimmed to 0.62 opacity,
        /// an explanatory line is added, rows are not selectable and the buy button is disabled.
        /// </summary>
        private Border TrafficTopUpCard()
        {
         bool available=_store.State.User.SubscriptionActive&&_store.State.User.TrafficLimitBytes>0&&_store.State.PaymentsEnabled;
         StackPanel panel=new StackPanel{Opacity=available?1:.62};
         panel.Children.Add(Label("Дополнительный трафик",17,PrimaryText,FontWeights.Bold));
         if(!available)panel.Children.Add(Label("Пакеты ГБ можно докупить после оплаты основной подписки.",11,MutedText,FontWeights.Normal,default,new Thickness(0,4,0,5)));
         for(int i=0;i<TrafficPlans.Length;i++)
         {
          // A divider goes only between rows, so n plans produce n−1 dividers.
          if(i>0)panel.Children.Add(Divider());
          panel.Children.Add(TrafficPlanRow(TrafficPlans[i],available));
         }
         Button buy=PrimaryButton("Купить");buy.Margin=new Thickness(0,12,0,0);buy.IsEnabled=available;
         // The handler reads _selectedTrafficPlanId when clicked, not when the card is built, so
         // it always pays for the plan selected at click time.
         buy.Click+=async(_,__)=>await CreatePaymentAsync(_selectedTrafficPlanId);panel.Children.Add(buy);
         // FirstOrDefault yields null when the stored id matches no plan. The bonus button is then
         // left out, but the buy button is still added.
         SubscriptionPlan selected=TrafficPlans.FirstOrDefault(item=>item.Id==_selectedTrafficPlanId);
         // The bonus payment button requires availability, a matching selected plan and a positive
         // bonus balance, all evaluated at build time.
         if(available&&selected!=null&&_store.State.User.BonusBalanceRUB>0)
         {
          Button bonus=PrimaryButton("Оплатить бонусами");bonus.Margin=new Thickness(0,8,0,0);
          bonus.Click+=async(_,__)=>await PayWithBonusAsync(_selectedTrafficPlanId);panel.Children.Add(bonus);
         }
         return MobileCard(panel,15);
        }
        /// <summary>
        /// Draws one selectable plan row with the period and subtitle on the left and the price on
        /// the right. The selected row gets a tinted background, a border and a coloured price.
        /// </summary>
        private UIElement TrafficPlanRow(SubscriptionPlan plan,bool available)
        {
         bool selected=plan.Id==_selectedTrafficPlanId;
         Grid grid=new Grid();grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1,GridUnitType.Star)});grid.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
         StackPanel title=new StackPanel();
         title.Children.Add(Label(plan.Period,15,PrimaryText,FontWeights.Bold));
         title.Children.Add(Label(TrafficPlanSubtitle(plan.Id),11,MutedText));
         grid.Children.Add(title);
         StackPanel price=new StackPanel();
         price.Children.Add(Label(plan.Price,15,selected?Brush("#1867FF"):PrimaryText,FontWeights.Bold,default,new Thickness(0),TextAlignment.Right));
         TextBlock selectedText=Label("Выбран",11,Brush("#1867FF"),FontWeights.Bold,default,new Thickness(0,2,0,0),TextAlignment.Right);
         // Hidden rather than Collapsed keeps the label's space, so selected and unselected rows
         // have the same height.
         selectedText.Visibility=selected?Visibility.Visible:Visibility.Hidden;price.Children.Add(selectedText);Grid.SetColumn(price,1);grid.Children.Add(price);
         Border row=new Border{Background=selected?SoftBlue:Brushes.Transparent,BorderBrush=selected?Brush("#B6CFFF"):Brushes.Transparent,BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(7),Padding=new Thickness(9,10,9,10),Cursor=available?Cursors.Hand:Cursors.Arrow,Child=grid};
         // The click only updates the selection field and calls Render. The row itself is not
         // restyled here, so the new highlight depends on the rows being built again.
         if(available)row.MouseLeftButtonUp+=(_,__)=>{_selectedTrafficPlanId=plan.Id;Render();};
         return row;
        }
        /// <summary>
        /// Stacks the basic, notification, interface, support, legal and about cards in a fixed
        /// order inside a scroll view. Most switches write a field on _store.State and call Save.
        /// The startup switch goes through ConfigureStartup instead.
        /// </summary>
        private UIElement SettingsScreen()
        {
         StackPanel body=ScreenBody();body.Children.Add(MainHeader("Настройки",true,null));
         StackPanel basic=new StackPanel();basic.Children.Add(Label("Основные", 17,PrimaryText,FontWeights.Bold));
         basic.Children.Add(SettingSwitchRow("Запускать при включении",_store.State.StartWithWindows,value=>_store.ConfigureStartup(value)));basic.Children.Add(Divider());
         basic.Children.Add(SettingSwitchRow("Автоподключение",_store.State.AutoConnect,value=>{_store.State.AutoConnect=value;_store.Save();}));
         Border basicCard=MobileCard(basic,15);basicCard.Margin=new Thickness(0,8,0,0);body.Children.Add(basicCard);
         StackPanel note=new StackPanel();note.Children.Add(Label("Уведомления",17,PrimaryText,FontWeights.Bold));
         note.Children.Add(SettingSwitchRow("Уведомлять об окончании подписки",_store.State.NotifySubscriptionEnd,value=>{_store.State.NotifySubscriptionEnd=value;_store.Save();}));note.Children.Add(Divider());
         // No action is passed, so this row only displays the reminder day count, gets no click
         // handler and keeps the arrow cursor.
         note.Children.Add(ChoiceRow("Напоминать за:",_store.State.ReminderDays+" дней",null));
         Border noteCard=MobileCard(note,15);noteCard.Margin=new Thickness(0,12,0,0);body.Children.Add(noteCard);
         StackPanel interfac=new StackPanel();interfac.Children.Add(Label("Интерфейс",17,PrimaryText,FontWeights.Bold));
         // BuildShell runs before Render because the theme change affects the outer shell as well
         // as the current screen content.
         interfac.Children.Add(SettingSwitchRow("Темная тема",_store.State.DarkTheme,value=>{_store.State.DarkTheme=value;_store.Save();BuildShell();Render();}));interfac.Children.Add(Divider());
         interfac.Children.Add(ChoiceRow("Язык","Русский",null));
         Border interfaceCard=MobileCard(interfac,15);interfaceCard.Margin=new Thickness(0,12,0,0);body.Children.Add(interfaceCard);
         StackPanel support=new StackPanel();support.Children.Add(Label("Поддержка",17,PrimaryText,FontWeights.Bold));
         support.Children.Add(Label("Обновления, техработы и новые функции публикуются в Telegram-канале приложения.",11,MutedText,FontWeights.Normal,default,new Thickness(0,5,0,5)));
         support.Children.Add(ActionRow("Новости приложения","@telrivex_news",()=>OpenUrl("https://t.me/telrivex_news")));support.Children.Add(Divider());
         support.Children.Add(ActionRow("Написать в Telegram",string.Empty,()=>OpenUrl("https://t.me/sup_telrivex_bot")));support.Children.Add(Divider());
         // OpenUrl receives the log directory path here instead of a web address.
         support.Children.Add(ActionRow("Открыть журнал",string.Empty,()=>OpenUrl(AppPaths.LogDirectory)));
         Border supportCard=MobileCard(support,15);supportCard.Margin=new Thickness(0,12,0,0);body.Children.Add(supportCard);
         Border legalCard=LegalInformationCard(false);legalCard.Margin=new Thickness(0,12,0,0);body.Children.Add(legalCard);
         StackPanel about=new StackPanel();about.Children.Add(Label("О приложении",17,PrimaryText,FontWeights.Bold));
         about.Children.Add(ActionRow("Версия",Version,null));about.Children.Add(Divider());
         // ActionRow takes an Action, so this lambda becomes async void. The row's mouse handler
         // starts the check and does not wait for it.
         about.Children.Add(ActionRow("Проверить обновления",string.Empty,async ()=>await CheckUpdatesAsync()));about.Children.Add(Divider());
         about.Children.Add(ActionRow("Выйти на этом компьютере",AccountLabel(),async ()=>await LogoutAsync()));
         Border aboutCard=MobileCard(about,15);aboutCard.Margin=new Thickness(0,12,0,0);body.Children.Add(aboutCard);
         return Scroll(body);
        }
        /// <summary>
        /// The payment context adds a consent sentence above the two document links. The settings
        /// screen passes false, so it shows only the links.
        /// </summary>
        private Border LegalInformationCard(bool paymentContext)
        {
         StackPanel panel=new StackPanel();
         panel.Children.Add(Label("Правовая информация",17,PrimaryText,FontWeights.Bold));
         if(paymentContext)panel.Children.Add(Label("Нажимая «Оплатить», вы принимаете пользовательское соглашение и политику конфиденциальности.",11,MutedText,FontWeights.Normal,default,new Thickness(0,5,0,5)));
         panel.Children.Add(ActionRow("Пользовательское соглашение","telrivex.example/offer",()=>OpenUrl(UserAgreementUrl)));
         panel.Children.Add(Divider());
         panel.Children.Add(ActionRow("Политика конфиденциальности","telrivex.example/privacy",()=>OpenUrl(PrivacyPolicyUrl)));
         return MobileCard(panel,15);
        }
        /// <summary>
        /// The captured value is the state at build time, and a click sends its negation. Because
        /// the row is not updated in place, it relies on Render rebuilding it to show and capture
        /// the new state.
        /// </summary>
        private UIElement SettingSwitchRow(string title,bool value,Action<bool> changed)
        {
         // The 44-pixel column holds the 40-pixel toggle with a small gap.
         Grid row=new Grid{MinHeight=50,Cursor=Cursors.Hand};row.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1,GridUnitType.Star)});row.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(44)});
         row.Children.Add(Label(title,14,PrimaryText,FontWeights.Normal,default,new Thickness(0,0,6,0)));
         Border glyph=ToggleGlyph(value);Grid.SetColumn(glyph,1);row.Children.Add(glyph);
         row.MouseLeftButtonUp+=(_,__)=>{changed(!value);Render();};return row;
        }
        /// <summary>
        /// The knob sits at the right edge with the accent fill when the value is on, and at the
        /// left edge with a light fill when it is off. The track background switches colours the
        /// same way.
        /// </summary>
        private Border ToggleGlyph(bool value)
        {
         Grid inner=new Grid{Width=40,Height=20};
         Ellipse knob=new Ellipse{Width=18,Height=18,Fill=value?Brush("#158F76"):Brush("#ECEDEF"),HorizontalAlignment=value?HorizontalAlignment.Right:HorizontalAlignment.Left,VerticalAlignment=VerticalAlignment.Center,Effect=new System.Windows.Media.Effects.DropShadowEffect{BlurRadius=2,Opacity=.16,ShadowDepth=1}};
         inner.Children.Add(knob);return new Border{Width=40,Height=20,CornerRadius=new CornerRadius(10),Background=value?Brush("#BFE6DE"):Brush("#C7C9CD"),VerticalAlignment=VerticalAlignment.Center,Child=inner};
        }
        /// <summary>
        /// Uses three columns: the title takes spare width, the value sizes to its text, and a
        /// fixed 22-pixel column holds an 18-pixel chevron. A hand cursor and a click handler
        /// appear only when an action is given.
        /// </summary>
        private UIElement ChoiceRow(string title,string value,Action action)
        {
         Grid row=new Grid{MinHeight=52,Cursor=action==null?Cursors.Arrow:Cursors.Hand};row.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1,GridUnitType.Star)});row.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});row.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(22)});
         row.Children.Add(Label(title,14,PrimaryText));TextBlock val=Label(value,13,MutedText,FontWeights.Normal,default,new Thickness(6,0,5,0));Grid.SetColumn(val,1);row.Children.Add(val);
         UIElement chevron=MobileVisuals.Chevron(MutedText);chevron.SetValue(WidthProperty,18.0);chevron.SetValue(HeightProperty,18.0);Grid.SetColumn(chevron,2);row.Children.Add(chevron);
         if(action!=null)row.MouseLeftButtonUp+=(_,__)=>action();return row;
        }
        /// <summary>
        /// Same column layout as ChoiceRow. A non-blank subtitle is stacked under the title in the
        /// left column, and blank or whitespace subtitles are omitted entirely.
        /// </summary>
        private UIElement ActionRow(string title,string subtitle,Action action)
        {
         Grid row=new Grid{MinHeight=50,Cursor=action==null?Cursors.Arrow:Cursors.Hand};row.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1,GridUnitType.Star)});row.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});row.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(22)});
         StackPanel left=new StackPanel{VerticalAlignment=VerticalAlignment.Center};left.Children.Add(Label(title,14,PrimaryText));if(!string.IsNullOrWhiteSpace(subtitle))left.Children.Add(Label(subtitle,11,MutedText));row.Children.Add(left);
         if(!string.IsNullOrWhiteSpace(subtitle)){TextBlock val=Label(subtitle,11,MutedText,FontWeights.Normal,default,new Thickness(5,0,5,0));val.Visibility=Visibility.Collapsed;Grid.SetColumn(val,1);row.Children.Add(val);}
         UIElement chevron=MobileVisuals.Chevron(MutedText);chevron.SetValue(WidthProperty,18.0);chevron.SetValue(HeightProperty,18.0);Grid.SetColumn(chevron,2);row.Children.Add(chevron);
         if(action!=null)row.MouseLeftButtonUp+=(_,__)=>action();return row;
        }
        /// <summary>
        /// Adds a notice only when a refresh message exists. The failure flag is passed along so
        /// Notice can style the message.
        /// </summary>
        private void AddServerRefreshNotice(StackPanel body)
        {
         if(!string.IsNullOrEmpty(_serverRefreshMessage))body.Children.Add(Notice(_serverRefreshMessage,_serverRefreshFailed));
        }
        /// <summary>
        /// Equal 48-pixel side columns keep the title centred across the full width whether or not
        /// the back or refresh buttons are present. The back button always switches to the Home
        /// screen.
        /// </summary>
        private UIElement MainHeader(string title,bool back,Func<Task> rightAction)
        {
         Grid grid=new Grid{Height=54};grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(48)});grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1,GridUnitType.Star)});grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(48)});
         if(back){Button b=IconButton(MobileVisuals.BackIcon(PrimaryText));b.Click+=(_,__)=>SwitchScreen(AppScreen.Home);grid.Children.Add(b);}
         TextBlock t=Label(title,22,PrimaryText,FontWeights.Bold,default,new Thickness(0),TextAlignment.Center);t.VerticalAlignment=VerticalAlignment.Center;Grid.SetColumn(t,1);grid.Children.Add(t);
         if(rightAction!=null)
         {
          // The refresh running state is read at build time. While it is set, the button shows the
          // in-progress text as both tooltip and accessible name, is disabled and is half
          // transparent.
          Button right=IconButton(MobileVisuals.RefreshIcon(Brush("#1867FF")));string help=_serverRefreshRunning?"Обновляем список серверов…":"Обновить список серверов";
          right.ToolTip=help;System.Windows.Automation.AutomationProperties.SetName(right,help);right.IsEnabled=!_serverRefreshRunning;right.Opacity=_serverRefreshRunning?.5:1;
          right.Click+=async(_,__)=>await rightAction();Grid.SetColumn(right,2);grid.Children.Add(right);
         }
         return grid;
        }
    }
}
