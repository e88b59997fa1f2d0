/*
 * Sends echo lines to all peers and draws them. Send draws the line locally, then broadcasts the
 * definition id, endpoints and pulse. Receive drops the sender's own copy and draws the rest.
 * Drawing looks the id up in two catalogs and hands it to the definition's EchoForm.
 */
using PRIRONOR.Weapons.Presentation;
using PRIRONOR.Weapons.Runtime;
using PRIRONOR.Weapons.Spears;
using UnityEngine;

namespace PRIRONOR.Weapons.WeaponArts
{
    /// Presentation only. A peer owns its own combat; it broadcasts a small
    /// definition id and the line geometry so every peer sees the same lines.
    internal static class EchoVfxRpc
    {
        private const string RpcName = "MT_Weapons_EchoVfx_v1";
        private static ZRoutedRpc _registered;

        internal static void Register()
        {
            var router = ZRoutedRpc.instance;
            // Registration is tied to the router instance, so a new router is registered again and
            // the same router is never registered twice.
            if (router == null || router == _registered)
                return;
            router.Register<string, Vector3, Vector3, int>(RpcName, Receive);
            _registered = router;
        }

        internal static void Send(string id, Vector3 start, Vector3 end, int pulse)
        {
            Play(id, start, end, pulse);
            if (ZRoutedRpc.instance == null)
                return;
            SwordProfiler.CountRpc();
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcName, id, start, end, pulse);
        }

        private static void Receive(long sender, string id, Vector3 start, Vector3 end, int pulse)
        {
            // Send has already drawn the line on the sending peer, so that peer's own copy is
            // ignored here.
            if (ZNet.instance != null && sender == ZNet.GetUID())
                return;
            Play(id, start, end, pulse);
        }

        private static void Play(string id, Vector3 start, Vector3 end, int pulse)
        {
            WeaponArtDefinition d = EchoArtCatalog.Find(id) ?? SpearProjectionMelee.Find(id);
            // Unknown ids, forms other than EchoForm and non-finite endpoints draw nothing.
            if (d?.Form is EchoForm form && Finite(start) && Finite(end))
                form.Play(d, start, end, pulse);
        }

        private static bool Finite(Vector3 v)
        {
            return !float.IsNaN(v.x) && !float.IsInfinity(v.x) &&
                   !float.IsNaN(v.y) && !float.IsInfinity(v.y) &&
                   !float.IsNaN(v.z) && !float.IsInfinity(v.z);
        }
    }
}
