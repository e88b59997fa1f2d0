/*
 * Layers tactical melee behaviour over the host AI by composing evasion, pursuit, survival, guard
 * and incoming-attack helpers and keeping the timers that gate them. TickDefense handles blocks
 * and sidesteps, TickSurvival handles retreats, projectile hops and backing off, and Drive runs
 * special, survival, evasion, movement and pursuit in turn, returning Owned as soon as one claims
 * the frame. Block and dodge share the _nextReaction throttle, while retreat, projectile hops and
 * back-off each keep their own ready time. The tick methods read Time.time themselves, so callers
 * pass only the frame delta.
 */
using UnityEngine;

namespace PRIRONOR.Foundation.Public.Npc;

/// <summary>
/// Tactical melee combat layered above Valheim's own AI state.
/// </summary>
public sealed class NpcMeleeMotor
{
    private readonly NpcEvasionMotor _evasion = new NpcEvasionMotor();
    private readonly NpcPursuitMotor _pursuit = new NpcPursuitMotor();
    private readonly NpcSurvivalMotor _survival = new NpcSurvivalMotor();
    private readonly NpcGuardHold _guard = new NpcGuardHold();
    private readonly NpcIncomingAttackWatch _incoming = new NpcIncomingAttackWatch();

    /// <summary>
    /// All times here are Time.time seconds; _fallingBack and _fallBackUntil bound the current
    /// retreat, and the fields ending in Ready hold cooldown ends.
    /// </summary>
    private float _nextReaction;
    private bool _fallingBack;
    private float _fallBackUntil;
    private float _fallBackReady;
    private float _arrowDodgeReady;
    private float _backOffReady;

    public NpcEvasionMotor Evasion => _evasion;
    public NpcPursuitMotor Pursuit => _pursuit;
    public NpcSurvivalMotor Survival => _survival;
    public NpcGuardHold Guard => _guard;
    public NpcIncomingAttackWatch Incoming => _incoming;

    // The shared throttle between this arm's defensive reactions.
    public float NextReaction
    {
        get => _nextReaction;
        set => _nextReaction = value;
    }

    public bool PursuingGaveUp => _pursuit.GaveUp;

    /// <summary>
    /// Lowers the guard only when a body is given; the cooldown times and _nextReaction are kept,
    /// so they survive a reset.
    /// </summary>
    public void Reset(Character body = null)
    {
        _evasion.Reset();
        _pursuit.Reset();
        _survival.Reset();
        _incoming.Reset();
        _fallingBack = false;
        if (body != null)
        {
            _guard.Lower(body);
        }
    }

    public void ResetPursuit() => _pursuit.Reset();

    public void ResetEvasion() => _evasion.Reset();

    /// <summary>
    /// _fallingBack is cleared with the survival helper because the retreat's movement lives in
    /// that helper.
    /// </summary>
    public void ResetSurvival()
    {
        _survival.Reset();
        _fallingBack = false;
    }

    public void LowerGuard(Character body) => _guard.Lower(body);

