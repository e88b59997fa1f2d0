/*
 * Swaps a weapon trail's private color array for a violet palette and later puts the saved one
 * back. Set finds the trail under the actor's equipped weapon; turning violet stores the original
 * array once per trail in a shared dictionary, and turning off writes it back and drops the entry.
 * ClearAll restores every trail still recorded.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Jotunn.Managers;

namespace PRIRONOR.Weapons.Presentation
{
    /// <summary>刀光在黯紫与原色之间切换：换上黯紫调色板前记下原调色板，
    /// 关闭时原样复原。</summary>
    internal static class KnifeTrailTint
    {
        /// <summary>
        /// Reflective accessor to the trail's private color field, read and assigned by reference.
        /// </summary>
        private static readonly AccessTools.FieldRef<MeleeWeaponTrail, Color[]>
            Colors = AccessTools.FieldRefAccess<MeleeWeaponTrail, Color[]>("_colors");
        private static readonly Dictionary<MeleeWeaponTrail, Color[]> Original = new Dictionary<MeleeWeaponTrail, Color[]>();
        // 黯紫刀光：亮端近白冷紫，尾端渐隐。
        private static readonly Color[] Violet =
        {
            new Color(0.95f, 0.80f, 1.0f, 0.9f),
            new Color(0.72f, 0.30f, 1.0f, 0.7f),
            new Color(0.45f, 0.10f, 0.80f, 0.0f),
        };

        internal static void Set(Humanoid actor, bool violet)
        {
            if (actor == null || GUIManager.IsHeadless())
            {
                return;
            }
            var weapon = PRIRONOR.Weapons.UI.PreparedWeaponVisual.EquippedWeaponRoot(actor);
            var trail = weapon != null ? weapon.GetComponentInChildren<MeleeWeaponTrail>(true) : null;
            if (trail == null)
            {
                return;
            }
            // Saving only when absent keeps a repeated violet request from recording Violet as the
            // original.
            var had = Original.ContainsKey(trail);
            // With slash effects disabled, a violet request falls through to the restore branch.
            if (violet && SwordPresentationConfig.SlashEffects)
            {
                if (!had)
                {
                    Original[trail] = Colors(trail);
                }
                Colors(trail) = Violet;
            }
            else if (had)
            {
                Colors(trail) = Original[trail];
                Original.Remove(trail);
            }
        }

        internal static void ClearAll()
        {
            foreach (var pair in Original)
            {
                // Destroyed trails compare equal to null and are skipped, but the final Clear
                // still drops their entries.
                if (pair.Key != null)
                {
                    Colors(pair.Key) = pair.Value;
                }
            }
            Original.Clear();
        }
    }
}
