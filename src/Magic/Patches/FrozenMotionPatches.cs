/*
 * Ties the freeze, gravity grasp, ice lance root, chronosphere and ice stasis effects into native
 * character movement, AI, attacks and damage. Character.Awake postfixes attach the per-character
 * components these effects read, and fixed-update hooks tick or drive them. StartAttack, UpdateAI,
 * CanMove, jump and walk hooks veto or zero actions while a character is held, frozen or rooted.
 * Damage hooks let stasis absorb hits unless they carry fire. Static values such as
 * GravityGraspAuthority.Active, IceStasisState.Count and ChronosphereRpc.HasFields gate the
 * per-frame work, so characters skip component lookups while no effect is live.
 */
using System.Collections.Generic;
using HarmonyLib;
using PRIRONOR.Magic.Execution;
using PRIRONOR.Magic.Execution.Net;
using UnityEngine;

namespace PRIRONOR.Magic.Patches
{
    [HarmonyPatch(typeof(Character), "Awake")]
    internal static class FrozenImpactRegistration
    {
        private static void Postfix(Character __instance)
        {
            // Checking first keeps at most one component of each kind on the object.
            if (__instance.GetComponent<FrozenImpactAuthority>() == null)
                __instance.gameObject.AddComponent<FrozenImpactAuthority>();
            if (__instance.GetComponent<IceBodyState>() == null)
                __instance.gameObject.AddComponent<IceBodyState>();
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
    internal static class FrozenAttackPatch
    {
        private static bool Prefix(Humanoid __instance, ref bool __result)
        {
            // Returning false skips the native attack, and setting __result to false tells callers
            // that no attack started.
            if (!IceBodyState.Frozen(__instance)) return true;
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(Character), "Awake")]
    internal static class GravityGraspRegistrationPatch
    {
        private static void Postfix(Character __instance)
        {
            if (__instance.GetComponent<GravityGraspAuthority>() == null)
                __instance.gameObject.AddComponent<GravityGraspAuthority>();
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.CustomFixedUpdate))]
    internal static class GravityGraspDrivePatch
    {
        private static void Postfix(Character __instance, float dt)
        {
            // While Active is zero, no character pays for the GetComponent lookup.
            if (GravityGraspAuthority.Active > 0)
                __instance.GetComponent<GravityGraspAuthority>()?.Drive(dt);
        }
    }

    [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
    internal static class GravityGraspAiPatch
    {
        private static bool Prefix(MonsterAI __instance, ref float dt)
        {
            Character actor = __instance.GetComponent<Character>();
            // The scaled dt passed by ref is the delta that native UpdateAI receives whenever this
            // prefix lets it run.
            dt *= ChronosphereRpc.TimeScale(actor);
            // The AI is skipped while a chronosphere or ice stasis holds the actor, or while its
            // grasp authority is controlling it. Comparing with != true treats a missing component
            // as not controlling.
            return !ChronosphereRpc.Holds(actor) && !IceStasisState.Holds(actor) &&
                   (GravityGraspAuthority.Active == 0 ||
                    __instance.GetComponent<GravityGraspAuthority>()?.Controlling != true);
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
    internal static class GravityGraspAttackPatch
    {
        private static bool Prefix(Humanoid __instance)
        {
            // Uses the same hold checks as the AI patch. Unlike FrozenAttackPatch, this prefix
            // does not set __result when it skips the attack.
            return !ChronosphereRpc.Holds(__instance) && !IceStasisState.Holds(__instance) &&
                   (GravityGraspAuthority.Active == 0 ||
                    __instance.GetComponent<GravityGraspAuthority>()?.Controlling != true);
        }
    }

    [HarmonyPatch(typeof(Character), "Awake")]
    internal static class GravityRepulsionRegistration
    {
        private static void Postfix(Character __instance)
        {
            if (__instance.GetComponent<GravityRepulsionAuthority>() == null)
                __instance.gameObject.AddComponent<GravityRepulsionAuthority>();
        }
    }

    [HarmonyPatch(typeof(Character), "UpdateMotion")]
    internal static class IceLanceMotionPatch
    {
        private static void Postfix(Character __instance)
        {
            // Runs only on the owning client and after native UpdateMotion, so the root overrides
            // the motion that was just computed.
            if (__instance.IsOwner() && IceLanceStatusEffect.Rooted(__instance.GetSEMan()))
                __instance.StopMovementXZ();
        }
    }

    [HarmonyPatch(typeof(SEMan), nameof(SEMan.ApplyStatusEffectJumpMods))]
    internal static class IceLanceJumpPatch
    {
        private static void Postfix(SEMan __instance, ref Vector3 jump)
        {
            // A rooted character's jump becomes zero, whatever earlier modifiers added to it.
            if (IceLanceStatusEffect.Rooted(__instance)) jump = Vector3.zero;
        }
    }

    [HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyWalkVelocity))]
    internal static class IceLanceWalkPatch
    {
        private static void Postfix(SEMan __instance, ref Vector3 vel)
        {
            if (!IceLanceStatusEffect.Rooted(__instance)) return;
            // Only the horizontal components are cleared, and vel.y is left as it is.
            vel.x = 0f;
            vel.z = 0f;
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.CanMove))]
    internal static class FrozenMovementPatch
    {
        private static void Postfix(Character __instance, ref bool __result)
        {
            // A false result is kept as it is; this patch can only forbid movement, never allow
            // it.
            if (!__result) return;
            // AnyLive is checked before Rooted, so the status lookup is skipped while no ice lance
            // effect exists.
            if (ChronosphereRpc.Holds(__instance) || IceBodyState.Frozen(__instance) ||
                (IceLanceStatusEffect.AnyLive &&
                 IceLanceStatusEffect.Rooted(__instance.GetSEMan())))
                __result = false;
        }
    }

