/*
 * Builds the journal's detail text for utility powers and the crossbow anchor art, draws
 * kill-experience tables grouped by region, and maps weapon loadouts to rank insignia icons.
 * UtilityJournalDetails appends localized value lines under an action's prose, reading the
 * player's style ranks and pulling numbers from the usage and rule classes.
 * WeaponExperienceJournal keeps one cached RegionText per region and rebuilds them all when the
 * translated "show species" string changes; it then draws a tile grid followed by the species
 * lists of expanded regions. WeaponJournalRankArt builds its icon table once, when the class is
 * first used.
 */
using System;
using System.Globalization;
using PRIRONOR.Foundation.Public.Actions;
using PRIRONOR.Foundation.Public.Journal;
using PRIRONOR.Weapons.Localization;
using PRIRONOR.Weapons.Progression;
using PRIRONOR.Weapons.Tactical;
using PRIRONOR.Weapons.Utilities;
using UnityEngine;
using Object = UnityEngine.Object;

namespace PRIRONOR.Weapons.Kernel
{
    internal static class UtilityJournalDetails
    {
        internal const string AnchorId = "crossbow_anchor";

        /// <summary>
        /// Because &amp;&amp; binds tighter than ||, the king assault exclusion applies only to ids
        /// accepted by UtilityPowerUsage; master_repair and the anchor are always accepted.
        /// </summary>
        internal static bool Supports(string id) => id == "master_repair" || id == AnchorId || UtilityPowerUsage.Supports(id) && id != "util_king_assault";

        /// <summary>
        /// Folds the sword rank, Water and North ranks, repair knowledge and anchor art rank into
        /// one number with multiplier 37, so a change in any of them changes the result. Example:
        /// rank 2, Water 1, North 0, repair known, anchor 0 gives ((((2*37+1)*37+0)*37+1)*37+0) =
        /// 3799012. Returns 0 without a player.
        /// </summary>
        internal static int Revision(SwordPlayerSession session) => session?.Player == null ? 0 : (((session.Progress.Rank * 37 + session.Progress.RankFor(SwordStyle.Water)) * 37 + session.Progress.RankFor(SwordStyle.North)) * 37 + (MasterRepair.Known(session) ? 1 : 0)) * 37 + session.TacticalArts.Rank(TacticalArtCatalog.Find(AnchorId));

        internal static string Describe(string id, string prose, ActionUsage usage, SwordPlayerSession session)
        {
            // An unsupported id, a missing usage or a session without a player leaves the prose
            // unchanged.
            if (!Supports(id) || usage == null || session?.Player == null)
                return prose;
            if (id == "master_repair")
                return prose + "\n\n" + Format("util_values_repair", 3f);
            if (id == AnchorId)
            {
                var art = TacticalArtCatalog.Find(id);
                // The requirement line shows the art's required rank next to the player's current
                // rank in that art.
                return prose + "\n\n" + Format("crossbow_values_requirement", art.Rank, session.TacticalArts.Rank(art)) + "\n" +
                    Format("crossbow_values_active", usage.ResourceCost, usage.DurationSeconds, usage.CooldownSeconds) + "\n" +
                    Format("crossbow_values_anchor", 1.3f, 3f, 65f);
            }
            var power = UtilityPowerUsage.Find(session, id);
            // No matching power means no value lines, so the plain prose is returned.
            if (power == null)
                return prose;
            var rank = session.Progress.RankFor(power.Style);
            // Any style other than Water takes the North requirement key, and the active line
            // switches to the mana variant only when the power costs more than zero mana.
            var line = Format(power.Style == SwordStyle.Water ? "util_values_requirement_water" : "util_values_requirement_north", power.Rank, rank) + "\n" +
                Format(power.Mana > 0f ? "util_values_active_mana" : "util_values_active", usage.ResourceCost, usage.DurationSeconds, usage.CooldownSeconds) + "\n";
            return prose + "\n\n" + line + Specific(id, rank, session.Progress.Rank);
        }

        /// <summary>
        /// Checks ids in order and has no final match, so every id that reaches here and is not
        /// breath, guard break, berserk or smoke gets the last breath line.
        /// </summary>
        private static string Specific(string id, int styleRank, int swordRank)
        {
            if (id == "util_breath")
            {
                var pulses = CombatBreathRules.Pulses(styleRank);
                var cost = CombatBreathRules.StaminaPerPulse(styleRank);
                // The last argument is the total stamina across all pulses, e.g. 4 pulses at 5
                // stamina each gives 20.
                return Format("util_values_breath", pulses, 3f, cost, pulses * cost);
            }
            if (id == "util_guard_break")
                return Format("util_values_guard_break", 8f, 3f, 1.2f);
            if (id == "util_berserk")
                return Format("util_values_berserk", 1.3f, 0.8f, 1.35f);
            if (id == "util_smoke")
                return Format("util_values_smoke", UtilityRules.SmokeCharges(swordRank), 20f);
            return Format("util_values_last_breath", 30f, UtilityRules.LastBreathInvulnerable(swordRank), UtilityRules.LastBreathHeal(swordRank) * 100f);
        }

