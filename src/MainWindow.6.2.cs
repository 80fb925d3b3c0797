using System;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;

namespace TelriVex.Windows
{
    internal sealed partial class MainWindow
    {
        /// <summary>
        /// Starts a messenger link, or resumes one already pending; a profile that already has a
        /// messenger id only opens the bot.
        /// </summary>
        private async Task LinkTelegramAsync()
        {
            if (this._telegramLinkBusy || this._previewMode)
            {
                return;
            }
            // A stored pending token means a link was started earlier, so it is checked again
            // instead of creating a second one.
            if (!string.IsNullOrWhiteSpace(this._store.State.PendingTelegramLinkToken))
            {
                this.CheckTelegramLinkAsync(true);
                return;
            }
            if (this._store.State.User.TelegramId > 0L)
            {
                MainWindow.OpenUrl("https://t.me/example_vpn_bot");
                return;
            }
            this._telegramLinkBusy = true;
            try
            {
                // An empty link token asks the server to create a new link; a non-empty one checks
                // an existing link.
                AccountLinkResult link = await this._api.TelegramLinkAsync(this._store.Token, "");
                // Only a 32-character lowercase hex token is accepted, since it is saved and put
                // straight into the bot start URL.
                if (link.Token == null || !Regex.IsMatch(link.Token, "^[0-9a-f]{32}$"))
                {
                    throw new InvalidOperationException("Не удалось создать привязку.");
                }
                // The token is saved before the bot opens, so the pending link survives a restart
                // and can be checked later.
                this._store.State.PendingTelegramLinkToken = link.Token;
                this._store.Save();
                MainWindow.OpenUrl("https://t.me/example_vpn_bot?start=link_" + link.Token);
                this._notice = "Подтвердите Telegram в боте, затем вернитесь в приложение.";
            }
            catch (Exception e)
            {
                this._notice = e.Message;
            }
            finally
            {
                this._telegramLinkBusy = false;
                this.Render();
            }
        }

        /// <summary>
        /// Async void: callers cannot await it, so the busy flag is the only guard against
        /// overlapping checks.
        /// </summary>
        private async void CheckTelegramLinkAsync(bool showWaiting)
        {
            if (this._telegramLinkBusy || this._previewMode || string.IsNullOrWhiteSpace(this._store.Token) || string.IsNullOrWhiteSpace(this._store.State.PendingTelegramLinkToken))
            {
                return;
            }
            this._telegramLinkBusy = true;
            // The token is copied so that the completion call and the retry URL use the value read
            // before any await.
            string linkToken = this._store.State.PendingTelegramLinkToken;
            try
            {
                AccountLinkResult result = await this._api.TelegramLinkAsync(this._store.Token, linkToken);
                // "complete" needs no prompt; "approved" needs the user's consent, because
                // balances and paid terms are merged.
                bool confirmed = result.Status == "complete";
                if (result.Status == "approved")
                {
                    string telegramName;
                    if (!string.IsNullOrWhiteSpace(result.TelegramUsername))
                    {
                        telegramName = "@" + result.TelegramUsername;
                    }
                    else
                    {
                        telegramName = result.TelegramId.ToString();
                    }
                    confirmed = MessageBox.Show("Telegram: " + telegramName + "\n\nБонусные балансы объединятся. Оставшиеся оплаченные сроки сохранятся последовательно: сначала подписка приложения, затем подписка бота. После привязки обновите VPN-подключение.", "Связать аккаунты?", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
                }
                if (confirmed)
                {
                    UserProfile user = await this._api.CompleteTelegramLinkAsync(this._store.Token, linkToken);
                    // The pending token is cleared only after the server confirms completion; a
                    // failure leaves it in place for another try.
                    this._store.State.PendingTelegramLinkToken = string.Empty;
                    this._store.UpdateUser(user);
                    await this.RefreshAccountAsync();
                    this._notice = "Аккаунты связаны. Обновите VPN-подключение.";
                }
                else if (showWaiting && result.Status == "waiting")
                {
                    this._notice = "Сначала подтвердите Telegram в боте, затем вернитесь в приложение.";
                    MainWindow.OpenUrl("https://t.me/example_vpn_bot?start=link_" + linkToken);
                }
            }
            catch (Exception e)
            {
                ApiException apiError = e as ApiException;
                if (apiError != null)
                {
                    // Only an expired link or one owned by another account drops the pending
                    // token; other errors keep it for a retry.
                    if (apiError.ErrorCode == "link_expired" || apiError.ErrorCode == "link_owner")
                    {
                        this._store.State.PendingTelegramLinkToken = string.Empty;
                        this._store.Save();
                    }
                }
                this._notice = e.Message;
            }
            finally
            {
                this._telegramLinkBusy = false;
                this.Render();
            }
        }
    }
}