    [HarmonyPatch]
    internal static class FrozenAttackEventPatch
    {
        /// <summary>
        /// Accessor for Attack's private m_character, built once so that each call reads the
        /// attacker without a reflection lookup.
        /// </summary>
        private static readonly AccessTools.FieldRef<Attack, Humanoid> Actor =
            AccessTools.FieldRefAccess<Attack, Humanoid>("m_character");

        /// <summary>
        /// One prefix patches all three methods. An attack that began before the character was held
        /// still has its trigger cancelled at these points.
        /// </summary>
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(Attack), nameof(Attack.DoMeleeAttack));
            yield return AccessTools.Method(typeof(Attack), nameof(Attack.DoAreaAttack));
            yield return AccessTools.Method(typeof(Attack), nameof(Attack.ProjectileAttackTriggered));
        }

        /// <summary>
        /// Priority.First runs this before other prefixes on these methods, so a held attacker's
        /// trigger is refused first.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(Attack __instance)
        {
            Humanoid attacker = Actor(__instance);
            return !ChronosphereRpc.Holds(attacker) && !IceBodyState.Frozen(attacker);
        }
    }

    [HarmonyPatch(typeof(Character), "Awake")]
    internal static class IceStasisRegistration
    {
        private static void Postfix(Character __instance)
        {
            // The chronosphere components are attached through ChronosphereRpc, and the stasis RPC
            // component is added here only when it is missing.
            ChronosphereRpc.Attach(__instance);
            if (__instance.GetComponent<IceStasisRpc>() == null)
                __instance.gameObject.AddComponent<IceStasisRpc>();
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.CustomFixedUpdate))]
    internal static class IceStasisLifecycle
    {
        private static void Prefix(Character __instance)
        {
            // Count and HasFields gate the lookups, and the ticks run before the native fixed
            // update.
            if (IceStasisState.Count > 0)
                __instance.GetComponent<IceStasisState>()?.Tick();
            if (ChronosphereRpc.HasFields)
                __instance.GetComponent<CharacterSuspension>()?.Tick();
        }
    }

    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class IceStasisDamage
    {
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(Character __instance, HitData hit)
        {
            // A character that is not in stasis takes damage normally.
            if (!IceStasisState.Holds(__instance)) return true;
            // Any fire damage breaks stasis and lets the whole hit through, not only its fire
            // part; for example, 5 fire plus 20 slash melts the ice and passes all of it on to the
            // native handler.
            if (hit != null && hit.m_damage.m_fire > 0f)
            {
                __instance.GetComponent<IceStasisState>()?.Melt();
                return true;
            }
            // While a character is in stasis, hits without fire are dropped entirely.
            return false;
        }
    }

    [HarmonyPatch(typeof(Character), "ApplyDamage")]
    internal static class IceStasisDamageOverTime
    {
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(Character __instance, HitData hit)
        {
            // Applies the same rule as IceStasisDamage, so damage that arrives through ApplyDamage
            // also respects stasis.
            if (!IceStasisState.Holds(__instance)) return true;
            if (hit != null && hit.m_damage.m_fire > 0f)
            {
                __instance.GetComponent<IceStasisState>()?.Melt();
                return true;
            }
            return false;
        }
    }
}
