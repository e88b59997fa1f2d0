/*
 * Assigns one threat id to each combatant for a combat decision, using buffers the caller owns.
 * Melee combatants are placed first, in array order, and each sees only the assignments made
 * before it. Ranged combatants then choose based on the finished melee picks. An optional
 * reachability matrix, with one row per combatant and reachabilityStride columns, hides threats a
 * combatant cannot reach. Id 0 marks an empty entry, and a 0 left in targetIds means no target.
 */
using System;

namespace PRIRONOR.Foundation.Public.Npc;

public static class NpcCombatAssignmentRules
{
    /// <summary>
    /// Runs without a reachability matrix, so every threat counts as reachable.
    /// </summary>
    public static void Assign(NpcCombatant[] combatants, int combatantCount, NpcThreat[] threats, int threatCount, int[] targetIds)
        => Assign(combatants, combatantCount, threats, threatCount, targetIds, null, 0);

    public static void Assign(NpcCombatant[] combatants, int combatantCount, NpcThreat[] threats, int threatCount,
        int[] targetIds, bool[] reachableThreats, int reachabilityStride)
    {
        ValidateBuffers(combatants, combatantCount, threats, threatCount, targetIds, reachableThreats, reachabilityStride);
        // Clears every slot first, so skipped combatants end with 0 and load counts never see
        // stale ids.
        for (int i = 0; i < combatantCount; i++) targetIds[i] = 0;
        for (int i = 0; i < combatantCount; i++)
        {
            if (combatants[i].Id == 0 || combatants[i].Role != NpcCombatantRole.Melee) continue;
            int threat = FindMeleeTarget(combatants[i], i, threats, threatCount, targetIds, i, reachableThreats, reachabilityStride);
            if (threat >= 0) targetIds[i] = threats[threat].Id;
        }
        for (int i = 0; i < combatantCount; i++)
        {
            if (combatants[i].Id == 0 || combatants[i].Role != NpcCombatantRole.Ranged) continue;
            // Support is judged from melee assignments only, so ranged picks made earlier in this
            // loop do not affect later ranged combatants.
            int threat = FindRangedTarget(combatants[i], i, threats, threatCount, targetIds, combatants, combatantCount, reachableThreats, reachabilityStride);
            if (threat >= 0) targetIds[i] = threats[threat].Id;
        }
    }

    /// <summary>
    /// Keeps a melee combatant on its reachable current target unless an ally attacker is no more
    /// crowded, or another reachable threat has strictly fewer earlier attackers. Otherwise the
    /// least crowded reachable threat is chosen, and the method returns -1 when none is reachable.
    /// </summary>
    static int FindMeleeTarget(NpcCombatant combatant, int combatantIndex, NpcThreat[] threats, int threatCount,
        int[] assignments, int assignedCount, bool[] reachableThreats, int reachabilityStride)
    {
        int allyDuty = FindHighestPriorityAllyAttacker(threats, threatCount, combatantIndex, reachableThreats, reachabilityStride);
        if (combatant.CurrentTargetId != 0)
        {
            for (int i = 0; i < threatCount; i++)
            {
                if (threats[i].Id != combatant.CurrentTargetId || !threats[i].IsValid || !CanReach(reachableThreats, combatantIndex, i, reachabilityStride)) continue;
                int currentCount = CountAssignments(combatant.CurrentTargetId, assignments, assignedCount);
                // A current target that is not attacking an ally yields to the top ally attacker
                // when that attacker has no more earlier melee attackers; for example, current 2
                // and ally attacker 2 switches, while ally attacker 3 stays.
                if (!threats[i].IsThreateningAlly && allyDuty >= 0 && CountAssignments(threats[allyDuty].Id, assignments, assignedCount) <= currentCount)
                    return allyDuty;
                bool hasAlternative = false;
                for (int j = 0; j < threatCount; j++)
                {
                    var other = threats[j];
                    if (other.IsValid && other.Id != 0 && other.Id != combatant.CurrentTargetId && CanReach(reachableThreats, combatantIndex, j, reachabilityStride)
                        && CountAssignments(other.Id, assignments, assignedCount) < currentCount)
                    {
                        hasAlternative = true;
                        break;
                    }
                }
                // Breaking instead of returning falls through to the least-crowded search below,
                // which still prefers the current target when loads are equal.
                if (hasAlternative) break;
                return i;
            }
        }
        int best = -1, bestCount = int.MaxValue;
        for (int i = 0; i < threatCount; i++)
        {
            var candidate = threats[i];
            if (!candidate.IsValid || candidate.Id == 0 || !CanReach(reachableThreats, combatantIndex, i, reachabilityStride)) continue;
            int count = CountAssignments(candidate.Id, assignments, assignedCount);
            if (count > bestCount) continue;
            // Equal loads go to the current target first, then to higher priority, then to the
            // lower id.
            if (count == bestCount && !IsBetterTie(candidate, best, combatant.CurrentTargetId, threats)) continue;
            best = i; bestCount = count;
        }
        return best;
    }

