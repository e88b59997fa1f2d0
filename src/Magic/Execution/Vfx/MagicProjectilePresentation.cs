/*
 * Groups three small parts of spell presentation: a component holding per-projectile sound and
 * frame markers, static accessors for the Visual and Destruction config entries, and a lazily
 * loaded effect asset bundle. Every setting property returns a fixed default until Bind has
 * created its entry, and those defaults equal the bound defaults, so reads before and after
 * binding agree. The bundle is taken from already loaded bundles first, otherwise read from an
 * embedded resource into memory; Material calls Load each time and returns null while no bundle is
 * available.
 */
using BepInEx.Configuration;
using PRIRONOR.Magic.Execution.SupportParity;
using UnityEngine;

namespace PRIRONOR.Magic.Execution.Vfx
{
    /// <summary>Per-projectile presentation state (last sound time and last frame).</summary>
    internal sealed class MagicProjectilePresentationState : MonoBehaviour
    {
        /// <summary>
        /// Starts nine seconds before time zero, and LastFrame at -1, before any real frame.
        /// </summary>
        internal float LastSoundTime = -9f;
        internal int LastFrame = -1;
    }

    internal static class MagicVfxSettings
    {
        private static ConfigEntry<BarrierLook> _barrierLook;
        private static ConfigEntry<bool> _customEffects;
        private static ConfigEntry<bool> _projectileTrails;
        private static ConfigEntry<bool> _allowDestruction;
        private static ConfigEntry<float> _baseProtectionRadius;
        private static ConfigEntry<float> _worldStructures;
        private static ConfigEntry<float> _otherBuildings;
        private static ConfigEntry<float> _ownBuildings;

        /// <summary>
        /// Falls back to Hexagons, the same default Bind uses.
        /// </summary>
        internal static BarrierLook BarrierLook => _barrierLook == null ? BarrierLook.Hexagons : _barrierLook.Value;

        internal static bool CustomEffects => _customEffects == null || _customEffects.Value;
        internal static bool ProjectileTrails => _projectileTrails == null || _projectileTrails.Value;
        internal static bool AllowDestruction => _allowDestruction == null || _allowDestruction.Value;
        /// <summary>
        /// Radius in metres, 20 until bound.
        /// </summary>
        internal static float BaseProtectionRadius => _baseProtectionRadius == null ? 20f : _baseProtectionRadius.Value;
        internal static float WorldStructures => _worldStructures == null ? 1f : _worldStructures.Value;
        internal static float OtherBuildings => _otherBuildings == null ? 0.20f : _otherBuildings.Value;
        /// <summary>
        /// The three share properties are damage fractions: 1 full, 0.20 a fifth, 0 none.
        /// </summary>
        internal static float OwnBuildings => _ownBuildings == null ? 0f : _ownBuildings.Value;

        internal static void SetBarrierLook(BarrierLook look)
        {
            // Does nothing before Bind has created the entry.
            if (_barrierLook != null) _barrierLook.Value = look;
        }

        internal static void Bind(ConfigFile config)
        {
            _customEffects = config.Bind("Visual", "CustomEffects", true,
                "Custom spell effects made in code (fire, wind, earth and charge orbs).");
            _barrierLook = config.Bind("Visual", "BarrierLook", BarrierLook.Hexagons,
                "Look of personal barriers: Vanilla (Staff of Protection glow), Hexagons (plates circling the body) or Sphere.");
            _projectileTrails = config.Bind("Visual", "ProjectileTrails", true,
                "Projectile trails: air streaks on stone and ice, fire trail with embers on fire (longer when charged).");
            _allowDestruction = config.Bind("Destruction", "Allowed", true,
                "Destructive spells can burn trees and break rocks (never near player buildings).");
            _baseProtectionRadius = config.Bind("Destruction", "BaseProtectionRadius", 20f,
                "Destructive magic does nothing to the world within this many meters of a player building.");
            _worldStructures = config.Bind("Destruction", "ProjectilesHitWorldStructures", 1f,
                "Share of spell projectile damage dealt to world structures (villages, ruins).");
            _otherBuildings = config.Bind("Destruction", "ProjectilesHitOtherPlayersBuildings", 0.20f,
                "Share of spell projectile damage dealt to other players' buildings.");
            _ownBuildings = config.Bind("Destruction", "ProjectilesHitOwnBuildings", 0f,
                "Share of spell projectile damage dealt to your own buildings.");
        }
    }

    /// <summary>Loads the embedded effect bundle once (or reuses it when already loaded) and
    /// hands out its materials.</summary>
    internal static class MagicVisualBundle
    {
        private static AssetBundle _bundle;

        internal static void Load()
        {
            if (_bundle != null) return;
            foreach (var loaded in AssetBundle.GetAllLoadedAssetBundles())
                if (loaded != null && loaded.Contains("MT_Tajo")) { _bundle = loaded; return; }   // already loaded
            using (var stream = ModuleResources.Open(typeof(MagicVisualBundle).Assembly, "PRIRONOR.Magic.mt_vfx"))
            {
                // A missing resource leaves _bundle null, and the next Load tries again.
                if (stream == null) return;
                using (var buffer = new System.IO.MemoryStream())
                {
                    // LoadFromMemory takes a byte array, so the stream is copied into memory
                    // first.
                    stream.CopyTo(buffer);
                    _bundle = AssetBundle.LoadFromMemory(buffer.ToArray());
                }
            }
        }

        internal static Material Material(string name)
        {
            Load();
            // Returns null when no bundle loaded or the asset name is not in it.
            return _bundle == null ? null : _bundle.LoadAsset<Material>(name);
        }
    }
}
