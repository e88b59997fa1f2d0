/*
 * Builds and registers the Badigadi creature prefab through Jotunn. It clones a Skeleton or
 * Draugr, gives it a human body through the Foundation visual service and sets his stats. His only
 * item is a fists weapon cloned from the player's unarmed weapon. He drops nothing and is scaled
 * up. His own skinned model comes from the Models folder beside the assembly, and is applied only
 * when the human body was prepared. Register is the entry point, and it must create the fists
 * before it sets his default items.
 */
using System.IO;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using PRIRONOR.Foundation.Kernel;
using PRIRONOR.Foundation.Public.Npc;
using PRIRONOR.SevenPowers.Kernel;
using PRIRONOR.SevenPowers.Localization;
using UnityEngine;

namespace PRIRONOR.SevenPowers.Badigadi
{
    /// <summary>
    /// The Black Giant: a humanoid who fights with his bare fists.
    /// </summary>
    internal static class BadigadiCreature
    {
        /// <summary>
        /// BadigadiEncounters uses this name to find the prefab in ZNetScene when spawning him.
        /// </summary>
        internal const string PrefabName = "MT_Badigadi";
        /// <summary>
        /// His bare hands.
        /// </summary>
        internal const string FistsName = "MT_BadigadiFists";

        /// <summary>
        /// Resolves to a Models folder next to the mod's assembly file.
        /// </summary>
        private static string ModelDirectory => Path.Combine(
            Path.GetDirectoryName(typeof(BadigadiCreature).Assembly.Location), "Models");

        internal static void Register()
        {
            // Prefers Skeleton and falls back to Draugr. If neither prefab exists, Register
            // returns before it creates anything, the fists included.
            string baseName = PrefabManager.Instance.GetPrefab("Skeleton") != null ? "Skeleton" : "Draugr";
            if (PrefabManager.Instance.GetPrefab(baseName) == null)
                return;

            // May be null when no unarmed weapon could be cloned. He then gets an empty default
            // item list.
            GameObject fists = RegisterFists();
            var custom = new CustomCreature(PrefabName, baseName, new CreatureConfig
            {
                Name = Tr.Token("badigadi_name"),
                Faction = Character.Faction.Players,
                Group = "PotenciasMundiales"
            });
            GameObject prefab = custom.Prefab;

            // True only when the Foundation service is available and ApplyHumanBody succeeds. The
            // custom skin below depends on it.
            bool bodyReady = MTFoundationPlugin.TryGetNpcHumanoidVisuals(out INpcHumanoidVisualService visuals) &&
                             visuals.ApplyHumanBody(prefab);
            if (!bodyReady)
                Debug.LogError("[MT.SevenPowers] Badigadi: the human body could not be prepared.");

            Humanoid humanoid = prefab.GetComponent<Humanoid>();
            if (humanoid != null)
            {
                humanoid.m_name = Tr.Token("badigadi_name");
                humanoid.m_health = SevenPowersConfig.BadigadiHealth;
                humanoid.m_speed = 5f;
                humanoid.m_runSpeed = 9.5f;
                humanoid.m_jumpForce = 12f;
                humanoid.m_jumpForceForward = 7f;
                humanoid.m_boss = false;
                humanoid.m_bossEvent = "";
                // Emptying every random gear list keeps him from spawning with any of the base
                // creature's loadout.
                humanoid.m_randomWeapon = new GameObject[0];
                humanoid.m_randomShield = new GameObject[0];
                humanoid.m_randomArmor = new GameObject[0];
                humanoid.m_randomSets = new Humanoid.ItemSet[0];
                humanoid.m_randomItems = new Humanoid.RandomItem[0];
                // Unarmed by default: the fists.
                humanoid.m_defaultItems = fists != null ? new[] { fists } : new GameObject[0];
            }

            // A great warrior falls where he stood.
            CharacterDrop drop = prefab.GetComponent<CharacterDrop>();
            // Clears whatever drop table the base prefab brought along.
            if (drop != null) drop.m_drops.Clear();

            // Scales the prefab by 1.35 on every axis.
            prefab.transform.localScale = Vector3.one * 1.35f;

            if (bodyReady) ApplySkin(prefab);

            // Each guard skips adding a component the prefab already has, so it is never added
            // twice.
            if (prefab.GetComponent<BadigadiMaster>() == null) prefab.AddComponent<BadigadiMaster>();
            if (prefab.GetComponent<BadigadiIntentBinding>() == null) prefab.AddComponent<BadigadiIntentBinding>();
            if (prefab.GetComponent<BadigadiAura>() == null) prefab.AddComponent<BadigadiAura>();
            CreatureManager.Instance.AddCreature(custom);
        }

