/*
 * Shares battle-aura effects between peers over Valheim's routed RPCs, identifying the character
 * by its ZDOID. On the owning client, Send, Rescue, Evade and Swing broadcast to every peer; all
 * but Send also play the effect locally. Each receiver drops its own echo, resolves the ZDOID and
 * accepts the message only from the ZDO's owner before showing visuals. When a remote player
 * starts on a client, it asks that player's owner for a snapshot, and the owner answers with one
 * aura message per known effect, throttled per requester. Two Harmony postfixes register the
 * handlers at game start and send snapshot requests at character start.
 */
using System.Collections.Generic;
using HarmonyLib;
using PRIRONOR.Weapons;
using PRIRONOR.Weapons.Kernel;
using PRIRONOR.Weapons.MasteryArts;
using PRIRONOR.Weapons.Presentation;
using PRIRONOR.Weapons.Runtime;
using PRIRONOR.Weapons.Techniques.Runtime;
using PRIRONOR.Weapons.WeaponArts;
using UnityEngine;

namespace PRIRONOR.Weapons.Utilities
{
    /// <summary>Synchronises the local battle aura to nearby real players.</summary>
    internal static class MartialAuraRpc
    {
        /// <summary>
        /// Every peer must register these names with the same argument types for messages to
        /// arrive.
        /// </summary>
        private const string RpcName = "MT_Sword_MartialAura_v2";
        private const string SwingRpc = "MT_Sword_BerserkSwing_v2";
        private const string EvadeRpc = "MT_Sword_FeintEvade_v1";
        private const string RescueRpc = "MT_Sword_LastBreathRescue_v1";
        private const string SnapshotRpc = "MT_Sword_MartialAuraSnapshot_v2";
        /// <summary>
        /// Peer UID to the Time.time of that peer's last answered snapshot request; capped at 64
        /// entries and cleared when handlers are registered on a new router.
        /// </summary>
        private static readonly Dictionary<long, float> SnapshotRequests = new Dictionary<long, float>();
        /// <summary>
        /// The router that already holds the handlers, so Register adds them once per router
        /// instance and again after a new one appears.
        /// </summary>
        private static ZRoutedRpc _router;

        internal static void Register()
        {
            ZRoutedRpc router = ZRoutedRpc.instance;
            if (router == null || ReferenceEquals(router, _router)) return;
            router.Register<ZDOID,string,float>(RpcName,Receive);
            router.Register<ZDOID>(SnapshotRpc,RespondSnapshot);
            router.Register<ZDOID>(SwingRpc,ReceiveSwing);
            router.Register<ZDOID>(EvadeRpc,ReceiveEvade);
            router.Register<ZDOID,float>(RescueRpc,ReceiveRescue);
            SnapshotRequests.Clear();
            _router = router;
        }

        /// <summary>
        /// Broadcasts an aura start or end for an owned character without showing it locally.
        /// Register runs first in case the game-start patch has not yet covered the current router.
        /// </summary>
        internal static void Send(Character carrier,string id,float duration)
        {
            if (carrier == null || !carrier.IsOwner() || ZRoutedRpc.instance == null)
                return;
            Register();
            SwordProfiler.CountRpc();
            // Target 0 addresses every peer; the receiving handler drops the sender's own copy.
            ZRoutedRpc.instance.InvokeRoutedRPC(0,RpcName,carrier.GetZDOID(),id,duration);
        }

        /// <summary>Shows a fatal-damage survival flash locally and on every
        /// peer that has this character materialised.</summary>
        internal static void Rescue(Character carrier,float seconds)
        {
            if (carrier == null || !carrier.IsOwner())
                return;
            ShowRescue(carrier,seconds);
            if (ZRoutedRpc.instance == null)
                return;
            Register();
            SwordProfiler.CountRpc();
            ZRoutedRpc.instance.InvokeRoutedRPC(0,RescueRpc,carrier.GetZDOID(),seconds);
        }
        /// <summary>
        /// Accepts only finite durations in (0, 6] seconds; NaN needs its own check because every
        /// comparison with it is false, and 8 or infinity are rejected by the upper bound.
        /// </summary>
        private static void ReceiveRescue(long sender,ZDOID carrierId,float seconds)
        {
            if (MTSwordPlugin.Current == null || ZNet.instance == null || sender == ZNet.GetUID() || float.IsNaN(seconds) || seconds <= 0f || seconds > 6f)
                return;
            GameObject carrier = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(carrierId) : null;
            ZNetView view = carrier != null ? carrier.GetComponent<ZNetView>() : null;
            // The sender must own this character's ZDO, so one peer cannot trigger effects on
            // another's character.
            if (view == null || view.GetZDO() == null || view.GetZDO().GetOwner() != sender)
                return;
            ShowRescue(carrier.GetComponent<Character>(),seconds);
        }
        /// <summary>
        /// Attaches an untimed Fury shell and schedules its removal after the given seconds; Attach
        /// may return null, so that step is skipped then. It also shows a red flash and, if
        /// enabled, a fire sound.
        /// </summary>
        private static void ShowRescue(Character carrier,float seconds)
        {
            if (carrier == null || Jotunn.Managers.GUIManager.IsHeadless())
                return;
            FuryShellVisual stone = FuryShellVisual.Attach(carrier);
            if (stone != null) UnityEngine.Object.Destroy(stone,seconds);
            SwordPassiveVisuals.Flash(carrier.GetCenterPoint(),new Color(1f,0.1f,0.1f));
            if (SwordPresentationConfig.AbilitySounds) TechniqueAudio.Play(carrier.GetCenterPoint(),TechniqueAudio.Fire);
        }

