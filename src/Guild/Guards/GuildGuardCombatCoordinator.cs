/*
 * Splits registered guards into squads by how close their anchors are, gathers the enemies each
 * squad senses, and asks the shared assignment rules to give each guard a target. The work runs at
 * most every RefreshInterval seconds and only when TryGetAssignedTarget is called; results are
 * stored on each binding's AssignedTarget. Scratch state lives in fixed static arrays reused on
 * every refresh. _hasCurrentSnapshot records whether the last refresh covered every squad; when it
 * is false, TryGetAssignedTarget returns false, which means coordination is not available.
 */
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;
using PRIRONOR.Foundation.Public.Npc;

namespace PRIRONOR.Guild.Guards
{
    // Scoring and assignment run over reusable arrays.
    static class GuildGuardCombatCoordinator
    {
        /// <summary>
        /// Caps sized to the scratch arrays; more guards, more threats in one squad, or a full
        /// collider buffer turns coordination off for that refresh instead of growing the arrays.
        /// </summary>
        const int MaximumGuards = 64, MaximumThreats = 128, MaximumPerceptionColliders = 512;
        const float RefreshInterval = 0.25f, SquadRadius = 40f, DefenseRadius = 28f;
        static readonly List<GuildGuardIntentBinding> Roster = new List<GuildGuardIntentBinding>(16);
        static readonly GuildGuardIntentBinding[] ActiveGuards = new GuildGuardIntentBinding[MaximumGuards];
        static readonly GuildGuardIntentBinding[] SquadGuards = new GuildGuardIntentBinding[MaximumGuards];
        static readonly bool[] Grouped = new bool[MaximumGuards];
        static readonly NpcCombatant[] Combatants = new NpcCombatant[MaximumGuards];
        static readonly NpcThreat[] Threats = new NpcThreat[MaximumThreats];
        static readonly Character[] ThreatCharacters = new Character[MaximumThreats];
        static readonly float[] ThreatDistances = new float[MaximumThreats];
        /// <summary>
        /// Flattened guard-by-threat matrix: entry [g * MaximumThreats + t] is true when squad
        /// guard g sensed threat t, e.g. guard 2 and threat 5 use index 2*128+5 = 261.
        /// </summary>
        static readonly bool[] ReachableThreats = new bool[MaximumGuards * MaximumThreats];
        static readonly Collider[] PerceptionColliders = new Collider[MaximumPerceptionColliders];
        static readonly int[] AssignedTargetIds = new int[MaximumGuards];
        /// <summary>
        /// Time at which the next refresh may run; setting it to 0 forces the next query to
        /// recompute.
        /// </summary>
        static float _refreshAt;
        static bool _hasCurrentSnapshot;

        internal static void Register(GuildGuardIntentBinding binding)
        {
            if (binding == null || Contains(binding)) return;
            // Roster changes reset the throttle so the new guard is included on the next query.
            Roster.Add(binding); _refreshAt = 0f;
        }

        internal static void Unregister(GuildGuardIntentBinding binding)
        {
            if (binding == null) return;
            for (int i = 0; i < Roster.Count; i++) if (ReferenceEquals(Roster[i], binding)) { Roster.RemoveAt(i); break; }
            // Clearing the assignment stops a removed guard from keeping a stale target.
            binding.AssignedTarget = null; _refreshAt = 0f;
        }

        internal static void ReleaseAssignment(GuildGuardIntentBinding binding)
        {
            if (binding == null) return;
            binding.AssignedTarget = null;
        }

        /// <summary>
        /// Returns false only when coordination is unavailable (unknown binding or no current
        /// snapshot). A true result with a null target means coordination ran but gave this guard
        /// nothing.
        /// </summary>
        internal static bool TryGetAssignedTarget(GuildGuardIntentBinding binding, out Character target)
        {
            target = null;
            if (binding == null || !Contains(binding)) return false;
            // An ineligible guard gets no target and triggers no refresh; the result reflects the
            // last refresh's state.
            if (!binding.CanReceiveCombatAssignment) { binding.AssignedTarget = null; return _hasCurrentSnapshot; }
            Refresh();
            if (!_hasCurrentSnapshot) return false;
            target = binding.AssignedTarget;
            // The target may have died since the last refresh; the guard is then treated as
            // unassigned until the next one.
            if (target == null || target.IsDead()) { target = null; return true; }
            return true;
        }

