using System.Collections.Generic;
using System.Globalization;
using PRIRONOR.ArmorMk.Localization;
using PRIRONOR.Foundation.Public.Icons;
using PRIRONOR.Foundation.Public.Journal;
using UnityEngine;

namespace PRIRONOR.ArmorMk.Kernel
{
    /// <summary>Reads the current inventory once per second for the research workbook.</summary>
    internal static class MkBuildProgress
    {
        private const float RefreshSeconds = 1f;
        /// <summary>
        /// Holds six checks: the four assembly steps plus shield and cannon. MarkOneSegments holds
        /// only the four assembly steps.
        /// </summary>
        private static readonly List<JournalCheck> MarkOne = new List<JournalCheck>(6);
        private static readonly List<JournalCheck> MarkTwo = new List<JournalCheck>(4);
        /// <summary>
        /// One value per header segment, from 0 to 1: pieces are 0 or 1, materials are fractions.
        /// </summary>
        private static readonly List<float> MarkOneSegments = new List<float>(4);
        private static readonly List<float> MarkTwoSegments = new List<float>(4);
        /// <summary>
        /// Starts at 0, so the first Draw always refreshes.
        /// </summary>
        private static float _nextRefresh;
        private static string _language;
        private static string _markOneTitle = string.Empty;
        private static string _markOneCounter = string.Empty;
        private static string _markTwoTitle = string.Empty;
        private static string _markTwoCounter = string.Empty;
        /// <summary>
        /// Lets the two icon lookups happen only once per process.
        /// </summary>
        private static bool _iconsLoaded;

        internal static void Draw(IJournalContext context)
        {
            // Without a character only a notice is drawn and the cache is left as it is.
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                context.DrawParagraph(Tr.Get("build_no_character"));
                return;
            }
            // The translated title serves as a language fingerprint. Refresh runs when the timer
            // expires or the fingerprint differs.
            string language = Tr.Get("build_mk1_section");
            if (Time.unscaledTime >= _nextRefresh || _language != language) Refresh(player, language);
            context.DrawSubtitle(Tr.Get("build_mk1_section"));
            context.DrawRankHeader("armadura_mk1", _markOneTitle, _markOneCounter, MarkOneSegments);
            context.DrawChecklist(Tr.Get("build_mk1_checklist"), string.Empty, MarkOne, Tr.Get("build_mk1_hint"));
            context.DrawSubtitle(Tr.Get("build_mk2_section"));
            context.DrawRankHeader("armadura_mk2", _markTwoTitle, _markTwoCounter, MarkTwoSegments);
            context.DrawChecklist(Tr.Get("build_mk2_checklist"), string.Empty, MarkTwo, Tr.Get("build_mk2_hint"));
        }

