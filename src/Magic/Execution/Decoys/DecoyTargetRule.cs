using HarmonyLib;
using PRIRONOR.Foundation.Npc;
using PRIRONOR.Foundation.Public.Npc;
using UnityEngine;
namespace PRIRONOR.Magic.Execution.Decoys {
    /// <summary>
    /// Decoys are offered to monsters as targets: a vanilla MonsterAI
    /// only picks what it has itself noticed, so a decoy that no enemy
    /// has detected yet would otherwise not be a target.
    ///
    /// Only a decoy that can actually be reached and seen is chosen,
    /// the nearest one within range.
    /// </summary>
    internal sealed class DecoyTargetRule : INpcTargetRule {
        /// <summary>
        /// Position of this rule among the other target rules.
        /// </summary>
        internal const int Order = 10;
        /// <summary>
        /// BaseAI.HavePath is not public, so it is bound once through reflection.
        /// </summary>
        private static readonly System.Func<BaseAI, Vector3, bool> HavePath =
            AccessTools.MethodDelegate<System.Func<BaseAI, Vector3, bool>>(
                AccessTools.Method(typeof(BaseAI), "HavePath"));
        public void Filter(BaseAI __instance, ref Character __result) {
            if (!(__instance is MonsterAI)) return;
            // A monster that is being forced back keeps its target.
            if (NpcArbitratorRegistry.TryGet(__instance.GetInstanceID(), out NpcIntentArbitrator arbitrator)
                && arbitrator.CurrentIntent == NpcIntentKind.ForcedReturn) return;
            Character owner = __instance.GetComponent<Character>();
            // Only the peer that owns the monster changes its target; bosses and tamed creatures
            // keep their own.
            if (owner == null || !owner.IsOwner() || owner.IsBoss() || owner.IsTamed()) return;
            // A squared distance of 100 means 10 m, which matches the radius in
            // DecoyInstance.Eligible.
            float best = 100f;
            for (int index = 0; index < DecoyInstance.Instances.Count; index++) {
                DecoyInstance decoy = DecoyInstance.Instances[index];
                if (decoy == null || !decoy.Eligible(owner)) continue;
                float distance = (decoy.transform.position - owner.transform.position).sqrMagnitude;
                // The cheap distance test comes first, so sight and path checks run only for a
                // closer candidate.
                if (distance >= best) continue;
                if (!__instance.CanSeeTarget(decoy.Body)) continue;
                if (!HavePath(__instance, decoy.transform.position)) continue;
                best = distance;
                __result = decoy.Body;
            }
        }
    }
}
