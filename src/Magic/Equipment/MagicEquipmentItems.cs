/*
 * Registers the wand, staffs and two grimoires as Jotunn custom items once the game's own prefabs
 * can be cloned. Register runs from the vanilla-prefabs event. Each Focus call clones
 * StaffGreenRoots into a blunt melee focus with a recipe, durability and a quality cap, and Book
 * clones Resin into a single-stack consumable. Both paths pass the clone to SetModel, which swaps
 * in an .obj mesh from the Models folder beside the assembly and lets MagicGrip set its pose and
 * scale. The item is then added to ItemManager.
 */
using System.IO;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using PRIRONOR.Foundation.Public.Icons;
using UnityEngine;

namespace PRIRONOR.Magic.Equipment
{
    internal static class MagicEquipmentItems
    {
        public const string RunicGrimoireId = "MT_GrimorioRunico";
        public const string GrandGrimoireId = "MT_GranGrimorio";

        /// <summary>
        /// Set only after both base prefabs are found, so a later Register call adds no duplicate
        /// items.
        /// </summary>
        private static bool _registered;

        private static string ModelDirectory
        {
            // When the assembly location has no directory part, the empty fallback makes this the
            // relative path Models.
            get { return Path.Combine(Path.GetDirectoryName(typeof(MagicEquipmentItems)
                .Assembly.Location) ?? string.Empty, "Models"); }
        }

        public static void Register()
        {
            // The handler detaches itself before any check, so an early return below leaves it
            // unsubscribed instead of firing again.
            PrefabManager.OnVanillaPrefabsAvailable -= Register;
            // Both clone sources must exist because Focus copies StaffGreenRoots and Book copies
            // Resin. If either is missing, nothing is registered and the flag stays false.
            if (_registered
                || PrefabManager.Instance.GetPrefab("StaffGreenRoots") == null
                || PrefabManager.Instance.GetPrefab("Resin") == null) { return; }
            _registered = true;

            Focus("MT_VaritaAprendiz", "varita_aprendiz", "varita", "magia_varita_aprendiz", 0.5f, 2f,
                CraftingStations.Workbench, 1, 100, 25, false,
                R("Wood", 5, 3), R("Resin", 3, 2), R("GreydwarfEye", 2, 2));
            Focus("MT_BastonAprendiz", "baston_aprendiz", "baston_aprendiz", "magia_baston_aprendiz",
                1.5f, 4f, CraftingStations.Workbench, 2, 150, 50, false,
                R("FineWood", 10, 4), R("GreydwarfEye", 10, 5), R("Resin", 5, 3), R("SurtlingCore", 1, 1));
            Focus("MT_BastonAdepto", "baston_adepto", "baston_adepto", "magia_baston_adepto", 2.5f, 4f,
                CraftingStations.Forge, 2, 200, 50, false,
                R("ElderBark", 10, 4), R("Iron", 4, 2), R("Guck", 5, 2), R("SurtlingCore", 2, 1));
            Focus("MT_BastonMaestro", "baston_maestro", "baston_maestro", "magia_baston_maestro", 3f, 4f,
                CraftingStations.GaldrTable, 1, 250, 50, false,
                R("YggdrasilWood", 10, 4), R("Silver", 5, 2), R("Eitr", 10, 4));
            Focus("MT_BastonArchimago", "baston_archimago", "baston_archimago", "magia_baston_archimago",
                3.5f, 4f, CraftingStations.GaldrTable, 3, 300, 50, false,
                R("Blackwood", 10, 4), R("FlametalNew", 4, 2), R("Eitr", 15, 5), R("MoltenCore", 2, 1));

            // This single array is shared by the next four staffs. Every base amount is 0, so
            // their recipes carry only per-level costs (4 YggdrasilWood, 6 Eitr, 1 BlackCore), and
            // Focus marks them upgrade-only.
            var upgrade = new[] { R("YggdrasilWood", 0, 4), R("Eitr", 0, 6), R("BlackCore", 0, 1) };
            Focus("MT_BastonAgua", "baculo_aqua_heartia_v2", "baculo_aqua_heartia_v2", "magia_baculo_aqua_heartia_v2",
                3f, 4f, CraftingStations.GaldrTable, 1, 300, 50, true, upgrade);
            Focus("MT_BastonRudeus", "baston_rudeus_inspirado", "baston_rudeus_inspirado", "magia_baston_rudeus_inspirado",
                3f, 4f, CraftingStations.GaldrTable, 1, 300, 50, true, upgrade);
            Focus("MT_BastonSilfide", "baston_silfide", "baston_silfide", "magia_baston_silfide",
                2.5f, 4f, CraftingStations.GaldrTable, 1, 300, 50, true, upgrade);
            Focus("MT_BastonTempestad", "baston_tempestad", "baston_tempestad", "magia_baston_tempestad",
                3f, 4f, CraftingStations.GaldrTable, 1, 300, 50, true, upgrade);

            // The legendary staffs share this one array, get the same upgrade-only treatment, and
            // have more durability: 400 plus 100 per level.
            var coreUpgrade = new[] { R("Eitr", 0, 10), R("BlackCore", 0, 2), R("DragonTear", 0, 2) };
            Focus("MT_BastonAquaHeartia", "baculo_aqua_heartia_v3", "baculo_aqua_heartia_v3", "magia_baculo_aqua_heartia_v3",
                3f, 4f, CraftingStations.GaldrTable, 1, 400, 100, true, coreUpgrade);
            Focus("MT_BastonAzurith", "baston_azurith", "baston_azurith", "magia_baston_azurith",
                3f, 4f, CraftingStations.GaldrTable, 1, 400, 100, true, coreUpgrade);
            Focus("MT_BastonIgnivar", "baston_ignivar", "baston_ignivar", "magia_baston_ignivar",
                2.5f, 4f, CraftingStations.GaldrTable, 1, 400, 100, true, coreUpgrade);
            Focus("MT_BastonAurelia", "baston_aurelia", "baston_aurelia", "magia_baston_aurelia",
                2.5f, 4f, CraftingStations.GaldrTable, 1, 400, 100, true, coreUpgrade);
            Focus("MT_BastonNihilum", "baston_nihilum", "baston_nihilum", "magia_baston_nihilum",
                3f, 4f, CraftingStations.GaldrTable, 1, 400, 100, true, coreUpgrade);
            Focus("MT_BastonZefiria", "baston_zefiria", "baston_zefiria", "magia_baston_zefiria",
                2.5f, 4f, CraftingStations.GaldrTable, 1, 400, 100, true, coreUpgrade);

            Book(RunicGrimoireId, "grimorio_runico", "magia_grimorio_runico", 2f);
            Book(GrandGrimoireId, "gran_grimorio", "magia_gran_grimorio", 3f);
            UnityEngine.Debug.Log("MT.Magic: equipment registered (wand, 14 staffs, 2 grimoires)");
        }

