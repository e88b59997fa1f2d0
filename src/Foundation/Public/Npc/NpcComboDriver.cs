/*
 * Extends an npc humanoid's melee swings into a combo by queuing chained or secondary attacks on
 * its current weapon. Tick is meant to run every frame: it tracks the edge into and out of the
 * attack state, counts hits in _hits and asks NpcComboRules which step comes next. When a swing
 * ends, TryFollowUp may start a secondary as a separate link, and _followUp marks the next attack
 * entry as that link's swing. Reset clears all four fields for a new fight.
 */
namespace PRIRONOR.Foundation.Public.Npc;

public sealed class NpcComboDriver
{
    private int _hits;
    private bool _wasInAttack;
    private bool _secondaryPlanned;
    private bool _followUp;

    public void Reset()
    {
        _hits = 0;
        _wasInAttack = false;
        _secondaryPlanned = false;
        _followUp = false;
    }

    /// <summary>
    /// Returns true when it chained, so the same attack frame can't also pick a special.
    /// </summary>
    public bool Tick(Humanoid body, MonsterAI ai, Character target, ref NpcMeleeTuning tuning)
    {
        if (body == null || ai == null || target == null || tuning.ComboMaxHits <= 1)
        {
            return false;
        }

        // Only on the first frame after the attack state ends does _wasInAttack still read true,
        // so the follow-up is tried once per swing end.
        if (!body.InAttack())
        {
            var stopped = _wasInAttack;
            _wasInAttack = false;
            return stopped && TryFollowUp(body, ai, target, ref tuning);
        }

        // Entering a new attack, a fresh combo starts at one hit and rolls once whether to plan a
        // secondary; a swing started by TryFollowUp keeps the earlier plan instead.
        if (!_wasInAttack)
        {
            _wasInAttack = true;
            if (_followUp)
            {
                // We're inside the vanilla swing the previous queue started.
                _followUp = false;
                _hits = 1000;
            }
            else
            {
                _hits = 1;
                _secondaryPlanned = tuning.ComboSecondaryChance > 0f && UnityEngine.Random.value < tuning.ComboSecondaryChance;
            }
        }

        if (!ValheimAi.HaveQueuedChain(body))
        {
            return false;
        }

        var weapon = body.GetCurrentWeapon();
        var shared = weapon?.m_shared;
        if (shared == null || shared.m_attack == null)
        {
            return false;
        }

        var hasSecondary = shared.m_secondaryAttack != null
            && !string.IsNullOrEmpty(shared.m_secondaryAttack.m_attackAnimation);
        var step = NpcComboRules.Next(_hits, shared.m_attack.m_attackChainLevels, tuning.ComboMaxHits, hasSecondary, _secondaryPlanned);
        if (step == NpcComboStep.Done)
        {
            return false;
        }

        // Height is dropped so reach uses ground distance only; the 0.01 squared check (0.1 units)
        // keeps a near-zero vector from being normalized.
        var delta = target.transform.position - body.transform.position;
        delta.y = 0f;

        // Still connects against a target that stepped back through the swing.
        if (target.IsDead()
            || !NpcComboRules.InChainReach(delta.magnitude, shared.m_aiAttackRange, target.GetRadius())
            || !ai.CanSeeTarget(target))
        {
            return false;
        }

        if (delta.sqrMagnitude > 0.01f)
        {
            body.SetLookDir(delta.normalized);
        }

        // A secondary that fails to start falls back to a plain chain in the same frame; only if
        // that also fails does Tick return false without counting a hit.
        if (step == NpcComboStep.Secondary && !NpcAttackControl.TryStartChained(body, target, secondary: true))
        {
            step = NpcComboStep.Chain;
        }

        if (step == NpcComboStep.Chain && !NpcAttackControl.TryStartChained(body, target, secondary: false))
        {
            return false;
        }

        _hits = NpcComboRules.HitsAfter(_hits, step);
        return true;
    }

    // The queued link fires a frame after the swing stops reading as an attack.
    private bool TryFollowUp(Humanoid body, MonsterAI ai, Character target, ref NpcMeleeTuning tuning)
    {
        var weapon = body.GetCurrentWeapon();
        var shared = weapon?.m_shared;
        if (shared == null || shared.m_attack == null)
        {
            return false;
        }

        var hasSecondary = shared.m_secondaryAttack != null
            && !string.IsNullOrEmpty(shared.m_secondaryAttack.m_attackAnimation);
        if (!NpcComboRules.FollowsWithSecondary(_hits, shared.m_attack.m_attackChainLevels, tuning.ComboMaxHits, hasSecondary, _secondaryPlanned))
        {
            return false;
        }

        // The link carries the combo: nothing here starts a second one.
        _hits = 1000;

        // The hit count is already set before this reach and sight check, so a failed check still
        // leaves it changed.
        var delta = target.transform.position - body.transform.position;
        delta.y = 0f;
        if (target.IsDead()
            || !NpcComboRules.InChainReach(delta.magnitude, shared.m_aiAttackRange, target.GetRadius())
            || !ai.CanSeeTarget(target))
        {
            return false;
        }

        if (delta.sqrMagnitude > 0.01f)
        {
            body.SetLookDir(delta.normalized);
        }

        // _followUp stays true only when the secondary started, so the next attack entry in Tick
        // is treated as this link's swing.
        _followUp = NpcAttackControl.TryStartChained(body, target, secondary: true);
        return _followUp;
    }
}