        static void Refresh()
        {
            float now = Time.time; if (now < _refreshAt) return;
            // The flag drops to false before any work, so every early exit below leaves
            // coordination marked unavailable.
            _refreshAt = now + RefreshInterval; _hasCurrentSnapshot = false;
            int count = CollectActiveGuards();
            // Overflow: CollectActiveGuards has already cleared every roster assignment, and the
            // snapshot stays unavailable until the next interval.
            if (count > MaximumGuards) { _refreshAt = now + RefreshInterval; return; }
            for (int i = 0; i < count; i++) ActiveGuards[i].AssignedTarget = null;
            // With no active guards there is nothing to coordinate, which counts as a current
            // snapshot.
            if (count <= 0) { _hasCurrentSnapshot = true; return; }
            for (int i = 0; i < count; i++) Grouped[i] = false;
            bool coordinationIsCurrent = true;
            // Each guard not yet grouped seeds a squad of the later ungrouped guards within
            // SquadRadius of its anchor. Grouping is not transitive: guards A and C 60 m apart,
            // both 30 m from B, end up in A's squad with B and in a separate squad for C.
            for (int seed = 0; seed < count; seed++)
            {
                if (Grouped[seed]) continue;
                int squadCount = CollectSquad(seed, count), threatCount = CollectThreats(squadCount, out bool overflow);
                // One overflowing squad makes the whole snapshot unavailable, but the remaining
                // squads are still assigned.
                if (overflow) coordinationIsCurrent = false;
                if (overflow || threatCount == 0) continue;
                for (int i = 0; i < squadCount; i++)
                {
                    GuildGuardIntentBinding guard = SquadGuards[i];
                    Character nativeTarget = guard.GuardAi != null ? guard.GuardAi.GetTargetCreature() : null;
                    // An instance id of 0 marks a guard with no live native target.
                    int nativeTargetId = nativeTarget != null && !nativeTarget.IsDead() ? nativeTarget.GetInstanceID() : 0;
                    Combatants[i] = new NpcCombatant(guard.InstanceId, guard.CombatRole, nativeTargetId);
                }
                // Assign fills AssignedTargetIds[i] for squad member i; the ids are mapped back to
                // Characters below.
                NpcCombatAssignmentRules.Assign(Combatants, squadCount, Threats, threatCount, AssignedTargetIds,
                    ReachableThreats, MaximumThreats);
                for (int i = 0; i < squadCount; i++)
                    SquadGuards[i].AssignedTarget = FindThreatCharacter(AssignedTargetIds[i], threatCount);
                // Threat slots are wiped after each squad so the next squad starts empty and no
                // Character references linger between refreshes.
                ClearThreats(threatCount);
            }
            _hasCurrentSnapshot = coordinationIsCurrent;
        }

        /// <summary>
        /// Returns the number of eligible guards, or MaximumGuards + 1 when there are too many.
        /// Ineligible guards have their assignment cleared on the way.
        /// </summary>
        static int CollectActiveGuards()
        {
            int count = 0;
            for (int i = 0; i < Roster.Count; i++)
            {
                GuildGuardIntentBinding binding = Roster[i]; if (binding == null) continue;
                if (binding.GuardAi == null || binding.GuardCharacter == null || !binding.CanReceiveCombatAssignment)
                {
                    binding.AssignedTarget = null; continue;
                }
                if (count >= MaximumGuards)
                {
                    // On overflow every roster entry loses its assignment, including those already
                    // copied, so no guard acts on a partial result.
                    for (int j = 0; j < Roster.Count; j++) if (Roster[j] != null) Roster[j].AssignedTarget = null;
                    return MaximumGuards + 1; // overflow marker
                }
                ActiveGuards[count++] = binding;
            }
            return count;
        }

        static Character FindThreatCharacter(int targetId, int threatCount)
        {
            if (targetId == 0) return null;
            for (int i = 0; i < threatCount; i++) if (Threats[i].Id == targetId) return ThreatCharacters[i];
            return null;
        }

        static int CollectSquad(int seedIndex, int guardCount)
        {
            // Squads are measured from guard anchors, not from where the guards currently stand.
            int count = 0; Vector3 seedPosition = ActiveGuards[seedIndex].GuardAnchor;
            float squadRadiusSquared = SquadRadius * SquadRadius;
            for (int i = seedIndex; i < guardCount; i++)
            {
                if (Grouped[i])
                    continue;

                GuildGuardIntentBinding candidate = ActiveGuards[i];
                if ((candidate.GuardAnchor - seedPosition).sqrMagnitude > squadRadiusSquared)
                    continue;

                Grouped[i] = true;
                SquadGuards[count++] = candidate;
            }
            return count;
        }