        /// <summary>
        /// Every requirement is built with Jotunn's recover flag set to true.
        /// </summary>
        private static RequirementConfig R(string item, int amount, int perLevel)
        {
            return new RequirementConfig(item, amount, perLevel, true);
        }

        private static void Focus(string prefabId, string model, string icon, string textKey,
            float weight, float blunt, string station, int stationLevel,
            float durability, float durabilityPerLevel, bool upgradeOnly,
            params RequirementConfig[] recipe)
        {
            // Names and descriptions are localization tokens made from $mtmagic_ plus textKey,
            // with _d appended for the description. Repairs always go to the Workbench, whatever
            // station crafts the item.
            var item = new CustomItem(prefabId, "StaffGreenRoots", new ItemConfig
            {
                Name = "$mtmagic_" + textKey,
                Description = "$mtmagic_" + textKey + "_d",
                Icon = Icon(icon),
                CraftingStation = station,
                MinStationLevel = stationLevel,
                RepairStation = CraftingStations.Workbench,
                Requirements = recipe
            });

            // Edits the clone's shared data to turn the staff into a melee stick. It has no eitr
            // cost, status effect, spawned object or projectile, and it uses a horizontal swing
            // that counts toward ElementalMagic.
            var shared = item.ItemDrop.m_itemData.m_shared;
            shared.m_skillType = Skills.SkillType.ElementalMagic;
            shared.m_attack.m_attackEitr = 0f;
            shared.m_attackStatusEffect = null;
            shared.m_attack.m_spawnOnHit = null;
            shared.m_attack.m_attackProjectile = null;
            shared.m_attack.m_attackType = Attack.AttackType.Horizontal;
            // The secondary attack is stripped the same way, but only when the cloned staff has
            // one.
            if (shared.m_secondaryAttack != null)
            {
                shared.m_secondaryAttack.m_attackEitr = 0f;
                shared.m_secondaryAttack.m_spawnOnHit = null;
                shared.m_secondaryAttack.m_attackProjectile = null;
                shared.m_secondaryAttack.m_attackType = Attack.AttackType.Horizontal;
            }
            // Melee stick: only blunt damage.
            shared.m_damages = new HitData.DamageTypes { m_blunt = blunt };
            shared.m_weight = weight;
            // Quality stops at 4. In Valheim each level above 1 adds durabilityPerLevel, so the
            // adept staff's 200 plus 50 per level reaches 350 at quality 4.
            shared.m_maxQuality = 4;
            shared.m_useDurability = true;
            shared.m_canBeReparied = true;
            shared.m_destroyBroken = false;
            shared.m_maxDurability = durability;
            shared.m_durabilityPerLevel = durabilityPerLevel;
            shared.m_useDurabilityDrain = 1f;
            SetModel(item.ItemPrefab, prefabId, model, null);

            ItemManager.Instance.AddItem(item);
            // The upgrade-only flag is set on the recipe only after the item is added, and it is
            // skipped when no recipe exists for the item.
            if (upgradeOnly && item.Recipe?.Recipe != null) { item.Recipe.Recipe.m_noCraftOnlyUpgrade = true; }
        }

