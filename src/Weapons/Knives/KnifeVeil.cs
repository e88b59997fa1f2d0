/*
 * Makes veiled or concealed actors silent and hidden from AI. While KnifeVeilNetwork reports time
 * remaining on a character, its footsteps are skipped and audio from effects spawned under it, or
 * for EffectActor, is muted. Separately, ActorConcealment checks make BaseAI sight and hearing
 * fail, stop MonsterAI from acquiring or keeping a hidden target, and make an AI whose own body is
 * hidden drop its target. KnifeVeilPerception keeps the AI-to-body map those checks rely on,
 * filled by Register and emptied by Remove.
 */
using System.Collections.Generic;
using HarmonyLib;
using PRIRONOR.Foundation.Public.Npc;
using PRIRONOR.Weapons.Kernel;
using PRIRONOR.Weapons.Presentation;
using PRIRONOR.Weapons.Progression;
using PRIRONOR.Weapons.Runtime;
using PRIRONOR.Weapons.Talents;
using UnityEngine;

namespace PRIRONOR.Weapons.Knives
{
    internal static class KnifeVeilSilence
    {
        /// <summary>
        /// Consulted only for effects created without a parent transform.
        /// </summary>
        internal static Character EffectActor;

        internal static bool Veiled(Character character)
        {
            return KnifeVeilNetwork.Remaining(character) > 0f;
        }

        internal static bool AtVeiledActor(Vector3 position, Transform parent)
        {
            // With a parent, the veil check uses the nearest Character above that parent and
            // ignores EffectActor.
            if ((Object)parent != (Object)null) return Veiled(parent.GetComponentInParent<Character>());
            return (Object)EffectActor != (Object)null && Veiled(EffectActor);
        }

        internal static void Mute(GameObject[] created)
        {
            if (created == null) return;
            for (int i = 0; i < created.Length; i++)
            {
                if ((Object)created[i] == (Object)null) continue;
                // The shared list is filled with audio sources, including those on inactive
                // children, and is cleared after each object so entries never carry over.
                created[i].GetComponentsInChildren(true, Sources);
                for (int j = 0; j < Sources.Count; j++) Sources[j].mute = true;
                Sources.Clear();
            }
        }

        readonly static List<AudioSource> Sources = new List<AudioSource>(4);
    }

    [HarmonyPatch(typeof(FootStep), "DoEffect")]
    internal static class KnifeVeilFootstepPatch
    {
        readonly static AccessTools.FieldRef<FootStep, Character> Owner = AccessTools.FieldRefAccess<FootStep, Character>("m_character");

        static bool Prefix(FootStep __instance)
        {
            // Returning false skips the original, so a veiled character makes no footstep effect
            // at all.
            return !KnifeVeilSilence.Veiled(Owner(__instance));
        }
    }

    [HarmonyPatch(typeof(EffectList), nameof(EffectList.Create))]
    internal static class KnifeVeilEffectSoundPatch
    {
        static void Postfix(Vector3 basePos, Transform baseParent, GameObject[] __result)
        {
            if (__result == null || __result.Length == 0) return;
            // Muting happens after creation, so the effect still spawns but its audio sources are
            // silent.
            if (KnifeVeilSilence.AtVeiledActor(basePos, baseParent)) KnifeVeilSilence.Mute(__result);
        }
    }

    internal static class KnifeVeilPerception
    {
        internal static void Register(Character body)
        {
            BaseAI ai = body.GetBaseAI();
            // The map is keyed by AI, so registering again replaces the body; characters without a
            // BaseAI are not recorded.
            if ((Object)ai != (Object)null) Bodies[ai] = body;
        }

        internal static void Remove(Character body)
        {
            BaseAI ai = (Object)body != (Object)null ? body.GetBaseAI() : null;
            if ((Object)ai != (Object)null) Bodies.Remove(ai);
        }

        internal static bool Hidden(BaseAI ai)
        {
            // True when the AI's own body is concealed, which other patches use to stop that AI
            // from targeting anything.
            return (Object)ai != (Object)null && Bodies.TryGetValue(ai, out Character actor) && ActorConcealment.IsHidden(actor);
        }

