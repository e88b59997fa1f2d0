/*
 * Draws a loadout icon by passing the id, rect and alpha straight to JournalWeaponIcons.Draw.
 */
using PRIRONOR.Journal.UI;
using UnityEngine;

namespace PRIRONOR.Journal.Packs;

internal static class LoadoutIcons
{
    internal static void Draw(string loadoutId, Rect rect, float alpha) =>
        JournalWeaponIcons.Draw(loadoutId, rect, alpha);
}