    /// <summary>
    /// Gives a ranged combatant a threat by support level: 2 for a threat attacking an ally, 1 for
    /// one a melee combatant is assigned to, and 0 otherwise. A reachable current target at level 2
    /// is kept. At level 1, it is dropped only for the top ally attacker. In every other case,
    /// including having no current target, all reachable threats are ranked by support, then
    /// priority, then being current, then lower id.
    /// </summary>
    static int FindRangedTarget(NpcCombatant combatant, int combatantIndex, NpcThreat[] threats, int threatCount,
        int[] meleeAssignments, NpcCombatant[] combatants, int combatantCount, bool[] reachableThreats, int reachabilityStride)
    {
        int current = -1, currentSupport = 0;
        for (int i = 0; i < threatCount; i++)
        {
            var candidate = threats[i];
            if (candidate.Id != combatant.CurrentTargetId || !candidate.IsValid || candidate.Id == 0 || !CanReach(reachableThreats, combatantIndex, i, reachabilityStride)) continue;
            current = i; currentSupport = GetSupportLevel(candidate, meleeAssignments, combatants, combatantCount);
            break;
        }
        if (currentSupport == 2) return current;
        if (currentSupport == 1)
        {
            int allyDuty = FindHighestPriorityAllyAttacker(threats, threatCount, combatantIndex, reachableThreats, reachabilityStride);
            return allyDuty >= 0 ? allyDuty : current;
        }
        int best = -1, bestSupport = 0;
        bool bestIsCurrent = false;
        for (int i = 0; i < threatCount; i++)
        {
            var candidate = threats[i];
            if (!candidate.IsValid || candidate.Id == 0 || !CanReach(reachableThreats, combatantIndex, i, reachabilityStride)) continue;
            int support = GetSupportLevel(candidate, meleeAssignments, combatants, combatantCount);
            bool isCurrent = candidate.Id == combatant.CurrentTargetId;
            if (!IsBetterRanged(candidate, support, isCurrent, best, bestSupport, bestIsCurrent, threats)) continue;
            best = i; bestSupport = support; bestIsCurrent = isCurrent;
        }
        return best;
    }

    /// <summary>
    /// Picks the highest-priority reachable valid threat that is attacking an ally, with the lower
    /// id breaking ties; returns -1 when there is none.
    /// </summary>
    static int FindHighestPriorityAllyAttacker(NpcThreat[] threats, int threatCount, int combatantIndex,
        bool[] reachableThreats, int reachabilityStride)
    {
        int best = -1;
        for (int i = 0; i < threatCount; i++)
        {
            var candidate = threats[i];
            if (candidate.IsValid && candidate.Id != 0 && candidate.IsThreateningAlly
                && CanReach(reachableThreats, combatantIndex, i, reachabilityStride)
                && (best < 0 || candidate.Priority > threats[best].Priority || (candidate.Priority == threats[best].Priority && candidate.Id < threats[best].Id))) best = i;
        }
        return best;
    }

