/*
 * Shows a short ring and sound cue when a player starts a tactical art, both locally and on other
 * clients. Broadcast shows the cue at once and sends the player's ZDOID over a routed RPC. Receive
 * resolves that id to a player, accepts it only from that ZDO's owner and skips the local player.
 * Show throttles repeats per player.
 */
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using PRIRONOR.Weapons.Kernel; using PRIRONOR.Weapons.Presentation;

namespace PRIRONOR.Weapons.Tactical
{
    internal static class TacticalArtFeedback
    {
        private const string Rpc = "MT_Weapons_TacticalReady";
        /// <summary>
        /// Stores the last cue time per player. It is cleared when the router changes and wiped
        /// completely once it holds 256 entries, which bounds its size but forgets every throttle
        /// at once.
        /// </summary>
        private static readonly Dictionary<ZDOID, float> Last = new Dictionary<ZDOID, float>();
        private static ZRoutedRpc _router;
        internal static void Register()
        {
            if (ZRoutedRpc.instance == null || _router == ZRoutedRpc.instance) return;
            Last.Clear(); _router = ZRoutedRpc.instance; _router.Register<ZDOID>(Rpc, Receive);
        }
        internal static void Broadcast(Player player)
        {
            // Register returns early on an already registered router, so calling it here keeps
            // sending working even before the Game.Start postfix has run.
            Register();
            Show(player);
            if (_router != null) { Runtime.SwordProfiler.CountRpc(); _router.InvokeRoutedRPC(0L, Rpc, player.GetZDOID()); }
        }
        private static void Receive(long sender, ZDOID id)
        {
            GameObject go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
            ZNetView view = go != null ? go.GetComponent<ZNetView>() : null;
            Player player = go != null ? go.GetComponent<Player>() : null;
            // Only the peer owning the player object can trigger its cue. The local player is
            // skipped because Broadcast already showed it.
            if (view == null || !view.IsValid() || sender != view.GetZDO().GetOwner() || player == Player.m_localPlayer) return;
            Show(player);
        }
        private static void Show(Player player)
        {
            if (player == null || player.IsDead() || GUIManager.IsHeadless()) return;
            ZDOID id = player.GetZDOID();
            float previous;
            // A cue at time 10.0 blocks further cues for that player until 10.4.
            if (Last.TryGetValue(id, out previous) && Time.time - previous < 0.4f) return;
            if (Last.Count >= 256) Last.Clear();
            Last[id] = Time.time;
            if (SwordPresentationConfig.SlashEffects)
                SwordRingVisual.Shockwave(player.transform.position + Vector3.up * 0.15f, Vector3.up,
                    new Color(0.85f, 0.76f, 0.53f), 0.8f);
            if (SwordPresentationConfig.AbilitySounds)
                SwordVanillaFx.SpawnFirst(player.transform.position, null,
                    "sfx_metal_blocked", "sfx_wood_blocked", "sfx_sledge_hit");
        }
    }

    [HarmonyPatch(typeof(Game), "Start")]
    internal static class TacticalFeedbackRegistration
    {
        private static void Postfix() { TacticalArtFeedback.Register(); }
    }
}