        /// <summary>
        /// The translated template must hold placeholders for the values passed, or string.Format
        /// throws a FormatException when a placeholder index exceeds the argument count.
        /// </summary>
        private static string Format(string key, params object[] values) => string.Format(CultureInfo.CurrentCulture, Tr.Get(key), values);
    }

    internal static class WeaponExperienceJournal
    {
        /// <summary>
        /// Enum order sets both the tile order and the expanded list order; Text is indexed in step
        /// with this array.
        /// </summary>
        private static readonly KillExperienceRegion[] Regions = (KillExperienceRegion[])Enum.GetValues(typeof(KillExperienceRegion));
        private static readonly RegionText[] Text = new RegionText[Regions.Length];
        /// <summary>
        /// Holds the last seen translation of the show-species key, used only to notice a language
        /// change; it starts null so the first Draw builds every region.
        /// </summary>
        private static string _language;
        private static string _firstKill;

        internal static void Draw(IJournalContext context, bool bow)
        {
            var language = Tr.Get("mastery_xp_show_species");
            if (_language != language)
            {
                _language = language;
                // The first kill reward is a fixed 25 XP, formatted for the current culture.
                _firstKill = "+" + 25.ToString(CultureInfo.CurrentCulture) + " XP";
                for (var index = 0; index < Regions.Length; index++)
                    Text[index] = new RegionText(Regions[index]);
            }
            context.DrawStat("first_victory", Tr.Get("mastery_xp_first_species"), _firstKill);
            context.DrawSpace(6f);
            context.BeginTiles(2);
            for (var i = 0; i < Text.Length; i++)
            {
                var region = Text[i];
                // The tile shows the bow or melee range depending on the flag, and a true result
                // from DrawTile flips that region's open state.
                if (context.DrawTile(region.IconId, region.Title, bow ? region.BowRange : region.MeleeRange, region.Expanded))
                    region.Expanded = !region.Expanded;
            }
            context.EndTiles();
            // A second pass runs after the tile grid is closed, so the species lists of open
            // regions appear below the grid rather than inside it.
            for (var i = 0; i < Text.Length; i++)
            {
                var region = Text[i];
                if (!region.Expanded)
                    continue;
                context.DrawSubtitle(region.Title);
                for (var species = 0; species < region.Names.Length; species++)
                    context.DrawStat(region.Names[species], bow ? region.Bow[species] : region.Melee[species]);
                context.DrawSpace(8f);
            }
        }

        private static string RegionIcon(KillExperienceRegion region)
        {
            switch (region)
            {
                case KillExperienceRegion.Meadows: return "biome_meadows";
                case KillExperienceRegion.BlackForest: return "biome_blackforest";
                case KillExperienceRegion.Swamp: return "biome_swamp";
                case KillExperienceRegion.Mountain: return "biome_mountain";
                case KillExperienceRegion.Plains: return "biome_plains";
                case KillExperienceRegion.Mistlands: return "biome_mistlands";
                case KillExperienceRegion.Ashlands: return "biome_ashlands";
                default: return "rank_trial";
            }
        }
        /// <summary>
        /// Joins the two formatted numbers with an en dash and adds the XP unit.
        /// </summary>
        private static string Range(int minimum, int maximum) => minimum.ToString("N0", CultureInfo.CurrentCulture) + "–" + maximum.ToString("N0", CultureInfo.CurrentCulture) + " XP";
        private static string Reward(int amount) => string.Format(CultureInfo.CurrentCulture, Tr.Get("mastery_xp_unit"), amount.ToString("N0", CultureInfo.CurrentCulture));
        private static string Header(string title, int minimum, int maximum, string action) => string.Format(CultureInfo.CurrentCulture, Tr.Get("mastery_xp_region_summary"), title, minimum.ToString("N0", CultureInfo.CurrentCulture), maximum.ToString("N0", CultureInfo.CurrentCulture), action);

