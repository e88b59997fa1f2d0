using HarmonyLib;
using static ItemDrop;
using static ItemDrop.ItemData;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace PRIRONOR.ArmorMk.Equipment
{
    /// <summary>Rules for the original Mk set and its Cannon weapon.</summary>
    internal static class MkEquipment
    {
        /// <summary>
        /// Prefab names compared against both the drop prefab name and the VisEquipment item
        /// strings.
        /// </summary>
        internal const string Armor1 = "MT_ArmaduraMk1";
        internal const string Armor2 = "MT_ArmaduraMk2";
        internal const string Shield = "MT_EscudoMk1";
        internal const string Cannon = "MT_CanonMk1";
        internal const string Helmet = "MT_CascoMk1";
        internal const string Core = "MT_CorazaMk1";
        internal const string Greaves = "MT_GrebasMk1";
        /// <summary>
        /// Accessors bound by field name to private equipment slots, read without reflection per
        /// call.
        /// </summary>
        static readonly AccessTools.FieldRef<Humanoid, ItemData> Utility = AccessTools.FieldRefAccess<Humanoid, ItemData>("m_utilityItem");
        static readonly AccessTools.FieldRef<Humanoid, ItemData> Left = AccessTools.FieldRefAccess<Humanoid, ItemData>("m_leftItem");
        static readonly AccessTools.FieldRef<VisEquipment, string> VisualUtility = AccessTools.FieldRefAccess<VisEquipment, string>("m_utilityItem");
        static readonly AccessTools.FieldRef<VisEquipment, string> VisualRight = AccessTools.FieldRefAccess<VisEquipment, string>("m_rightItem");
        static readonly AccessTools.FieldRef<VisEquipment, string> VisualLeft = AccessTools.FieldRefAccess<VisEquipment, string>("m_leftItem");

        /// <summary>
        /// False for a null item or an item without a drop prefab.
        /// </summary>
        internal static bool Is(ItemData item, string prefab)
        {
            return item?.m_dropPrefab != null && item.m_dropPrefab.name == prefab;
        }

        internal static ItemData Armor(Player player)
        {
            return player == null ? null : Utility(player);
        }

        internal static ItemData ShieldItem(Player player)
        {
            // Returns the left-hand item only when it is the Mk shield, so any other shield yields
            // null.
            return player != null && Is(Left(player), Shield) ? Left(player) : null;
        }

        internal static bool HoldsCannon(Player player)
        {
            // Checks the actual current weapon. For non-local players it also accepts the visual
            // right-hand item name.
            return player != null && (Is(player.GetCurrentWeapon(), Cannon)
                || player != Player.m_localPlayer && player.GetVisEquipment() != null
                    && VisualRight(player.GetVisEquipment()) == Cannon);
        }

        internal static bool HasShieldVisual(Player player)
        {
            // Reads only the visual left-hand name, so it works for any player.
            return player != null && player.GetVisEquipment() != null
                && VisualLeft(player.GetVisEquipment()) == Shield;
        }

        internal static MkVariant Variant(Player player)
        {
            ItemData value = Armor(player);
            // Remote players are resolved from the visual utility string; the local player is
            // resolved from the equipped utility item.
            if (player != null && player != Player.m_localPlayer && player.GetVisEquipment() != null)
            {
                string q = VisualUtility(player.GetVisEquipment());
                return q == Armor1 ? MkVariant.MarkI : q == Armor2 ? MkVariant.MarkII : null;
            }
            return Is(value, Armor1) ? MkVariant.MarkI : Is(value, Armor2) ? MkVariant.MarkII : null;
        }
    }

    /// <summary>
    /// Stat bundle with a private constructor, so MarkI and MarkII are the only instances and
    /// callers compare them by reference.
    /// </summary>
    internal sealed class MkVariant
    {
        internal readonly string Prefab;
        internal readonly string ModelPrefix;
        internal readonly float Armor;
        internal readonly float EitrMultiplier;
        internal readonly float SizeMultiplier;
        internal readonly float PhysicalReduction;
        internal readonly float ExtraHealth;
        internal readonly float DurabilityMultiplier;
        MkVariant(string prefab, string prefix, float armor, float eitr, float size,
            float reduction, float health, float durability)
        {
            Prefab = prefab; ModelPrefix = prefix; Armor = armor;
            EitrMultiplier = eitr; SizeMultiplier = size;
            PhysicalReduction = reduction; ExtraHealth = health;
            DurabilityMultiplier = durability;
        }
        internal static readonly MkVariant MarkI = new MkVariant(MkEquipment.Armor1, "mk1", 80f, 1f, 1f, 0.25f, 90f, 1f);
        internal static readonly MkVariant MarkII = new MkVariant(MkEquipment.Armor2, "mk2", 100f, .75f, 1.15f, .4f, 100f, 1.5f);
    }

    internal static class MkItemRegistration
    {
        /// <summary>
        /// Set only after every item is added, so an exception midway leaves it false and a later
        /// call retries from the start.
        /// </summary>
        static bool _registered;
        internal static Material Template { get; private set; }
        /// <summary>
        /// On a headless instance, icons, templates and models are skipped.
        /// </summary>
        static bool Headless { get { return Jotunn.Managers.GUIManager.IsHeadless(); } }

        internal static void Register()
        {
            if (_registered) return;
            // Fails before anything is registered if the base prefab for the armors is missing.
            if (Jotunn.Managers.PrefabManager.Instance.GetPrefab("ArmorBronzeChest") == null)
                throw new System.InvalidOperationException("Mk armor requires vanilla ArmorBronzeChest.");
            GameObject shieldPrefab = Jotunn.Managers.PrefabManager.Instance.GetPrefab("ShieldIronTower");
            Renderer[] shieldRenderers = Headless || shieldPrefab == null
                ? System.Array.Empty<Renderer>() : shieldPrefab.GetComponentsInChildren<Renderer>(true);
            // The outer loop stops once Template is set; break only leaves the inner foreach. The
            // first material with a metallic gloss map wins.
            for (int index = 0; index < shieldRenderers.Length && Template == null; index++)
                foreach (Material material in shieldRenderers[index].sharedMaterials)
                    if (material != null && material.HasProperty("_MetallicGlossMap")) { Template = material; break; }
            // Falls back to the player body material; headless leaves Template null.
            if (!Headless && Template == null)
                Template = Jotunn.Managers.PrefabManager.Instance.GetPrefab("Player")
                    .GetComponent<VisEquipment>().m_bodyModel.sharedMaterial;

            Part("MT_CascoMk1", "casco_mk1", 8f, "casco", new RequirementConfig("BlackMetal", 10, 0, true),
                new RequirementConfig("Iron", 10, 0, true), new RequirementConfig("Crystal", 3, 0, true));
            Part("MT_CorazaMk1", "coraza_mk1", 30f, "torso", new RequirementConfig("BlackMetal", 30, 0, true),
                new RequirementConfig("Iron", 30, 0, true), new RequirementConfig("Crystal", 10, 0, true),
                new RequirementConfig("SurtlingCore", 10, 0, true));
            Part("MT_GrebasMk1", "grebas_mk1", 18f, "piernas", new RequirementConfig("BlackMetal", 20, 0, true),
                new RequirementConfig("Iron", 20, 0, true), new RequirementConfig("SurtlingCore", 4, 0, true));
            // Parts are consumed at craft time (upgrade amount 0 leaves them out of later quality
            // levels); upgrades cost metal and crystal only.
            Armor(MkVariant.MarkI, "armadura_mk1",
                new RequirementConfig(MkEquipment.Helmet, 1, 0, true), new RequirementConfig(MkEquipment.Core, 1, 0, true),
                new RequirementConfig(MkEquipment.Greaves, 1, 0, true), new RequirementConfig("BlackMetal", 0, 10, true),
                new RequirementConfig("Crystal", 0, 5, true));
            // Mark II forges from the Mark I set.
            Armor(MkVariant.MarkII, "armadura_mk2",
                new RequirementConfig(MkEquipment.Armor1, 1, 0, true),
                new RequirementConfig("BlackMetal", 20, 10, true), new RequirementConfig("Crystal", 10, 5, true),
                new RequirementConfig("SurtlingCore", 5, 2, true));

            // The shield is cloned from the iron tower shield, and its durability and per-level
            // durability are tripled from the source values.
            CustomItem shieldItem = Item(MkEquipment.Shield, "ShieldIronTower", "escudo_mk1",
                new RequirementConfig("BlackMetal", 15, 5, true), new RequirementConfig("Iron", 15, 5, true),
                new RequirementConfig("Crystal", 0, 3, true), new RequirementConfig("SurtlingCore", 0, 1, true));
            SharedData shield = shieldItem.ItemDrop.m_itemData.m_shared;
            shield.m_blockPower = Configuration.ArmorMkConfig.ShieldBlock.Value;
            shield.m_blockPowerPerLevel = 8f; shield.m_deflectionForce = 80f; shield.m_weight = 18f;
            shield.m_maxQuality = 3; shield.m_movementModifier = 0f;
            shield.m_maxDurability *= 3f; shield.m_durabilityPerLevel *= 3f;
            // Resistances go into a new list built from the existing entries, and a null list
            // becomes empty; the pairs below are appended, not merged.
            shield.m_damageModifiers = new System.Collections.Generic.List<HitData.DamageModPair>(shield.m_damageModifiers ?? new System.Collections.Generic.List<HitData.DamageModPair>());
            AddResistance(shield, HitData.DamageType.Fire, HitData.DamageModifier.Resistant);
            AddResistance(shield, HitData.DamageType.Frost, HitData.DamageModifier.Resistant);
            AddResistance(shield, HitData.DamageType.Lightning, HitData.DamageModifier.Resistant);
            AddResistance(shield, HitData.DamageType.Poison, HitData.DamageModifier.Resistant);
            AddResistance(shield, HitData.DamageType.Spirit, HitData.DamageModifier.Immune);
            // Runs before AddItem so the registered prefab already carries the Mk model.
            MountShield(shieldItem.ItemPrefab);
            Jotunn.Managers.ItemManager.Instance.AddItem(shieldItem);

            CustomItem cannonItem = Item(MkEquipment.Cannon, "StaffIceShards", "canon_mk1",
                new RequirementConfig("BlackMetal", 20, 5, true), new RequirementConfig("Iron", 10, 5, true),
                new RequirementConfig("SurtlingCore", 5, 2, true), new RequirementConfig("Crystal", 0, 3, true));
            SharedData cannon = cannonItem.ItemDrop.m_itemData.m_shared;
            // The cannon is cloned from the ice-shards staff and turned into a one-handed weapon
            // using the elemental magic skill.
            cannon.m_itemType = ItemData.ItemType.OneHandedWeapon; cannon.m_skillType = Skills.SkillType.ElementalMagic;
            float cannonDamage = Configuration.ArmorMkConfig.CannonDamage.Value;
            // Example: a configured 100 gives 50 blunt, 50 pierce and 20 fire.
            cannon.m_damages = new HitData.DamageTypes { m_blunt = cannonDamage * .5f, m_pierce = cannonDamage * .5f, m_fire = cannonDamage * .2f };
            cannon.m_damagesPerLevel = new HitData.DamageTypes { m_blunt = 8f, m_pierce = 8f, m_fire = 3f };
            cannon.m_attack = cannon.m_attack.Clone();
            cannon.m_secondaryAttack = cannon.m_secondaryAttack.Clone();
            // Attacks cost no Eitr.
            cannon.m_attack.m_attackEitr = 0f; cannon.m_secondaryAttack.m_attackEitr = 0f;
            cannon.m_attackStatusEffect = null;
            cannon.m_weight = 12f; cannon.m_maxQuality = 4; cannon.m_useDurability = true; cannon.m_canBeReparied = true;
            // Example: a configured 200 adds 100 durability per quality level.
            cannon.m_maxDurability = Configuration.ArmorMkConfig.CannonDurability.Value; cannon.m_durabilityPerLevel = cannon.m_maxDurability * .5f;
            ReplaceWeapon(cannonItem.ItemPrefab, "mk1_canon", .9f);
            Jotunn.Managers.ItemManager.Instance.AddItem(cannonItem);
            _registered = true;
        }

        static RequirementConfig R(string name, int amount, int upgrade = 0)
        {
            // Requirement whose last argument is true, like every requirement built in Register.
            return new RequirementConfig(name, amount, upgrade, true);
        }

        static CustomItem Item(string name, string source, string icon, params RequirementConfig[] requirements)
        {
            // Every item is crafted at a level 3 forge. Its name and description use the tokens
            // icon and icon plus "_desc".
            return new CustomItem(name, source, new ItemConfig
            {
                Name = Localization.Tr.Token(icon), Description = Localization.Tr.Token(icon + "_desc"),
                Icon = SpriteIcon(icon), CraftingStation = Jotunn.Configs.CraftingStations.Forge, MinStationLevel = 3,
                Requirements = requirements
            });
        }
        static Sprite SpriteIcon(string icon)
        {
            // Null when headless or when no texture exists for the icon; otherwise a sprite of the
            // whole texture with a centred pivot.
            if (Headless) return null;
            Texture2D texture = PRIRONOR.Foundation.Public.Icons.IconService.GetIcon(icon);
            return texture == null ? null : Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(.5f, .5f));
        }
        static void Part(string name, string icon, float weight, string model, params RequirementConfig[] requirements)
        {
            // Parts clone the BlackMetal prefab and become unstackable single-quality materials
            // carrying a static model.
            CustomItem item = Item(name, "BlackMetal", icon, requirements);
            SharedData shared = item.ItemDrop.m_itemData.m_shared;
            shared.m_itemType = ItemData.ItemType.Material; shared.m_weight = weight;
            shared.m_maxStackSize = 1; shared.m_maxQuality = 1;
            if (!Headless)
            { Hide(item.ItemPrefab); Visual.MkStaticModel.Attach(item.ItemPrefab.transform, "mk1", new[] { model }, 1f); }
            Jotunn.Managers.ItemManager.Instance.AddItem(item);
        }
        static void Armor(MkVariant variant, string icon, params RequirementConfig[] requirements)
        {
            CustomItem item = Item(variant.Prefab, "ArmorBronzeChest", icon, requirements);
            SharedData shared = item.ItemDrop.m_itemData.m_shared;
            shared.m_armor = (Configuration.ArmorMkConfig.Armor.Value + 28f) * (ReferenceEquals(variant, MkVariant.MarkII) ? 1.25f : 1f);
            shared.m_itemType = ItemData.ItemType.Utility; shared.m_armorPerLevel = 4f;
            shared.m_weight = 60f; shared.m_movementModifier = 0f; shared.m_maxQuality = 3;
            shared.m_useDurability = true; shared.m_canBeReparied = true;
            // Example: a configured 1000 gives Mark I 1000 max plus 250 per level, and Mark II
            // 1500 plus 350.
            shared.m_maxDurability = Configuration.ArmorMkConfig.Durability.Value * variant.DurabilityMultiplier;
            shared.m_durabilityPerLevel = Configuration.ArmorMkConfig.Durability.Value * (ReferenceEquals(variant, MkVariant.MarkII) ? .35f : .25f);
            shared.m_damageModifiers = new System.Collections.Generic.List<HitData.DamageModPair>(shared.m_damageModifiers ?? new System.Collections.Generic.List<HitData.DamageModPair>());
            AddResistance(shared, HitData.DamageType.Frost, HitData.DamageModifier.VeryResistant);
            // Mark II is detected by reference and gains fire, lightning and poison resistance on
            // top of very resistant frost.
            if (ReferenceEquals(variant, MkVariant.MarkII))
            { AddResistance(shared, HitData.DamageType.Fire, HitData.DamageModifier.Resistant); AddResistance(shared, HitData.DamageType.Lightning, HitData.DamageModifier.Resistant); AddResistance(shared, HitData.DamageType.Poison, HitData.DamageModifier.Resistant); }
            if (!Headless)
            { Hide(item.ItemPrefab); Visual.MkStaticModel.Attach(item.ItemPrefab.transform, variant.ModelPrefix, Visual.MkStaticModel.Parts, 1.8f); }
            Jotunn.Managers.ItemManager.Instance.AddItem(item);
        }
        static void Hide(GameObject item)
        {
            // Includes inactive children; particles are stopped and cleared, not just paused.
            foreach (Renderer renderer in item.GetComponentsInChildren<Renderer>(true)) renderer.enabled = false;
            foreach (Light light in item.GetComponentsInChildren<Light>(true)) light.enabled = false;
            foreach (ParticleSystem particle in item.GetComponentsInChildren<ParticleSystem>(true)) particle.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        }
        static void AddResistance(SharedData shared, HitData.DamageType type, HitData.DamageModifier modifier)
        { shared.m_damageModifiers.Add(new HitData.DamageModPair { m_type = type, m_modifier = modifier }); }
        static void MountShield(GameObject item)
        {
            if (Headless) return;
            Visual.MkWeaponMount.MountShield(item, true, 1f);
            // Only a renderer named MT_ArmorMk_ShieldModel stays visible after mounting.
            foreach (Renderer renderer in item.GetComponentsInChildren<Renderer>(true)) if (renderer.name != "MT_ArmorMk_ShieldModel") renderer.enabled = false;
            foreach (Light light in item.GetComponentsInChildren<Light>(true)) light.enabled = false;
            foreach (ParticleSystem particle in item.GetComponentsInChildren<ParticleSystem>(true)) particle.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        }
        static void ReplaceWeapon(GameObject item, string name, float height)
        {
            if (Headless) return;
            // The model goes under the "attach" child when present, else under the root.
            Transform attach = item.transform.Find("attach") ?? item.transform;
            Hide(item);
            Mesh mesh = Visual.MkModelAssets.Obj(name);
            GameObject model = new GameObject("MT_ArmorMk_WeaponModel") { layer = attach.gameObject.layer };
            model.transform.SetParent(attach, false);
            // Scales the mesh to the given height, e.g. 1.8 tall at height 0.9 gives 0.5. The 0.01
            // floor avoids dividing by zero on a flat mesh.
            float scale = height / Mathf.Max(.01f, mesh.bounds.size.y);
            model.transform.localScale = Vector3.one * scale;
            // Shifts the model so the mesh bounds' centre sits at the attach point.
            model.transform.localPosition = -mesh.bounds.center * scale;
            model.AddComponent<MeshFilter>().sharedMesh = mesh;
            model.AddComponent<MeshRenderer>().sharedMaterial = Visual.MkModelAssets.Material(name, Template);
        }
    }
}
