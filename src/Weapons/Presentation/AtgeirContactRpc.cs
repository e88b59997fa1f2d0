/*
 * Sends weapon contact and path effects to every client, packed into one integer. The low four
 * bits carry the look (0 to 6, from LookFor), and bits 16 and 32 mark an echo or a path. For
 * example, Path with Fire sends 5 | 32 = 37, which Show splits back into look 5 drawn as a path.
 * Each sender draws locally first, then the owner broadcasts. Receivers check the look, skip their
 * own messages, require the sender to own the character and drop effects more than 60 units from
 * the local player.
 */
using HarmonyLib;
using Jotunn.Managers;
using PRIRONOR.Weapons.Presentation;
using PRIRONOR.Weapons.Runtime;
using UnityEngine;

namespace PRIRONOR.Weapons.Presentation
{
    internal static class AtgeirContactRpc
    {
        private const string Rpc = "MT_Weapons_AtgeirContact_v1";
        internal const int Water = 0;
        internal const int Wind = 1;
        internal const int Lightning = 4;
        internal const int Fire = 5;
        internal const int Physical = 6;
        private const int EchoFlag = 16;
        private const int PathFlag = 32;
        private static ZRoutedRpc _router;

        /// <summary>
        /// Coatings 4, 3, 2 and 1 map to fire, lightning, water and wind. Any other value gives
        /// physical.
        /// </summary>
        internal static int LookFor(int coating)
        {
            if (coating == 4) return Fire;
            if (coating == 3) return Lightning;
            if (coating == 2) return Water;
            return coating == Wind ? Wind : Physical;
        }

        internal static void Register()
        {
            if (ZRoutedRpc.instance == null || _router == ZRoutedRpc.instance) return;
            _router = ZRoutedRpc.instance;
            _router.Register<ZDOID, int, Vector3, Vector3>(Rpc, Receive);
        }

        internal static void Contact(Player player, Vector3 point, Vector3 dir, int look)
        {
            Send(player, look, point, dir);
        }

        internal static void Echo(Player player, Vector3 point, Vector3 dir)
        {
            // Echo carries no look bits, so it always shows with look 0, the water value.
            Send(player, EchoFlag, point, dir);
        }

        internal static void Path(Player player, Vector3 from, Vector3 to, int look)
        {
            Send(player, look | PathFlag, from, to);
        }

        private static void Send(Player player, int code, Vector3 a, Vector3 b)
        {
            // A null player returns before anything is drawn or sent.
            if (player == null) return;
            Show(code, a, b);
            if (ZRoutedRpc.instance == null || !player.IsOwner()) return;
            Register();
            SwordProfiler.CountRpc();
            ZRoutedRpc.instance.InvokeRoutedRPC(
                ZRoutedRpc.Everybody, Rpc, player.GetZDOID(), code, a, b);
        }

        private static void Receive(long sender, ZDOID id, int code, Vector3 a, Vector3 b)
        {
            // Codes with look bits above 6 are dropped; flag bits are not checked.
            if (ZNet.instance == null || sender == ZNet.GetUID() || (code & 15) > Physical) return;
            var obj = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
            var view = obj != null ? obj.GetComponent<ZNetView>() : null;
            if (view == null || view.GetZDO() == null || view.GetZDO().GetOwner() != sender) return;
            // 3600 is 60 squared and is compared against the squared distance to point a. With no
            // local player, nothing is culled.
            if (Player.m_localPlayer != null
                && (Player.m_localPlayer.transform.position - a).sqrMagnitude
                    > 3600f)
                return;
            Show(code, a, b);
        }

        private static void Show(int code, Vector3 a, Vector3 b)
        {
            if (GUIManager.IsHeadless()) return;
            int look = code & 15;
            if ((code & PathFlag) != 0)
                ElementalSlashView.Path(a, b, look);
            else ElementalSlashView.Contact(
                a, b, look, (code & EchoFlag) != 0);
        }
    }

    [HarmonyPatch(typeof(Game), "Start")]
    internal static class AtgeirContactRpcRegistration
    {
        private static void Postfix() => AtgeirContactRpc.Register();
    }
}
