/*
 * Moves an owned companion out to the retreat, pins it where it woke while its ZDO's waking flag
 * is set, and periodically registers its ZDO with the retreat. GoToRetreat marks the ZDO retired
 * and places both the body and its ZDO at the limbo position. HoldWhileWaking starts a timed hold
 * on its first flagged call and clears the flag when the hold ends.
 */
using PRIRONOR.Foundation.Public.Npc;
using PRIRONOR.Companions.Party;
using UnityEngine;

namespace PRIRONOR.Companions.Runtime;

/// <summary>
/// Sends a companion to the retreat and holds it in place while it wakes.
///
/// While waking, <see cref="HoldWhileWaking"/> keeps the body at the spot it woke at until its leader is stable
/// enough to catch up with, or the hold time runs out.
/// </summary>
internal sealed class CompanionWake
{
    private const float WakeHoldSeconds = 20f;
    private const float RegisterEvery = 10f;

    private readonly CompanionNpc _owner;
    private float _wakeUntil = -1f;
    private Vector3 _wakeSpot;
    private float _nextRegister;

    internal CompanionWake(CompanionNpc owner) => _owner = owner;

    internal void GoToRetreat()
    {
        ZDO zdo = _owner.Zdo;
        if (zdo == null || !_owner.IsOwner)
        {
            return;
        }

        ActorConcealment.Reveal(_owner.Body);
        zdo.Set(CompanionKeys.Retired, true);
        _owner.ReleaseFollowTarget();
        _owner.ResetMotion();
        Place(CompanionRetreat.Limbo);
        zdo.SetPosition(CompanionRetreat.Limbo);
    }

    internal bool HoldWhileWaking(float now)
    {
        ZDO zdo = _owner.Zdo;
        if (zdo == null || !zdo.GetBool(CompanionKeys.Waking, false))
        {
            _wakeUntil = -1f;
            return false;
        }

        if (_wakeUntil < 0f)
        {
            // The first flagged call fixes the deadline and the spot; a now of 100 holds until
            // 120.
            _wakeUntil = now + WakeHoldSeconds;
            _wakeSpot = _owner.transform.position;
        }

        Player leader = _owner.Leader;
        // A stable leader ends the hold at once, before the deadline, after a catch-up attempt.
        if (leader != null && _owner.LeaderStable(leader))
        {
            _owner.TryCatchUp(leader, true);
        }
        else if (now < _wakeUntil)
        {
            Place(_wakeSpot);
            return true;
        }

        // Clearing the flag in the ZDO makes the next call return false and reset the deadline.
        zdo.Set(CompanionKeys.Waking, false);
        _wakeUntil = -1f;
        return false;
    }

    internal void RegisterForRetreat(float now)
    {
        if (now >= _nextRegister && _owner.Zdo != null)
        {
            // At most one registration every 10 seconds; _nextRegister starts at 0, so the first
            // call registers.
            _nextRegister = now + RegisterEvery;
            CompanionRetreat.Register(_owner.Zdo.m_uid);
        }
    }

    private void Place(Vector3 position)
    {
        // Both transform and rigidbody are moved and velocity is zeroed, so physics does not carry
        // the body off the spot.
        _owner.transform.position = position;
        Humanoid body = _owner.Body;
        Rigidbody physics = body != null ? ValheimFields.Body(body) : null;
        if (physics != null)
        {
            physics.position = position;
            physics.linearVelocity = Vector3.zero;
        }
    }
}
