/*
 * Draws a weapon loadout's icon from one cell of the weapon_tabs atlas, where the cell is the
 * loadout's index in Loadouts. "combat" is drawn as "martial", and "magic.focus" uses the separate
 * grimoire icon.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PRIRONOR.Journal.UI
{
    /// <summary>Cells in weapon_tabs.png, a grid of five columns and two rows.</summary>
    internal static class JournalWeaponIcons
    {
        private static readonly string[] Loadouts =
        {
            "weapon.swords", "weapon.axes", "weapon.clubs",
            "weapon.knives", "weapon.spears", "weapon.polearms",
            "weapon.fists", "weapon.bows", "weapon.crossbows", "martial"
        };
        /// <summary>
        /// Cell numbers come from array order, so reordering Loadouts changes which icon each
        /// loadout shows. A repeated name would make Add throw.
        /// </summary>
        private static readonly Dictionary<string, int> Cells = Build();

        private static Dictionary<string, int> Build()
        {
            Dictionary<string, int> result = new Dictionary<string, int>(StringComparer.Ordinal);
            for (int index = 0; index < Loadouts.Length; index++) result.Add(Loadouts[index], index);
            return result;
        }

        internal static void Draw(string loadout, Rect area, float alpha = 1f)
        {
            if (loadout == "combat") loadout = "martial";
            if (loadout == "magic.focus") { JournalIcons.Draw("grimoire", area); return; }
            int cell;
            Texture2D texture;
            // Unknown loadouts, a missing texture and non-repaint events draw nothing.
            if (Event.current.type != EventType.Repaint || loadout == null || !Cells.TryGetValue(loadout, out cell) || !JournalIcons.TryGet("weapon_tabs", out texture)) return;
            Color oldColor = GUI.color;
            // RGB is forced to white and the alpha is multiplied into the current alpha. The old
            // color is restored afterwards.
            GUI.color = new Color(1f, 1f, 1f, oldColor.a * alpha);
            // The column is cell % 5 and the row is cell / 5. The v coordinate is flipped because
            // texture coordinates start at the bottom: cell 2 maps to (0.4, 0.5) in the top row,
            // and cell 7 maps to (0.4, 0) in the bottom row.
            GUI.DrawTextureWithTexCoords(area, texture, new Rect((cell % 5) / 5f, (1 - cell / 5) / 2f, 0.2f, 0.5f), true);
            GUI.color = oldColor;
        }
    }
}
