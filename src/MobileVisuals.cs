/*
 * Builds small WPF vector visuals: 32×32 stroked icons and a 40×32 framed tile for a server. Icons
 * are either drawn on a Canvas from ellipses and lines or parsed from path markup and scaled by
 * PathIcon. Both icon containers turn off pixel snapping so fractional coordinates stay smooth.
 * Flag chooses a drawing by substring matching over the server's id, country and title, and falls
 * back to a globe outline. Each call creates new elements, so every result can be given its own
 * parent in the visual tree.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace TelriVex.Windows
{
    internal static class MobileVisuals
    {
        public static UIElement NavIcon(string type, Brush color)
        {
            // A 21-unit ring with margin 5.5 spans 5.5 to 26.5, centred on 16,16, and the two
            // lines run from that centre to the ring's top and right edge.
            if (type == "traffic")
            {
                Canvas canvas = IconCanvas();
                canvas.Children.Add(new Ellipse { Width = 21, Height = 21, Stroke = color, StrokeThickness = 2.7, Margin = new Thickness(5.5) });
                canvas.Children.Add(Line(16, 5.5, 16, 16, color, 2.7));
                canvas.Children.Add(Line(16, 16, 26.5, 16, color, 2.7));
                return canvas;
            }
            if (type == "settings")
            {
                Canvas canvas = IconCanvas();
                // The outer ring spans 6 to 26 (radius 10) and the inner ring 12 to 20 (radius 4).
                canvas.Children.Add(new Ellipse { Width = 20, Height = 20, Stroke = color, StrokeThickness = 2.4, Margin = new Thickness(6) });
                canvas.Children.Add(new Ellipse { Width = 8, Height = 8, Stroke = color, StrokeThickness = 2.4, Margin = new Thickness(12) });
                // Eight spokes, one every 45°, run from radius 10.5 to 14.5; for i = 2 the angle
                // is π/2, giving a line from 16,26.5 to 16,30.5.
                for (int i = 0; i < 8; i++)
                {
                    double angle = Math.PI * 2 * i / 8d;
                    double x1 = 16 + Math.Cos(angle) * 10.5;
                    double y1 = 16 + Math.Sin(angle) * 10.5;
                    double x2 = 16 + Math.Cos(angle) * 14.5;
                    double y2 = 16 + Math.Sin(angle) * 14.5;
                    canvas.Children.Add(Line(x1, y1, x2, y2, color, 2.4));
                }
                return canvas;
            }
            // Any type other than traffic, settings or shield gets the house outline, so an
            // unknown name still yields an icon.
            string data = type == "shield"
                ? "M16,3 L25,7 L24,17 C23,23 20,27 16,29 C12,27 9,23 8,17 L7,7 Z M11.5,16 L15,19.5 L21.5,12.5"
                : "M5,15 L16,5 L27,15 L27,28 L19,28 L19,20 L13,20 L13,28 L5,28 Z";
            return PathIcon(data, color, 2.7);
        }

        public static UIElement PowerIcon(Brush color)
        {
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
            // A null server gives a text of two spaces, which matches no branch and draws the
            // globe; otherwise the text is lowercased so the lowercase candidates can match.
            string text = ((server == null ? string.Empty : server.Id) + " " + (server == null ? string.Empty : server.Country) + " " + (server == null ? string.Empty : server.Title)).ToLowerInvariant();
            Canvas canvas = new Canvas
            {
                Width = 38,
                Height = 30,
                Background = Brushes.White,
                Clip = new RectangleGeometry(new Rect(0, 0, 38, 30), 5, 5)
            };
            // Branches are tried in order and match two-letter codes as whole words and longer
            // keys by substring, so text containing several candidates takes the first: an id of
            // "nl" wins even if the title contains "fin".
            if (System.Text.RegularExpressions.Regex.IsMatch(text, "\\bnl\\b") || ContainsAny(text, "nether", "нидер"))
            {
                AddRect(canvas, "#AE1C28", 0, 0, 38, 10);
                AddRect(canvas, "#FFFFFF", 0, 10, 38, 10);
                AddRect(canvas, "#21468B", 0, 20, 38, 10);
            }
            else if (System.Text.RegularExpressions.Regex.IsMatch(text, "\\bfi\\b") || ContainsAny(text, "fin", "фин"))
            {
                AddRect(canvas, "#FFFFFF", 0, 0, 38, 30);
                AddRect(canvas, "#003580", 0, 12, 38, 6);
                AddRect(canvas, "#003580", 11, 0, 6, 30);
            }
            else if (System.Text.RegularExpressions.Regex.IsMatch(text, "\\bde\\b") || ContainsAny(text, "germ", "герм"))
            {
                AddRect(canvas, "#111111", 0, 0, 38, 10);
                AddRect(canvas, "#DD0000", 0, 10, 38, 10);
                AddRect(canvas, "#FFCE00", 0, 20, 38, 10);
            }
            else if (server != null && (string.Equals(server.Id, "cz", StringComparison.OrdinalIgnoreCase) || ContainsAny(text, "czech", "чех")))
            {
                AddRect(canvas, "#D7141A", 0, 15, 38, 15);
                canvas.Children.Add(new Path { Data = Geometry.Parse("M 0,0 L 19,15 L 0,30 Z"), Fill = Brush("#11457E") });
            }
            else
            {
                canvas.Children.Add(new Ellipse { Width = 24, Height = 24, Stroke = Brush("#1867FF"), StrokeThickness = 2, Margin = new Thickness(7, 3, 0, 0) });
                canvas.Children.Add(Line(8, 15, 30, 15, Brush("#1867FF"), 1.5));
                canvas.Children.Add(Line(19, 4, 19, 26, Brush("#1867FF"), 1.5));
            }
            // A 40×32 border with a 1-unit edge leaves exactly 38×30 inside for the clipped
            // canvas.
            return new Border
            {
                Width = 40,
                Height = 32,
                CornerRadius = new CornerRadius(6),
                BorderBrush = Brush("#DDE3EC"),
                BorderThickness = new Thickness(1),
                Background = Brushes.White,
                Child = canvas
            };
        }

        private static Canvas IconCanvas()
        {
            // Layout rounding and snapping are off and the edge mode is left unspecified, so
            // strokes at coordinates such as 5.5 stay anti-aliased.
            Canvas canvas = new Canvas { Width = 32, Height = 32, SnapsToDevicePixels = false, UseLayoutRounding = false };
            RenderOptions.SetEdgeMode(canvas, EdgeMode.Unspecified);
            return canvas;
        }

        private static UIElement PathIcon(string data, Brush color, double thickness)
        {
            // Stretch.Uniform scales the parsed geometry to fit 32×32 with its aspect kept, so the
            // coordinates are relative; Geometry.Parse throws on malformed markup.
            Path path = new Path
            {
                Data = Geometry.Parse(data),
                Stroke = color,
                StrokeThickness = thickness,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round,
                Fill = Brushes.Transparent,
                Stretch = Stretch.Uniform,
                Width = 32,
                Height = 32,
                SnapsToDevicePixels = false,
                UseLayoutRounding = false
            };
            RenderOptions.SetEdgeMode(path, EdgeMode.Unspecified);
            return path;
        }

        private static System.Windows.Shapes.Line Line(double x1, double y1, double x2, double y2, Brush color, double thickness)
        {
            return new System.Windows.Shapes.Line
            {
                X1 = x1,
                Y1 = y1,
                X2 = x2,
                Y2 = y2,
                Stroke = color,
                StrokeThickness = thickness,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round
            };
        }

        private static void AddRect(Canvas canvas, string color, double left, double top, double width, double height)
        {
            Rectangle rect = new Rectangle { Width = width, Height = height, Fill = Brush(color) };
            Canvas.SetLeft(rect, left);
            Canvas.SetTop(rect, top);
            canvas.Children.Add(rect);
        }

        /// <summary>
        /// string.Contains is ordinal and case-sensitive, so callers pass lowercased text.
        /// </summary>
        private static bool ContainsAny(string value, params string[] candidates)
        {
            foreach (string candidate in candidates)
            {
                if (value.Contains(candidate))
                {
                    return true;
                }
            }
            return false;
        }

        private static Brush Brush(string value)
        {
            // Accepts #RRGGBB strings and throws on one it cannot parse; each call builds a new
            // brush.
            return new SolidColorBrush((Color)ColorConverter.ConvertFromString(value));
        }
    }
}
