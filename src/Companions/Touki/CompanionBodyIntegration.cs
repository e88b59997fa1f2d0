/*
 * Ties companion NPCs into the Touki system. Enabling applies this assembly's Harmony patches,
 * registers the class as NPC body provider, adds a personal incoming-hit defense and attaches
 * presentation to configured profiles of body rank 5 or more. Disabling undoes each step and
 * clears the mantle driver before the provider lease goes. Health bonuses come from a rank-derived
 * body level plus the NPC's Touki level, and the combat code weakens hits on, and strengthens
 * physical hits from, non-player NPCs of martial rank 7 or more.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using PRIRONOR.Companions.Public;
using PRIRONOR.Foundation.Public.Combat;
using PRIRONOR.Foundation.Public.Kernel;
using PRIRONOR.Foundation.Public.Npc;
using PRIRONOR.Touki.Public;
using PRIRONOR.Touki.Resources;
using UnityEngine;

namespace PRIRONOR.Companions.Touki
{
    [BepInPlugin("elriren.mt.companions.touki", "MT Companions Touki", "0.2.7")]
    [BepInDependency("elriren.mt.touki", "0.2.91")]
    [BepInDependency("elriren.mt.companions", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class CompanionBodyIntegration : BaseUnityPlugin, INpcBodyProvider
    {
        IDisposable _lease;
        IDisposable _defenseLease;
        Harmony _harmony;
        readonly CompanionMantleDriver _mantle = new CompanionMantleDriver();

        void OnEnable()
        {
            _harmony = new Harmony("elriren.mt.companions.touki.combat");
            ModulePatches.Apply(_harmony, typeof(CompanionBodyIntegration).Assembly, "MT.Companions.Touki");

            _lease = NpcBodyApi.Register(this);
            _defenseLease = IncomingHitDefense.RegisterPersonal(100, NpcToukiCombatPatch.ResolveDefense);

            // Presentation for actors that already configured a profile: the initial pass
            // over Active attaches them, later ones arrive through Configured.
            NpcCombatProfile.Configured += AttachPresentation;
            IReadOnlyList<NpcCombatProfile> active = NpcCombatProfile.Active;
            for (int i = 0; i < active.Count; i++)
            {
                AttachPresentation(active[i]);
            }
        }

        void OnDisable()
        {
            // Unsubscribed first so that no profile configured during teardown gets new
            // presentation.
            NpcCombatProfile.Configured -= AttachPresentation;
            _defenseLease?.Dispose();
            _defenseLease = null;
            _mantle.Clear();
            _lease?.Dispose();
            _lease = null;
            _harmony?.UnpatchSelf();
            _harmony = null;
        }

        static void AttachPresentation(NpcCombatProfile profile)
        {
            if (profile.BodyRank >= 5)
            {
                NpcToukiPresentation.Attach(profile.Actor);
            }
        }

        void Update() { _mantle.Update(); }
        public float ExtraMaxHealth(Character npc, int rank)
        {
            int level = ToukiBodyApi.NpcToukiLevel(npc);
            // The flag tells the formula whether the NPC has any positive Touki level at all.
            return ToukiBodyApi.MaxHealthBonus(BodyLevel(rank), level > 0, level);
        }
        public float HealthRegenBonus(Character npc, int rank)
        {
            int level = ToukiBodyApi.NpcToukiLevel(npc);
            return ToukiBodyApi.HealthRegenBonus(BodyLevel(rank), level > 0, level);
        }
        /// <summary>
        /// Rank is capped at 6, so ranks 0 to 6 give 15, 29, ... up to 99 (rank 2 gives 43), and
        /// the 99 cap never binds; any negative rank falls back to 40.
        /// </summary>
        public static float BodyLevel(int rank)
        {
            return rank >= 0 ? Math.Min(99f, 15f + 14f * Math.Min(6, rank)) : 40f;
        }
    }

    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class NpcToukiCombatPatch
    {
        internal static void ResolveDefense(Character __instance, HitData hit)
        {
            // Zero-damage hits, and characters this instance does not own, are left untouched.
            if (hit == null || hit.GetTotalDamage() <= 0f || !__instance.IsOwner()) { return; }

            // For non-player targets of martial rank 7 or more, physical damage drops by 30% and
            // elemental and spirit damage by 35%.
            if (!__instance.IsPlayer() && NpcCombatProfile.MartialRankOf(__instance) >= 7)
            {
                hit.m_damage.m_blunt *= .70f;
                hit.m_damage.m_slash *= .70f;
                hit.m_damage.m_pierce *= .70f;
                hit.m_damage.m_fire *= .65f;
                hit.m_damage.m_frost *= .65f;
                hit.m_damage.m_lightning *= .65f;
                hit.m_damage.m_poison *= .65f;
                hit.m_damage.m_spirit *= .65f;
            }
        }

        /// <summary>
        /// Runs before Character.RPC_Damage on the hit character's owner; only the attacker's
        /// martial rank and Touki level decide the boost.
        /// </summary>
        static void Prefix(Character __instance, HitData hit)
        {
            if (hit == null || !__instance.IsOwner()) { return; }
            Character attacker = hit.GetAttacker();
            if (attacker == null || attacker.IsPlayer()
                || NpcCombatProfile.MartialRankOf(attacker) < 7) { return; }

            int level = ToukiBodyApi.NpcToukiLevel(attacker);
            if (level <= 0) { return; }

            // Level 4 gives 1.25 + 0.2 = 1.45, a 45% boost to blunt, slash and pierce only.
            float premium = 1.25f + level * .05f;
            hit.m_damage.m_blunt *= premium;
            hit.m_damage.m_slash *= premium;
            hit.m_damage.m_pierce *= premium;
        }
    }
}
