/*
 * Registers a fixed set of boss weapons as custom items cloned from existing weapon prefabs, and
 * keeps the boss-to-weapon table used for drops. Init binds the drop chance and schedules Register
 * for when the base prefabs are loaded. Register then builds each item with its icon, localized
 * name, raised damage, single quality level and embedded model. Each weapon's hand rotation comes
 * from a config entry created on first request, so Init must run before Register.
 */
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using PRIRONOR.Foundation.Public.Icons;
using PRIRONOR.Weapons.Localization;
using PRIRONOR.Weapons.Sword;
using UnityEngine;

namespace PRIRONOR.Weapons.WeaponArts
{
    /// <summary>Boss legendary weapons: a single fixed base each
    /// (no upgrades).</summary>
    public static class LegendaryWeapons
    {
        /// <summary>
        /// Each entry names the new prefab, the model and icon key, the base prefab to clone, and
        /// an optional second base used when the first is missing.
        /// </summary>
        internal static readonly LegendaryWeapons.WeaponDef[] All =
        {
            new LegendaryWeapons.WeaponDef("MT_EspadaFalcata", "espada_falcata", "SwordBronze"),
            new LegendaryWeapons.WeaponDef("MT_EspadaGarra", "espada_garra", "SwordIron"),
            new LegendaryWeapons.WeaponDef("MT_EspadaCarmesi", "espada_carmesi", "SwordSilver"),
            new LegendaryWeapons.WeaponDef("MT_EspadaAlada", "espada_alada", "SwordBlackmetal"),
            new LegendaryWeapons.WeaponDef("MT_TridenteBlanco", "tridente_blanco", "AtgeirBlackmetal"),
            new LegendaryWeapons.WeaponDef("MT_EspadaDorada", "espada_dorada", "SwordMistwalker"),
            new LegendaryWeapons.WeaponDef("MT_EspadaDuelista", "espada_duelista", "SwordMistwalker"),
            new LegendaryWeapons.WeaponDef("MT_SableDuelista", "sable_duelista", "SwordMistwalker"),
            new LegendaryWeapons.WeaponDef("MT_TridenteNegro", "tridente_negro", "AtgeirHimminAfl"),
            new LegendaryWeapons.WeaponDef("MT_EspadaReyDragon", "espada_rey_dragon", "THSwordSlayer", "THSwordKrom"),
            new LegendaryWeapons.WeaponDef("MT_EspadaDiosDragon", "espada_dios_dragon", "SwordNiedhogg", "SwordMistwalker"),
        };

        /// <summary>
        /// Keyed by boss prefab name with ordinal comparison; each value lists the weapons from
        /// which one may drop.
        /// </summary>
        internal static readonly Dictionary<string, string[]> BossDrops
            = new Dictionary<string, string[]>(System.StringComparer.Ordinal)
            {
                { "Eikthyr", new[] { "MT_EspadaFalcata" } },
                { "gd_king", new[] { "MT_EspadaGarra" } },
                { "Bonemass", new[] { "MT_EspadaCarmesi" } },
                { "Dragon", new[] { "MT_EspadaAlada", "MT_TridenteBlanco" } },
                { "GoblinKing", new[] { "MT_EspadaDorada", "MT_EspadaDuelista", "MT_SableDuelista" } },
                { "SeekerQueen", new[] { "MT_TridenteNegro" } },
                { "Fader", new[] { "MT_EspadaReyDragon", "MT_EspadaDiosDragon" } },
            };

        internal sealed class WeaponDef
        {
            public readonly string Prefab, Model, BaseVanilla, BaseAlt;

            public WeaponDef(string prefab, string model, string baseVanilla, string baseAlt = null)
            {
                Prefab = prefab;
                Model = model;
                BaseVanilla = baseVanilla;
                BaseAlt = baseAlt;
            }
        }

        internal static ConfigEntry<float> BossDropChance;
        /// <summary>
        /// Applied to every damage type of the cloned base, so 100 slash becomes 110.
        /// </summary>
        private const float DamageMultiplier = 1.10f;

