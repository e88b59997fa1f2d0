/*
 * Immutable data for one power card: the action it stands for, its display texts, its
 * availability, its usage and its tier.
 */
using PRIRONOR.Foundation.Public.Actions;

namespace PRIRONOR.Foundation.Public.Journal
{
    public sealed class JournalPowerCard
    {
        public string ActionId { get; }
        public string IconId { get; }
        public string Name { get; }
        public string Description { get; }
        public string Status { get; }
        public string StatusIconId { get; }
        public bool Available { get; }
        public ActionUsage Usage { get; }
        public string Tier { get; }

        /// <summary>
        /// The shorter constructor leaves the tier empty.
        /// </summary>
        public JournalPowerCard(string actionId, string iconId, string name, string description,
            string status, string statusIconId, bool available, ActionUsage usage)
            : this(actionId, iconId, name, description, status, statusIconId, available, usage, null) { }

        public JournalPowerCard(string actionId, string iconId, string name, string description,
            string status, string statusIconId, bool available, ActionUsage usage, string tier)
        {
            ActionId = actionId ?? string.Empty;
            // A missing icon id falls back to the action id, so action "x" with no icon uses "x"
            // as its icon. When both are null or empty, the icon is empty.
            IconId = string.IsNullOrEmpty(iconId) ? ActionId : iconId;
            Name = name ?? string.Empty;
            Description = description ?? string.Empty;
            Status = status ?? string.Empty;
            StatusIconId = statusIconId ?? string.Empty;
            Available = available;
            // A null usage is replaced with ActionUsage.None, so Usage is never null.
            Usage = usage ?? ActionUsage.None;
            Tier = tier ?? string.Empty;
        }
    }
}
