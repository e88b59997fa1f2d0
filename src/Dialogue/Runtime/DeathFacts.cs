/*
 * Routes one character death to the companions that should react. OnDeath sorts the dead into
 * leader (a player), ally (player faction, led by someone, or in a mission group) or ordinary
 * creature. Leader and ally deaths set Speaker flags and make the director speak at once. Creature
 * deaths only set pending flags: own kill, leader kill, or boss defeated. It works on the Speaker
 * list and the body-to-speaker map passed in by the director.
 */
using System.Collections.Generic;
using HarmonyLib;
using PRIRONOR.Dialogue.Kernel;
using PRIRONOR.Dialogue.Rules;
using UnityEngine;

namespace PRIRONOR.Dialogue.Runtime
{
    // 役目: 死の事実を、それを見た仲間に伝える。
    internal static class DeathFacts
    {
        /// <summary>
        /// Reads Character's private m_lastHit field through reflection to find who struck last.
        /// </summary>
        private static readonly HarmonyLib.AccessTools.FieldRef<Character, HitData> LastHit =
            HarmonyLib.AccessTools.FieldRefAccess<Character, HitData>("m_lastHit");

        internal static void OnDeath(Character dead, List<Speaker> all, Dictionary<Character, Speaker> byBody, DialogueDirector director)
        {
            if (dead == null) return;
            Player player = dead as Player;
            // Any player death is handled as a leader death and never reaches the kill checks
            // below.
            if (player != null) { LeaderFell(player, all, director); return; }
            HitData lastHit = LastHit(dead);
            Character killer = lastHit != null ? lastHit.GetAttacker() : null;
            // Allies are tested before WorldProbe.Worthy, so an ally's death is mourned whatever
            // its worth.
            if (dead.m_faction == Character.Faction.Players || ProfileRecognizer.LeaderOf(dead) != 0L || ProfileRecognizer.MissionGroupOf(dead) != 0)
                { AllyFell(dead, all, director); return; }
            if (!WorldProbe.Worthy(dead)) return;
            // A boss death marks speakers whose leader is nearby, even when no killer is known.
            if (dead.IsBoss()) BossFell(dead, all);
            if (killer == null) return;
            Speaker speaker;
            // A companion that landed the last hit gets the credit itself, and no leader-kill flag
            // is set.
            if (byBody.TryGetValue(killer, out speaker)) { speaker.PendingKill = true; return; }
            Player slayer = killer as Player;
            // Player kills count only for bosses or creatures above level 1.
            if (slayer == null || (!dead.IsBoss() && dead.GetLevel() <= 1)) return;
            long slayerId = slayer.GetPlayerID();
            // Flags every companion of that player that still has a Leader reference.
            for (int i = 0; i < all.Count; i++)
                if (all[i].LeaderId == slayerId && all[i].Leader != null) all[i].PendingLeaderKill = true;
        }

        // El líder cae: lamento.
        private static void LeaderFell(Player player, List<Speaker> all, DialogueDirector director)
        {
            long leaderId = player.GetPlayerID();
            for (int i = 0; i < all.Count; i++)
            {
                Speaker speaker = all[i];
                // Only the owner of each speaker reacts, so one peer voices the lament.
                if (!speaker.Alive || !speaker.IsOwner) continue;
                if (!ConversationStateRules.WitnessesLeaderLoss(
                    ProfileRecognizer.LeaderOf(speaker.Body), leaderId,
                    (speaker.Body.transform.position - player.transform.position).sqrMagnitude,
                    BaseAI.IsEnemy(speaker.Body, player)))
                    continue;
                speaker.Mourning = true;
                RecentLossMemory.Remember(speaker.View);
                // Also stored on the companion's ZDO under the CompanionMemory key, in addition to
                // the Mourning flag.
                speaker.View.GetZDO().Set(CompanionMemory.HLeaderFallen, true);
                // ReadyAt[2] is zeroed right before Say, and LeaderDeathSaid is set whatever Say
                // returns.
                speaker.ReadyAt[2] = 0f;
                director.Say(speaker, Situation.LeaderDied, null, player.GetPlayerName(), Time.time, false);
                speaker.LeaderDeathSaid = true;
            }
        }

        // Aliado (compañero de otro líder o de misión) cae cerca: honrar.
        private static void AllyFell(Character dead, List<Speaker> all, DialogueDirector director)
        {
            string deadName = dead.GetHoverName();
            long fallenLeader = ProfileRecognizer.LeaderOf(dead);
            int fallenGroup = ProfileRecognizer.MissionGroupOf(dead);
            bool lamentGiven = false;
            for (int i = 0; i < all.Count; i++)
            {
                Speaker speaker = all[i];
                if (!speaker.Alive || speaker.Body == dead) continue;
                // metres holds a squared distance; comparing it with 40*40 and 25*25 means 40 and
                // 25 units.
                float metres = (speaker.Body.transform.position - dead.transform.position).sqrMagnitude;
                if (metres > 40f * 40f) continue;
                if (!ConversationStateRules.SharesParty(
                    ProfileRecognizer.LeaderOf(speaker.Body), fallenLeader,
                    ProfileRecognizer.MissionGroupOf(speaker.Body), fallenGroup,
                    BaseAI.IsEnemy(speaker.Body, dead)))
                    continue;
                speaker.AllyFell = true;
                if (metres <= 25f * 25f) RecentLossMemory.Remember(speaker.View);
                // Only the first owned speaker whose Say succeeds voices the lament. Later
                // speakers still get AllyFell.
                if (!lamentGiven && speaker.IsOwner)
                {
                    speaker.ReadyAt[3] = 0f;
                    lamentGiven = director.Say(speaker, Situation.AllyDied, null, deadName, Time.time, false);
                }
            }
        }

        private static void BossFell(Character dead, List<Speaker> all)
        {
            for (int i = 0; i < all.Count; i++)
            {
                Speaker speaker = all[i];
                if (speaker.Leader == null) continue;
                // Distance is measured from the leader, not the companion, with a limit of 60
                // units.
                if ((speaker.Leader.transform.position - dead.transform.position).sqrMagnitude > 60f * 60f) continue;
                speaker.PendingBossDefeated = true;
                speaker.BossDefeatedName = dead.m_name;
            }
        }
    }
}