        private static ConfigFile _config;
        private static readonly Dictionary<string, ConfigEntry<Vector3>> Rotations
            = new Dictionary<string, ConfigEntry<Vector3>>(System.StringComparer.Ordinal);
        private static bool _registered;

        public static void Init(ConfigFile config)
        {
            _config = config;
            BossDropChance = config.Bind(
                "Legendary weapons", "BossWeaponChance", 0.5f,
                new ConfigDescription("Chance that a boss drops ONE legendary weapon on death.",
                    new AcceptableValueRange<float>(0f, 1f),
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
            PrefabManager.OnVanillaPrefabsAvailable += Register;
        }

        private static Vector3 GetRotation(string prefab)
        {
            // Each prefab's rotation entry is bound on first request and cached for later calls;
            // _config is null until Init runs.
            if (!Rotations.TryGetValue(prefab, out ConfigEntry<Vector3> entry))
                Rotations[prefab] = entry = _config.Bind("Legendary weapons", prefab + ".Rotation",
                    Vector3.zero, "Model rotation in the hand (degrees).");
            return entry.Value;
        }

        public static void Register()
        {
            // Unsubscribing and the flag together make registration run once, whether the event
            // triggers it or it is called directly.
            PrefabManager.OnVanillaPrefabsAvailable -= Register;
            if (_registered) return;
            _registered = true;

            int ok = 0;
            Assembly owner = typeof(LegendaryWeapons).Assembly;
            for (int i = 0; i < All.Length; i++)
            {
                LegendaryWeapons.WeaponDef def = All[i];
                // Example: the MT_EspadaReyDragon entry clones THSwordSlayer when that prefab
                // exists and THSwordKrom otherwise. An entry with neither base available is logged
                // and skipped.
                string baseItem = PrefabManager.Instance.GetPrefab(def.BaseVanilla) != null
                    ? def.BaseVanilla
                    : def.BaseAlt;
                if (string.IsNullOrEmpty(baseItem) ||
                    PrefabManager.Instance.GetPrefab(baseItem) == null)
                {
                    Debug.LogWarning("[PRIRONOR.Sword] Base prefab not available in this " +
                                     "Valheim version: " + def.Prefab);
                    continue;
                }

                // The model icon is the item icon (its thumbnail).
                Sprite icon = null;
                Texture2D tex = IconService.GetIcon(def.Model);
                // Without a texture the item keeps a null icon; otherwise the sprite covers the
                // whole texture with a centered pivot at 100 pixels per unit.
                if (tex != null)
                    icon = Sprite.Create(tex,
                        new Rect(0, 0, tex.width, tex.height),
                        new Vector2(0.5f, 0.5f), 100f);

                // Localized, with a readable fallback.
                string nameKey = "arma_" + def.Model;
                string name = Tr.Get(nameKey);
                // A result equal to the key is treated as untranslated, and the model name with
                // spaces for underscores is used instead, so espada_falcata becomes espada
                // falcata.
                if (name == nameKey)
                    name = def.Model.Replace('_', ' ');

                var itemConfig = new ItemConfig
                {
                    Name = name,
                    Description = Tr.Get("arma_" + def.Model + "_d"),
                    Icon = icon,
                    RepairStation = CraftingStations.Forge
                };
                var weapon = new CustomItem(def.Prefab, baseItem, itemConfig);
                ItemDrop.ItemData.SharedData shared = weapon.ItemDrop.m_itemData.m_shared;
                shared.m_damages.Modify(DamageMultiplier);
                // A maximum quality of 1 leaves the item with no upgrade levels.
                shared.m_maxQuality = 1;

                // Unified model injection (Sword module).
                SwordEmbeddedModel.AttachToWeapon(
                    owner, weapon.ItemPrefab, def.Model, GetRotation(def.Prefab),
                    Vector3.zero, 1f);

                ItemManager.Instance.AddItem(weapon);
                // Only entries that reach this line are counted in the log below.
                ok++;
            }
            Debug.Log("[PRIRONOR.Sword] Registered " + ok + " legendary boss weapons.");
        }
    }
}
