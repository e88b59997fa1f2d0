/*
 * Keeps one MonsterSquad per target, keyed by the target's instance id and drawn from a pool.
 * Track moves a valid member into its target's squad, and Leave takes it out and recycles a squad
 * left empty. Tick, driven every frame by MonsterSquadTicker, runs each squad at staggered
 * intervals and recycles any squad that reports itself finished.
 */
using System.Collections.Generic;
using PRIRONOR.Foundation.Public.Npc;
using PRIRONOR.Monsters.Kernel;
using PRIRONOR.Monsters.MiniBosses;
using UnityEngine;

namespace PRIRONOR.Monsters.Tactics
{
    public static class MonsterSquadCoordinator
    {
        private static readonly Dictionary<int, MonsterSquad> ByTarget = new Dictionary<int, MonsterSquad>(32);
        private static readonly List<MonsterSquad> Active = new List<MonsterSquad>(32);
        private static readonly Stack<MonsterSquad> Pool = new Stack<MonsterSquad>(32);

        internal static void Track(MonsterTacticsBinding member, Character target)
        {
            if (member == null) return;
            if (target == null || !member.isActiveAndEnabled || !member.HasAuthority
                || member.Character == null || member.Character.IsDead() || member.Character.IsTamed())
            {
                Leave(member);
                return;
            }
            int id = target.GetInstanceID();
            // A member already in this target's squad stays there unchanged.
            if (member.Squad != null && member.Squad.TargetId == id) return;
            Leave(member);
            if (!ByTarget.TryGetValue(id, out var squad))
            {
                squad = Pool.Count > 0 ? Pool.Pop() : new MonsterSquad();
                // A random first-tick delay of up to 0.15 s keeps squads created together from
                // ticking at the same moment.
                squad.Reset(target, id, Time.time + Random.Range(0f, 0.15f));
                ByTarget[id] = squad;
                Active.Add(squad);
            }
            squad.Add(member);
        }

        internal static void Leave(MonsterTacticsBinding member)
        {
            if (member == null || member.Squad == null) return;
            var squad = member.Squad;
            squad.Remove(member);
            member.Order = SquadOrder.Engage;
            if (squad.Count == 0) Recycle(squad);
        }

        private static void Recycle(MonsterSquad squad)
        {
            ByTarget.Remove(squad.TargetId);
            // Active keeps no order, so removal swaps the last squad into the hole.
            int index = Active.IndexOf(squad);
            if (index >= 0)
            {
                int last = Active.Count - 1;
                Active[index] = Active[last];
                Active.RemoveAt(last);
            }
            squad.Clear();
            Pool.Push(squad);
        }

        internal static void Tick(float now)
        {
            // Walks backward because Recycle swap-removes from Active; the bound check guards
            // against the list having shrunk below i.
            for (int i = Active.Count - 1; i >= 0; i--)
            {
                if (i >= Active.Count) continue;
                var squad = Active[i];
                if (now < squad.NextTick) continue;
                // Each squad reschedules itself 0.25 to 0.4 s ahead before ticking, so squads
                // drift apart instead of lining up.
                squad.NextTick = now + Random.Range(0.25f, 0.4f);
                if (!squad.Tick(now, PRIRONOR.Monsters.Kernel.MonstersConfig.Difficulty))
                    Recycle(squad);
            }
        }

        internal static void Clear()
        {
            while (Active.Count > 0) Recycle(Active[Active.Count - 1]);
        }
    }

    internal sealed class MonsterSquadTicker : MonoBehaviour
    {
        private float _nextPowerPublish;

        private void Update()
        {
            float now = Time.time;
            if (now >= _nextPowerPublish)
            {
                _nextPowerPublish = now + 1f;
                // Power publishing is throttled to once a second, while squads are polled every
                // frame.
                PowerLevelPublisher.Publish(Player.m_localPlayer);
            }
            MonsterSquadCoordinator.Tick(now);
        }

        /// <summary>
        /// Disabling the ticker recycles every squad, which releases each member's back-reference.
        /// </summary>
        private void OnDisable() => MonsterSquadCoordinator.Clear();
    }
}
