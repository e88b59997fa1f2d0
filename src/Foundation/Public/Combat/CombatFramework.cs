/*
 * Routes mana loss on a replicated character to whichever peer owns that character's network
 * object, so only the owner changes the stat. A requester that owns the target applies the loss
 * directly; otherwise it sends a request RPC to the owner. Registered handlers are tried in
 * registration order until one reports a positive loss. The owner then raises Drained locally and
 * broadcasts the amount, and other peers raise Drained only if the broadcast comes from the
 * current owner. RPC handlers are bound once per ZRoutedRpc instance, both at game start and
 * lazily before sending.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PRIRONOR.Foundation.Public.Combat
{
    /// <summary>
    /// Reliable ownership-routed mana loss for replicated players. Only the owner
    /// performs the stat mutation; the first registered handler reporting a loss wins.
    /// </summary>
    public static class ManaDrain
    {
        private const string RequestRpc = "MT_Foundation_ManaDrain_v1";
        private const string DrainedRpc = "MT_Foundation_ManaDrained_v1";
        private static readonly List<IManaDrainHandler> Handlers = new List<IManaDrainHandler>(2);
        /// <summary>
        /// Remembers which router instance the RPCs were bound to, so a new instance gets them
        /// bound again while the same instance is skipped.
        /// </summary>
        private static ZRoutedRpc _router;

        public static event Action<Character, float> Drained;

        public static IDisposable Register(IManaDrainHandler handler)
        {
            if (handler == null) throw new ArgumentNullException("handler");
            Handlers.Add(handler);
            return new Registration(handler);
        }

        public static void Request(Character target, float fraction)
        {
            if (target == null || target.IsDead()) return;
            if (float.IsNaN(fraction) || fraction <= 0f) return;
            // Requests for null or dead targets, NaN fractions and non-positive fractions are
            // ignored; larger fractions are capped at 1.
            fraction = Mathf.Min(fraction, 1f);

            ZNetView view = target.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) return;
            // Owner-side calls apply immediately without any network round trip.
            if (view.IsOwner()) { Apply(target, fraction); return; }
            if (ZRoutedRpc.instance == null) return;
            EnsureRegistered();
            ZRoutedRpc.instance.InvokeRoutedRPC(
                view.GetZDO().GetOwner(), RequestRpc, target.GetZDOID(), fraction);
        }
        internal static void EnsureRegistered()
        {
            if (ZRoutedRpc.instance == null || _router == ZRoutedRpc.instance) return;
            _router = ZRoutedRpc.instance;
            _router.Register<ZDOID, float>(RequestRpc, ReceiveRequest);
            _router.Register<ZDOID, float>(DrainedRpc, ReceiveDrained);
        }

        private static void Apply(Character target, float fraction)
        {
            float loss = 0f;
            // Stops at the first handler that returns a positive loss. A handler that throws is
            // logged and the next one is tried.
            for (int i = 0; i < Handlers.Count && loss <= 0f; i++)
            {
                try { loss = Handlers[i].Drain(target, fraction); }
                catch (Exception error)
                { Debug.LogWarning("[PRIRONOR.Foundation] Mana drain handler failed: " + error.Message); }
            }
            if (loss <= 0f) return;
            Raise(target, loss);
            if (ZRoutedRpc.instance == null) return;
            EnsureRegistered();
            // Target 0 broadcasts to every peer; ReceiveDrained on the sending peer discards its
            // own echo.
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, DrainedRpc, target.GetZDOID(), loss);
        }
        private static Character Find(ZDOID id)
        {
            GameObject prefab = ZNetScene.instance != null
                ? ZNetScene.instance.FindInstance(id) : null;
            return prefab != null ? prefab.GetComponent<Character>() : null;
        }
        private static void ReceiveRequest(long sender, ZDOID id, float fraction)
        {
            // The fraction is checked again because it arrived over the network. The apply only
            // happens if this peer still owns the target when the request arrives.
            if (float.IsNaN(fraction) || fraction <= 0f || fraction > 1f) return;
            Character target = Find(id);
            ZNetView view = target != null ? target.GetComponent<ZNetView>() : null;
            if (view == null || !view.IsValid() || !view.IsOwner()) return;
            Apply(target, fraction);
        }
        private static void ReceiveDrained(long sender, ZDOID id, float amount)
        {
            if (ZNet.instance == null || sender == ZNet.GetUID()) return;
            if (float.IsNaN(amount) || amount <= 0f) return;
            Character target = Find(id);
            ZNetView view = target != null ? target.GetComponent<ZNetView>() : null;
            // Accepts the notification only from the peer that currently owns the target's object.
            if (view == null || view.GetZDO() == null || view.GetZDO().GetOwner() != sender)
                return;
            Raise(target, amount);
        }
        private static void Raise(Character target, float amount)
        {
            try { if (Drained != null) Drained(target, amount); }
            catch (Exception error)
            { Debug.LogWarning("[PRIRONOR.Foundation] Mana drain listener failed: " + error.Message); }
        }

        private sealed class Registration : IDisposable
        {
            private IManaDrainHandler _handler;
            internal Registration(IManaDrainHandler handler) { _handler = handler; }
            /// <summary>
            /// Safe to call more than once: clearing the handler makes later calls do nothing.
            /// </summary>
            public void Dispose() { if (_handler != null) ManaDrain.Handlers.Remove(_handler); _handler = null; }
        }
    }

    /// <summary>
    /// Binds the RPCs when the game starts, so this peer can receive requests before it ever sends
    /// one.
    /// </summary>
    [HarmonyPatch(typeof(Game), "Start")]
    internal static class ManaDrainRegistrationPatch
    {
        private static void Postfix() { ManaDrain.EnsureRegistered(); }
    }
}
