/*
 * Builds the Demon God creature prefab and gives it its fighting logic. Register clones Skeleton,
 * or Draugr when Skeleton is absent, applies the Foundation human body when available, sets stats,
 * gear, look and a 1.12 scale, adds DemonGodMaster and HumanPowerIntentBinding, and registers it
 * with CreatureManager. Each combat tick DemonGodMaster publishes Orsted's aura. Then, only with
 * authority, it swings at a close target or draws on a PowerSpellbook.
 */
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using PRIRONOR.Foundation.Kernel;
using PRIRONOR.Foundation.Public.Npc;
using PRIRONOR.SevenPowers.Kernel;
using PRIRONOR.SevenPowers.Localization;
using PRIRONOR.SevenPowers.Public;
using PRIRONOR.SevenPowers.Orsted;
using PRIRONOR.SevenPowers.HumanPower;
using PRIRONOR.SevenPowers.Vfx;
using UnityEngine;

namespace PRIRONOR.SevenPowers.DemonGod
{
    /// <summary>
    /// Orsted's Demon God - a human-bodied master registered as a creature on a
    /// skeleton (or draugr) base.
    /// </summary>
    internal static class DemonGodCreature
    {
        internal const string PrefabName = "MT_DemonGod";
        /// Registers his humanoid creature with Jotunn.
        internal static void Register()
        {
            string body = PrefabManager.Instance.GetPrefab("Skeleton") != null ? "Skeleton" : "Draugr";
            // With neither base prefab present, registration stops and the creature is never
            // added.
            if (PrefabManager.Instance.GetPrefab(body) == null) return;
            var config = new Jotunn.Configs.CreatureConfig()
            {
                Name = Tr.Token("demon_god_name"),
                Faction = Character.Faction.Players,
                Group = "PotenciasMundiales"
            };
            var creature = new Jotunn.Entities.CustomCreature(PrefabName, body, config);
            GameObject prefab = creature.Prefab;
            INpcHumanoidVisualService visuals;
            if (PRIRONOR.Foundation.Kernel.MTFoundationPlugin.TryGetNpcHumanoidVisuals(out visuals))
            {
                visuals.ApplyHumanBody(prefab);
            }

            var humanoid = prefab.GetComponent<Humanoid>();
            if (humanoid != null)
            {
                humanoid.m_name = Tr.Token("demon_god_name");
                humanoid.m_health = SevenPowersConfig.DemonGodHealth;
                // These equal DemonGodSpeed and DemonGodRunSpeed in HumanPowerTuningRules but are
                // literals, so editing those constants does not reach this prefab.
                humanoid.m_speed = 5f;
                humanoid.m_runSpeed = 10f;
                humanoid.m_boss = false;
                HumanPowerEquipment.Equip(humanoid, "MT_TridenteNegro", "AtgeirHimminAfl", "ArmorMageChest_Ashlands", "ArmorMageChest", "ArmorMageLegs_Ashlands", "ArmorMageLegs", null, null, "CapeAsh", "CapeFeather");
            }

            HumanPowerLook.Configure(prefab, "Hair5", "Beard3", new Vector3(0.1f, 0.75f, 0.15f), new Vector3(0.97f, 0.92f, 0.88f));
            prefab.transform.localScale = Vector3.one * 1.12f;
            if (prefab.GetComponent<DemonGodMaster>() == null) prefab.AddComponent<DemonGodMaster>();
            if (prefab.GetComponent<HumanPowerIntentBinding>() == null) prefab.AddComponent<HumanPowerIntentBinding>();

            CreatureManager.Instance.AddCreature(creature);
        }
    }

    /// <summary>Ultimate Ascend rank 4/7 - the Demon God.</summary>
    internal sealed class DemonGodMaster : HumanPowerMaster
    {
        public override int Rank { get { return 4; } }
        public override string NameKey { get { return "demon_god_name"; } }
        public override string ChronicleKey { get { return "chronicle_demon_god_defeated"; } }

        protected override bool HasAura { get { return true; } }
        protected override Color AuraTint { get { return new Color(0.75f, 0.10f, 0.40f, 0.8f); } } // profane, not calm
        protected override float AuraIntensity { get { return 0.35f; } }

        // Orsted's spells, drawn from a 4000 mana pool.
        private readonly PowerSpellbook _spells = new PowerSpellbook(4000f, 1.4f);
        /// <summary>
        /// Holds the Time.time at which the next melee swing may start; it is zero at first, so the
        /// first close tick can swing.
        /// </summary>
        private float _nextMelee;

        /// <summary>
        /// The spellbook refills its mana inside Tick, so its pool only grows on ticks that reach
        /// the spell branch, not on ticks that swing or return early.
        /// </summary>
        public override void OnCombatTick(Character target, float dt)
        {
            if (target == null || target.IsDead() || Character == null || Character.IsDead()) return;
            OrstedAuraApi.Publish(Character, true);
            Humanoid humanoid = Character as Humanoid;
            // The aura is published before this check, so it goes out even without authority;
            // swings and spells need authority.
            if (humanoid == null || !HasAuthority) return;
            // A target under 3.5 m with the cooldown spent gets a swing. At 3 m with 0.5 s of
            // cooldown left the test fails and the spellbook is tried instead, so spells fill the
            // gaps between swings.
            if (Vector3.Distance(transform.position, target.transform.position) < 3.5f && Time.time >= _nextMelee)
            {
                humanoid.StartAttack(target, false);
                // The 1.6 s wait is set whether or not StartAttack began a swing, since its result
                // is not checked.
                _nextMelee = Time.time + 1.6f;
            }
            else
            {
                // Orsted's whole arsenal, not just the lightning volley - nova at his
                // feet, a bolt, the two-beam siege, a storm behind him - so his mana
                // pool is spent rather than accumulating untouched.
                _spells.Tick(humanoid, target, 1.4f, dt);
            }
        }
    }
}