        private static void Refresh(Player player, string language)
        {
            _nextRefresh = Time.unscaledTime + RefreshSeconds;
            _language = language;
            // The lookup results are discarded; only the first request matters.
            if (!_iconsLoaded)
            {
                _iconsLoaded = true;
                IconService.GetIcon("armadura_mk1");
                IconService.GetIcon("armadura_mk2");
            }
            Inventory inventory = player.GetInventory();
            // Each stage implies the ones before it. Carrying only MT_ArmaduraMk2 makes complete,
            // craftable, helmet, core and greaves all true. Shield and cannon are never implied
            // and are checked on their own.
            bool complete = Has(inventory, "MT_ArmaduraMk2");
            bool craftable = complete || Has(inventory, "MT_ArmaduraMk1");
            bool helmet = craftable || Has(inventory, "MT_CascoMk1");
            bool core = craftable || Has(inventory, "MT_CorazaMk1");
            bool greaves = craftable || Has(inventory, "MT_GrebasMk1");
            bool shield = Has(inventory, "MT_EscudoMk1");
            bool cannon = Has(inventory, "MT_CanonMk1");
            MarkOne.Clear();
            MarkOne.Add(Piece("build_helmet", helmet));
            MarkOne.Add(Piece("build_core", core));
            MarkOne.Add(Piece("build_greaves", greaves));
            MarkOne.Add(Piece("build_assembly", craftable));
            MarkOne.Add(Piece("build_shield", shield));
            MarkOne.Add(Piece("build_cannon", cannon));
            // Counts only the four assembly steps; holding only the helmet and greaves gives "2 /
            // 4".
            int done = (helmet ? 1 : 0) + (core ? 1 : 0) + (greaves ? 1 : 0) + (craftable ? 1 : 0);
            MarkOneSegments.Clear();
            MarkOneSegments.Add(helmet ? 1f : 0f);
            MarkOneSegments.Add(core ? 1f : 0f);
            MarkOneSegments.Add(greaves ? 1f : 0f);
            MarkOneSegments.Add(craftable ? 1f : 0f);
            _markOneTitle = Tr.Get(craftable ? "build_mk1_ready" : "build_mk1_building");
            _markOneCounter = done.ToString(CultureInfo.InvariantCulture) + " / 4";

            MarkTwo.Clear();
            MarkTwo.Add(Piece("build_mk2_base", craftable));
            // Material appends its own check to MarkTwo, so MarkTwo reads base, black metal,
            // crystal, surtling core, matching the segment order below.
            float black = Material(inventory, "$item_blackmetal", 20, complete);
            float crystal = Material(inventory, "$item_crystal", 10, complete);
            float surtling = Material(inventory, "$item_surtlingcore", 5, complete);
            MarkTwoSegments.Clear();
            MarkTwoSegments.Add(craftable ? 1f : 0f);
            MarkTwoSegments.Add(black);
            MarkTwoSegments.Add(crystal);
            MarkTwoSegments.Add(surtling);
            // A material counts once its fraction reaches 1. Title choice: carrying Mark II wins,
            // then all four ready means it can be forged, else building. Once complete, the
            // counter shows "4 / 4" whatever the inventory.
            int ready = (craftable ? 1 : 0) + (black >= 1f ? 1 : 0) + (crystal >= 1f ? 1 : 0) + (surtling >= 1f ? 1 : 0);
            _markTwoTitle = Tr.Get(complete ? "build_mk2_ready" : ready == 4 ? "build_mk2_can_forge" : "build_mk2_building");
            _markTwoCounter = (complete ? 4 : ready).ToString(CultureInfo.InvariantCulture) + " / 4";
        }

        /// <summary>
        /// Pieces pass -1 as the progress value, whereas material rows pass their fill fraction.
        /// </summary>
        private static JournalCheck Piece(string key, bool done) =>
            new JournalCheck(Tr.Get(key), Tr.Get(done ? "build_done" : "build_missing"), done, -1f);

        private static float Material(Inventory inventory, string token, int need, bool alreadyBuilt)
        {
            // The count is capped at need, and a built Mark II counts as full. 27 black metal
            // against 20 gives "20 / 20" and 1; 7 crystal against 10 gives "7 / 10" and 0.7.
            // Callers pass need as 20, 10 or 5, never zero.
            int have = alreadyBuilt ? need : Mathf.Min(need, inventory.CountItems(token, -1, true));
            MarkTwo.Add(new JournalCheck(Jotunn.Managers.LocalizationManager.Instance.TryTranslate(token),
                have.ToString(CultureInfo.InvariantCulture) + " / " + need.ToString(CultureInfo.InvariantCulture),
                have >= need, (float)have / need));
            return (float)have / need;
        }
        /// <summary>
        /// Matches the exact drop prefab name and skips items that have none. Each call scans the
        /// whole inventory, and one refresh makes up to seven calls.
        /// </summary>
        private static bool Has(Inventory inventory, string prefab)
        {
            List<ItemDrop.ItemData> items = inventory.GetAllItems();
            for (int i = 0; i < items.Count; i++)
            {
                GameObject drop = items[i].m_dropPrefab;
                if (drop != null && drop.name == prefab) return true;
            }
            return false;
        }
    }
}
