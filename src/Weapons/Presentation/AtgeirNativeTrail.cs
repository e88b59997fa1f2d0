/*
 * Arms a blade wake trail on a character for a trail code and mirrors it to other clients. Begin
 * shows the trail locally and broadcasts it whenever a router exists, without checking ownership
 * on the sending side. Receive accepts codes 0 to 8, skips this client's own messages and requires
 * the sender to own the character before showing. Show ignores codes 1 to 3 and arms the wake only
 * when the equipped weapon matches the code.
 */
using HarmonyLib;
using Jotunn.Managers;
using PRIRONOR.Weapons.Presentation;
using PRIRONOR.Weapons.Runtime;
using UnityEngine;

namespace PRIRONOR.Weapons.Presentation
{
    internal static class AtgeirNativeTrail
    {
        private const string Rpc = "MT_Weapons_AtgeirNativeTrail_v2";
        private static ZRoutedRpc _router;

        internal static void Register()
        {
            if (ZRoutedRpc.instance == null || _router == ZRoutedRpc.instance) return;
            _router = ZRoutedRpc.instance;
            _router.Register<ZDOID, int>(Rpc, Receive);
        }

        internal static void Begin(Humanoid actor, int kind)
        {
            Show(actor, kind);
            if (ZRoutedRpc.instance == null) return;
            Register();
            SwordProfiler.CountRpc();
            ZRoutedRpc.instance.InvokeRoutedRPC(
                ZRoutedRpc.Everybody, Rpc, actor.GetZDOID(), kind);
        }

        private static void Receive(long sender, ZDOID id, int kind)
        {
            if (kind < 0 || kind > 8
                || ZNet.instance == null || sender == ZNet.GetUID()) return;
            var obj = ZNetScene.instance != null
                ? ZNetScene.instance.FindInstance(id) : null;
            var view = obj != null ? obj.GetComponent<ZNetView>() : null;
            if (view == null || view.GetZDO() == null
                || view.GetZDO().GetOwner() != sender) return;
            Show(obj.GetComponent<Humanoid>(), kind);
        }

        private static void Show(Humanoid actor, int kind)
        {
            if (GUIManager.IsHeadless() || actor == null) return;
            if (kind == 1 || kind == 2 || kind == 3) return;
            var type = actor.GetCurrentWeapon()?.m_shared?.m_skillType;
            // Code 4 needs knives, codes 5 to 8 need spears, and code 0 needs polearms.
            if (kind == 4 ? type != Skills.SkillType.Knives
                : kind >= 5
                    ? type != Skills.SkillType.Spears : type != Skills.SkillType.Polearms)
                return;
            // Knife trails also get a tint. The wake is armed here but not begun.
            if (kind == 4)
                KnifeTrailTint.Set(actor, true);
            var wake = actor.GetComponent<AtgeirBladeWake>();
            if (wake == null)
                wake = actor.gameObject.AddComponent<AtgeirBladeWake>();
            wake.Arm(actor, kind);
        }
    }
}