        internal static void Evade(Character carrier)
        {
            if (carrier == null || !carrier.IsOwner()) return;
            ShowEvade(carrier);
            if (ZRoutedRpc.instance == null) return;
            Register();
            SwordProfiler.CountRpc();
            ZRoutedRpc.instance.InvokeRoutedRPC(0,EvadeRpc,carrier.GetZDOID());
        }
        private static void ReceiveEvade(long sender,ZDOID carrierId)
        {
            if (MTSwordPlugin.Current == null || ZNet.instance == null || sender == ZNet.GetUID()) return;
            GameObject carrier = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(carrierId) : null;
            ZNetView view = carrier != null ? carrier.GetComponent<ZNetView>() : null;
            if (view == null || view.GetZDO() == null || view.GetZDO().GetOwner() != sender) return;
            ShowEvade(carrier.GetComponent<Character>());
        }
        /// <summary>
        /// The effect is anchored one unit above the character's feet.
        /// </summary>
        internal static void ShowEvade(Character carrier)
        {
            if (carrier == null || Jotunn.Managers.GUIManager.IsHeadless()) return;
            Vector3 position = carrier.transform.position + Vector3.up;
            FeintStepVisual.Burst(carrier);
            if (SwordPresentationConfig.AbilitySounds)
                SwordVanillaFx.SpawnFirst(position,carrier.transform,"sfx_dodge","sfx_sword_swing");
        }

        /// <summary>
        /// Only an owned, living character with the berserker status effect plays and broadcasts
        /// the swing.
        /// </summary>
        internal static void Swing(Character carrier)
        {
            if (carrier == null || !carrier.IsOwner() || carrier.IsDead() || !carrier.GetSEMan().HaveStatusEffect(BerserkerEffect.Hash))
                return;
            MartialAuraVisual.Swing(carrier);
            if (ZRoutedRpc.instance == null) return;
            Register();
            SwordProfiler.CountRpc();
            ZRoutedRpc.instance.InvokeRoutedRPC(0,SwingRpc,carrier.GetZDOID());
        }
        private static void ReceiveSwing(long sender,ZDOID carrierId)
        {
            if (MTSwordPlugin.Current == null || ZNet.instance == null || sender == ZNet.GetUID()) return;
            GameObject carrier = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(carrierId) : null;
            ZNetView view = carrier != null ? carrier.GetComponent<ZNetView>() : null;
            if (view == null || view.GetZDO() == null || view.GetZDO().GetOwner() != sender) return;
            MartialAuraVisual.Swing(carrier.GetComponent<Character>());
        }

        /// <summary>
        /// Checks run in order: own echo, id and duration accepted by either rule set, carrier
        /// found, sender owns it, character alive. Then it dispatches: extra looks first, then
        /// "breath", where a positive duration attaches and anything else detaches. Every other id
        /// replaces the martial aura, with zero or less meaning removal only.
        /// </summary>
        private static void Receive(long sender,ZDOID carrierId,string id,float duration)
        {
            if (MTSwordPlugin.Current == null || ZNet.instance == null || sender == ZNet.GetUID())
                return;
            if (!MartialPostureRules.AcceptAuraDuration(id,duration) && !AdditionalAuraLooks.Accept(id,duration))
                return;
            GameObject carrier = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(carrierId) : null;
            if (carrier == null) return;
            ZNetView view = carrier.GetComponent<ZNetView>();
            // Only the owner of this exact character may publish its aura.
            if (view == null || view.GetZDO() == null || view.GetZDO().GetOwner() != sender)
                return;
            Character character = carrier.GetComponent<Character>();
            if (character == null || character.IsDead())
                return;
            if (AdditionalAuraLooks.Supports(id)) { AdditionalAuraLooks.Show(character,id,duration); return; }
            if (id == "breath")
            {
                if (duration > 0f) BreathVisual.Attach(character,duration);
                else BreathVisual.Detach(character);
                return;
            }
            // Replace any existing copy of this aura on the carrier.
            foreach (MartialAuraVisual copy in carrier.GetComponents<MartialAuraVisual>())
                if (copy.EffectId == id) { copy.enabled = false; UnityEngine.Object.Destroy(copy); }
            if (duration > 0f) MartialAuraVisual.Attach(character,id,duration);
        }

