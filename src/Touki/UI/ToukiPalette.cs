/*
 * Chooses Touki colours and icon ids based on mastery, which means an awakened player at level 10
 * or above. Load warms icon textures and registers centre-pivot sprites for the mastered variants
 * and every grade id. Sprite can then resolve either the base or the mastered id through
 * IconService.
 */
using System.Collections.Generic;
using PRIRONOR.Foundation.Public.Icons;
using PRIRONOR.Touki.Progression;
using PRIRONOR.Touki.Resources;
using UnityEngine;

namespace PRIRONOR.Touki.UI
{
    /// <summary>Touki color language: warm gold by default, blue core after Mastery.</summary>
    internal static class ToukiPalette
    {
        internal static readonly Color Blue = new Color(0.060f, 0.300f, 0.950f, 1f);
        internal static readonly Color BlueCore = new Color(0.080f, 0.620f, 1.000f, 1f);
        internal static readonly Color Gold = new Color(1.000f, 0.800f, 0.300f, 1f);

        /// <summary>
        /// Maps base icon ids to their mastered variants. Ids missing from this map resolve to
        /// themselves.
        /// </summary>
        static readonly Dictionary<string, string> MasteryIds = new Dictionary<string, string>
        {
            ["touki_mantle"] = "touki_mantle_mastered",
            ["touki_step"] = "touki_step_mastered",
            ["touki_mantle_off"] = "touki_mantle_off_mastered"
        };

        internal static bool Mastered(Player player)
            => player != null && ToukiState.IsAwakenedFor(player) && ToukiState.GetLevel(player) >= 10;

        internal static Color Energy(Player player) => Mastered(player) ? BlueCore : Gold;

        /// <summary>
        /// For example, (touki_step, true) gives touki_step_mastered, (touki_pasivo, true) stays
        /// touki_pasivo, and any id with false is returned unchanged.
        /// </summary>
        internal static string Icon(string id, bool mastered) => mastered && MasteryIds.TryGetValue(id, out var mastered_id) ? mastered_id : id;

        internal static Sprite Sprite(string id, bool mastered) => IconService.GetActionSprite(Icon(id, mastered));

        internal static void Load()
        {
            // These four are only fetched so their textures load. No sprite is registered for them
            // here.
            string[] singles = { "touki_pasivo", "touki_fall_cushion", "touki_mantle", "touki_step" };
            foreach (var id in singles) IconService.GetIcon(id);
            foreach (var mastered in MasteryIds.Values) Register(mastered);
            for (int index = 0; index < ToukiGradeRules.Count; index++) Register(ToukiGradeRules.IdAt(index));
        }

        static void Register(string id)
        {
            var texture = IconService.GetIcon(id);
            // Skips missing textures and ids that already have a sprite, so repeated Load calls
            // never register an id twice.
            if (texture == null || IconService.GetActionSprite(id) != null) return;
            IconService.RegisterSprite(id, UnityEngine.Sprite.Create(
                texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f)));
        }
        internal static void Release() { }
    }
}