    /// <summary>
    /// Blocking comes before dodging, and the dodge cannot land while the npc still
    /// has a guard held, so the two roll independently instead of just splitting.
    /// </summary>
    public bool TickDefense(MonsterAI ai, Character body, Character target, float dt, ref NpcMeleeTuning tuning, bool canBlockShield, bool canBlockWeapon, bool canSidestep = true)
    {
        if (ai == null || body == null || target == null)
        {
            return false;
        }

        var now = Time.time;
        // While a held guard is sustained the npc keeps turning toward the target and claims the
        // frame, so neither the block roll nor the attack watch runs on those frames.
        if (_guard.Sustain(body, ai, now))
        {
            var turn = target.transform.position - body.transform.position;
            turn.y = 0f;
            if (turn.sqrMagnitude > 0.01f)
            {
                body.SetLookDir(turn.normalized);
            }

            return true;
        }

        if (_incoming.Started(target)
            && now >= _nextReaction
            && ai.CanSeeTarget(target)
            && Vector3.Distance(body.transform.position, target.transform.position) <= tuning.BlockRange
            && NpcIncomingAttack.FacingDot(target, body.transform.position) >= tuning.BlockMinFacing
            && !NpcIncomingAttack.IsHeavy(target)
            && (canBlockShield || canBlockWeapon))
        {
            // A shield wins over a weapon when both can block; heavy attacks never start a block,
            // and a success holds the guard for BlockHoldSeconds and throttles reactions for
            // BlockCooldown.
            var chance = canBlockShield ? tuning.BlockChanceShield : tuning.BlockChanceWeapon;
            if (chance > 0f && UnityEngine.Random.value < chance)
            {
                _guard.Begin(body, ai, now + tuning.BlockHoldSeconds);
                _nextReaction = now + tuning.BlockCooldown;
                return true;
            }
        }

        if (_guard.Holding(now))
        {
            return true;
        }

        // With the throttle still running the chance drops to 0, yet evasion still ticks, so a
        // sidestep already issued keeps moving through its window.
        var dodgeChance = canSidestep && now >= _nextReaction ? tuning.DodgeChance : 0f;
        if (_evasion.Tick(ai, body, target, dt, dodgeChance, tuning.DodgeCooldown, tuning.DodgeSeconds, tuning.DodgeDistance, tuning.DodgeBackstep))
        {
            // The throttle is pushed only when it had elapsed, so ticks that continue an issued
            // step don't keep extending it.
            if (now >= _nextReaction)
            {
                _nextReaction = now + tuning.DodgeCooldown;
            }

            return true;
        }

        return false;
    }

    /// <summary>
    /// Unlike TickDefense, this ignores _nextReaction and uses the full dodge chance.
    /// </summary>
    public bool TickEvasion(MonsterAI ai, Character body, Character target, float dt, ref NpcMeleeTuning tuning)
    {
        return _evasion.Tick(ai, body, target, dt, tuning.DodgeChance, tuning.DodgeCooldown, tuning.DodgeSeconds, tuning.DodgeDistance, tuning.DodgeBackstep);
    }

    /// <summary>
    /// The by-value overloads copy the tuning and forward to the ref versions.
    /// </summary>
    public bool TickEvasion(MonsterAI ai, Character body, Character target, float dt, NpcMeleeTuning tuning) => TickEvasion(ai, body, target, dt, ref tuning);

    public bool TickPursuit(Character body, Character target, ref NpcMeleeTuning tuning) =>                      _pursuit.Tick(body, target, tuning.PursuitReach, tuning.PursuitCanJump);

    public bool TickPursuit(Character body, Character target, NpcMeleeTuning tuning) => TickPursuit(body, target, ref tuning);

