/*
 * Plays the axe breach visual locally and relays it to other clients over a routed RPC. Receivers
 * drop their own echo, non-finite points and any point more than 80 units from the local player. A
 * Harmony postfix on Game.Start calls Register.
 */
using HarmonyLib;
using UnityEngine;
using PRIRONOR.Weapons.Presentation;

namespace PRIRONOR.Weapons.Tactical
{
    internal static class AxeBreachVfxRpc
    {
        private const string RpcName = "MT_Weapons_AxeBreachVfx_v1";
        /// <summary>
        /// Holds the router instance the handler was registered on, so a repeat call on the same
        /// instance is skipped while a new instance is registered again.
        /// </summary>
        private static ZRoutedRpc _registered;

        internal static void Register()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null || rpc == _registered)
                return;
            rpc.Register<Vector3, Vector3>(RpcName, Receive);
            _registered = rpc;
        }

        internal static void Send(Vector3 point, Vector3 direction)
        {
            AxeArtFx.Breach(point, direction);
            if (ZRoutedRpc.instance == null)
                return;
            Runtime.SwordProfiler.CountRpc();
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcName, point, direction);
        }

        private static void Receive(long sender, Vector3 point, Vector3 direction)
        {
            // The sender already played the effect inside Send, so its own copy of the message is
            // ignored.
            if (ZNet.instance != null && sender == ZNet.GetUID())
                return;
            // Summing the components lets one check catch a NaN or infinity in any axis.
            if (float.IsNaN(point.x + point.y + point.z) || float.IsInfinity(point.x + point.y + point.z))
                return;
            Player local = Player.m_localPlayer;
            // Compared squared against 6400, which is 80 units, to avoid a square root.
            if (local == null || (local.transform.position - point).sqrMagnitude > 80f * 80f)
                return;
            AxeArtFx.Breach(point, direction);
        }
    }

    [HarmonyPatch(typeof(Game), "Start")]
    internal static class AxeBreachVfxRegistrationPatch
    {
        private static void Postfix()
        {
            AxeBreachVfxRpc.Register();
        }
    }
}