        /// <summary>
        /// Precomputes every string a region needs so Draw only looks them up; the open state lives
        /// here too and is lost when a language change rebuilds the objects.
        /// </summary>
        private sealed class RegionText
        {
            internal readonly string[] Names;
            internal readonly string[] Melee;
            internal readonly string[] Bow;
            internal readonly string MeleeClosed, MeleeOpen, BowClosed, BowOpen;
            internal readonly string Title, MeleeRange, BowRange, IconId;
            internal bool Expanded;
            internal RegionText(KillExperienceRegion region)
            {
                // Two passes over the species table: the first counts this region's entries so the
                // arrays get exactly that size, the second fills them.
                var count = 0;
                // A region with no species keeps these starting values, so its ranges use
                // int.MaxValue and 0.
                var minimum = int.MaxValue;
                var maximum = 0;
                var species = KillExperienceTable.Species;
                for (var i = 0; i < species.Length; i++)
                    if (species[i].Region == region) count++;
                Names = new string[count]; Melee = new string[count]; Bow = new string[count];
                var index = 0;
                for (var i = 0; i < species.Length; i++)
                {
                    var entry = species[i];
                    if (entry.Region != region) continue;
                    // Uses the prefab name when no localization instance exists yet.
                    Names[index] = global::Localization.instance != null ? global::Localization.instance.Localize(entry.NameToken) : entry.Prefab;
                    Melee[index] = Reward(entry.Experience);
                    Bow[index] = Reward(KillExperienceTable.BowShare(entry.Experience));
                    minimum = Math.Min(minimum, entry.Experience);
                    maximum = Math.Max(maximum, entry.Experience);
                    index++;
                }
                Title = Tr.Get("mastery_xp_region_" + region.ToString().ToLowerInvariant()); IconId = RegionIcon(region);
                MeleeRange = Range(minimum, maximum);
                // Bow ranges apply BowShare to the melee minimum and maximum instead of to each
                // species' bow value.
                BowRange = Range(KillExperienceTable.BowShare(minimum), KillExperienceTable.BowShare(maximum));
                var show = Tr.Get("mastery_xp_show_species"); var hide = Tr.Get("mastery_xp_hide_species");
                // The closed and open headers differ only in the action word placed after the
                // range.
                MeleeClosed = Header(Title, minimum, maximum, show); MeleeOpen = Header(Title, minimum, maximum, hide);
                BowClosed = Header(Title, KillExperienceTable.BowShare(minimum), KillExperienceTable.BowShare(maximum), show);
                BowOpen = Header(Title, KillExperienceTable.BowShare(minimum), KillExperienceTable.BowShare(maximum), hide);
            }
        }
    }

    internal static class WeaponJournalRankArt
    {
        /// <summary>
        /// Each loadout gets exactly this many insignia, one per rank starting at 1.
        /// </summary>
        private const int InsigniaCount = 7;
        private static readonly System.Collections.Generic.Dictionary<string, string[]> Icons = BuildIcons();
        /// <summary>
        /// A null or unknown loadout uses the sword set, and the rank is clamped to the array: rank
        /// 0 or below gives index 0, and rank 9 gives index 6.
        /// </summary>
        internal static string RankIcon(string loadout, int rank) { string[] icons; var chosen = Icons.TryGetValue(loadout ?? string.Empty, out icons) ? icons : Icons["weapon.swords"]; return chosen[Math.Max(0, Math.Min(chosen.Length - 1, rank - 1))]; }
        /// <summary>
        /// Returns the cached array itself, typed as read-only, with the same sword fallback.
        /// </summary>
        internal static System.Collections.Generic.IReadOnlyList<string> RoadIcons(string loadout) => Icons.TryGetValue(loadout ?? string.Empty, out var icons) ? icons : Icons["weapon.swords"];
        /// <summary>
        /// Keys are compared ordinally, so loadout names must match exactly, including case.
        /// </summary>
        private static System.Collections.Generic.Dictionary<string,string[]> BuildIcons() { var icons=new System.Collections.Generic.Dictionary<string,string[]>(StringComparer.Ordinal); Add(icons,"weapon.swords","sword"); Add(icons,"weapon.spears",WeaponRankIcons.Family(WeaponMasteryKind.Spears)); Add(icons,"weapon.clubs",WeaponRankIcons.Family(WeaponMasteryKind.Clubs)); Add(icons,"weapon.axes",WeaponRankIcons.Family(WeaponMasteryKind.Axes)); Add(icons,"weapon.knives",WeaponRankIcons.Family(WeaponMasteryKind.Knives)); Add(icons,"weapon.polearms",WeaponRankIcons.Family(WeaponMasteryKind.Polearms)); Add(icons,"weapon.fists",WeaponRankIcons.Family(WeaponMasteryKind.Fists)); Add(icons,"weapon.bows",WeaponRankIcons.Family(WeaponMasteryKind.Bows)); return icons; }
        /// <summary>
        /// Icon ranks are 1-based, so index 0 holds rank 1; Dictionary.Add throws if the same
        /// loadout is added twice.
        /// </summary>
        private static void Add(System.Collections.Generic.Dictionary<string,string[]> icons,string loadout,string category) { var values=new string[InsigniaCount]; for(var index=0;index<values.Length;index++) values[index]=WeaponRankIcons.Icon(category,index+1); icons.Add(loadout,values); }
    }
}