    /// <summary>Returns true while fleeing or dodging takes the frame.</summary>
    public bool TickSurvival(MonsterAI ai, Character body, Character target, float dt, ref NpcMeleeTuning tuning, bool hasHome, Vector3 homePosition)
    {
        if (body == null || ai == null)
        {
            return false;
        }

        var now = Time.time;
        var from = body.transform.position;

        // Retreat at low health, return to the fight once recovered.
        if (tuning.RetreatAt > 0f)
        {
            // The rule receives whether a retreat is already under way along with the health
            // percentage and both thresholds.
            var shouldFallBack = NpcSurvivalRules.Retreating(_fallingBack, body.GetHealthPercentage(), tuning.RetreatAt, tuning.ReturnAt);
            if (_fallingBack)
            {
                // A retreat ends when the rule stops asking for it or RetreatSeconds pass, and the
                // next may start only after RetreatCooldown.
                if (!shouldFallBack || now >= _fallBackUntil)
                {
                    _fallingBack = false;
                    _fallBackReady = now + tuning.RetreatCooldown;
                    _survival.Reset();
                }
            }

            if (!_fallingBack && shouldFallBack && now >= _fallBackReady && target != null)
            {
                _fallingBack = true;
                _fallBackUntil = now + tuning.RetreatSeconds;
            }

            if (_fallingBack && target != null)
            {
                // A destination is picked only while the survival helper is idle, so the retreat
                // keeps its first point instead of re-aiming each tick.
                if (!_survival.Moving)
                {
                    // Without a home, the npc's own ground is the fallback point.
                    _survival.Begin(NpcSurvivalMotor.AwayFrom(from, target.transform.position, tuning.RetreatDistance, hasHome, hasHome ? homePosition : from), 1.5f);
                }

                if (_survival.Tick(ai, body, dt))
                {
                    return true;
                }
            }
        }

        // Continues any survival movement already under way, such as a back-off begun on an
        // earlier tick, before new reactions are considered.
        if (_survival.Tick(ai, body, dt))
        {
            return true;
        }

        // Hop aside from an incoming projectile.
        if (tuning.ProjectileDodgeChance > 0f
            && now >= _arrowDodgeReady
            && NpcProjectileWatch.TryFindThreat(body, out var left))
        {
            // The projectile cooldown is spent as soon as a threat is found, whether or not the
            // roll or the hop succeeds.
            _arrowDodgeReady = now + tuning.ProjectileDodgeCooldown;
            if (UnityEngine.Random.value < tuning.ProjectileDodgeChance && NpcSurvivalMotor.Hop(body, left, tuning.HopSpeed, tuning.HopUp))
            {
                return true;
            }
        }

        // Back off a target that is too close, unless mid-swing.
        if (tuning.SafeDistance > 0f && target != null && now >= _backOffReady && !body.InAttack()
            && NpcSurvivalRules.TooClose(Vector3.Distance(from, target.transform.position), tuning.SafeDistance))
        {
            // This cooldown is likewise spent before the direction check. The step length is
            // SafeDistance + 2 minus the current distance: at SafeDistance 3 and distance 2 the
            // npc aims 3 units farther away, 5 from where the target stands.
            _backOffReady = now + tuning.BackOffCooldown;
            var away = from - target.transform.position;
            away.y = 0f;
            if (away.sqrMagnitude > 0.01f)
            {
                _survival.Begin(from + away.normalized * (tuning.SafeDistance + 1f - away.magnitude + 1f), tuning.BackOffSeconds);
                return _survival.Tick(ai, body, dt);
            }
        }

        return false;
    }

    public bool TickSurvival(MonsterAI ai, Character body, Character target, float dt, NpcMeleeTuning tuning, bool hasHome, Vector3 homePosition) => TickSurvival(ai, body, target, dt, ref tuning, hasHome, homePosition);

    /// <summary>
    /// Both hooks return true to claim the frame; Drive skips either one when it is null.
    /// </summary>
    public delegate bool SpecialHook(NpcContext context, Character target, float dt);
    public delegate bool MovementHook(NpcContext context, Character target, float dt);

    public NpcControlMode Drive(NpcContext context, Character target, float dt, ref NpcMeleeTuning tuning, bool hasHome, Vector3 homePosition, SpecialHook trySpecial, MovementHook chooseMovement)
    {
        // Fixed priority: special, survival, evasion, movement, pursuit; otherwise vanilla.
        if (context == null || context.Ai == null || context.Character == null)
        {
            return NpcControlMode.Vanilla;
        }

        // Drive never runs TickDefense, so blocking and the throttled dodge happen only where that
        // method is called.
        if (trySpecial != null && trySpecial.Invoke(context, target, dt))
        {
            return NpcControlMode.Owned;
        }
        if (TickSurvival(context.Ai, context.Character, target, dt, ref tuning, hasHome, homePosition))
        {
            return NpcControlMode.Owned;
        }
        if (TickEvasion(context.Ai, context.Character, target, dt, ref tuning))
        {
            return NpcControlMode.Owned;
        }
        if (chooseMovement != null && chooseMovement.Invoke(context, target, dt))
        {
            return NpcControlMode.Owned;
        }
        if (TickPursuit(context.Character, target, ref tuning))
        {
            return NpcControlMode.Owned;
        }

        return NpcControlMode.Vanilla;
    }
}