        /// <summary>Asks the owner of a remote player for the auras that are
        /// already active on it.</summary>
        internal static void RequestSnapshot(Character carrier)
        {
            // Only for remote players on a client with graphics; the request goes straight to the
            // owner's UID instead of being broadcast.
            if (!(carrier is Player) || carrier.IsOwner() || Jotunn.Managers.GUIManager.IsHeadless()) return;
            ZNetView view = carrier.GetComponent<ZNetView>();
            if (view == null || view.GetZDO() == null || ZRoutedRpc.instance == null) return;
            Register();
            SwordProfiler.CountRpc();
            ZRoutedRpc.instance.InvokeRoutedRPC(view.GetZDO().GetOwner(),SnapshotRpc,carrier.GetZDOID());
        }
        /// <summary>
        /// Answers only when the request names the local player, and only from a remote peer.
        /// </summary>
        private static void RespondSnapshot(long sender,ZDOID carrierId)
        {
            Player player = Player.m_localPlayer;
            if (MTSwordPlugin.Current == null || player == null || !player.IsOwner() || player.IsDead() || player.GetZDOID() != carrierId || ZRoutedRpc.instance == null || ZNet.instance == null || sender == ZNet.GetUID())
                return;
            // Each requester is answered at most once per second, and the
            // number of tracked requesters is capped.
            float last;
            // Example: requests at t=10.0, 10.6 and 11.2 are answered, ignored and answered.
            if (SnapshotRequests.TryGetValue(sender,out last) && Time.time - last < 1f)
                return;
            // Unknown requesters beyond 64 are ignored; entries are only cleared when Register
            // runs for a new router.
            if (SnapshotRequests.Count >= 64 && !SnapshotRequests.ContainsKey(sender))
                return;
            SnapshotRequests[sender] = Time.time;
            // An absent effect is sent as 0 seconds, which the receiver treats as removal.
            SendSnapshot(sender,player,"berserk",BerserkerEffect.Hash);
            SendSnapshot(sender,player,"axe_fury",MasteryFuryEffect.Hash);
            DeferredWeaponAttacks deferred = MTSwordPlugin.Current.Session?.PreparedWeaponAttacks;
            string standalone = deferred?.ActiveCoatingAura;
            if (AdditionalAuraLooks.Supports(standalone))
            {
                SwordProfiler.CountRpc();
                ZRoutedRpc.instance.InvokeRoutedRPC(sender,RpcName,player.GetZDOID(),standalone,deferred.Remaining(standalone));
            }
            // One message per posture rule, so a snapshot costs several RPCs.
            foreach (MartialPostureRule rule in MartialPostureRules.All)
                SendSnapshot(sender,player,rule.Id,MartialPostureEffect.HashFor(rule.Id));
        }
        /// <summary>
        /// Sends the remaining time of the status effect, clamped to at most 120 s for extra looks
        /// or to the rule's aura duration otherwise. For example, 150 s left on an extra look is
        /// sent as 120.
        /// </summary>
        private static void SendSnapshot(long recipient,Player player,string id,int hash)
        {
            StatusEffect effect = player.GetSEMan().GetStatusEffect(hash);
            float seconds = effect != null ? Mathf.Clamp(effect.GetRemaningTime(),0f,AdditionalAuraLooks.Supports(id) ? 120f : MartialPostureRules.AuraDuration(id)) : 0f;
            SwordProfiler.CountRpc();
            ZRoutedRpc.instance.InvokeRoutedRPC(recipient,RpcName,player.GetZDOID(),id,seconds);
        }
    }

    [HarmonyPatch(typeof(Character), "Start")]
    internal static class MartialAuraCharacterReadyPatch
    {
        /// <summary>
        /// Runs for every character; RequestSnapshot itself keeps only remote players.
        /// </summary>
        private static void Postfix(Character __instance) => MartialAuraRpc.RequestSnapshot(__instance);
    }

    [HarmonyPatch(typeof(Game), "Start")]
    internal static class MartialAuraRegistrationPatch
    {
        private static void Postfix() => MartialAuraRpc.Register();
    }
}