    static bool CanReach(bool[] reachableThreats, int combatantIndex, int threatIndex, int stride)
    {
        // The matrix is row-major, so combatant 2 with stride 8 reads threat 3 at index 19.
        return reachableThreats == null || reachableThreats[combatantIndex * stride + threatIndex];
    }

    static int GetSupportLevel(NpcThreat threat, int[] meleeAssignments, NpcCombatant[] combatants, int combatantCount)
    {
        if (threat.IsThreateningAlly) return 2;
        // Level 1 needs at least one melee combatant already assigned to this threat id.
        return CountMeleeAssignments(threat.Id, meleeAssignments, combatants, combatantCount) ? 1 : 0;
    }

    static bool IsBetterTie(NpcThreat candidate, int chosenIndex, int currentTargetId, NpcThreat[] threats)
    {
        if (chosenIndex < 0) return true;
        var chosen = threats[chosenIndex];
        bool candidateCurrent = candidate.Id == currentTargetId, chosenCurrent = chosen.Id == currentTargetId;
        if (candidateCurrent != chosenCurrent) return candidateCurrent;
        if (candidate.Priority != chosen.Priority) return candidate.Priority > chosen.Priority;
        return candidate.Id < chosen.Id;
    }

    static bool IsBetterRanged(NpcThreat candidate, int candidateSupportLevel, bool candidateIsCurrent, int chosenIndex,
        int chosenSupportLevel, bool chosenIsCurrent, NpcThreat[] threats)
    {
        if (chosenIndex < 0) return true;
        var chosen = threats[chosenIndex];
        // Here support outranks priority, and being current only breaks priority ties, whereas the
        // melee tie-break puts the current target first.
        if (candidateSupportLevel != chosenSupportLevel) return candidateSupportLevel > chosenSupportLevel;
        if (candidate.Priority != chosen.Priority) return candidate.Priority > chosen.Priority;
        if (candidateIsCurrent != chosenIsCurrent) return candidateIsCurrent;
        return candidate.Id < chosen.Id;
    }

    /// <summary>
    /// Counts how many of the first count slots hold targetId; when count is the caller's index,
    /// only earlier assignments are measured.
    /// </summary>
    static int CountAssignments(int targetId, int[] assignments, int count)
    {
        int sum = 0;
        for (int i = 0; i < count; i++) if (assignments[i] == targetId) sum++;
        return sum;
    }
    static bool CountMeleeAssignments(int targetId, int[] assignments, NpcCombatant[] combatants, int count)
    {
        for (int i = 0; i < count; i++) if (combatants[i].Role == NpcCombatantRole.Melee && assignments[i] == targetId) return true;
        return false;
    }

    /// <summary>
    /// Rejects null buffers and counts outside their arrays. It also rejects a stride narrower than
    /// threatCount, or a matrix too small for combatantCount rows. The product is computed as a
    /// long so that it cannot overflow before the comparison.
    /// </summary>
    static void ValidateBuffers(NpcCombatant[] combatants, int combatantCount, NpcThreat[] threats, int threatCount, int[] targetIds,
        bool[] reachableThreats, int reachabilityStride)
    {
        if (combatants == null) throw new ArgumentNullException("combatants");
        if (threats == null) throw new ArgumentNullException("threats");
        if (targetIds == null) throw new ArgumentNullException("targetIds");
        if (combatantCount < 0 || combatantCount > combatants.Length || combatantCount > targetIds.Length) throw new ArgumentOutOfRangeException("combatantCount");
        if (threatCount < 0 || threatCount > threats.Length) throw new ArgumentOutOfRangeException("threatCount");

        if (reachableThreats != null && (reachabilityStride < threatCount || (long)combatantCount * reachabilityStride > reachableThreats.Length))
            throw new ArgumentOutOfRangeException("reachabilityStride");
    }
}