        /// <summary>
        /// Builds the squad's threat list and scores it. Returns 0 with overflow set when the
        /// collider buffer fills or more than MaximumThreats distinct enemies appear.
        /// </summary>
        static int CollectThreats(int squadCount, out bool overflow)
        {
            overflow = false; int threatCount = 0; float maximumDistanceSquared = DefenseRadius * DefenseRadius;
            for (int guardIndex = 0; guardIndex < squadCount; guardIndex++)
            {
                GuildGuardIntentBinding guard = SquadGuards[guardIndex]; MonsterAI monster = guard.GuardAi; if (monster == null || guard.GuardCharacter == null) continue;
                int colliderCount = Physics.OverlapSphereNonAlloc(guard.GuardCharacter.transform.position, DefenseRadius, PerceptionColliders, ~0, QueryTriggerInteraction.Ignore);
                // A full buffer may mean colliders were dropped, so the squad is treated as
                // overflow instead of being scored on a truncated view.
                if (colliderCount >= PerceptionColliders.Length) { ClearColliders(colliderCount); ClearThreats(threatCount); overflow = true; return 0; }
                for (int colliderIndex = 0; colliderIndex < colliderCount; colliderIndex++)
                {
                    Collider collider = PerceptionColliders[colliderIndex]; if (collider == null) continue;
                    Character character = collider.GetComponentInParent<Character>(); if (character == null || character.IsDead() || !monster.IsEnemy(character) || !monster.CanSenseTarget(character)) continue;
                    Vector3 delta = character.transform.position - guard.GuardAnchor; float distanceSquared = delta.sqrMagnitude; if (distanceSquared > maximumDistanceSquared) continue;
                    int threatIndex = FindThreatIndex(character.GetInstanceID(), threatCount);
                    // An enemy seen again by another guard keeps its smallest anchor distance and
                    // becomes reachable for this guard too.
                    if (threatIndex >= 0)
                    {
                        if (distanceSquared < ThreatDistances[threatIndex]) ThreatDistances[threatIndex] = distanceSquared;
                        ReachableThreats[guardIndex * MaximumThreats + threatIndex] = true; continue;
                    }
                    if (threatCount >= MaximumThreats) { ClearColliders(colliderCount); ClearThreats(threatCount); overflow = true; return 0; }
                    ThreatCharacters[threatCount] = character; ThreatDistances[threatCount] = distanceSquared;
                    // The matrix is reused across refreshes, so a new threat's column is cleared
                    // for every squad row before this guard's cell is set.
                    for (int i = 0; i < squadCount; i++) ReachableThreats[i * MaximumThreats + threatCount] = false;
                    ReachableThreats[guardIndex * MaximumThreats + threatCount] = true; threatCount++;
                }
                ClearColliders(colliderCount);
            }
            for (int i = 0; i < threatCount; i++)
            {
                Character character = ThreatCharacters[i];
                bool directThreat = ThreatensSquadAlly(character, squadCount);
                // Distance in metres times two is subtracted from 100 and floored at 0. For
                // example, 12.3 m gives round(24.6) = 25, so the score is 75, and anything 50 m or
                // farther scores 0.
                int distanceScore = Mathf.Max(0, 100 - Mathf.RoundToInt(Mathf.Sqrt(ThreatDistances[i]) * 2f));
                // The 1000 bonus ranks every direct threat above any distance-only score, which
                // tops out at 100.
                int score = (directThreat ? 1000 : 0) + distanceScore;
                Threats[i] = new NpcThreat(character.GetInstanceID(), score, directThreat, true);
            }
            return threatCount;
        }

        static int FindThreatIndex(int targetId, int count)
        {
            for (int i = 0; i < count; i++)
                if (ThreatCharacters[i] != null && ThreatCharacters[i].GetInstanceID() == targetId) return i;
            return -1;
        }

        static void ClearColliders(int count)
        {
            int safeCount = Mathf.Min(count, PerceptionColliders.Length);
            for (int i = 0; i < safeCount; i++)
                PerceptionColliders[i] = null;
        }
        static void ClearThreats(int count)
        {
            int safeCount = Mathf.Min(count, ThreatCharacters.Length);
            for (int i = 0; i < safeCount; i++)
            {
                ThreatCharacters[i] = null;
                ThreatDistances[i] = 0f;
                Threats[i] = default(NpcThreat);
            }
        }

        /// <summary>
        /// A threat is direct when its AI is targeting either a player within 40 m (1600 = 40²) of
        /// any squad anchor or one of the squad's guards.
        /// </summary>
        static bool ThreatensSquadAlly(Character threat, int squadCount)
        {
            BaseAI threatAi = threat.GetBaseAI(); Character aggressor = threatAi != null ? threatAi.GetTargetCreature() : null;
            if (aggressor == null || aggressor.IsDead()) return false;
            if (aggressor.m_faction == Character.Faction.Players)
                for (int i = 0; i < squadCount; i++) if ((aggressor.transform.position - SquadGuards[i].GuardAnchor).sqrMagnitude <= 1600f) return true;
            for (int i = 0; i < squadCount; i++) if (ReferenceEquals(aggressor, SquadGuards[i].GuardCharacter)) return true;
            return false;
        }

        static bool Contains(GuildGuardIntentBinding binding)
        {
            // Membership uses reference equality and a linear scan, which suits the small roster.
            for (int i=0;i<Roster.Count;i++) if (ReferenceEquals(Roster[i], binding)) return true;
            return false;
        }
    }
}
