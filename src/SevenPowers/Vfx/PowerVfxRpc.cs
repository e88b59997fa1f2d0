/*
 * Carries power visuals between peers over one routed RPC. Send draws locally and then broadcasts
 * a packet, and OnVfx redraws it on other peers within 120 m of their local player. A Harmony
 * postfix on Game.Start registers the handler and begins the power location session.
 */
using HarmonyLib;
using UnityEngine;

namespace PRIRONOR.SevenPowers.Vfx
{
    // One RPC endpoint: the sender draws locally and broadcasts; receivers draw what is near their player.
    internal static class PowerVfxRpc
    {
        private const string RpcName = "MT_SevenPowers_Vfx_v2";
        private const float DrawRange = 120f;
        private static ZRoutedRpc _registeredRouter;
        private static readonly ZPackage Outgoing = new ZPackage();

        internal static void Register()
        {
            var router = ZRoutedRpc.instance;
            if (router == null || router == _registeredRouter) return;
            // Registering once per router instance avoids duplicate handlers, yet still registers
            // again when a new router appears.
            router.Register<ZPackage>(RpcName, OnVfx); _registeredRouter = router;
        }

        internal static void Send(PowerVfxKind kind, Vector3 a, Vector3 b, Quaternion rotation, float x, float seconds)
        {
            PowerVfx.Draw(kind, a, b, rotation, x, seconds);
            var router = ZRoutedRpc.instance;
            if (router == null || ZNet.instance == null) return;
            // The shared package is cleared on every send, and the write order must match the read
            // order in OnVfx.
            Outgoing.Clear(); Outgoing.Write((int)kind); Outgoing.Write(a); Outgoing.Write(b);
            Outgoing.Write(rotation); Outgoing.Write(x); Outgoing.Write(seconds);
            router.InvokeRoutedRPC(0L, RpcName, Outgoing);
        }

        private static void OnVfx(long sender, ZPackage package)
        {
            // The sender already drew its own effect in Send, so its echo is ignored.
            if (package == null || (ZNet.instance != null && sender == ZNet.GetUID())) return;
            var kind = (PowerVfxKind)package.ReadInt();
            var a = package.ReadVector3(); var b = package.ReadVector3();
            var rotation = package.ReadQuaternion(); var x = package.ReadSingle();
            float seconds = Mathf.Clamp(package.ReadSingle(), 0f, 30f);
            var local = Player.m_localPlayer; // Only draw effects near the local player.
            // With no local player the range test is skipped and the effect is always drawn.
            if (local != null && (local.transform.position - a).sqrMagnitude > DrawRange * DrawRange) return;
            PowerVfx.Draw(kind, a, b, rotation, x, seconds);
        }
    }

    [HarmonyPatch(typeof(Game), "Start")] internal static class PowerVfxRegistrationPatch
    {
        private static void Postfix()
        {
            PowerVfxRpc.Register();
            Monument.PowerLocationMap.BeginSession();
        }
    }
}