        private static void Book(string prefabId, string model, string textKey, float weight)
        {
            // Books set no crafting station or requirements in their config. They become
            // consumables that stack to 1 and are worth 0. Unlike Focus items, they get a ground
            // rotation of zero.
            var item = new CustomItem(prefabId, "Resin", new ItemConfig
            {
                Name = "$mtmagic_" + textKey,
                Description = "$mtmagic_" + textKey + "_d",
                Icon = Icon(model)
            });
            var shared = item.ItemDrop.m_itemData.m_shared;
            shared.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
            shared.m_weight = weight;
            shared.m_maxStackSize = 1;
            shared.m_value = 0;
            SetModel(item.ItemPrefab, prefabId, model, Vector3.zero);
            ItemManager.Instance.AddItem(item);
        }

        private static void SetModel(GameObject prefab, string prefabId, string model, Vector3? groundEuler)
        {
            // The mesh is read from model.obj in ModelDirectory, and the material file is the same
            // path ending in .mtl.
            string objPath = Path.Combine(ModelDirectory, model + ".obj");
            List<string> groups;
            var mesh = MagicObjModel.Load(objPath, out groups);
            // Without a mesh, the clone keeps the source prefab's visuals and MagicGrip.Apply is
            // not run for it.
            if (mesh == null)
            {
                UnityEngine.Debug.LogWarning("MT.Magic: model not found: " + objPath);
                return;
            }
            // The Club's first MeshRenderer, including inactive children, supplies a fallback
            // material for Materials. If the Club or its renderer is absent, null is passed
            // instead.
            var wood = PrefabManager.Instance.GetPrefab("Club")?.GetComponentInChildren<MeshRenderer>(true);
            MagicObjModel.ReplaceVisual(prefab, mesh, MagicObjModel.Materials(groups, wood?.sharedMaterial,
                Path.ChangeExtension(objPath, ".mtl")),
                MagicGrip.Rotation(prefabId), MagicGrip.Offset(prefabId), groundEuler);
            // ReplaceVisual receives the rotation and offset but not the scale, so the configured
            // scale is applied only by this call.
            MagicGrip.Apply(prefab, prefabId);
        }

        private static Sprite Icon(string iconId)
        {
            // A missing icon texture gives a null sprite. Otherwise the whole texture becomes a
            // sprite with a centred pivot at 100 pixels per unit.
            var texture = IconService.GetIcon(iconId);
            return texture == null ? null : Sprite.Create(texture,
                new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f);
        }
    }
}
