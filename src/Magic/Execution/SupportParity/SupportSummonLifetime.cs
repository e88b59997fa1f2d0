/*
 * Gives summons a networked expiry time and manages summoned mounts. Set writes the absolute
 * expiry into the ZDO and adds the lifetime component, whose Update has the owning peer destroy
 * the object once network time passes it. Restore re-adds that component for objects whose ZDO
 * already holds an expiry. SupportSummonMount keeps a ridden mount alive by pushing its expiry
 * forward every second, and shortens it at once when the summoner is too far away. The two
 * Tameable patches re-attach mount handling when a creature's Tameable wakes and block saddle
 * drops for mounts.
 */
namespace PRIRONOR.Magic.Execution.SupportParity
{
    using System.Collections.Generic;
    using PRIRONOR.Magic.Execution.Vfx;
    using UnityEngine;

    // summons expire at the time stored in their ZDO and vanish in a vfx_SawDust burst.
    internal sealed class SupportSummonLifetime : MonoBehaviour
    {
        internal const string ExpireKey = "mt_expire";
        internal const string SummonerKey = "mt_summoner";

        private ZNetView _nview;

        internal static void Restore(GameObject go)
        {
            if (go == null) return;
            ZNetView v = go.GetComponent<ZNetView>();
            // An expiry of 0 or less means untimed, so no component is added.
            if (v != null && v.GetZDO() != null && v.GetZDO().GetFloat(ExpireKey) > 0f && go.GetComponent<SupportSummonLifetime>() == null)
                go.AddComponent<SupportSummonLifetime>();
        }

        internal static void Set(GameObject go, float seconds, long summonerId = 0)
        {
            if (go == null) return;
            ZNetView v = go.GetComponent<ZNetView>();
            if (v == null || v.GetZDO() == null || ZNet.instance == null) return;
            // The expiry is stored as an absolute network time, so every peer reads the same
            // deadline whoever owns the object.
            v.GetZDO().Set(ExpireKey, (float)(ZNet.instance.GetTimeSeconds() + seconds));
            if (summonerId != 0) v.GetZDO().Set(SummonerKey, summonerId);
            if (go.GetComponent<SupportSummonLifetime>() == null) go.AddComponent<SupportSummonLifetime>();
        }

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
        }

