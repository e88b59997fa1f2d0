/*
 * Shares Still Edge visuals with peers through Valheim's routed RPC system. The caster sends the
 * ring's radius and duration, or a counter position, keyed by its ZDOID, and each receiver finds
 * that player and plays StillEdgeVisual locally. With no router or no ZDOID, the visual plays
 * directly on this client. Handlers are registered from a Game.Start postfix, once per router
 * instance.
 */
using HarmonyLib;
using PRIRONOR.Weapons.Techniques.Rules;
using PRIRONOR.Weapons.Runtime;
using UnityEngine;

namespace PRIRONOR.Weapons.Techniques.Runtime
{
    internal static class StillEdgeVfxRpc
    {
        private const string DomainRpc = "MT_Sword_StillEdgeDomain_v1";
        private const string CounterRpc = "MT_Sword_StillEdgeCounter_v1";
        /// <summary>
        /// The router the handlers were registered on, so a new ZRoutedRpc instance gets registered
        /// again while repeat calls on the same one do nothing.
        /// </summary>
        private static ZRoutedRpc _registeredRouter;

        internal static void Register()
        {
            var router = ZRoutedRpc.instance;
            if (router == null || ReferenceEquals(router, _registeredRouter))
            {
                return;
            }
            router.Register<ZDOID, float, float>(DomainRpc, OnDomain);
            router.Register<ZDOID, Vector3>(CounterRpc, OnCounter);
            _registeredRouter = router;
        }

        internal static void BroadcastDomain(Player player, float radius, float duration)
        {
            if (player == null)
            {
                return;
            }
            var router = ZRoutedRpc.instance;
            ZDOID id = player.GetZDOID();
            if (router == null || id.IsNone())
            {
                StillEdgeVisual.Show(player, radius, duration);
                return;
            }
            SwordProfiler.CountRpc();
            // Target 0 addresses all peers.
            router.InvokeRoutedRPC(0, DomainRpc, id, radius, duration);
        }

        internal static void BroadcastCounter(Player player, Vector3 target)
        {
            if (player == null)
            {
                return;
            }
            var router = ZRoutedRpc.instance;
            ZDOID id = player.GetZDOID();
            if (router == null || id.IsNone())
            {
                StillEdgeVisual.Counter(player, target);
                return;
            }
            SwordProfiler.CountRpc();
            router.InvokeRoutedRPC(0, CounterRpc, id, target);
        }

        private static Player Find(ZDOID id)
        {
            if (ZNetScene.instance == null)
            {
                return null;
            }
            var o = ZNetScene.instance.FindInstance(id);
            return o != null ? o.GetComponent<Player>() : null;
        }

        /// <summary>
        /// Rejects NaN, a non-positive radius and a negative duration. It clamps the radius to the
        /// rank-10 value and the duration to 110% of the rank-10 duration, and ignores ids that
        /// resolve to no player.
        /// </summary>
        private static void OnDomain(long sender, ZDOID id, float radius, float duration)
        {
            if (float.IsNaN(radius) || float.IsNaN(duration) || radius <= 0f || duration < 0f)
            {
                return;
            }
            var player = Find(id);
            if (player != null)
            {
                StillEdgeVisual.Show(player,
                    Mathf.Min(radius, StillEdgeRules.Radius(10)),
                    Mathf.Min(duration, StillEdgeRules.Duration(10) * 1.1f));
            }
        }

        /// <summary>
        /// NaN positions and ids that resolve to no player are ignored.
        /// </summary>
        private static void OnCounter(long sender, ZDOID id, Vector3 target)
        {
            if (float.IsNaN(target.x) || float.IsNaN(target.y) || float.IsNaN(target.z))
            {
                return;
            }
            var player = Find(id);
            if (player != null)
            {
                StillEdgeVisual.Counter(player, target);
            }
        }
    }

    /// <summary>
    /// Runs Register after each Game.Start so the handlers exist on the current router.
    /// </summary>
    [HarmonyPatch(typeof(Game), "Start")]
    internal static class StillEdgeVfxRegistrationPatch
    {
        private static void Postfix() => StillEdgeVfxRpc.Register();
    }
}
