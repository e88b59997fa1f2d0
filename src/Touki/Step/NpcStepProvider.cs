/*
 * Relays monster step visuals over the network through a component attached to each monster. A
 * Harmony postfix on Character.Start adds the component to non-player characters whose BaseAI is a
 * MonsterAI. The owner calls Broadcast, and each receiving peer's Receive checks the payload, then
 * plays either a ghost trail or a line burst. Disabling or destroying the component ends that
 * actor's active motion in NpcStepRuntime.
 */
using UnityEngine;

namespace PRIRONOR.Touki.Step
{
    /// <summary>Owner-driven movement view and cosmetic RPC receiver.</summary>
    internal sealed class NpcStepView : MonoBehaviour
    {
        const string Rpc = "MT.Touki.NpcStepVisual";
        Character _actor;
        ZNetView _view;
        StepLinesEffect _lines;
        void Awake() { _actor = GetComponent<Character>(); _view = GetComponent<ZNetView>(); }
        /// <summary>
        /// The handler is registered only if the ZNetView is valid at Start, so a view that is
        /// invalid at that moment never handles this RPC.
        /// </summary>
        void Start() { if (_view != null && _view.IsValid()) _view.Register<Vector3, Vector3, bool>(Rpc, Receive); }

        internal void Broadcast(Vector3 from, Vector3 to, bool trail)
        {
            // Only the current owner sends.
            if (_view != null && _view.IsValid() && _view.IsOwner()) _view.InvokeRPC(ZNetView.Everybody, Rpc, from, to, trail);
        }

        void Receive(long sender, Vector3 from, Vector3 to, bool trail)
        {
            // Drops calls that do not come from the ZDO owner, and does nothing on headless
            // instances. Both vectors must be finite, at most 10 m apart (100 = 10²), and the
            // endpoint must lie within 12 m of this actor (144 = 12²).
            if (!isActiveAndEnabled || _actor == null || _actor.IsDead() || _view == null || !_view.IsValid() ||
                sender != _view.GetZDO().GetOwner() || Jotunn.Managers.GUIManager.IsHeadless() ||
                !NpcStepRuntime.Finite(from) || !NpcStepRuntime.Finite(to) || (from - to).sqrMagnitude > 100f ||
                (to - transform.position).sqrMagnitude > 144f) return;
            // A trail comes from EndMotion. Trails shorter than 0.5 m (0.25 = 0.5²) draw nothing.
            // A non-trail call comes from Begin and falls through to the line burst.
            if (trail) { if ((to - from).sqrMagnitude > 0.25f) StepAfterimage.SpawnTrail(_actor, from, to, new Color(1f, 0.8f, 0.3f, 0.24f)); return; }
            // The effect component is found or added on first use and then cached.
            if (_lines == null) _lines = GetComponent<StepLinesEffect>() ?? gameObject.AddComponent<StepLinesEffect>();
            _lines.TriggerStepBurst();
        }
        /// <summary>
        /// Both events clear this actor's entry in NpcStepRuntime, so a disabled or destroyed
        /// monster keeps no pending step.
        /// </summary>
        void OnDisable() { NpcStepRuntime.EndMotion(_actor); }
        void OnDestroy() { NpcStepRuntime.EndMotion(_actor); }
    }

    [HarmonyLib.HarmonyPatch(typeof(Character), "Start")]
    internal static class NpcStepObserverPatch
    {
        static void Postfix(Character __instance)
        {
            // Players and characters whose AI is not a MonsterAI get no view, and Begin refuses
            // any actor without one.
            if (__instance is Player || __instance.GetComponent<BaseAI>() is not MonsterAI) return;
            if (__instance.GetComponent<NpcStepView>() == null) __instance.gameObject.AddComponent<NpcStepView>();
        }
    }
}
