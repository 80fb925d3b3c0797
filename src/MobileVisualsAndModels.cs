/*
 * Builds the vector icons and server flags the window draws, and defines plain data models for the
 * account, servers, payments, plans and saved app state. Icons are either a 32-by-32 Canvas of
 * shapes or a Path whose mini-language geometry is stretched uniformly into the same box, both
 * with round caps and no pixel snapping. Flags choose a tricolour, a cross or a fallback globe
 * from keywords in a server's id, country and title. ServerProfile works out the host and port to
 * probe, SubscriptionPlan turns a display price into a number, and AppState starts with non-null
 * collections and strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace TelriVex.Windows
{
    internal static class MobileVisuals
    {
        /// <summary>
        /// Unknown type values are not rejected: anything other than traffic, settings or shield
        /// falls through to the house outline.
        /// </summary>
        public static UIElement NavIcon(string type, Brush color)
        {
            if (type == "traffic")
            {
                Canvas icon = IconCanvas();
                // The 21-wide circle with a 5.5 margin is centred at (16,16) with radius 10.5. The
                // two lines run from its top down to the centre and from the centre out to its
                // right edge.
                icon.Children.Add(new Ellipse { Width = 21, Height = 21, Stroke = color, StrokeThickness = 2.7, Margin = new Thickness(5.5) });
                icon.Children.Add(Line(16, 5.5, 16, 16, color, 2.7));
                icon.Children.Add(Line(16, 16, 26.5, 16, color, 2.7));
                return icon;
            }
            if (type == "settings")
            {
                Canvas icon = IconCanvas();
                icon.Children.Add(new Ellipse { Width = 20, Height = 20, Stroke = color, StrokeThickness = 2.4, Margin = new Thickness(6) });
                icon.Children.Add(new Ellipse { Width = 8, Height = 8, Stroke = color, StrokeThickness = 2.4, Margin = new Thickness(12) });
                for (int tick = 0; tick < 8; tick++)
                {
                    // Eight ticks at 45-degree steps run from radius 10.5 to 14.5 around (16,16).
                    // For example, tick 2 has angle π/2 and goes from (16,26.5) to (16,30.5).
                    double angle = Math.PI * 2 * tick / 8;
                    double x1 = 16 + Math.Cos(angle) * 10.5;
                    double y1 = 16 + Math.Sin(angle) * 10.5;
                    double x2 = 16 + Math.Cos(angle) * 14.5;
                    double y2 = 16 + Math.Sin(angle) * 14.5;
                    icon.Children.Add(Line(x1, y1, x2, y2, color, 2.4));
                }
                return icon;
            }
            // Only the exact string shield selects the shield-with-tick path; every other value
            // gets the house path.
            string path = type == "shield" ? "M16,3 L25,7 L24,17 C23,23 20,27 16,29 C12,27 9,23 8,17 L7,7 Z M11.5,16 L15,19.5 L21.5,12.5" : "M5,15 L16,5 L27,15 L27,28 L19,28 L19,20 L13,20 L13,28 L5,28 Z";
            return PathIcon(path, color, 2.7);
        }

        public static UIElement PowerIcon(Brush color)
        {
            // As with every Path icon, Stretch.Uniform scales the geometry's bounding box to fill
            // 32 by 32, so these coordinates set the shape, not its drawn size.
            return PathIcon("M16,4 L16,16 M9,9 C5,12 5,18 7,22 C9,26 12,28 16,28 C20,28 23,26 25,22 C27,18 27,12 23,9", color, 3.2);
        }

        public static UIElement Chevron(Brush color)
        {
            return PathIcon("M12,7 L20,16 L12,25", color, 2.8);
        }

        public static UIElement BackIcon(Brush color)
        {
            return PathIcon("M20,6 L11,16 L20,26", color, 2.7);
        }

        public static UIElement RefreshIcon(Brush color)
        {
            return PathIcon("M25,10 C22,5 16,4 11,7 C6,10 5,17 8,22 C11,27 18,28 23,24 M25,10 L25,4 M25,10 L19,10", color, 2.4);
        }

        public static UIElement Flag(ServerProfile server)
        {
            // A null server gives a marker of two spaces, which matches no branch and yields the
            // globe. Invariant lowercasing makes the checks case-insensitive for both the Latin
            // and the Cyrillic keys.
            string marker = ((server == null ? String.Empty : server.Id) + " " + (server == null ? String.Empty : server.Country) + " " + (server == null ? String.Empty : server.Title)).ToLowerInvariant();
            // The clip rounds the corners by 5 units. The Border below adds a 1-unit frame, making
            // the flag 40 by 32 overall.
            Canvas flag = new Canvas { Width = 38, Height = 30, Background = Brushes.White, Clip = new RectangleGeometry(new Rect(0, 0, 38, 30), 5, 5) };
            // Matching runs over id, country and title, checked in this order: the two-letter
            // codes only as whole words, so "de" in "sweden" or "nl" in "finland" does not count;
            // the longer keys by plain substring. The first matching branch wins.
            if (System.Text.RegularExpressions.Regex.IsMatch(marker, "\\bnl\\b") || ContainsAny(marker, "nether", "нидер"))
            {
                AddRect(flag, "#AE1C28", 0, 0, 38, 10);
                AddRect(flag, "#FFFFFF", 0, 10, 38, 10);
                AddRect(flag, "#21468B", 0, 20, 38, 10);
            }
            else if (System.Text.RegularExpressions.Regex.IsMatch(marker, "\\bfi\\b") || ContainsAny(marker, "fin", "фин"))
            {
                // A white field with a blue horizontal bar at y 12–18 and a vertical bar at x
                // 11–17 forms an off-centre Nordic cross.
                AddRect(flag, "#FFFFFF", 0, 0, 38, 30);
                AddRect(flag, "#003580", 0, 12, 38, 6);
                AddRect(flag, "#003580", 11, 0, 6, 30);
            }
            else if (System.Text.RegularExpressions.Regex.IsMatch(marker, "\\bde\\b") || ContainsAny(marker, "germ", "герм"))
            {
                AddRect(flag, "#111111", 0, 0, 38, 10);
                AddRect(flag, "#DD0000", 0, 10, 38, 10);
                AddRect(flag, "#FFCE00", 0, 20, 38, 10);
            }
            else
            {
                // The fallback globe is a circle of radius 12 centred at (19,15), crossed by a
                // horizontal line and a vertical line through that centre.
                flag.Children.Add(new Ellipse { Width = 24, Height = 24, Stroke = Brush("#1867FF"), StrokeThickness = 2, Margin = new Thickness(7, 3, 0, 0) });
                flag.Children.Add(Line(8, 15, 30, 15, Brush("#1867FF"), 1.5));
                flag.Children.Add(Line(19, 4, 19, 26, Brush("#1867FF"), 1.5));
            }
            return new Border { Width = 40, Height = 32, CornerRadius = new CornerRadius(6), BorderBrush = Brush("#DDE3EC"), BorderThickness = new Thickness(1), Background = Brushes.White, Child = flag };
        }

        private static Canvas IconCanvas()
        {
            // With pixel snapping and layout rounding off and an unspecified edge mode, strokes at
            // fractional coordinates stay anti-aliased instead of being snapped.
            Canvas canvas = new Canvas { Width = 32, Height = 32, SnapsToDevicePixels = false, UseLayoutRounding = false };
            RenderOptions.SetEdgeMode(canvas, EdgeMode.Unspecified);
            return canvas;
        }

        private static UIElement PathIcon(string data, Brush color, double thickness)
        {
            // A transparent rather than null fill makes the interior of closed shapes
            // hit-testable. Geometry.Parse throws if the path data is malformed.
            Path path = new Path
            {
                Data = Geometry.Parse(data), Stroke = color, StrokeThickness = thickness,
                StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round,
                Fill = Brushes.Transparent, Stretch = Stretch.Uniform, Width = 32, Height = 32,
                SnapsToDevicePixels = false, UseLayoutRounding = false
            };
            RenderOptions.SetEdgeMode(path, EdgeMode.Unspecified);
            return path;
        }

        private static Line Line(double x1, double y1, double x2, double y2, Brush color, double thickness)
        {
            return new Line { X1 = x1, Y1 = y1, X2 = x2, Y2 = y2, Stroke = color, StrokeThickness = thickness, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round };
        }

        private static Line FlagLine(double x1, double y1, double x2, double y2, Brush color, double thickness)
        {
            return new Line { X1 = x1, Y1 = y1, X2 = x2, Y2 = y2, Stroke = color, StrokeThickness = thickness };
        }

        private static void AddRect(Canvas canvas, string color, double left, double top, double width, double height)
        {
            Rectangle rect = new Rectangle { Width = width, Height = height, Fill = Brush(color) };
            Canvas.SetLeft(rect, left);
            Canvas.SetTop(rect, top);
            canvas.Children.Add(rect);
        }

        private static bool ContainsAny(string value, params string[] candidates)
        {
            // string.Contains is an ordinal, case-sensitive test, so matches depend on both the
            // value and the candidates already being lowercase.
            foreach (string candidate in candidates) if (value.Contains(candidate)) return true;
            return false;
        }

        private static Brush Brush(string value)
        {
            // Strings such as #AE1C28 parse to a Color; an invalid string fails here, when the
            // flag is built. A new brush is created on every call.
            return new SolidColorBrush((Color)ColorConverter.ConvertFromString(value));
        }
    }

    /// <summary>
    /// A property bag for account, subscription, traffic and bonus figures. Values are stored as
    /// received, with no cross-checks between them.
    /// </summary>
    internal sealed class UserProfile
    {
        public string Email { get; set; }
        public bool IdentityLoginOnly { get; set; }
        public string Id { get; set; }
        public string DisplayName { get; set; }
        public string CurrentPlanId { get; set; }
        public bool SubscriptionActive { get; set; }
        public string SubscriptionUntil { get; set; }
        public bool VpnAccessActive { get; set; }
        public long TrafficLimitBytes { get; set; }
        public long TrafficUsedBytes { get; set; }
        public long TrafficRemainingBytes { get; set; }
        public bool TrafficExceeded { get; set; }
        public bool TrialUsed { get; set; }
        public int BonusBalanceRUB { get; set; }
        public int BonusReservedRUB { get; set; }
        public string ReferralLink { get; set; }
        public long TelegramId { get; set; }
        public string TelegramUsername { get; set; }
    }

    internal sealed class AuthResult
    {
        public string Token { get; set; }
        public UserProfile User { get; set; }
    }

    internal sealed class ServerProfile
    {
        public string Id { get; set; }
        public string Flag { get; set; }
        public string Country { get; set; }
        public string City { get; set; }
        public int PingMs { get; set; }
        public string IpAddress { get; set; }
        public string Protocol { get; set; }
        public string ProfileLink { get; set; }
        public bool FavoriteByDefault { get; set; }
        public string Title
        {
            get
            {
                // A blank City gives just the Country; otherwise both are joined, as in Country,
                // City. A null Country with a blank City gives null.
                return String.IsNullOrWhiteSpace(City) ? Country : Country + ", " + City;
            }
        }

        public string PingHost()
        {
            // The literal Автоматически, in any letter case, is treated like an empty address, so
            // the host comes from ProfileLink instead. A link that is not an absolute URI gives an
            // empty string.
            if (!String.IsNullOrWhiteSpace(IpAddress) && !IpAddress.Equals("Автоматически", StringComparison.OrdinalIgnoreCase)) return IpAddress.Trim();
            Uri uri;
            return Uri.TryCreate(ProfileLink, UriKind.Absolute, out uri) ? uri.Host : String.Empty;
        }

        public int PingPort()
        {
            Uri uri;
            // An absolute ProfileLink supplies the port first, for example host:8443 gives 8443.
            // Uri.Port is -1 for a scheme with no known default and no explicit port, so such
            // links fall through.
            if (Uri.TryCreate(ProfileLink, UriKind.Absolute, out uri) && uri.Port > 0) return uri.Port;
            // An explicit address without a usable link port is probed on 2096.
            if (!String.IsNullOrWhiteSpace(IpAddress) && !IpAddress.Equals("Автоматически", StringComparison.OrdinalIgnoreCase)) return 2096;
            // Otherwise an http link gives 80, and anything else, including no parsable link at
            // all, gives 443.
            return uri != null && uri.Scheme.Equals("http", StringComparison.OrdinalIgnoreCase) ? 80 : 443;
        }
    }

    internal sealed class AppConfig
    {
        public bool PaymentsEnabled { get; set; }
        public string AppVersion { get; set; }
    }

    internal sealed class PaymentResult
    {
        public string OrderId { get; set; }
        public string CheckoutUrl { get; set; }
        public string Status { get; set; }
        public UserProfile User { get; set; }
    }

    internal sealed class MixedPaymentRequest
    {
        public string PlanId { get; set; }
        public string RequestKey { get; set; }
        public string OrderId { get; set; }
        public int Price { get; set; }
        public int Bonus { get; set; }
    }

    internal sealed class AccountLinkResult
    {
        public string Token { get; set; }
        public string Status { get; set; }
        public long TelegramId { get; set; }
        public string TelegramUsername { get; set; }
    }

    internal sealed class PurchaseRestoreResult
    {
        public UserProfile User { get; set; }
        public bool Restored { get; set; }
        public bool PaymentSyncPending { get; set; }
    }

    internal sealed class PurchaseRecord
    {
        public string OrderId { get; set; }
        public string PlanId { get; set; }
        public string Status { get; set; }
        public DateTime CreatedUtc { get; set; }
        public DateTime LastCheckedUtc { get; set; }
    }

    internal sealed class SubscriptionPlan
    {
        public string Id { get; private set; }
        public string Period { get; private set; }
        public string Price { get; private set; }
        /// <summary>
        /// Keeps only the digits of Price and parses them: 199 ₽ gives 199, 1 290 ₽ gives 1290, and
        /// 199.50 gives 19950. A null price, no digits or a number too large for int yields
        /// Int32.MaxValue.
        /// </summary>
        public int PriceRUB { get { int value; return int.TryParse(new string((Price ?? String.Empty).Where(Char.IsDigit).ToArray()), out value) ? value : Int32.MaxValue; } }

        /// <summary>
        /// Private setters fix a plan's id, period and price at construction.
        /// </summary>
        public SubscriptionPlan(string id, string period, string price)
        {
            Id = id;
            Period = period;
            Price = price;
        }
    }

    internal sealed class AppState
    {
        public string ProtectedToken { get; set; }
        public string DeviceSeed { get; set; }
        public UserProfile User { get; set; }
        public List<ServerProfile> Servers { get; set; }
        public string SelectedServerId { get; set; }
        public List<string> Favorites { get; set; }
        public List<string> RecentServers { get; set; }
        public bool AutoConnect { get; set; }
        public bool StartWithWindows { get; set; }
        public bool DarkTheme { get; set; }
        public bool NotifySubscriptionEnd { get; set; }
        public int ReminderDays { get; set; }
        public bool PaymentsEnabled { get; set; }
        public DateTime LastSyncUtc { get; set; }
        public string PendingPaymentOrderId { get; set; }
        public string PendingPaymentPlanId { get; set; }
        public DateTime PendingPaymentCreatedUtc { get; set; }
        public List<PurchaseRecord> PurchaseHistory { get; set; }
        public string PendingTelegramLinkToken { get; set; }
        public Dictionary<string, string> PendingBonusRequests { get; set; }
        public MixedPaymentRequest PendingMixedPayment { get; set; }

        public AppState()
        {
            // Collections and most strings start empty rather than null, so a fresh state reads as
            // empty. PendingMixedPayment stays null, and the DateTime fields stay at
            // DateTime.MinValue.
            User = new UserProfile(); Servers = new List<ServerProfile>(); Favorites = new List<string>(); RecentServers = new List<string>();
            SelectedServerId = String.Empty; ProtectedToken = String.Empty; DeviceSeed = String.Empty; PendingPaymentOrderId = String.Empty; PendingPaymentPlanId = String.Empty; PurchaseHistory = new List<PurchaseRecord>(); PendingTelegramLinkToken = String.Empty; PendingBonusRequests = new Dictionary<string, string>();
            // Subscription-end reminders start enabled with a 7-day lead. AutoConnect,
            // StartWithWindows, DarkTheme and PaymentsEnabled start false.
            NotifySubscriptionEnd = true; ReminderDays = 7;
        }
    }

    internal sealed class ApiException : Exception
    {
        public int StatusCode { get; private set; }
        public string ErrorCode { get; private set; }

        /// <summary>
        /// ErrorCode defaults to an empty string, and StatusCode is stored exactly as the caller
        /// passes it.
        /// </summary>
        public ApiException(string message, int statusCode, string errorCode = "") : base(message)
        {
            StatusCode = statusCode;
            ErrorCode = errorCode;
        }
    }
}
