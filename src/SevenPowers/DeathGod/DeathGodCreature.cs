/*
 * Builds the Death God creature prefab and gives it its fighting logic. Register clones Skeleton,
 * or Draugr when Skeleton is absent, applies the Foundation human body where available, sets
 * stats, gear, look and scale, adds the master components and hands the creature to
 * CreatureManager. Each combat tick DeathGodMaster publishes Orsted's aura and lets the technique
 * layer attached in Awake act first. Otherwise it blinks beside a mid-range target and slashes
 * every enemy around the landing spot.
 */
using System.Collections.Generic;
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
using PRIRONOR.SevenPowers.Orsted.Powers;
using PRIRONOR.SevenPowers.HumanPower;
using PRIRONOR.SevenPowers.Vfx;
using UnityEngine;

namespace PRIRONOR.SevenPowers.DeathGod
{
    /// <summary>
    /// Orsted's Death God - a human-bodied master registered as a creature on a
    /// skeleton (or draugr) base.
    /// </summary>
    internal static class DeathGodCreature
    {
        internal const string PrefabName = "MT_DeathGod";

        internal static void Register()
        {
            string body = PrefabManager.Instance.GetPrefab("Skeleton") != null ? "Skeleton" : "Draugr";
            // If neither base prefab exists, nothing is registered and the creature never appears.
            if (PrefabManager.Instance.GetPrefab(body) == null) return;
            var config = new Jotunn.Configs.CreatureConfig()
            {
                Name = Tr.Token("death_god_name"),
                Faction = Character.Faction.Players,
                Group = "PotenciasMundiales"
            };
            var creature = new Jotunn.Entities.CustomCreature(PrefabName, body, config);
            GameObject prefab = creature.Prefab;
            INpcHumanoidVisualService visuals;
            // Without the visual service, ApplyHumanBody is skipped and the base body is kept as
            // it is.
            if (PRIRONOR.Foundation.Kernel.MTFoundationPlugin.TryGetNpcHumanoidVisuals(out visuals))
            {
                visuals.ApplyHumanBody(prefab);
            }

            // Name, stats and gear are set only when the clone carries a Humanoid; the look, scale
            // and components below are applied either way.
            var humanoid = prefab.GetComponent<Humanoid>();
            if (humanoid != null)
            {
                humanoid.m_name = Tr.Token("death_god_name");
                humanoid.m_health = SevenPowersConfig.DeathGodHealth;
                // These speeds equal DeathGodSpeed and DeathGodRunSpeed in HumanPowerTuningRules
                // but are written as literals, so changing those constants leaves this creature
                // unchanged.
                humanoid.m_speed = 5.8f;
                humanoid.m_runSpeed = 11.5f;
                humanoid.m_boss = false;
                HumanPowerEquipment.Equip(humanoid, "MT_EspadaCarmesi", "THSwordSlayer", "ArmorMageChest", "ArmorCarapaceChest", "ArmorMageLegs", "ArmorCarapaceLegs", null, null, "CapeFeather", "CapeLinen");
            }

            HumanPowerLook.Configure(prefab, "Hair12", "BeardNone", new Vector3(0.07f, 0.06f, 0.06f), new Vector3(1f, 1f, 1f));
            prefab.transform.localScale = Vector3.one * 0.97f;
            if (prefab.GetComponent<DeathGodMaster>() == null) prefab.AddComponent<DeathGodMaster>();
            if (prefab.GetComponent<HumanPowerIntentBinding>() == null) prefab.AddComponent<HumanPowerIntentBinding>();

            CreatureManager.Instance.AddCreature(creature);
        }
    }

    /// <summary>Ultimate Ascend rank 5/7 - the Death God.</summary>
    internal sealed class DeathGodMaster : HumanPowerMaster
    {
        public override int Rank { get { return 5; } }
        public override string NameKey { get { return "death_god_name"; } }
        public override string ChronicleKey { get { return "chronicle_death_god_defeated"; } }

