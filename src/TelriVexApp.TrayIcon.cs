/*
 * Shows the app in the Windows notification area with a two-item context menu. Choosing Open or
 * double-clicking the icon raises OpenRequested, and choosing Exit raises ExitRequested. The icon
 * image comes from a file scaled to 64×64, or from the system application icon when the file is
 * missing. Dispose hides the icon and releases the menu and the icon image.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Threading;
using Application = System.Windows.Application;
using Clipboard = System.Windows.Clipboard;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using ContextMenu = System.Windows.Controls.ContextMenu;
using MenuItem = System.Windows.Controls.MenuItem;
using Point = System.Windows.Point;
using ProgressBar = System.Windows.Controls.ProgressBar;
using VerticalAlignment = System.Windows.VerticalAlignment;
using Timer = System.Windows.Forms.Timer;

namespace TelriVex.Windows
{
    internal sealed class TrayIconController : IDisposable
    {
        private readonly NotifyIcon _notifyIcon;
        private readonly Icon _icon;

        /// <summary>
        /// When no handler is attached, Raise skips the call, so clicks simply do nothing.
        /// </summary>
        public event Action? OpenRequested;

        public event Action? ExitRequested;

        public TrayIconController(string imagePath)
        {
            _icon = LoadIcon(imagePath);
            ContextMenuStrip menu = new ContextMenuStrip();
            ToolStripMenuItem openItem = new ToolStripMenuItem("Открыть");
            openItem.Click += delegate { Raise(OpenRequested); };
            ToolStripMenuItem exitItem = new ToolStripMenuItem("Выход");
            exitItem.Click += delegate { Raise(ExitRequested); };

            menu.Items.Add(openItem);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(exitItem);

            // Visible is set in the initializer, so the icon appears as soon as the constructor
            // finishes.
            _notifyIcon = new NotifyIcon
            {
                Icon = _icon,
                Text = "TelriVex VPN",
                ContextMenuStrip = menu,
                Visible = true
            };
            _notifyIcon.DoubleClick += delegate { Raise(OpenRequested); };
        }

        private static void Raise(Action? handler)
        {
            if (handler != null)
            {
                handler();
            }
        }

        /// <summary>
        /// A missing file returns a clone of the system icon, so disposing _icon later does not
        /// touch the shared SystemIcons instance. Otherwise the image is stretched, without keeping
        /// its aspect ratio, onto a transparent 32-bit 64×64 canvas.
        /// </summary>
        private static Icon LoadIcon(string imagePath)
        {
            if (!File.Exists(imagePath))
            {
                return (Icon)SystemIcons.Application.Clone();
            }

            using (Bitmap source = new Bitmap(imagePath))
            using (Bitmap normalized = new Bitmap(64, 64, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
            {
                using (Graphics graphics = Graphics.FromImage(normalized))
                {
                    graphics.Clear(System.Drawing.Color.Transparent);
                    graphics.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                    graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                    graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                    graphics.DrawImage(source, 0, 0, 64, 64);
                }

                // GetHicon creates an unmanaged handle that Icon.FromHandle does not take
                // ownership of. Cloning gives a managed icon with its own copy, so the handle can
                // be destroyed in finally without leaking it.
                IntPtr handle = normalized.GetHicon();
                try
                {
                    return (Icon)Icon.FromHandle(handle).Clone();
                }
                finally
                {
                    DestroyIcon(handle);
                }
            }
        }

        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool DestroyIcon(IntPtr handle);

        /// <summary>
        /// Hiding the icon first removes it from the notification area before the underlying
        /// objects are released.
        /// </summary>
        public void Dispose()
        {
            _notifyIcon.Visible = false;
            if (_notifyIcon.ContextMenuStrip != null)
            {
                _notifyIcon.ContextMenuStrip.Dispose();
            }
            _notifyIcon.Dispose();
            _icon.Dispose();
        }
    }
}
