/*
 * Shows a top-left formation callout to the player a formation targets. The local player sees it
 * at once. A remote player gets a routed RPC carrying the formation as an int, addressed to the
 * owner of that player's ZDO. Registration is bound to the current router instance, and Send also
 * registers lazily before sending. The receiver drops values outside 1 to 3 before showing the
 * localized text.
 */
using Jotunn.Managers;
using UnityEngine;
using PRIRONOR.Monsters.Kernel;
using PRIRONOR.Monsters.Localization;
using PRIRONOR.Monsters.Tactics;

namespace PRIRONOR.Monsters
{
    internal static class MonsterCallouts
    {
        private const string RpcName = "MT_Monsters_Callout_v2";
        private static ZRoutedRpc _router;
        internal static void Register()
        {
            ZRoutedRpc router = ZRoutedRpc.instance;
            // Comparing with the stored router stops the RPC from being registered twice on one
            // instance, while a different router instance still gets registered.
            if (router == null || router == _router) return;
            router.Register<int>(RpcName, Receive);
            _router = router;
        }

        internal static void Send(Character target, Formation formation)
        {
            if (MonstersConfig.ShowCallouts == false || !(target is Player player)) return;
            if (player == Player.m_localPlayer)
            {
                Show(formation);
                return;
            }
            Register();
            ZNetView view = player.GetComponent<ZNetView>();
            if (_router == null || view == null || !view.IsValid()) return;
            _router.InvokeRoutedRPC(view.GetZDO().GetOwner(), RpcName, (int)formation);
        }

        private static void Receive(long sender, int formation)
        {
            // The routed payload is a plain int, so anything outside 1 to 3 is dropped before the
            // cast to Formation.
            if (formation < 1 || formation > 3) return;
            Show((Formation)formation);
        }

        private static void Show(Formation formation)
        {
            if (MessageHud.instance == null || Player.m_localPlayer == null) return;
            string token;
            switch (formation)
            {
                case Formation.Encircle: token = "callout_encircle"; break;
                case Formation.ShieldLine: token = "callout_shield_line"; break;
                case Formation.Flank: token = "callout_flank"; break;
                default: return;
            }
            MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft,
                Tr.Value(token), 0, null, false, true);
        }
    }
}