        private void Update()
        {
            // Only the owner destroys, so the object is removed once and not by every peer.
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner() || ZNet.instance == null) return;
            float expire = _nview.GetZDO().GetFloat(ExpireKey);
            // Runs every frame with no throttle; a stored 0 never expires.
            if (expire <= 0f || ZNet.instance.GetTimeSeconds() <= expire) return;
            Character c = GetComponent<Character>();
            if (c != null) MagicFx.Visual("vfx_SawDust", c.GetCenterPoint(), 1f);
            if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        }
    }

    // summoned mounts come out saddled, stay alive while ridden and expire when they are
    // too far from their summoner.
    internal sealed class SupportSummonMount : MonoBehaviour
    {
        internal const string MountKey = "mt_mount";
        /// <summary>
        /// Idle is the number of seconds a mount survives after its rider leaves, renewed every
        /// second while ridden.
        /// </summary>
        internal const float Idle = 45f;
        internal const float MaxDistance = 60f;

        private ZNetView _nview;
        private Tameable _tame;
        private float _next;

        internal static void Attach(GameObject go)
        {
            if (go == null) return;
            if (go.GetComponent<SupportSummonMount>() == null) go.AddComponent<SupportSummonMount>();
            // summons carry no reward value: clear the loot tables
            CharacterDrop drop = go.GetComponent<CharacterDrop>();
            if (drop != null) drop.m_drops.Clear();
        }

        internal static void Saddle(GameObject go, Player summoner)
        {
            Tameable tame = go != null ? go.GetComponent<Tameable>() : null;
            ZNetView nv = go != null ? go.GetComponent<ZNetView>() : null;
            if (tame == null || tame.m_saddle == null || nv == null || !nv.IsValid() || ZNet.instance == null) return;
            // Mounts are marked in the ZDO so the Tameable patches and IsMount can recognize them
            // after a reload.
            tame.m_dropSaddleOnDeath = false;
            ZDO zdo = nv.GetZDO();
            zdo.Set(MountKey, true);
            // a fresh ZDO reads as never fed
            zdo.Set(ZDOVars.s_tameLastFeeding, ZNet.instance.GetTime().Ticks);
            // Requires a valid network view, checked above, because the saddle is added through an
            // RPC.
            nv.InvokeRPC("AddSaddle");
            MonsterAI ai = go.GetComponent<MonsterAI>();
            if (ai != null && summoner != null) ai.SetFollowTarget(summoner.gameObject);
            Attach(go);
        }

        // destroys only this player's mounts
        internal static void DismissAll(Player p)
        {
            if (p == null || ZNetScene.instance == null) return;
            long id = p.GetPlayerID();
            List<Character> all = Runtime.MagicQuery.All;
            // Runs from the end of the list down to the start. Mounts this peer does not own are
            // claimed first, so the destroy happens from this peer's session.
            for (int i = all.Count - 1; i >= 0; i--)
            {
                Character c = all[i];
                ZNetView nv = c != null ? c.GetComponent<ZNetView>() : null;
                ZDO zdo = nv != null ? nv.GetZDO() : null;
                if (zdo == null || !zdo.GetBool(MountKey) || zdo.GetLong("mt_summoner") != id) continue;
                if (!nv.IsOwner()) zdo.SetOwner(ZDOMan.GetSessionID());
                MagicFx.Visual("vfx_SawDust", c.GetCenterPoint(), 1f);
                ZNetScene.instance.Destroy(c.gameObject);
            }
        }

        internal static bool IsMount(Component c)
        {
            ZNetView nv = c != null ? c.GetComponent<ZNetView>() : null;
            ZDO zdo = nv != null ? nv.GetZDO() : null;
            return zdo != null && zdo.GetBool(MountKey);
        }

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            _tame = GetComponent<Tameable>();
        }

        private void Update()
        {
            if (Time.time < _next) return;
            _next = Time.time + 1f;
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner() || ZNet.instance == null) return;
            ZDO zdo = _nview.GetZDO();
            // Riding wins over distance: a ridden mount is never expired for being far from its
            // summoner.
            if (_tame != null && _tame.m_saddle != null && _tame.m_saddle.HaveValidUser())
            {
                // still ridden: keep the timed creature alive
                SupportSummonLifetime.Set(gameObject, Idle);
                // keep it well fed while mounted
                zdo.Set(ZDOVars.s_tameLastFeeding, ZNet.instance.GetTime().Ticks);
                return;
            }
            // too far from the summoner: expire right away
            long summoner = zdo.GetLong("mt_summoner");
            List<Player> players = Player.GetAllPlayers();
            for (int i = 0; i < players.Count; i++)
            {
                if (players[i].GetPlayerID() != summoner) continue;
                if (Vector3.Distance(players[i].transform.position, transform.position) <= MaxDistance) break;
                // A 0.01 second expiry lets the lifetime component destroy the mount on its next
                // frames.
                SupportSummonLifetime.Set(gameObject, 0.01f);
                return;
            }
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Tameable), "Awake")]
    internal static class SupportSummonMountRestore
    {
        private static void Postfix(Tameable __instance)
        {
            // Runtime-added components are not part of the prefab, so a reloaded mount gets its
            // handling back here from the ZDO flag.
            if (!SupportSummonMount.IsMount(__instance)) return;
            __instance.m_dropSaddleOnDeath = false;
            SupportSummonMount.Attach(__instance.gameObject);
        }
    }

    // mounts never drop their saddle
    [HarmonyLib.HarmonyPatch(typeof(Tameable), "DropSaddle")]
    internal static class SupportSummonMountKeepSaddle
    {
        private static bool Prefix(Tameable __instance, ref bool __result)
        {
            if (!SupportSummonMount.IsMount(__instance)) return true;
            // The Harmony prefix returns false, skipping the original and reporting that no saddle
            // was dropped.
            __result = false;
            return false;
        }
    }
}
