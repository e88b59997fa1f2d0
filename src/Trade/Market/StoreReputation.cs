using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace PRIRONOR.Trade.Market
{
    // Standing at the merchant's guild, shelf by shelf.
    public static class MerchantCareerRules
    {
        public const int MaxLevel = 7;
        public const int DailySaleXpCap = 300;

        // reaching the level from the one below
        private static readonly int[] Thresholds = { 0, 300, 1200, 3500, 8000, 18000, 40000 };
        // the merchants guild rank the shelf needs while the career wants more; -1 = no society gate
        private static readonly int[] GuildRank = { -1, -1, -1, 2, -1, 4, 5 };
        // agreements the shelf may hold per level
        private static readonly int[] Slots = { 0, 0, 0, 1, 2, 2, 3 };
        // added to every rate the supplier agreement offers
        private static readonly int[] SupplierBonus = { 0, 0, 0, 4, 6, 8, 10 };

        /// <summary>
        /// Clamps any level into 1..7, so out-of-range input reads the nearest table entry instead
        /// of throwing.
        /// </summary>
        private static int Index(int level) { return Math.Max(1, Math.Min(MaxLevel, level)) - 1; }

        public static int XpFor(int level) { return Thresholds[Index(level)]; }
        public static int GuildRankFor(int level) { return GuildRank[Index(level)]; }
        public static int AgreementSlots(int level) { return Slots[Index(level)]; }
        public static int SupplierBonusPercent(int level) { return SupplierBonus[Index(level)]; }

        // the society gate stops the level above but never takes one already won
        public static int Level(long xp, int guildRank)
        {
            var level = 1;
            for (var candidate = 2; candidate <= MaxLevel; candidate++)
            {
                if (xp < Thresholds[candidate - 1]) break;
                var needsRank = GuildRank[candidate - 1];
                // A negative guildRank is treated as unknown and never blocks.
                if (needsRank >= 0 && guildRank >= 0 && guildRank < needsRank) break;
                level = candidate;
            }
            return level;
        }

        // the level the guild is asked to confirm, 0 when nothing is waiting
        public static int WaitingOnGuild(long xp, int guildRank)
        {
            var level = Level(xp, guildRank);
            // Thresholds[level] is the xp needed for level+1. Having that xp while still below it
            // means only the guild gate is holding the level back.
            if (level >= MaxLevel || xp < Thresholds[level]) return 0;
            return level + 1;
        }

        // sold from stock, not bought back; a wholesale order sale is worth twice
        public static int SaleXp(int total, bool intoWholesaleOrder)
        {
            if (total <= 0) return 0;
            // Example: a total of 101 gives 50 xp, or 100 in a wholesale order. The cap keeps
            // later sums away from int overflow.
            return (int)Math.Min(int.MaxValue / 4L,
                (total / 2L) * (intoWholesaleOrder ? 2 : 1));
        }

        public static int CapSaleXp(int xp, int alreadyToday)
        {
            // Example: 250 already today leaves 50, so 120 earned becomes 50. A negative count is
            // treated as 0.
            return Math.Max(0, Math.Min(xp, DailySaleXpCap - Math.Max(0, alreadyToday)));
        }
    }

    // One recurring supply arrangement: the merchant pays an above-market
    // rate and the player delivers the same item on a fixed cadence.  Three
    // windows are three standing deliveries; a missed window is kept as a
    // missed entry and the next window opens.
    public sealed class SupplierAgreement
    {
        public int Quantity;          // due per delivery window
        public int UnitPrice;         // flat gold per unit, above market
        public long StartDay;         // day the first window opened
        public int Done;              // delivered in time
        public int Missed;            // second window entered unfilled
        public int InWindow;          // being fulfilled this window, partial delivery
        public int Windows { get { return Done + Missed; } }
        public bool Finished { get { return Windows >= SupplierAgreementRules.Deliveries; } }
        public long DueDay { get { return StartDay + SupplierAgreementRules.WindowDays * (Windows + 1L); } }
        public string StoreKey = string.Empty;
        public string ItemId = string.Empty;
    }

    public static class SupplierAgreementRules
    {
        public const int Deliveries = 3;              // windows in one agreement
        public const int WindowDays = 4;              // calendar days per window
        public const int MinimumQuantity = 5;
        public const int MaximumQuantity = 20;
        public const int MaximumAgreements = 3;
        public const double BasePremium = 1.10;       // plus 5% per trust
        public const double PremiumPerTrust = 0.05;

        public static int QuantityFor(int wholesaleLot)
        {
            // Half the wholesale lot clamped to 5..20. Example: a lot of 7 gives 5, a lot of 60
            // gives 20.
            return Math.Max(MinimumQuantity, Math.Min(MaximumQuantity, wholesaleLot / 2));
        }

        public static int UnitPrice(double baseValue, int trust, int bonusPercent)
        {
            if (double.IsNaN(baseValue) || double.IsInfinity(baseValue) || baseValue <= 0.0)
                return 1;
            // Trust is clamped to 0..5. Example: trust 2 with bonus 6 gives 1.10+0.10+0.06 = 1.26,
            // and base 40 gives ceil(50.4) = 51.
            var rate = BasePremium + PremiumPerTrust * Math.Max(0, Math.Min(5, trust))
                + Math.Max(0, bonusPercent) / 100.0;
            return (int)Math.Max(1.0, Math.Min(100000.0, Math.Ceiling(baseValue * rate)));
        }

        // close every window that ran past its due day, oldest first; returns
        // how many windows slipped this time
        public static int Expire(SupplierAgreement a, long today)
        {
            var slipped = 0;
            // Each missed window moves DueDay four days later, so a long absence marks several
            // windows at once. The loop stops at three windows because Finished becomes true.
            while (a != null && !a.Finished && today > a.DueDay)
            {
                a.Missed++;
                a.InWindow = 0;
                slipped++;
            }
            return slipped;
        }

        // accept up to what is asked this window (also bounded by availability);
        // reports whether this delivery completed the window
        public static int Deliver(SupplierAgreement a, int available, out bool completed)
        {
            completed = false;
            if (a == null || a.Finished || available <= 0) return 0;
            // Partial deliveries build up in InWindow. Any excess over what is still owed is not
            // accepted, and the caller keeps it.
            var accept = Math.Min(available, a.Quantity - a.InWindow);
            a.InWindow += accept;
            if (a.InWindow >= a.Quantity)
            {
                a.Done++;
                a.InWindow = 0;
                completed = true;
            }
            return accept;
        }

        // storeKey|itemId|qty|price|startDay|done|missed|inwindow
        public static string Serialize(IList<SupplierAgreement> list)
        {
            if (list == null || list.Count == 0) return string.Empty;
            var rows = new List<string>(list.Count);
            // Entries past MaximumAgreements are silently dropped, the same limit that Parse
            // keeps.
            for (var i = 0; i < list.Count && i < MaximumAgreements; i++)
            {
                var a = list[i];
                rows.Add(string.Join("|", new[] {
                    a.StoreKey, a.ItemId, I(a.Quantity), I(a.UnitPrice),
                    a.StartDay.ToString(CultureInfo.InvariantCulture),
                    I(a.Done), I(a.Missed), I(a.InWindow) }));
            }
            return string.Join(";", rows.ToArray());
        }

        public static List<SupplierAgreement> Parse(string text)
        {
            var list = new List<SupplierAgreement>();
            if (string.IsNullOrEmpty(text) || text.Length > 2048) return list;
            var parts = text.Split(';');
            for (var i = 0; i < parts.Length && list.Count < MaximumAgreements; i++)
            {
                var f = parts[i].Split('|');
                if (f.Length != 8 || f[0].Length == 0 || f[1].Length == 0) continue;
                var a = new SupplierAgreement { StoreKey = f[0], ItemId = f[1] };
                if (int.TryParse(f[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out a.Quantity)
                    && int.TryParse(f[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out a.UnitPrice)
                    && long.TryParse(f[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out a.StartDay)
                    && int.TryParse(f[5], NumberStyles.Integer, CultureInfo.InvariantCulture, out a.Done)
                    && int.TryParse(f[6], NumberStyles.Integer, CultureInfo.InvariantCulture, out a.Missed)
                    && int.TryParse(f[7], NumberStyles.Integer, CultureInfo.InvariantCulture, out a.InWindow)
                    && a.Quantity >= 1 && a.Quantity <= MaximumQuantity
                    && a.UnitPrice >= 1 && a.Done >= 0 && a.Missed >= 0
                    && a.InWindow >= 0 && a.InWindow < a.Quantity)
                {
                    list.Add(a);
                }
            }
            return list;
        }

        private static string I(int v)
        {
            return v.ToString(CultureInfo.InvariantCulture);
        }
    }

    // Remembers an accepted NPC purchase: its outcome, keyed by the request id the
    // buyer generated.  A re-sent request finds its result instead of selling the
    // merchant's stock and taking the player's gold a second time.
    internal sealed class NpcPurchaseLedger
    {
        internal const int Capacity = 64;
        internal const int MaximumRequestIdLength = 64;

        private readonly Dictionary<string, int[]> _results = new Dictionary<string, int[]>(StringComparer.Ordinal);
        private readonly Queue<string> _order = new Queue<string>();

        internal int Count { get { return _results.Count; } }

        // request ids travel inside a serialized payload (';' and '=' as separators),
        // so one that carried a separator would forge or corrupt later records
        internal static bool IsValidRequestId(string id)
        {
            return !string.IsNullOrEmpty(id) && id.Length <= MaximumRequestIdLength &&
                   id.IndexOf(';') < 0 && id.IndexOf('=') < 0;
        }

        internal bool TryGet(string requestId, out int sold, out int paid)
        {
            sold = paid = 0;
            int[] value;
            if (requestId == null || !_results.TryGetValue(requestId, out value))
                return false;
            sold = value[0];
            paid = value[1];
            return true;
        }

        // false without changes for an untrustworthy id or one already on file
        internal bool Record(string requestId, int sold, int paid)
        {
            if (!IsValidRequestId(requestId) || _results.ContainsKey(requestId)) return false;
            // Negative counts are stored as 0.
            _results[requestId] = new[] { Math.Max(0, sold), Math.Max(0, paid) };
            _order.Enqueue(requestId);
            while (_order.Count > Capacity) _results.Remove(_order.Dequeue());
            return true;
        }

        internal string Serialize()
        {
            var b = new StringBuilder();
            foreach (var id in _order)
            {
                var value = _results[id];
                b.Append(id).Append('=')
                 .Append(value[0].ToString(CultureInfo.InvariantCulture)).Append(',')
                 .Append(value[1].ToString(CultureInfo.InvariantCulture)).Append(';');
            }
            return b.ToString();
        }

        internal static NpcPurchaseLedger Read(string text)
        {
            var ledger = new NpcPurchaseLedger();
            if (string.IsNullOrEmpty(text)) return ledger;
            foreach (var record in text.Split(';'))
            {
                var pair = record.Split('=');
                if (pair.Length != 2) continue;
                var counts = pair[1].Split(',');
                int sold, paid;
                if (counts.Length == 2 &&
                    int.TryParse(counts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out sold) &&
                    int.TryParse(counts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out paid))
                {
                    // Goes through Record, so bad ids and duplicates in the text are skipped the
                    // same way as live ones.
                    ledger.Record(pair[0], sold, paid);
                }
            }
            return ledger;
        }
    }
}