        protected override bool HasAura { get { return true; } }
        protected override Color AuraTint { get { return new Color(0.2f, 0.25f, 0.45f, 0.75f); } }
        protected override float AuraIntensity { get { return 0.30f; } }

        /// <summary>
        /// Shared scratch space for the slash's overlap query; with 16 slots, colliders found
        /// beyond the sixteenth are not seen.
        /// </summary>
        private readonly Collider[] _hitBuffer = new Collider[16];
        private float _nextDeathSlash;
        // Rank-7 techniques from the combat-school library.
        private PRIRONOR.Foundation.Public.Npc.INpcTechniqueUser _techniques;

        protected override void Awake()
        {
            base.Awake();
            // Only a Humanoid body gets the technique layer. Otherwise, or if PowerArsenal.Attach
            // returns null, _techniques stays null and the blink slash is his only attack here.
            if (Character is Humanoid humanoid)
            {
                // Restricted to school set 6.
                _techniques = PowerArsenal.Attach(humanoid, 6);
            }
        }

        protected override void OnDestroy()
        {
            // The technique layer is disposed before base teardown, and the reference is dropped
            // so it is not used again.
            _techniques?.Dispose();
            _techniques = null;
            base.OnDestroy();
        }

        public override void OnCombatTick(Character target, float dt)
        {
            if (target == null || target.IsDead() || Character == null || Character.IsDead()) return;
            OrstedAuraApi.Publish(Character, true); // mark him Orsted's for the whole realm
            // A technique cast this tick takes the place of the slash.
            if (_techniques != null && _techniques.Tick(target, PowerArsenal.GodRank, dt)) return;

            // Otherwise he blinks in beside a target at middle range and cuts.
            float now = Time.time;
            float d = Vector3.Distance(transform.position, target.transform.position);
            // The slash needs a gap strictly between 2.5 and 10 m and a spent cooldown: at 6 m
            // with the cooldown over he blinks, but at 2 m or 12 m he does not.
            if (d > 2.5f && d < 10f && now >= _nextDeathSlash)
            {
                // The next slash is scheduled before the blink runs, so 5.5 s pass between
                // slashes.
                _nextDeathSlash = now + 5.5f;
                ExecuteDeathSlash(target);
            }
        }

        private void ExecuteDeathSlash(Character target)
        {
            Vector3 origin = transform.position;
            Vector3 direction = target.transform.position - origin;
            direction.y = 0f;
            direction.Normalize();
            // The landing spot sits 1.5 m short of the target along the flattened line from him to
            // it: going from (0,0,0) toward a target at (8,0,0), he lands at (6.5,0,0).
            Vector3 destination = target.transform.position - direction * 1.5f;
            // When the ground height lookup fails, the landing keeps the target's own height.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(destination, out float h))
                destination.y = h;
            transform.position = destination;

            PowerVfx.Wave(destination + Vector3.up * 0.5f, 3.5f, false);
            PowerStrikes.Swing(Character, target);
            int count = Physics.OverlapSphereNonAlloc(destination, 3.2f, _hitBuffer);
            var struck = new HashSet<Character>();
            for (int i = 0; i < count; i++)
            {
                var hit = _hitBuffer[i] != null ? _hitBuffer[i].GetComponentInParent<Character>() : null;
                // Each slot is cleared as it is read, so the shared buffer holds no references
                // between slashes.
                _hitBuffer[i] = null;
                // The slash skips himself, the dead and non-enemies. A character with several
                // colliders in range is hit only once.
                if (hit == null || hit == Character || hit.IsDead() || !BaseAI.IsEnemy(Character, hit) || !struck.Add(hit)) continue;
                var data = new HitData
                {
                    m_point = hit.GetCenterPoint(),
                    m_dir = direction,
                    m_pushForce = 80f,
                    m_staggerMultiplier = 2.2f,
                    m_damage = { m_slash = 120f, m_pierce = 40f }
                };
                data.SetAttacker(Character);
                hit.Damage(data);
            }
        }
    }
}
