/*
 * Tracks a guild outpost's gold, its build progress and its queued payments, and supplies the
 * deterministic rules and configuration that drive it. GuildOutpostLedger takes in fares through
 * PostFee, daily income through AccrueIncome and weekly seller rent through AccrueRent, and spends
 * gold in CompleteConstruction, which raises Stage up to GroundStages and then Upgrades.
 * GuildOutpostRules holds pure functions for costs, fares and rent, plus seeded hashes (Mix,
 * WeeklyTravellers) that return the same result for the same world, position and week.
 * GuildOutpostSettings binds BepInEx config entries and returns built-in defaults until Bind has
 * run. Ledger state round-trips as line-based text through Serialize and TryRead.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using BepInEx.Configuration;

namespace PRIRONOR.Guild.Outposts
{
    /// <summary>
    /// Mutable ledger state for one outpost; none of its methods lock, so callers must serialise
    /// access themselves.
    /// </summary>
    public sealed class GuildOutpostLedger
    {
        public long Cash;
        public long LastIncomeDay;
        public long LastRentWeek;
        public long RentSellerId;
        public int Stage;
        public int Upgrades;
        /// <summary>
        /// Number of ground stages that cost nothing; TryRead accepts only 1 to 5, matching
        /// GroundStages.
        /// </summary>
        public int FreeStages = 1;
        /// <summary>
        /// Recently posted fee receipt ids, kept so that a repeated receipt is rejected instead of
        /// paid twice; entries older than ReceiptLifetimeDays are pruned lazily by PostFee.
        /// </summary>
        public readonly List<GuildOutpostFeeReceipt> Fees = new List<GuildOutpostFeeReceipt>();
        public readonly List<GuildOutpostRentPayment> PendingRents = new List<GuildOutpostRentPayment>();
        public GuildOutpostBuildReservation PendingBuild;
        public const int ReceiptLifetimeDays = 7;
        public const int MaximumReceipts = 512;
        public const int MaximumPendingRents = 20;

        /// <summary>
        /// Returns AlreadyPosted for a receipt seen within the lifetime window, so the same fee
        /// credits Cash at most once. Example: with today = 10, issuedDay 3 is 7 days old and is
        /// accepted, while issuedDay 2 is 8 days old and returns ExpiredReceipt.
        /// </summary>
        public GuildOutpostFeeResult PostFee(string receipt, long issuedDay, int amount, long today)
        {
            if (string.IsNullOrEmpty(receipt) || receipt.Length > 160 || amount < 0 || issuedDay < 0 || issuedDay > today)
                return GuildOutpostFeeResult.InvalidReceipt;
            if (today - issuedDay > ReceiptLifetimeDays) return GuildOutpostFeeResult.ExpiredReceipt;
            // The loop walks backwards so that RemoveAt does not skip entries, and it prunes stale
            // receipts in the same pass as the duplicate check.
            for (int i = Fees.Count - 1; i >= 0; i--)
            {
                if (Fees[i].Id == receipt) return GuildOutpostFeeResult.AlreadyPosted;
                if (today - Fees[i].Day > ReceiptLifetimeDays) Fees.RemoveAt(i);
            }
            // amount is already known to be non-negative, so long.MaxValue - amount cannot
            // overflow, and this test rejects any post that would wrap Cash.
            if (Fees.Count >= MaximumReceipts || Cash > long.MaxValue - amount) return GuildOutpostFeeResult.LedgerFull;
            Fees.Add(new GuildOutpostFeeReceipt(receipt, issuedDay));
            Cash += amount;
            return GuildOutpostFeeResult.Posted;
        }

        /// <summary>
        /// Pays for elapsed days up to the cap, then moves LastIncomeDay to today, so days beyond
        /// maximumDays are dropped rather than carried forward. Example: LastIncomeDay 3, today 15,
        /// 10 per day, cap 7 gives min(12,7)*10 = 70. A zero rate still advances the day and
        /// returns true.
        /// </summary>
        public bool AccrueIncome(long today, int amountPerDay, int maximumDays)
        {
            int payment = GuildOutpostRules.DailyIncome(today - LastIncomeDay, amountPerDay, maximumDays);
            if (today <= LastIncomeDay || Cash > long.MaxValue - payment) return false;
            Cash += payment;
            LastIncomeDay = today;
            return true;
        }

        public bool CompleteConstruction(int expectedStage, int expectedUpgrades, int cost)
        {
            // Mutations are idempotent only at the exact reserved position.
            if (Stage != expectedStage || Upgrades != expectedUpgrades || cost < 0 || Cash < cost) return false;
            // Stages 0 to 4 each advance Stage; once Stage reaches GroundStages (5), later builds
            // count as Upgrades instead.
            if (Stage < GuildOutpostRules.GroundStages) Stage++; else Upgrades++;
            Cash -= cost;
            // Clearing the reservation together with the state change means a persisted ledger
            // never shows a finished build that is still pending.
            PendingBuild = null;
            return true;
        }

        /// <summary>
        /// Queues one rent payment per completed week since LastRentWeek, for at most maximumWeeks
        /// weeks, with each amount derived from the seeded traveller count for that world, week and
        /// circle.
        /// </summary>
        public bool AccrueRent(long worldId, long currentWeek, string circleId, int circleHash,
            long sellerId, bool eligible, int maximumWeeks, int fare, int percentage)
        {
            // A changed seller, an ineligible circle or a missing seller restarts the rent clock
            // at the current week, so weeks before the change are never paid to anyone.
            if (RentSellerId != sellerId || !eligible || sellerId <= 0)
            {
                RentSellerId = sellerId;
                LastRentWeek = currentWeek;
                return true;
            }
            if (currentWeek <= LastRentWeek) return false;
            if (PendingRents.Count >= MaximumPendingRents || maximumWeeks <= 0) return false;
            // Only the most recent maximumWeeks weeks are paid. Example: LastRentWeek 3,
            // currentWeek 10, maximumWeeks 2 gives first = 8; weeks 8 and 9 are evaluated, weeks 3
            // to 7 are skipped, and LastRentWeek ends at 10.
            long first = Math.Max(LastRentWeek, currentWeek - maximumWeeks);
            for (long w = first; w < currentWeek; w++)
            {
                // If the queue fills mid-loop, LastRentWeek stops just past the last week handled,
                // so the remaining weeks can be picked up by a later call.
                if (PendingRents.Count >= MaximumPendingRents) break;
                GuildOutpostDemand demand;
                int travellers = GuildOutpostRules.WeeklyTravellers(worldId, w, circleHash, out demand);
                int rent = GuildOutpostRules.WeeklyRent(travellers, fare, percentage);
                // The receipt id is built only from world, circle and week, so the same week
                // always produces the same id, and TryRead's duplicate check rejects a repeat.
                if (rent > 0) PendingRents.Add(new GuildOutpostRentPayment(sellerId,
                    "outpost-rent:" + N(worldId) + ":" + circleId + ":" + N(w), rent));
                // Weeks that yield zero rent still advance LastRentWeek, so they are not
                // reconsidered.
                LastRentWeek = w + 1;
            }
            return true;
        }

        /// <summary>
        /// The first line is a version-1 header with eight '|' fields, followed by an optional B
        /// line, then F lines for fees and R lines for rents. Strings are Base64-encoded so that
        /// '|' and '\n' inside ids cannot break the field split in TryRead.
        /// </summary>
        public string Serialize()
        {
            var b = new StringBuilder();
            b.Append("1|").Append(N(Cash)).Append('|').Append(N(LastIncomeDay)).Append('|').Append(N(LastRentWeek))
                .Append('|').Append(N(Stage)).Append('|').Append(N(Upgrades)).Append('|').Append(N(FreeStages))
                .Append('|').Append(N(RentSellerId)).Append('\n');
            if (PendingBuild != null)
                b.Append("B|").Append(N(PendingBuild.Cost)).Append('|').Append(Encode(PendingBuild.BlueprintId))
                    .Append('|').Append(F(PendingBuild.X)).Append('|').Append(F(PendingBuild.Y)).Append('|')
                    .Append(F(PendingBuild.Z)).Append('|').Append(F(PendingBuild.Yaw)).Append('\n');
            for (int i = 0; i < Fees.Count; i++) b.Append("F|").Append(N(Fees[i].Day)).Append('|').Append(Encode(Fees[i].Id)).Append('\n');
            for (int i = 0; i < PendingRents.Count; i++)
                b.Append("R|").Append(N(PendingRents[i].SellerId)).Append('|').Append(N(PendingRents[i].Amount)).Append('|').Append(Encode(PendingRents[i].ReceiptId)).Append('\n');
            return b.ToString();
        }

        /// <summary>
        /// Rebuilds a ledger only if every line parses and passes its range checks; on any failure
        /// it returns false and leaves state null rather than returning a partial ledger.
        /// </summary>
        public static bool TryRead(string text, out GuildOutpostLedger state)
        {
            state = null;
            if (string.IsNullOrEmpty(text) || text.Length > 200000) return false;
            try
            {
                string[] lines = text.Split('\n');
                var h = lines[0].Split('|');
                // The header must have exactly eight fields and version "1", matching the first
                // line written by Serialize.
                if (h.Length != 8 || h[0] != "1") return false;
                var s = new GuildOutpostLedger
                {
                    Cash = Parse(h[1]), LastIncomeDay = Parse(h[2]), LastRentWeek = Parse(h[3]),
                    Stage = checked((int)Parse(h[4])), Upgrades = checked((int)Parse(h[5])),
                    FreeStages = checked((int)Parse(h[6])), RentSellerId = Parse(h[7])
                };
                // The upper bounds match GroundStages (5) and the MaxUpgrades config maximum (10).
                if (s.Cash < 0 || s.LastIncomeDay < 0 || s.LastRentWeek < 0 || s.Stage < 0 || s.Stage > 5 ||
                    s.Upgrades < 0 || s.Upgrades > 10 || s.FreeStages < 1 || s.FreeStages > 5) return false;
                // A single set covers both F and R lines, so an id repeated within or across the
                // two kinds rejects the whole text.
                var ids = new HashSet<string>(StringComparer.Ordinal);
                for (int i = 1; i < lines.Length; i++)
                {
                    // Skips the empty string that Split leaves after Serialize's trailing newline.
                    if (lines[i].Length == 0) continue;
                    var r = lines[i].Split('|');
                    if (r.Length == 3 && r[0] == "F")
                    {
                        long day = Parse(r[1]);
                        string id = Decode(r[2]);
                        if (day < 0 || !ValidReceipt(id) || !ids.Add(id) || s.Fees.Count >= MaximumReceipts) return false;
                        s.Fees.Add(new GuildOutpostFeeReceipt(id, day));
                    }
                    else if (r.Length == 7 && r[0] == "B")
                    {
                        // Only one reservation is allowed; a second B line rejects the text.
                        if (s.PendingBuild != null) return false;
                        int cost = checked((int)Parse(r[1])); string blueprint = Decode(r[2]);
                        if (cost < 0 || !ValidReceipt(blueprint)) return false;
                        s.PendingBuild = new GuildOutpostBuildReservation(cost, blueprint, ParseFloat(r[3]), ParseFloat(r[4]), ParseFloat(r[5]), ParseFloat(r[6]));
                    }
                    else if (r.Length == 4 && r[0] == "R")
                    {
                        long seller = Parse(r[1]); int amount = checked((int)Parse(r[2])); string id = Decode(r[3]);
                        if (seller <= 0 || amount <= 0 || !ValidReceipt(id) || !ids.Add(id) || s.PendingRents.Count >= MaximumPendingRents) return false;
                        s.PendingRents.Add(new GuildOutpostRentPayment(seller, id, amount));
                    }
                    else return false;
                }
                state = s;
                return true;
            }
            catch (Exception ex) when (ex is FormatException || ex is OverflowException || ex is ArgumentException) { return false; }
        }

        private static bool ValidReceipt(string id) { return !string.IsNullOrEmpty(id) && id.Length <= 160; }
        private static string N(long value) { return value.ToString(CultureInfo.InvariantCulture); }
        /// <summary>
        /// The "R" round-trip format keeps the reserved coordinates exact after a save and reload.
        /// </summary>
        private static string F(float value) { return value.ToString("R", CultureInfo.InvariantCulture); }
        private static float ParseFloat(string value)
        {
            float f = float.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture);
            if (float.IsNaN(f) || float.IsInfinity(f)) throw new FormatException("Non-finite construction reservation.");
            return f;
        }
        private static long Parse(string value) { return long.Parse(value, NumberStyles.Integer, CultureInfo.InvariantCulture); }
        private static string Encode(string value) { return Convert.ToBase64String(Encoding.UTF8.GetBytes(value)); }
        private static string Decode(string value) { return Encoding.UTF8.GetString(Convert.FromBase64String(value)); }
    }

    public sealed class GuildOutpostBuildReservation
    {
        public readonly int Cost;
        public readonly string BlueprintId;
        public readonly float X, Y, Z, Yaw;
        public GuildOutpostBuildReservation(int cost, string blueprintId, float x, float y, float z, float yaw)
        { Cost = cost; BlueprintId = blueprintId; X = x; Y = y; Z = z; Yaw = yaw; }
    }

    public sealed class GuildOutpostFeeReceipt
    {
        public readonly string Id;
        public readonly long Day;
        public GuildOutpostFeeReceipt(string id, long day) { Id = id; Day = day; }
    }

    public sealed class GuildOutpostRentPayment
    {
        public readonly long SellerId;
        public readonly string ReceiptId;
        public readonly int Amount;
        public GuildOutpostRentPayment(long sellerId, string receiptId, int amount) { SellerId = sellerId; ReceiptId = receiptId; Amount = amount; }
    }

    public static class GuildOutpostRules
    {
        public const int GroundStages = 5;
        public const int DaysPerWeek = 7;
        public const float TempleMargin = 6f;
        public const float GuardLeash = 40f;
        public const float GuardRespawnSeconds = 600f;
        public const float CampRadius = 18f;

        /// <summary>
        /// Charges the clamped fare only on guild circles, and never to the seller; a sellerId of 0
        /// means there is no seller, so every traveller pays.
        /// </summary>
        public static int TravelFare(bool isGuild, long sellerId, long travellerId, int configuredFare)
        {
            return isGuild && (sellerId == 0 || sellerId != travellerId) ? Math.Max(0, configuredFare) : 0;
        }

        public static int DailyIncome(long elapsedDays, int incomePerDay, int maximumDays)
        {
            if (elapsedDays <= 0 || incomePerDay <= 0 || maximumDays <= 0) return 0;
            long amount = Math.Min(elapsedDays, maximumDays) * incomePerDay;
            return (int)Math.Min(int.MaxValue, amount);
        }

        /// <summary>
        /// Negative inputs count as zero and the sum saturates at int.MaxValue. Example: cash -5
        /// and amount 10 give 10.
        /// </summary>
        public static int AddCash(int cash, int amount)
        {
            long value = (long)Math.Max(0, cash) + Math.Max(0, amount);
            return (int)Math.Min(int.MaxValue, value);
        }

        /// <summary>
        /// Returns -1 when nothing more can be built or the input is invalid, 0 for a free stage,
        /// and otherwise the stage or upgrade price. Stage 0 is always free. Example with
        /// freeStages 2: stages 0 and 1 cost 0, stage 2 costs stageCosts[1] (60 by default), and
        /// stage 4 costs stageCosts[3].
        /// </summary>
        public static int NextCost(int stage, int upgrades, int freeStages, int[] stageCosts,
            int upgradeCost, int maximumUpgrades)
        {
            if (stage < 0 || stage > GroundStages || upgrades < 0 || maximumUpgrades < 0) return -1;
            if (stage < Math.Max(1, Math.Min(GroundStages, freeStages))) return 0;
            if (stage < GroundStages)
            {
                if (stageCosts == null || stage - 1 >= stageCosts.Length) return -1;
                return Math.Max(0, stageCosts[stage - 1]);
            }
            // At Stage 5 the ground stages are complete, so only upgrades remain, up to
            // maximumUpgrades.
            if (upgrades >= maximumUpgrades) return -1;
            return Math.Max(0, upgradeCost);
        }

        /// <summary>
        /// Each comma slot is parsed on its own; a slot that is blank, non-numeric or negative
        /// keeps its default, and extra slots are ignored. Example: "50,,x,-1,200" gives
        /// 50,60,80,120.
        /// </summary>
        public static int[] ParseStageCosts(string text)
        {
            var costs = new[] { 40, 60, 80, 120 };
            string[] parts = (text ?? string.Empty).Split(',');
            for (int i = 0; i < costs.Length && i < parts.Length; i++)
                if (int.TryParse(parts[i].Trim(), out int cost) && cost >= 0) costs[i] = cost;
            return costs;
        }

        /// <summary>
        /// Uses salt 21 with the world and rounded coordinates, so a given circle always gets the
        /// same answer. outOfTen is clamped to 0..10, so 0 never matches and 10 always does.
        /// </summary>
        public static bool IsEstablished(long worldId, float x, float z, int outOfTen)
        {
            return Mix(worldId, (int)Math.Round(x), (int)Math.Round(z), 21) % 10 < (ulong)Math.Max(0, Math.Min(10, outOfTen));
        }

        /// <summary>
        /// Returns an index into sortedNames. Names that match the upgrade level are eligible; if
        /// none match, every name is. The seeded hash modulo the eligible count chooses which
        /// eligible name wins. Example: [a_cabana, b_casa, c_cabana] at upgrade 0 has 2 matches,
        /// and a hash value of 1 selects index 2. The list must arrive in the same order for the
        /// choice to repeat.
        /// </summary>
        public static int SelectBlueprint(IReadOnlyList<string> sortedNames, long worldId, float x, float z, int upgrade)
        {
            if (sortedNames == null || sortedNames.Count == 0 || upgrade < 0) return -1;
            int matches = 0;
            for (int i = 0; i < sortedNames.Count; i++) if (MatchesLevel(sortedNames[i], upgrade)) matches++;
            bool fallback = matches == 0; if (fallback) matches = sortedNames.Count;
            // The salt 30 + upgrade gives each upgrade level its own draw for the same circle.
            int remaining = (int)(Mix(worldId, (int)Math.Round(x), (int)Math.Round(z), 30 + upgrade) % (ulong)matches);
            for (int i = 0; i < sortedNames.Count; i++)
                if ((fallback || MatchesLevel(sortedNames[i], upgrade)) && remaining-- == 0) return i;
            return -1;
        }

        /// <summary>
        /// Case-insensitive substring tests: level 0 matches "cabana", level 1 "casa" or "mercado",
        /// level 2 "salon". Any other level matches nothing, which makes SelectBlueprint fall back
        /// to all names.
        /// </summary>
        private static bool MatchesLevel(string name, int upgrade)
        {
            if (name == null) return false;
            switch (upgrade)
            {
                case 1: return name.IndexOf("casa", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    name.IndexOf("mercado", StringComparison.OrdinalIgnoreCase) >= 0;
                case 2: return name.IndexOf("salon", StringComparison.OrdinalIgnoreCase) >= 0;
                case 0: return name.IndexOf("cabana", StringComparison.OrdinalIgnoreCase) >= 0;
                default: return false;
            }
        }

        /// <summary>
        /// Example with circleYaw 0: upgrade 0 gives 90, upgrade 1 gives 270, and upgrade 2 gives
        /// 90 + 360 + 60 = 510.
        /// </summary>
        public static float UpgradeAngle(float circleYaw, int upgrade)
        {
            return circleYaw + 90f + upgrade * 180f + (upgrade >= 2 ? 60f : 0f);
        }

        /// <summary>
        /// Rounds the coordinates to integers first, so positions that round to the same point
        /// share a hash; the multiplications wrap silently.
        /// </summary>
        public static int CircleHash(float x, float z)
        {
            return unchecked(((int)Math.Round(x) * 73856093) ^ ((int)Math.Round(z) * 19349663));
        }

        /// <summary>
        /// Deterministic per world, week and circle. The high and low halves of worldId are folded
        /// together, and week is cut to its low 32 bits. roll (0..99) picks the tier: below 25 is
        /// Low with 2..6 travellers, below 75 is Normal with 7..14, otherwise High with 15..30.
        /// </summary>
        public static int WeeklyTravellers(long worldId, long week, int circleHash, out GuildOutpostDemand demand)
        {
            unchecked
            {
                int v = ((int)worldId ^ (int)(worldId >> 32)) * (int)0x9E3779B1;
                v ^= (int)(uint)week * unchecked((int)0x85EBCA77);
                v ^= circleHash * unchecked((int)0xC2B2AE3D);
                v = (v ^ (int)((uint)v >> 15)) * unchecked((int)0x85EBCA77); v ^= (int)((uint)v >> 13);
                int roll = (int)((uint)v % 100u);
                int amount = (int)(((uint)v >> 8) % 1000u);
                if (roll < 25) { demand = GuildOutpostDemand.Low; return 2 + amount % 5; }
                if (roll < 75) { demand = GuildOutpostDemand.Normal; return 7 + amount % 8; }
                demand = GuildOutpostDemand.High; return 15 + amount % 16;
            }
        }

        /// <summary>
        /// Multiplies in long and divides with truncation, with the percentage capped at 100.
        /// Example: 10 travellers, fare 20 and 20% give 10*20*20/100 = 40.
        /// </summary>
        public static int WeeklyRent(int travellers, int fare, int percentage)
        {
            return travellers <= 0 || fare <= 0 || percentage <= 0
                ? 0
                : (int)Math.Min(int.MaxValue, (long)travellers * fare * Math.Min(100, percentage) / 100);
        }

        /// <summary>
        /// A circle qualifies only if it appears, by ordinal comparison, among the first
        /// maximumCircles entries in sale order.
        /// </summary>
        public static bool RentEligible(IReadOnlyList<string> circlesInSaleOrder, string circleId, int maximumCircles)
        {
            if (circlesInSaleOrder == null || maximumCircles <= 0 || string.IsNullOrEmpty(circleId)) return false;
            for (int i = 0; i < circlesInSaleOrder.Count && i < maximumCircles; i++)
                if (string.Equals(circlesInSaleOrder[i], circleId, StringComparison.Ordinal)) return true;
            return false;
        }

        /// <summary>
        /// 64-bit mix of world, x, z and salt. The coordinates pass through uint so negative values
        /// are not sign-extended, and different salts give independent results for the same
        /// position.
        /// </summary>
        public static ulong Mix(long worldId, int x, int z, int salt)
        {
            unchecked
            {
                ulong v = (ulong)((ulong)worldId * 0x9E3779B97F4A7C15UL)
                    ^ ((ulong)(uint)x * 0xC2B2AE3D27D4EB4FUL)
                    ^ ((ulong)(uint)z * 0x165667B19E3779F9UL)
                    ^ ((ulong)(uint)salt * 0x27D4EB2F165667C5UL);
                v = (v ^ (v >> 31)) * 0xBF58476D1CE4E5B9UL;
                return v ^ (v >> 29);
            }
        }
    }

    public static class GuildOutpostSettings
    {
        /// <summary>
        /// These stay null until Bind runs; each property below then falls back to the same default
        /// that Bind registers.
        /// </summary>
        private static ConfigEntry<int> _fare, _rentPercent, _rentWeeks, _rentCircles;
        private static ConfigEntry<int> _income, _incomeDays, _upgradeCost, _maxUpgrades, _established;
        private static ConfigEntry<float> _buildRadius;
        private static ConfigEntry<string> _costText;
        /// <summary>
        /// Cached parse of the StageCosts text, replaced whenever that setting changes, so callers
        /// do not reparse the string.
        /// </summary>
        private static int[] _stageCosts = new[] { 40, 60, 80, 120 };

        public static int Fare { get { return _fare?.Value ?? 20; } }
        public static int RentPercent { get { return _rentPercent?.Value ?? 20; } }
        public static int MaximumRentWeeks { get { return _rentWeeks?.Value ?? 2; } }
        public static int MaximumRentCircles { get { return _rentCircles?.Value ?? 5; } }
        internal static int IncomePerDay { get { return _income?.Value ?? 10; } }
        /// <summary>
        /// Reads the RentMaxDays key that Bind registers under "Teleport circles".
        /// </summary>
        internal static int MaximumIncomeDays { get { return _incomeDays?.Value ?? 7; } }
        internal static int UpgradeCost { get { return _upgradeCost?.Value ?? 300; } }
        internal static int MaximumUpgrades { get { return _maxUpgrades?.Value ?? 3; } }
        internal static int EstablishedOutOfTen { get { return _established?.Value ?? 5; } }
        internal static float NoPlayerRadius { get { return _buildRadius?.Value ?? 100f; } }
        internal static int[] StageCosts { get { return _stageCosts; } }

        /// <summary>
        /// Must run before the properties reflect the config file. It parses StageCosts once here
        /// and again on every later change.
        /// </summary>
        public static void Bind(ConfigFile config)
        {
            _fare = config.Bind("Teleport circles", "Fare", 20, Description("Fixed fare to a Guild circle; the seller and scroll travel are exempt.", 0, 999));
            _rentPercent = config.Bind("Teleport circles", "RentPercent", 20, Description("Seller's share of simulated travellers' weekly fares.", 0, 100));
            _rentWeeks = config.Bind("Teleport circles", "RentMaxWeeks", 2, Description("Maximum completed weeks accrued while away.", 1, 10));
            _rentCircles = config.Bind("Teleport circles", "RentMaxCircles", 5, Description("First sold circles that pay seller rent, in sale order.", 0, 50));
            _incomeDays = config.Bind("Teleport circles", "RentMaxDays", 7, Description("Maximum days of outpost income accrued while away.", 1, 60));
            _income = config.Bind("Guild outposts", "IncomePerDay", 10, Description("Gold earned by the outpost each game day, in addition to paid fares.", 0, 500));
            _upgradeCost = config.Bind("Guild outposts", "UpgradeCost", 300, Description("Gold required per original building upgrade.", 1, 99999));
            _maxUpgrades = config.Bind("Guild outposts", "MaxUpgrades", 3, Description("Building upgrades: cabin, house/market, hall.", 0, 10));
            _established = config.Bind("Guild outposts", "EstablishedOutOfTen", 5, Description("Natural Guild circles starting with all five ground stages free.", 0, 10));
            _buildRadius = config.Bind("Guild outposts", "BuildOnlyWithNoPlayerWithin", 100f,
                new ConfigDescription("Do not build while any connected player is within this many metres.",
                    new AcceptableValueRange<float>(40f, 300f), new ConfigurationManagerAttributes { IsAdminOnly = true }));
            // This entry has no value range, so malformed slots are handled by ParseStageCosts'
            // per-slot defaults.
            _costText = config.Bind("Guild outposts", "StageCosts", "40,60,80,120",
                new ConfigDescription("Gold for fire, torches, services, and guards respectively.", null,
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
            _stageCosts = GuildOutpostRules.ParseStageCosts(_costText.Value);
            _costText.SettingChanged += OnCostsChanged;
        }

        private static void OnCostsChanged(object sender, EventArgs args) { _stageCosts = GuildOutpostRules.ParseStageCosts(_costText.Value); }

        /// <summary>
        /// Attaches the inclusive integer range and the admin-only flag shared by the integer
        /// settings.
        /// </summary>
        private static ConfigDescription Description(string text, int minimum, int maximum)
        {
            return new ConfigDescription(text, new AcceptableValueRange<int>(minimum, maximum), new ConfigurationManagerAttributes { IsAdminOnly = true });
        }
    }
}
