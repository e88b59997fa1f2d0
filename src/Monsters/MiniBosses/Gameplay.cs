/*
 * Harmony hooks that tie mini bosses into the game's combat, naming, death and player progression.
 * The damage prefix raises hits dealt by bosses and caps heavy hits taken by players. The death
 * prefix keeps the dying boss in a static field, which the ragdoll postfix reads to give the
 * corpse the boss's scale; a finalizer then clears it. Skill raises and player spawns republish
 * the player's power level.
 */
using System;
using System.IO;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;
using Splatform;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using PRIRONOR.Monsters.Kernel;
using PRIRONOR.Monsters.Localization;

namespace PRIRONOR.Monsters.MiniBosses
{
    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    internal static class MiniBossDamagePatch
    {
        private static void Prefix(Character __instance, HitData hit)
        {
            if (hit == null)
            {
                return;
            }
            var attacker = hit.GetAttacker();
            var boss = MiniBoss.Of(attacker);
            // Damage before any boss bonus, used below as the base for the player cap.
            var before = hit.GetTotalDamage();
            if (boss != null)
            {
                hit.ApplyModifier(MiniBossRules.ExtraDamage(boss.Rank, boss.Level));
            }
            var player = __instance as Player;
            // Only players hit by a boss or by a creature above level 3 are capped, and only for
            // hits with positive damage.
            if (player != null && before > 0f && (boss != null || (attacker != null && attacker.GetLevel() > 3)))
            {
                var original = hit.GetTotalDamage();
                // For attackers above level 1 the star multiplier is divided out, so the cap
                // starts from unstarred damage.
                var after = MiniBossRules.CappedDamage(
                    (attacker != null && attacker.GetLevel() > 1) ? before / MiniBossRules.StarDamage(attacker.GetLevel()) : before,
                    original,
                    player.GetMaxHealth());
                // The hit can only shrink: with an original of 100 and a cap of 60, every damage
                // type is scaled by 0.6.
                if (after < original)
                {
                    hit.m_damage.Modify(after / original);
                }
            }
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.GetHoverName))]
    internal static class MiniBossNamePatch
    {
        private static void Postfix(Character __instance, ref string __result)
        {
            var boss = MiniBoss.Of(__instance);
            if (boss != null)
            {
                __result = boss.CachedName(__result);
            }
        }
    }

    [HarmonyPatch(typeof(Character), "OnDeath")]
    internal static class MiniBossDeathPatch
    {
        internal static MiniBoss Dying;
        /// <summary>
        /// Dying is set only while OnDeath runs, so code reached from it, such as the ragdoll setup
        /// below, can find the boss.
        /// </summary>
        private static void Prefix(Character __instance) { Dying = MiniBoss.Of(__instance); Dying?.OnDeath(); }
        /// <summary>
        /// Harmony runs finalizers even when the original throws, so Dying never outlives the call.
        /// </summary>
        private static void Finalizer() { Dying = null; }
    }

    [HarmonyPatch(typeof(Ragdoll), nameof(Ragdoll.Setup))]
    internal static class MiniBossRagdollScalePatch
    {
        private static void Postfix(Ragdoll __instance)
        {
            var boss = MiniBossDeathPatch.Dying;
            if (boss == null || __instance == null || boss.AppliedScale == Vector3.zero)
            {
                return;
            }
            __instance.transform.localScale = boss.AppliedScale;
            var view = __instance.GetComponent<ZNetView>();
            if (view != null && view.IsValid())
            {
                // Writing the scale to the ragdoll's ZDO passes it to other clients.
                view.GetZDO().Set("scale", boss.AppliedScale);
            }
        }
    }

    [HarmonyPatch(typeof(Character), "ApplyDamage")]
    internal static class MiniBossHitSoundPatch
    {
        private static void Postfix(Character __instance, HitData hit, bool triggerEffects)
        {
            if (!triggerEffects || hit == null)
            {
                return;
            }
            var boss = MiniBoss.Of(__instance);
            if (boss == null || hit.m_damage.GetTotalPhysicalDamage() <= 0f)
            {
                return;
            }
            var damage = hit.GetTotalDamage();
            // Effects are replayed only when the hit is above a tenth of the boss's max health
            // without its bonus and at most a tenth of its current max; base 200 and boosted 1000
            // give a window above 20 and up to 100.
            if (damage <= boss.BaseMaxHealth / 10f || damage > __instance.GetMaxHealth() / 10f)
            {
                return;
            }
            __instance.m_hitEffects.Create(hit.m_point, Quaternion.identity, __instance.transform, 1f, -1, __instance.GetZDOID());
        }
    }

    [HarmonyPatch(typeof(Skills), nameof(Skills.RaiseSkill))]
    internal static class PowerLevelPublisher
    {
        private static void Postfix(Skills __instance) { Publish(__instance != null ? __instance.GetComponent<Player>() : null); }

        internal static void Publish(Player p)
        {
            Shared.Progression.EncounterPower.Publish(p, MiniBoss.ZPlayerLevel);
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
    internal static class PowerLevelOnSpawn
    {
        private static void Postfix(Player __instance) { PowerLevelPublisher.Publish(__instance); }
    }
}
