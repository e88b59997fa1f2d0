/*
 * Shows afterimages for melee skill moves on the calling client at once and relays them to other
 * clients over routed RPCs. Send and SendShadow draw locally first, then the owner broadcasts; the
 * receive handlers accept a message only from the current owner of the target's ZDO, check its
 * values, and feed the same Show or ShowShadow path. Register binds the handlers once per router
 * instance and is called after Game.Start. Prepare attaches the view components ahead of use for
 * knife, spear and unarmed wielders within 80 metres.
 */
using HarmonyLib;
using UnityEngine;
using Jotunn.Managers;
using Splatform;
using PRIRONOR.Weapons.UI;

namespace PRIRONOR.Weapons.Presentation
{
    /// <summary>剑诀残像由拥有者广播，只在近距离播放；本机先行显示，不等网络包。</summary>
    internal static class MeleeArtEcho
    {
        private const string Rpc = "MT_Weapons_MeleeArtEcho_v1";
        private const string ChainRpc = "MT_Weapons_MeleeArtEchoChain_v1";
        private const string ShadowRpc = "MT_Weapons_KnifeShadows_v1";
        private const string ShadowPoseRpc = "MT_Weapons_KnifeShadowPose_v2";
        private const string BlinkPoseRpc = "MT_Weapons_KnifeShadowBlink_v1";

        /// <summary>
        /// Router the handlers were last bound to; comparing it lets Register be called freely and
        /// rebind only when the instance changes.
        /// </summary>
        private static ZRoutedRpc _router;
        // 风刃黯紫残影色。
        private static readonly Color ShadowColor = new Color(0.68f, 0.28f, 0.95f, 0.40f);

        internal static void Register()
        {
            // Without a router nothing is recorded, so a later call can still register.
            if (ZRoutedRpc.instance == null || _router == ZRoutedRpc.instance)
            {
                return;
            }
            _router = ZRoutedRpc.instance;
            _router.Register<ZDOID, bool>(Rpc, Receive);
            _router.Register<ZDOID, int>(ChainRpc, ReceiveChain);
            _router.Register<ZDOID, ZPackage>(ShadowPoseRpc, ReceiveShadowPose);
            // 移位点残影走独立 RPC 名，与旧姿态包共用同一接收逻辑。
            _router.Register<ZDOID, ZPackage>(BlinkPoseRpc, ReceiveShadowPose);
        }

        internal static void Prepare(Humanoid actor)
        {
            // Sound preparation runs before the slash-effect gate because it checks its own
            // setting.
            KnifeAttackAudio.Prepare(actor);
            if (actor == null || GUIManager.IsHeadless() || !SwordPresentationConfig.SlashEffects)
            {
                return;
            }
            var skill = actor.GetCurrentWeapon()?.m_shared?.m_skillType;
            if (skill != Skills.SkillType.Knives && skill != Skills.SkillType.Spears
                && skill != Skills.SkillType.Unarmed)
            {
                return;
            }
            // 远端可见性门：离本机玩家 80 米以外不做准备。
            var local = Player.m_localPlayer;
            // Squared distances avoid a square root: 80 × 80 = 6400. Without a local player the
            // gate is skipped and preparation proceeds.
            if (local != null && (actor.transform.position - local.transform.position).sqrMagnitude > 80f * 80f)
            {
                return;
            }
            var view = actor.GetComponent<MeleeArtEchoView>();
            if (view == null)
            {
                view = actor.gameObject.AddComponent<MeleeArtEchoView>();
            }
            view.Prepare(actor);
            // 长物之痕：独立组件，与残影互不相扰。
            var bladeWake = actor.GetComponent<AtgeirBladeWake>();
            if (bladeWake == null)
            {
                bladeWake = actor.gameObject.AddComponent<AtgeirBladeWake>();
            }
            bladeWake.Prepare();
        }

