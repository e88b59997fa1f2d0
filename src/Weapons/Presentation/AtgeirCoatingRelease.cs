/*
 * Maps weapon skills and coating codes to release-effect codes and plays those effects on every
 * client. Send shows the effect locally, then broadcasts the character id and code over a routed
 * RPC if the local player owns the character. Receive checks the code range, ignores this client's
 * own messages and requires the sender to own the character before calling the same Show. Show
 * routes elemental polearm codes to the elemental coating view, knife and spear codes to a blade
 * wake, the axe code to a follower slash, and lower codes to a polearm coating strike. A
 * Game.Start postfix registers the handler.
 */
using HarmonyLib;
using Jotunn.Managers;
using PRIRONOR.Weapons.Presentation;
using PRIRONOR.Weapons.Runtime;
using UnityEngine;

namespace PRIRONOR.Weapons.Presentation
{
    internal static class AtgeirCoatingRelease
    {
        private const string Rpc = "MT_Weapons_AtgeirCoatingRelease_v1";
        internal const int AxeSlash = 5;
        internal const int KnifeSlash = 6;
        internal const int SpearSlash = 7;
        internal const int LightningThrust = 8;
        internal const int LightningSweep = 9;
        internal const int FireThrust = 10;
        internal const int FireSweep = 11;
        private static ZRoutedRpc _router;

        /// <summary>
        /// Any skill other than spears, axes or knives gives 0.
        /// </summary>
        internal static int SlashFor(Skills.SkillType skill)
        {
            if (skill == Skills.SkillType.Spears)
                return SpearSlash;
            if (skill == Skills.SkillType.Axes)
                return AxeSlash;
            if (skill == Skills.SkillType.Knives)
                return KnifeSlash;
            return 0;
        }

        /// <summary>
        /// Lightning (3) and fire (4) move to their own thrust or sweep codes. Other thrusts keep
        /// their code. Other sweeps become 3 for kind 2 and 4 for any other kind; for example,
        /// CoatingKind(1, true) is 4.
        /// </summary>
        internal static int CoatingKind(int kind, bool sweep)
        {
            if (kind == 3) return sweep ? LightningSweep : LightningThrust;
            if (kind == 4) return sweep ? FireSweep : FireThrust;
            if (!sweep) return kind;
            return kind == 2 ? 3 : 4;
        }

        internal static void Register()
        {
            // Registers once per router instance. A new session's router gets the handler again,
            // and repeated calls on the same router do nothing.
            if (ZRoutedRpc.instance == null || _router == ZRoutedRpc.instance) return;
            _router = ZRoutedRpc.instance;
            _router.Register<ZDOID, int>(Rpc, Receive);
        }

        internal static void Send(Player player, int kind)
        {
            // The local client draws here because Receive drops messages carrying this client's
            // own id.
            Show(player, kind);
            if (ZRoutedRpc.instance == null || player == null || !player.IsOwner())
                return;
            Register();
            SwordProfiler.CountRpc();
            ZRoutedRpc.instance.InvokeRoutedRPC(
                ZRoutedRpc.Everybody, Rpc, player.GetZDOID(), kind);
        }

        private static void Receive(long sender, ZDOID id, int kind)
        {
            if (kind < 1 || kind > FireSweep || ZNet.instance == null
                || sender == ZNet.GetUID()) return;
            var obj = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
            var view = obj != null ? obj.GetComponent<ZNetView>() : null;
            if (view == null || view.GetZDO() == null || view.GetZDO().GetOwner() != sender) return;
            Show(obj.GetComponent<Humanoid>(), kind);
        }

        private static void Show(Humanoid actor, int kind)
        {
            if (actor == null || GUIManager.IsHeadless()) return;
            // Elemental codes 8 to 11 play only when the actor wields a polearm. Sound plays at
            // the blade point only when ability sounds are enabled in config.
            if (kind >= LightningThrust && kind <= FireSweep)
            {
                var equipped = actor.GetCurrentWeapon();
                if (equipped == null || equipped.m_shared?.m_skillType
                    != Skills.SkillType.Polearms) return;
                bool lightning = kind == LightningThrust || kind == LightningSweep;
                ElementalSlashView.ElementalCoating(
                    actor, lightning, kind == LightningSweep || kind == FireSweep);
                if (SwordPresentationConfig.AbilitySounds)
                    SwordSourceAudio.Play(WeaponArtLooks.BladePoint(
                        actor, actor.GetCenterPoint()), lightning ? "trueno" : "fuego", 1, 0f);
                return;
            }
            if (kind == KnifeSlash || kind == SpearSlash)
            {
                if (!SwordPresentationConfig.SlashEffects) return;
                var wake = actor.GetComponent<AtgeirBladeWake>();
                // Do not restart while the spear is still dragging a selected finish.
                if (wake != null && wake.IsTracing) return;
                if (wake == null) wake = actor.gameObject.AddComponent<AtgeirBladeWake>();
                wake.Arm(actor, kind == KnifeSlash ? 4 : 5);
                wake.Begin();
                return;
            }
            // Codes 6 to 11 have already returned above, so only the axe code reaches this branch.
            if (kind >= AxeSlash)
            {
                if (SwordPresentationConfig.SlashEffects)
                    AtgeirCoatingFollower.Slash(actor, kind);
                return;
            }
            // Codes below 5 become a coating strike, and only for polearm wielders.
            var weapon = actor.GetCurrentWeapon();
            if (weapon == null || weapon.m_shared?.m_skillType != Skills.SkillType.Polearms)
                return;
            WeaponArtLooks.CoatingStrike(actor, kind);
        }
    }

    [HarmonyPatch(typeof(Game), "Start")]
    internal static class AtgeirCoatingReleaseRegistration
    {
        private static void Postfix() => AtgeirCoatingRelease.Register();
    }
}
