/*
 * Holds a user's account, subscription, traffic and bonus state as plain settable properties with
 * no validation.
 */
namespace TelriVex.Windows
{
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
        /// <summary>
        /// Traffic counts are bytes held in long, so totals above int's limit of about 2.1 billion
        /// fit.
        /// </summary>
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
}