        /// <summary>
        /// His bare fists.
        /// </summary>
        private static GameObject RegisterFists()
        {
            // Reuses a fists prefab already registered under this name, so a second Register call
            // does not clone it again.
            GameObject existing = PrefabManager.Instance.GetPrefab(FistsName);
            if (existing != null) return existing;

            GameObject player = PrefabManager.Instance.GetPrefab("Player");
            Humanoid humanoid = player != null ? player.GetComponent<Humanoid>() : null;
            // Without the player prefab's unarmed weapon there is nothing to clone, so the method
            // logs an error and returns null.
            if (humanoid == null || humanoid.m_unarmedWeapon == null)
            {
                Debug.LogError("[MT.SevenPowers] Badigadi: no unarmed weapon to clone.");
                return null;
            }

            // Cloned from the vanilla player's own fists, so the swing and its VFX match a man's.
            GameObject fists = PrefabManager.Instance.CreateClonedPrefab(FistsName, humanoid.m_unarmedWeapon.gameObject);
            // Edits the clone's shared item data, which holds its damage, reach and AI settings.
            ItemDrop.ItemData.SharedData shared = fists.GetComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_name = Tr.Token("badigadi_fists");
            // Assigns a fresh damage struct, so blunt at 110 is the only damage type the fists
            // deal.
            shared.m_damages = new HitData.DamageTypes { m_blunt = 110f };
            shared.m_attackForce = 120f;
            shared.m_blockPower = 60f;
            // Both the primary and the secondary attack get the same reach.
            Reach(shared.m_attack);
            Reach(shared.m_secondaryAttack);
            // The AI starts an attack at 2.37 m, which is inside the 2.97 m range that Reach gives
            // the swing.
            shared.m_aiAttackRange = 2.37f;
            shared.m_aiAttackRangeMin = 0f;
            shared.m_aiAttackInterval = 0.7f;
            shared.m_aiAttackMaxAngle = 35f;
            shared.m_aiTargetType = ItemDrop.ItemData.AiTarget.Enemy;
            // Registers the cloned fists with Jotunn's item manager as a custom item.
            Jotunn.Managers.ItemManager.Instance.AddItem(new Jotunn.Entities.CustomItem(fists, false));
            return fists;
        }

        /// <summary>
        /// His weapon's own reach.
        /// </summary>
        private static void Reach(Attack attack)
        {
            // Skips an attack the cloned weapon does not define.
            if (attack == null) return;
            attack.m_attackRange = 2.97f;
            attack.m_attackHeight = 1.89f;
            // Mathf.Max only ever widens the values. A cloned ray width of 0.3 becomes 0.5, while
            // 0.8 stays 0.8, and the angle works the same way with its 90 floor.
            attack.m_attackRayWidth = Mathf.Max(attack.m_attackRayWidth, 0.5f);
            attack.m_attackAngle = Mathf.Max(attack.m_attackAngle, 90f);
        }

        private static void ApplySkin(GameObject prefab)
        {
            SkinnedMeshRenderer own = PowerRigSkin.Body(prefab);
            PowerRigSkin.Rig rig = PowerRigSkin.Load(ModelDirectory, "badigadi_modelo_rig.txt");
            // If any piece is missing, he keeps the human body and a warning is logged.
            if (own == null || own.sharedMesh == null || own.bones == null || rig == null)
            {
                Debug.LogWarning("[MT.SevenPowers] Badigadi: Models/badigadi_modelo_rig.txt.gz missing; he keeps the human body.");
                return;
            }

            Mesh mesh = PowerRigSkin.OnBody(rig, own, PrefabName);
            // If the rig cannot be fitted onto the body mesh, the human body stays unchanged and
            // nothing is logged.
            if (mesh == null) return;

            // Copies the body's material so that the shared original is left untouched.
            Material material = new Material(own.sharedMaterial);
            Texture2D color = PowerRigSkin.LoadTexture(ModelDirectory, "badigadi_cuerpo_color.png", "MT_Badigadi_Color");
            if (color != null)
            {
                material.mainTexture = color;
                // Clears the base normal map when the new color texture is used, so the old map is
                // not laid over it.
                if (material.HasProperty("_BumpMap")) material.SetTexture("_BumpMap", null);
            }

            // A white tint lets the texture show its own colors.
            if (material.HasProperty("_Color")) material.color = Color.white;
            // Hides the base look before mounting the new mesh. The extra arms are then bound to
            // the same renderer and rig.
            PowerRigSkin.HideBaseLook(prefab);
            PowerRigSkin.Mount(own, mesh, material, "MT_Badigadi_Model");
            BadigadiExtraArms.Bind(prefab, own, rig);
            if (prefab.GetComponent<PowerOwnModel>() == null) prefab.AddComponent<PowerOwnModel>();
        }
    }
}
