/*
 * Each time the local player spawns, a Harmony postfix clears retired spell ids out of action
 * packs. It scans every pack of every loadout the action registry reports, checks the first eight
 * slots of each pack, and clears any slot assigned a listed id. After that it completes the
 * gravity scroll learning step. Each step has its own try/catch, so a failure in the purge is
 * logged as a warning and the scroll step still runs.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using PRIRONOR.Foundation.Kernel;
using PRIRONOR.Foundation.Public.Actions;
using PRIRONOR.Magic.Definitions;

namespace PRIRONOR.Magic.Kernel
{
    internal static class MagicRemovedSpells
    {
        private static readonly string[] Removed =
        {
            "cuervo_explorador",
            "doble_sombra",
            "susurro"
        };

        internal static void Purge()
        {
            IActionRegistry actions;
            // When the foundation registry or its pack coordinator is not available, there is
            // nothing to scan, and the method returns silently.
            if (!MTFoundationPlugin.TryGetActions(out actions) || actions == null || actions.Packs == null)
            {
                return;
            }

            IActionPackCoordinator packs = actions.Packs;
            IReadOnlyList<ActionLoadoutDescriptor> loadouts = packs.GetLoadouts();
            for (int loadout = 0; loadout < loadouts.Count; loadout++)
            {
                string id = loadouts[loadout].LoadoutId;
                int packCount = packs.GetPackCount(id);
                for (int pack = 0; pack < packCount; pack++)
                {
                    // Only slots 0 to 7 are read, so any slot at index 8 or above is never
                    // checked.
                    for (int slot = 0; slot < 8; slot++)
                    {
                        string spell = packs.GetSlotAssignment(id, pack, slot);
                        if (string.IsNullOrEmpty(spell))
                        {
                            continue;
                        }

                        // The match is an exact ordinal string comparison. After a slot is cleared
                        // the loop breaks, because that slot is now empty.
                        for (int removed = 0; removed < Removed.Length; removed++)
                        {
                            if (spell != Removed[removed])
                            {
                                continue;
                            }

                            packs.ClearSlot(id, pack, slot);
                            break;
                        }
                    }
                }
            }
        }
    }

    [HarmonyPatch(typeof(Player), "OnSpawned")]
    internal static class MagicRemovedSpellsOnSpawnPatch
    {
        private static void Postfix(Player __instance)
        {
            // Spawns of other players' instances are ignored, so only the local player's own
            // loadouts are changed.
            if (__instance == null || __instance != Player.m_localPlayer)
            {
                return;
            }

            try
            {
                MagicRemovedSpells.Purge();
            }
            catch (Exception error)
            {
                // Only the exception message is logged, so the spawn continues and the stack trace
                // is lost.
                UnityEngine.Debug.LogWarning("[MT.Magic] Removed-spell cleanup skipped: " + error.Message);
            }

            try
            {
                PRIRONOR.Magic.Learning.MagicLearningController.CompleteGravityScroll(__instance);
            }
            catch (Exception error)
            {
                UnityEngine.Debug.LogWarning("[MT.Magic] Gravity scroll completion skipped: " + error.Message);
            }
        }
    }
}