        /// <summary>
        /// The bool overload forwards a single copy.
        /// </summary>
        internal static void Send(Humanoid actor, bool knife) { Send(actor, 1); }
        internal static void Send(Humanoid actor, int copies = 1)
        {
            if (actor == null)
            {
                return;
            }
            // Drawn before the ownership check, so a non-owner still sees its own call and only
            // skips the broadcast.
            Show(actor, copies);
            if (!actor.IsOwner() || ZRoutedRpc.instance == null)
            {
                return;
            }
            Register();
            Runtime.SwordProfiler.CountRpc();
            // Target 0 addresses every peer; copies is clamped to 1..3, the same range
            // ReceiveChain accepts.
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, ChainRpc, actor.GetZDOID(), Mathf.Clamp(copies, 1, 3));
        }

        // ──────── 风刃黯紫残影 ────────
        // 走独立 RPC 名与 PlayReflection，不碰剑诀通道。
        internal static void SendShadow(Humanoid actor, long sequence, Vector3 origin,
            Vector3 direction, float speed, Vector3 impact)
        {
            // Unlike Send, a non-owner shows nothing here.
            if (actor == null || !actor.IsOwner())
            {
                return;
            }
            ShowShadow(actor, sequence, origin, direction, speed, impact);
            if (ZRoutedRpc.instance == null)
            {
                return;
            }
            Register();
            var package = new ZPackage();
            package.Write(sequence);
            package.Write(origin);
            package.Write(direction);
            package.Write(speed);
            // 移位点写在包尾；布局变了，RPC 名也随之抬版。
            package.Write(impact);
            Runtime.SwordProfiler.CountRpc();
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, BlinkPoseRpc, actor.GetZDOID(), package);
        }

        private static void ReceiveShadowPose(long sender, ZDOID id, ZPackage packet)
        {
            // The size check matches the write order: 8 + 12 + 12 + 4 = 36 bytes without the
            // impact point, 48 with it; any other size is dropped before reading. The sender's own
            // echo is ignored since it already drew locally.
            if (ZNet.instance == null || sender == ZNet.GetUID()
                || packet == null || (packet.Size() != 36 && packet.Size() != 48))
            {
                return;
            }
            var target = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
            var owner = target != null ? target.GetComponent<ZNetView>() : null;
            // Only broadcasts from the peer that currently owns the target's ZDO are played.
            if (owner?.GetZDO() == null || owner.GetZDO().GetOwner() != sender)
            {
                return;
            }
            // 按 SendShadow 的写入顺序回读；36 字节的旧包同样可解。
            var sequence = packet.ReadLong();
            var origin = packet.ReadVector3();
            var direction = packet.ReadVector3();
            var speed = packet.ReadSingle();
            var impact = packet.Size() == 48
                ? packet.ReadVector3()
                // 旧包没有移位点，按起点与朝向推算一个。
                : origin + Vector3.up * 1.1f + direction * 1.5f;
            // 数值异常或越出合理范围的包不播。
            if (!Finite(impact) || (impact - origin).sqrMagnitude > 20f * 20f
                || sequence <= 0L || !Finite(origin) || !Finite(direction)
                || float.IsNaN(speed) || speed < 1f || speed > 2f
                || direction.sqrMagnitude < 0.5f || direction.sqrMagnitude > 1.5f
                || (origin - target.transform.position).sqrMagnitude > 32f * 32f)
            {
                return;
            }
            ShowShadow(target.GetComponent<Humanoid>(), sequence, origin,
                direction.normalized, speed, impact);
        }

        private static void ShowShadow(Humanoid actor, long sequence, Vector3 origin,
            Vector3 direction, float speed, Vector3 impact)
        {
            // Both the local and the received path require a living, non-teleporting actor holding
            // a knife.
            if (actor == null || actor.IsDead() || actor.IsTeleporting()
                || actor.GetCurrentWeapon()?.m_shared?.m_skillType != Skills.SkillType.Knives
                || GUIManager.IsHeadless())
            {
                return;
            }
            // 远端可见性门同 Prepare：离本机玩家 80 米以外不播。
            var local = Player.m_localPlayer;
            // Distance is measured from the shadow's origin rather than the actor's position.
            if (local != null && (origin - local.transform.position).sqrMagnitude > 80f * 80f)
            {
                return;
            }
            // 听觉层：刀刃音效与残影并行。
            if (SwordPresentationConfig.AbilitySounds)
            {
                // Sound plays one metre above the origin even when slash effects are off.
                KnifeAttackAudio.Play(actor, origin + Vector3.up);
            }
            if (!SwordPresentationConfig.SlashEffects)
            {
                return;
            }
            var view = actor.GetComponent<MeleeArtEchoView>();
            if (view == null)
            {
                view = actor.gameObject.AddComponent<MeleeArtEchoView>();
            }
            view.PlayReflection(actor, ShadowColor, sequence, origin, direction, speed);
            // 在起点与移位点之间播放闪现特效。
            ReflectionBlinkFx.Play(origin + Vector3.up, impact);
        }

        /// <summary>
        /// True only when no component is NaN or infinite.
        /// </summary>
        private static bool Finite(Vector3 v)
        {
            return !float.IsNaN(v.x) && !float.IsInfinity(v.x)
                && !float.IsNaN(v.y) && !float.IsInfinity(v.y)
                && !float.IsNaN(v.z) && !float.IsInfinity(v.z);
        }
        /// <summary>
        /// Single-copy handler with the same ownership check as the chain handler.
        /// </summary>
        private static void Receive(long sender, ZDOID id, bool knife)
        {
            if (ZNet.instance == null || sender == ZNet.GetUID())
            {
                return;
            }
            var target = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
            var owner = target != null ? target.GetComponent<ZNetView>() : null;
            if (owner?.GetZDO() == null || owner.GetZDO().GetOwner() != sender)
            {
                return;
            }
            Show(target.GetComponent<Humanoid>(), 1);
        }

        private static void ReceiveChain(long sender, ZDOID id, int copies)
        {
            // Out-of-range counts are dropped before any lookup.
            if (copies < 1 || copies > 3 || ZNet.instance == null || sender == ZNet.GetUID())
            {
                return;
            }
            var target = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
            var owner = target != null ? target.GetComponent<ZNetView>() : null;
            if (owner?.GetZDO() == null || owner.GetZDO().GetOwner() != sender)
            {
                return;
            }
            Show(target.GetComponent<Humanoid>(), copies);
        }

        private static void Show(Humanoid actor, int copies)
        {
            if (actor == null || actor.IsDead() || GUIManager.IsHeadless())
            {
                return;
            }
            if (!SwordPresentationConfig.SlashEffects)
            {
                // 残影关闭时，长矛仍以音效表现连击段数。
                if (actor.GetCurrentWeapon()?.m_shared?.m_skillType ==
                    Skills.SkillType.Spears)
                {
                    // The last argument is 0.16 per copy beyond the first, so three copies pass
                    // 0.32.
                    Techniques.Runtime.TechniqueAudio.Burst(actor.GetCenterPoint(), 0, Mathf.Clamp(copies, 1, 3), Mathf.Max(0, copies - 1) * .16f);
                }
                return;
            }
            // 远端可见性门：离本机玩家 80 米以外不播。
            var local = Player.m_localPlayer;
            if (local != null && (actor.transform.position - local.transform.position).sqrMagnitude > 80f * 80f)
            {
                return;
            }
            var view = actor.GetComponent<MeleeArtEchoView>();
            if (view == null)
            {
                view = actor.gameObject.AddComponent<MeleeArtEchoView>();
            }
            // Fixed near-white, mostly transparent tint; the remaining numbers go to the view
            // unchanged.
            view.Play(actor, new Color(.94f, .94f, .92f, .28f), copies, .65f, .10f, .65f, .16f);
        }
    }

    /// <summary>
    /// Runs Register after Game.Start so the handlers are bound once a router exists.
    /// </summary>
    [HarmonyPatch(typeof(Game), "Start")]
    internal static class MeleeArtEchoRegistration
    {
        private static void Postfix() => MeleeArtEcho.Register();
    }
}
