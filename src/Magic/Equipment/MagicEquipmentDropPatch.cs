/*
 * Adds the mod's staffs and grimoires to creature loot. Contribute looks up the creature's prefab
 * name in a fixed table and offers each listed item with its own chance. The lookup is exact and
 * case-sensitive, and creatures missing from the table get nothing here. G reuses the runic
 * grimoire id from MagicEquipmentItems, so both files share one constant.
 */
using System;
using System.Collections.Generic;
using PRIRONOR.Foundation.Public.Loot;

namespace PRIRONOR.Magic.Equipment
{
    /// <summary>Wand, staffs and grimoires on creature drops.</summary>
    internal static class MagicEquipmentDropPatch
    {
        private const string G = MagicEquipmentItems.RunicGrimoireId;

        internal static void Contribute(CreatureLootContext context)
        {
            Drop[] drops;
            if (!Table.TryGetValue(context.Prefab, out drops)) { return; }
            for (int i = 0; i < drops.Length; i++)
            {
                // Each entry is offered separately with amount 1, so Wraith makes three
                // independent offers. The last argument is 100 for an entry whose chance is 1 or
                // more, which here is only the SeekerQueen grand grimoire, and 50 for every other
                // entry.
                context.Offer(drops[i].Item, 1, drops[i].Chance, drops[i].Chance >= 1f ? 100 : 50);
            }
        }

        private sealed class Drop
        {
            public readonly string Item;
            public readonly float Chance;
            public Drop(string item, float chance) { Item = item; Chance = chance; }
        }
        private static Drop D(string item, float chance) { return new Drop(item, chance); }

        /// <summary>
        /// Chances are fractions of one, so 0.02f on Greydwarf_Elite is a 2 percent offer. The
        /// collection initializer calls Add, so repeating a prefab key would throw while the static
        /// fields are initialized.
        /// </summary>
        private static readonly Dictionary<string, Drop[]> Table =
            new Dictionary<string, Drop[]>(StringComparer.Ordinal)
        {
            { "Greydwarf_Elite", new[] { D("MT_BastonAprendiz", 0.02f) } },
            { "Greydwarf_Shaman", new[] { D("MT_BastonAprendiz", 0.04f), D(G, 0.01f) } },
            { "Skeleton", new[] { D("MT_BastonAprendiz", 0.01f) } },
            { "Skeleton_Poison", new[] { D("MT_BastonAprendiz", 0.02f) } },
            { "Ghost", new[] { D("MT_BastonAdepto", 0.03f) } },
            { "Draugr", new[] { D("MT_BastonAdepto", 0.02f) } },
            { "Draugr_Elite", new[] { D("MT_BastonAdepto", 0.04f) } },
            { "Wraith", new[] { D("MT_BastonAdepto", 0.05f), D("MT_BastonAgua", 0.02f), D(G, 0.02f) } },
            { "Fenring_Cultist", new[] { D("MT_BastonAdepto", 0.05f), D(G, 0.02f) } },
            { "GoblinShaman", new[] { D("MT_BastonMaestro", 0.05f), D("MT_BastonSilfide", 0.02f), D(G, 0.02f) } },
            { "DvergerMage", new[] { D("MT_BastonMaestro", 0.05f), D("MT_BastonRudeus", 0.02f), D(G, 0.02f) } },
            { "DvergerMageFire", new[] { D("MT_BastonMaestro", 0.05f), D(G, 0.02f) } },
            { "DvergerMageIce", new[] { D("MT_BastonMaestro", 0.05f), D(G, 0.02f) } },
            { "DvergerMageSupport", new[] { D("MT_BastonMaestro", 0.05f), D(G, 0.02f) } },
            { "Charred_Mage", new[] { D("MT_BastonArchimago", 0.04f), D(G, 0.02f) } },
            { "Charred_Twitcher", new[] { D("MT_BastonTempestad", 0.02f) } },
            { "Dragon", new[] { D("MT_BastonAquaHeartia", 0.10f), D("MT_BastonAzurith", 0.10f) } },
            { "GoblinKing", new[] { D("MT_BastonZefiria", 0.15f) } },
            { "SeekerQueen", new[] { D("MT_GranGrimorio", 1f), D("MT_BastonNihilum", 0.15f) } },
            { "Fader", new[] { D("MT_BastonIgnivar", 0.10f), D("MT_BastonAurelia", 0.10f) } },
        };
    }
}
