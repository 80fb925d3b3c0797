using System;
using System.Runtime.CompilerServices;
using System.Web.Script.Serialization;
using System.Windows;

namespace TelriVex.Windows
{
    internal sealed partial class MainWindow
    {
        /// <summary>
        /// Async void fire-and-forget wrappers; callers cannot observe completion or exceptions.
        /// </summary>
        private async void CheckUpdatesInBackground()
        {
            await this.CheckUpdatesAsync();
        }

        private async void LogoutInBackground()
        {
            await this.LogoutAsync();
        }
    }
}
