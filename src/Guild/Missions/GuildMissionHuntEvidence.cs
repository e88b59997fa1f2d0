/*
 * Turns the death of a hostile creature killed by a player into hunt evidence for that player's
 * open guild contracts. A Harmony prefix on the death method runs on the client that owns the
 * creature. It gathers the creature's prefab, biome, level, bandit flag and world day, then
 * records them directly or sends them by routed RPC to every peer. Each receiver checks the sender
 * and the fields. Only the client whose local player is the attacker, in the same world, passes
 * the evidence to the guild plugin. The service class then applies it to the first matching open
 * contract that accepts it.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using PRIRONOR.Guild.Persistence;
using UnityEngine;

namespace PRIRONOR.Guild.Missions
{
    [HarmonyPatch(typeof(Character), "OnDeath")]
    internal static class GuildMissionHuntEvidencePatch
    {
        private const string RpcName = "MT_Guild_HuntEvidence_v3";
        private static readonly AccessTools.FieldRef<Character, HitData> LastHit =
            AccessTools.FieldRefAccess<Character, HitData>("m_lastHit");
        /// <summary>
        /// Router the RPC was registered on, so one router is registered once and a new session's
        /// router is registered again.
        /// </summary>
        private static ZRoutedRpc _registeredRouter;

        [HarmonyPatch(typeof(Game), "Start")]
        internal static class RpcRegistrationPatch
        {
            private static void Postfix() { RegisterRpc(); }
        }

        private static void Prefix(Character __instance)
        {
            if (__instance == null || __instance.IsPlayer() || __instance.IsTamed()) return;
            ZNetView view = __instance.GetComponent<ZNetView>();
            // Only the owner of the creature reports, so one death is sent once rather than by
            // every client that sees it.
            if (view == null || !view.IsValid() || !view.IsOwner() || view.GetZDO() == null) return;
            HitData hit = LastHit(__instance);
            // Ignores kills by non-players and by players with no id, and kills of creatures not
            // hostile to the killer.
            if (!(hit != null && hit.GetAttacker() is Player player) || player.GetPlayerID() <= 0L || !BaseAI.IsEnemy(player, __instance)) return;
            WorldGenerator generator = WorldGenerator.instance;
            if (generator == null) return;

            Vector3 point = __instance.transform.position;
            float height = generator.GetHeight(point.x, point.z);
            // The biome is read at ground height under the creature, not at its own position.
            string biome = generator.GetBiome(new Vector3(point.x, height, point.z)).ToString();
            string prefab = Utils.GetPrefabName(__instance.gameObject);
            if (string.IsNullOrWhiteSpace(prefab)) return;

            int level = __instance.GetLevel();
            bool bandit = __instance.GetComponent<Encounters.GuildBandit>() != null;
            ZDO zDO = view.GetZDO();
            long playerId = ZNet.GetUID();
            long worldId = ZNet.instance != null ? ZNet.instance.GetWorldUID() : 0L;
            long worldDay = CurrentWorldDay();
            if (playerId == 0L || worldId == 0L) return;

            // Single player, or a network that is not up yet, records in place.
            ZRoutedRpc router = ZRoutedRpc.instance;
            if (router == null)
            {
                Record(player.GetPlayerID(), worldId, worldDay, zDO.m_uid, prefab, biome, level, bandit);
                return;
            }

            // Fields are written in the order Receive reads them; changing one side needs the same
            // change on the other.
            var package = new ZPackage();
            package.Write(player.GetPlayerID());
            package.Write(worldId);
            package.Write(worldDay);
            package.Write(zDO.m_uid);
            package.Write(prefab);
            package.Write(biome);
            package.Write(playerId);
            package.Write(level);
            package.Write(bandit);
            // Target 0 sends to every peer; each peer decides in Record whether the kill is its
            // own.
            router.InvokeRoutedRPC(0L, RpcName, package);
        }

        private static void RegisterRpc()
        {
            ZRoutedRpc router = ZRoutedRpc.instance;
            if (router == null || router == _registeredRouter) return;
            router.Register<ZPackage>(RpcName, Receive);
            _registeredRouter = router;
        }

        private static void Receive(long sender, ZPackage package)
        {
            if (package == null) return;
            try
            {
                long attacker = package.ReadLong(), world = package.ReadLong(), day = package.ReadLong();
                ZDOID target = package.ReadZDOID();
                string prefab = package.ReadString(), biome = package.ReadString();
                long claimedSender = package.ReadLong();
                int level = package.ReadInt();
                bool bandit = package.ReadBool();
                // Drops the message if the claimed sender differs from the real one, or if any id,
                // the day, the prefab or the biome is invalid.
                if (sender != claimedSender || attacker <= 0L || target == ZDOID.None || world <= 0L || day < 0L || string.IsNullOrWhiteSpace(prefab) || string.IsNullOrWhiteSpace(biome)) return;
                Record(attacker, world, day, target, prefab, biome, level, bandit);
            }
            catch (Exception exception)
            {
                // Reading past the end or reading bad data lands here, and only the exception type
                // is logged.
                Debug.LogWarning("PRIRONOR Guild ignored a malformed hunt evidence receipt: " + exception.GetType().Name);
            }
        }

        private static void Record(long playerId, long worldId, long worldDay, ZDOID targetId, string prefab, string biome, int level, bool bandit)
        {
            Player player = Player.m_localPlayer;
            if (player == null || player.GetPlayerID() != playerId || ZNet.instance == null || ZNet.instance.GetWorldUID() != worldId || Guild.Kernel.MTGuildPlugin.Current == null) return;
            // The id comes from the dead creature's ZDO id, so repeated reports of one death carry
            // the same evidence id.
            string evidenceId = "hunt:" + targetId;
            Guild.Kernel.MTGuildPlugin.Current.RecordHuntEvidence(player, prefab, biome, evidenceId, worldDay, level, bandit);
        }

        internal static long CurrentWorldDay()
        {
            // Counts days from world time: 5400 seconds with an 1800 second day gives day 3. A
            // missing or invalid day length falls back to 1800.
            double total = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0.0;
            float length = EnvMan.instance != null ? EnvMan.instance.m_dayLengthSec : 1800f;
            if (float.IsNaN(length) || float.IsInfinity(length) || length < 1f) length = 1800f;
            double day = Math.Floor(Math.Max(0.0, total) / length);
            return day >= long.MaxValue ? long.MaxValue : (long)day;
        }
    }

    internal sealed class GuildMissionHuntEvidenceService
    {
        private readonly GuildMissionContractStore _store;

        internal GuildMissionHuntEvidenceService(GuildMissionContractStore store) { _store = store; }

        /// <summary>
        /// Applies the evidence to matching contracts in store order and stops at the first that
        /// accepts it. Returns false when none match or none accept.
        /// </summary>
        internal bool Record(Player player, string targetPrefab, string targetBiome, string evidenceId, long worldDay)
        {
            if (player == null || _store == null || string.IsNullOrWhiteSpace(evidenceId) ||
                !_store.TryGetOpenContracts(player, out IReadOnlyList<GuildMissionContract> contracts)) return false;

            var matches = new List<GuildMissionContract>(contracts.Count);
            for (int i = 0; i < contracts.Count; i++)
                if (GuildMissionHuntEvidenceRules.Matches(contracts[i], targetPrefab, targetBiome)) matches.Add(contracts[i]);

            for (int i = 0; i < matches.Count; i++)
                if (GuildMissionContractRules.TryApplyEvidence(matches[i], evidenceId, targetPrefab, 1, worldDay, out GuildMissionContract updated))
                    return _store.TryRecordHuntEvidenceAndRankProgress(player, updated, evidenceId);
            return false;
        }
    }
}
