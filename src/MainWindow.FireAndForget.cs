/*
 * Starts CheckUpdatesAsync and LogoutAsync as async void calls, so callers can begin them without
 * awaiting a task.
 */
using System;
using System.Windows;

namespace TelriVex.Windows
{
    internal sealed partial class MainWindow
    {
        private async void CheckUpdatesInBackground()
        {
            await CheckUpdatesAsync();
        }

        private async void LogoutInBackground()
        {
            await LogoutAsync();
        }
    }
}
