/*
 * Links the account to Telegram. A saved pending link token is checked again instead of requesting
 * a new one, and an already linked account just opens the bot. Otherwise it requests a token,
 * accepts only 32 lowercase hex characters, saves it and opens the bot with it. Errors become the
 * notice.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;

namespace TelriVex.Windows
{
    internal sealed partial class MainWindow
    {
        private async Task LinkTelegramAsync()
        {
            // A link already in progress, or preview mode, makes this a no-op.
            if (_telegramLinkBusy || _previewMode)
            {
                return;
            }
            if (!string.IsNullOrWhiteSpace(_store.State.PendingTelegramLinkToken))
            {
                CheckTelegramLinkAsync(true);
                return;
            }
            if (_store.State.User.TelegramId > 0)
            {
                OpenUrl("https://t.me/example_vpn_bot");
                return;
            }
            _telegramLinkBusy = true;
            try
            {
                AccountLinkResult link = await _api.TelegramLinkAsync(_store.Token, "");
                if (link.Token == null || !Regex.IsMatch(link.Token, "^[0-9a-f]{32}$"))
                {
                    throw new InvalidOperationException("Не удалось создать привязку.");
                }
                // The token is saved before the bot is opened, so the next call checks this link
                // instead of creating another one.
                _store.State.PendingTelegramLinkToken = link.Token;
                _store.Save();
                OpenUrl("https://t.me/example_vpn_bot?start=link_" + link.Token);
                _notice = "Подтвердите Telegram в боте, затем вернитесь в приложение.";
            }
            catch (Exception e)
            {
                _notice = e.Message;
            }
            finally
            {
                // The busy flag is cleared and the notice rendered on success and on failure
                // alike.
                _telegramLinkBusy = false;
                Render();
            }
        }
    }
}