        /// <summary>
        /// For each locally owned monster AI, the concealed body's own AI clears its target
        /// outright, while other monsters clear their target only if it is this body. Alert state
        /// is kept in both cases.
        /// </summary>
        internal static void Concealed(Character body)
        {
            IReadOnlyList<Character> actors = SwordQuery.All;
            for (int i = 0; i < actors.Count; i++)
                if ((Object)actors[i] != (Object)null && actors[i].IsOwner() && actors[i].GetBaseAI() is MonsterAI ai)
                {
                    if ((Object)actors[i] == (Object)body) NpcTargetRequests.Clear(ai, NpcAlertChange.Keep, false);
                    else NpcTargetRequests.ClearIf(ai, body, NpcAlertChange.Keep);
                }
        }

        internal static void CheckTarget(MonsterAI ai)
        {
            // Only the client that owns the AI's body acts, and unregistered AIs are ignored.
            if ((Object)ai == (Object)null || !Bodies.TryGetValue(ai, out Character owner) || !owner.IsOwner()) return;
            Character target = Target(ai);
            if (ActorConcealment.IsHidden(target) || ActorConcealment.IsHidden(owner)) NpcTargetRequests.Clear(ai, NpcAlertChange.Keep, false);
        }

        readonly static AccessTools.FieldRef<MonsterAI, Character> Target = ValheimAi.TargetCreature;
        readonly static Dictionary<BaseAI, Character> Bodies = new Dictionary<BaseAI, Character>();
    }

    [HarmonyPatch]
    internal static class KnifeVeilSensePatch
    {
        static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            // Patches every public static or instance BaseAI method named CanSeeTarget or
            // CanHearTarget that has a Character parameter named target. The name must match
            // because the prefix receives that argument by name.
            foreach (System.Reflection.MethodInfo method in typeof(BaseAI).GetMethods(System.Reflection.BindingFlags.Public |
                System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Instance))
            {
                if (method.Name != "CanSeeTarget" && method.Name != "CanHearTarget") continue;
                System.Reflection.ParameterInfo[] parameters = method.GetParameters();
                for (int i = 0; i < parameters.Length; i++)
                    if (parameters[i].ParameterType == typeof(Character) && parameters[i].Name == "target")
                    { yield return method; break; }
            }
        }

        static bool Prefix(Character target, ref bool __result)
        {
            // For a hidden target the result is forced to false and the original check is skipped.
            if (!ActorConcealment.IsHidden(target)) return true;
            __result = false;
            return false;
        }
    }

    internal sealed class KnifeVeilTargetRule : INpcTargetRule
    {
        internal const int Order = 20;

        public void Filter(BaseAI __instance, ref Character __result)
        {
            // Clears the chosen target when that target is concealed or when the searching AI's
            // own body is concealed.
            if (ActorConcealment.IsHidden(__result) || KnifeVeilPerception.Hidden(__instance)) __result = null;
        }
    }

    [HarmonyPatch(typeof(MonsterAI), "SetTarget")]
    internal static class KnifeVeilRetargetPatch
    {
        static bool Prefix(MonsterAI __instance, Character attacker)
        {
            // Returning false cancels SetTarget, so being attacked by a hidden actor or while
            // hidden does not retarget the monster.
            return !ActorConcealment.IsHidden(attacker) && !KnifeVeilPerception.Hidden(__instance);
        }
    }

    [HarmonyPatch(typeof(MonsterAI), "UpdateTarget")]
    internal static class KnifeVeilCurrentTargetPatch
    {
        static void Prefix(MonsterAI __instance)
        {
            KnifeVeilPerception.CheckTarget(__instance);
        }

        /// <summary>
        /// Checked again after UpdateTarget because the update may have picked a target. The sense
        /// flags are cleared when no target remains, so callers do not act on a target that was
        /// just dropped.
        /// </summary>
        static void Postfix(MonsterAI __instance, ref bool canHearTarget, ref bool canSeeTarget)
        {
            KnifeVeilPerception.CheckTarget(__instance);
            if (__instance.GetTargetCreature() == (Object)null) canHearTarget = canSeeTarget = false;
        }
    }
}
