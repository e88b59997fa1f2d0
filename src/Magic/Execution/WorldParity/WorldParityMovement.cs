/*
 * Implements the movement spells: a wind impulse, a burrow that moves the player ahead, and a
 * toggled levitation. Each one runs as an IMovementOperation handed to the foundation movement
 * service through Start, where Step returning true keeps it running and false ends it. Levitation
 * is held in the static _flight and _flightToken pair, so other code can test it, boost it or end
 * it. Its per-frame velocity is applied from a Character.UpdateFlying postfix rather than from
 * Step, and a Jump prefix keeps the jump key free for ascent. FlightOperation.Stop restores the
 * player's saved flight settings and clears the static pair.
 */
using System;
using HarmonyLib;
using PRIRONOR.Foundation.Kernel;
using PRIRONOR.Foundation.Public.Movement;
using PRIRONOR.Magic.Definitions;
using PRIRONOR.Magic.Execution.Spells;
using PRIRONOR.Magic.Execution.Vfx;
using PRIRONOR.Magic.Kernel;
using UnityEngine;

namespace PRIRONOR.Magic.Execution.WorldParity
{
    internal static class WorldParityMovement
    {
        /// <summary>
        /// Holds the player still for 0.55 seconds while the burrow-down effects play. It then
        /// moves transform and rigidbody to the target in one step, plays the emerge effects,
        /// records the cast as useful and finishes on that same step.
        /// </summary>
        private sealed class BurrowOperation : IMovementOperation
        {
            private Player _player;
            private readonly MagicSpellDefinition _spell;
            private readonly Vector3 _target;
            private float _elapsed;
            private bool _sunk;
            private Vector3 _origin;
            private const float BurrowDelay = 0.55f;

            internal BurrowOperation(
                Player player,
                MagicSpellDefinition spell,
                Vector3 target)
            {
                _player = player;
                _spell = spell;
                _target = target;
            }

            public bool Step(float dt)
            {
                if (_player == null || _player.IsDead())
                {
                    return false;
                }

                Rigidbody body = _player.GetComponent<Rigidbody>();
                // Only the first step, while no time has accumulated, records the origin and plays
                // the sink effects.
                if (_elapsed <= 0f)
                {
                    _origin = _player.transform.position;
                    MagicFx.Visual("fx_Queen_BurrowDown", _origin, 1f);
                    MagicFx.Visual("sfx_HiveQueen_burrow", _origin, 1f);
                }
                _elapsed += dt;
                if (!_sunk)
                {
                    if (body != null)
                    {
                        // Velocity is zeroed on every step so the player does not drift while
                        // sinking.
                        body.linearVelocity = Vector3.zero;
                    }
                    if (_elapsed < BurrowDelay)
                    {
                        return true;
                    }
                    _sunk = true;
                    // Both the transform and the rigidbody position are written, so they agree on
                    // the new spot.
                    _player.transform.position = _target;
                    if (body != null)
                    {
                        body.position = _target;
                        body.linearVelocity = Vector3.zero;
                    }
                    MagicFx.Visual("fx_Queen_BurrowUp", _target, 1f);
                    MagicFx.Visual("fx_QueenPierceGround", _target, 1f);
                    MagicFx.Visual("sfx_HiveQueen_burrow", _target, 1f);
                    PRIRONOR.Magic.Progression.MagicProgressionRuntime.RecordUsefulCast(
                        _player,
                        _spell);
                }
                return false;
            }

            /// <summary>
            /// Clearing the player makes any later Step return false at once.
            /// </summary>
            public void Stop(MovementStopReason reason) { _player = null; }
        }

        /// <summary>
        /// Launches the player once with ForceJump, then steers horizontal velocity on each step
        /// until landing.
        /// </summary>
        private sealed class ImpulseOperation : IMovementOperation
        {
            private Player _player;
            private readonly Rigidbody _body;
            private readonly Vector3 _jump;
            private Vector3 _velocity;
            private float _elapsed;
            private bool _started;

            internal ImpulseOperation(
                Player p,
                MagicSpellDefinition spell,
                Vector3 dir,
                float scale)
            {
                _player = p;
                _body = p.GetComponent<Rigidbody>();
                // Vertical launch is dir.y * 26 * scale plus 4, and a grounded, nearly flat cast
                // gets at least 7. With scale 1, a flat direction gives 4, which becomes 7 when
                // grounded; dir.y of 0.5 gives 17.
                float jumpY = dir.y * 26f * scale + 4f;
                if (p.IsOnGround() && dir.y < 0.15f)
                {
                    jumpY = Mathf.Max(jumpY, 7f);
                }
                _jump = new Vector3(
                    dir.x * 26f * scale,
                    jumpY,
                    dir.z * 26f * scale);
                // Horizontal carry speed after the jump comes from ImpulseSpeed, separate from the
                // 26 * scale jump vector.
                _velocity = new Vector3(dir.x, 0f, dir.z) * WorldParityRules.ImpulseSpeed(scale);
            }

            public bool Step(float dt)
            {
                if (!CanMove(_player) || _body == null)
                {
                    return false;
                }
                if (!_started)
                {
                    _started = true;
                    _player.ForceJump(_jump, false);
                }
                _elapsed += dt;
                // The 0.25 second grace lets the player leave the ground before a landing can end
                // the operation.
                if (_elapsed > 0.25f && _player.IsOnGround())
                {
                    return false;
                }
                // Carry speed decays by 35% per second of dt: at dt 0.02 it keeps 99.3% per step,
                // and a dt above about 2.86 clamps the factor to 0 instead of reversing the
                // velocity.
                _velocity *= Mathf.Max(0f, 1f - 0.35f * dt);
                Vector3 input = MoveDirection(_player);
                input.y = 0f;
                if (input.sqrMagnitude > 0.01f)
                {
                    // Movement input adds 6 units per second of steering along the input
                    // direction.
                    _velocity += input.normalized * (6f * dt);
                }
                // Only x and z are overwritten, so gravity and the jump still drive the vertical
                // part.
                _body.linearVelocity = new Vector3(_velocity.x, _body.linearVelocity.y, _velocity.z);
                // A 60 second cap ends the operation if the player never lands.
                return _elapsed < 60f;
            }

            public void Stop(MovementStopReason reason) { _player = null; }
        }

        /// <summary>
        /// The one levitation in progress and its token. InFlight requires both to be set and the
        /// token to be active.
        /// </summary>
        private static FlightOperation _flight;
        private static IMovementToken _flightToken;
        /// <summary>
        /// Time the last flight ended. Starting at -10 keeps the 0.35 second relaunch guard in
        /// Levitate from blocking the first cast.
        /// </summary>
        private static float _landedAt = -10f;
        /// <summary>
        /// Direct access to Character's private move direction and flying flag, read and written by
        /// field name.
        /// </summary>
        internal static readonly AccessTools.FieldRef<Character, Vector3> MoveDirection =
            AccessTools.FieldRefAccess<Character, Vector3>("m_moveDir");
        private static readonly AccessTools.FieldRef<Character, bool> Flying =
            AccessTools.FieldRefAccess<Character, bool>("m_flying");

        /// <summary>
        /// Step starts the flight, charges eitr and decides when to end. ApplyFlying, called from
        /// the UpdateFlying postfix, drives velocity, facing and animation.
        /// </summary>
        private sealed class FlightOperation : IMovementOperation
        {
            private static readonly int ForwardSpeed =
                Animator.StringToHash("forward_speed");
            private static readonly int SideSpeed =
                Animator.StringToHash("sideway_speed");
            private static readonly int GroundMask = LayerMask.GetMask(
                "Default",
                "static_solid",
                "terrain",
                "piece",
                "vehicle");
            internal Player Player;
            internal Vector3 Boost;
            private readonly Rigidbody _body;
            private readonly bool _wasFlying;
            private readonly Animator _animator;
            private readonly ZSyncAnimation _animation;
            private bool _wasRising;
            private readonly float _slow;
            private readonly float _fast;
            private readonly float _power;
            private bool _started;
            private Presentation.HumanoidLevitationAnimation _presentation;
            private float _elapsed;

            internal FlightOperation(Player p, float power)
            {
                Player = p;
                _body = p.GetComponent<Rigidbody>();
                // The flying flag and both fly speeds are captured before Step changes them, and
                // Stop writes them back.
                _wasFlying = Flying(p);
                _slow = p.m_flySlowSpeed;
                _fast = p.m_flyFastSpeed;
                _power = power;
                _animator = p.GetComponentInChildren<Animator>();
                _animation = p.GetComponent<ZSyncAnimation>();
            }

            public bool Step(float dt)
            {
                if (!CanMove(Player) || _body == null)
                {
                    return false;
                }
                if (!_started)
                {
                    _started = true;
                    Flying(Player) = true;
                    WorldStatusEffects.Apply(Player, "MT_Magic_Levitating");
                    Player.m_flySlowSpeed = WorldParityRules.LevitationSpeed(_power, false) *
                        MagicMovementSettings.LevitationSpeedScale;
                    Player.m_flyFastSpeed = WorldParityRules.LevitationSpeed(_power, true) *
                        MagicMovementSettings.LevitationSpeedScale;
                    // The 0.4 unit lift and an upward speed of 6 get the player off the ground
                    // before the landing check can apply.
                    _body.position += Vector3.up * 0.4f;
                    _body.linearVelocity = Vector3.up * 6f;
                    _presentation = Presentation.HumanoidLevitationAnimation.For(Player);
                    _presentation?.OnStart(Player);
                    SpellSphereVisual.Flight(Player, true, true);
                }
                _elapsed += dt;
                bool sprint = ZInput.GetButton("Run");
                // Flight ends when eitr is at or below this step's cost plus 0.5, before the pool
                // reaches zero.
                float cost = WorldParityRules.LevitationCost(dt, sprint, 1f);
                if (Player.GetEitr() <= cost + 0.5f)
                {
                    return false;
                }
                Player.UseEitr(cost);
                // Landing can only end the flight after 0.8 seconds, with Jump released and
                // vertical speed at most 0.5. The ray starts 0.3 above the feet and reaches 0.45
                // down, so ground within 0.15 below the feet counts.
                if (_elapsed > 0.8f && !ZInput.GetButton("Jump") && _body.linearVelocity.y <= 0.5f)
                {
                    if (Player.IsOnGround() ||
                        Physics.Raycast(
                            Player.transform.position + Vector3.up * 0.3f,
                            Vector3.down,
                            0.45f,
                            GroundMask,
                            QueryTriggerInteraction.Ignore))
                    {
                        return false;
                    }
                }
                return true;
            }

            internal void ApplyFlying(float dt)
            {
                if (!_started || Player == null || _body == null ||
                    !Player.IsOwner() || Player.IsDead())
                {
                    return;
                }

                bool sprint = ZInput.GetButton("Run");
                // Target vertical speed is 12 up with Jump, 12 down with Crouch and 0 otherwise;
                // sprint raises it to 26.4.
                float vertical = ZInput.GetButton("Jump") ? 12f :
                    ZInput.GetButton("Crouch") ? -12f : 0f;
                if (sprint) vertical *= 2.2f;
                Vector3 velocity = _body.linearVelocity;
                // Moves 60% of the way to the target per call, regardless of dt. From 0 toward 12
                // this gives 7.2, then 10.08.
                velocity.y = Mathf.Lerp(velocity.y, vertical, 0.6f);
                // Boost from TryBoostFlight or Impulse is added on every call and shrinks toward
                // zero by a fraction of dt * 3 per call. Once its magnitude is 0.5 or less, it is
                // cleared.
                if (Boost.sqrMagnitude > 0.25f)
                {
                    velocity += Boost;
                    Boost = Vector3.Lerp(Boost, Vector3.zero, Mathf.Clamp01(dt * 3f));
                }
                else
                {
                    Boost = Vector3.zero;
                }
                _body.linearVelocity = velocity;
                Vector3 horizontal = new Vector3(velocity.x, 0f, velocity.z);
                // Turns toward horizontal travel only above about 0.71 units per second, so
                // hovering keeps the current facing.
                if (horizontal.sqrMagnitude > 0.5f)
                {
                    Quaternion rotation = Quaternion.Slerp(
                        Player.transform.rotation,
                        Quaternion.LookRotation(horizontal.normalized, Vector3.up),
                        Mathf.Clamp01(dt * 10f));
                    Player.transform.rotation = rotation;
                    _body.rotation = rotation;
                }
                // The flying pose needs sprint, a horizontal speed of at least 1, and travel
                // within about 70 degrees of the facing (dot above 0.35).
                bool flyPose = sprint && horizontal.sqrMagnitude >= 1f &&
                    Vector3.Dot(Player.transform.forward, horizontal.normalized) > 0.35f;
                _presentation?.SetState(
                    Player,
                    flyPose
                        ? Presentation.HumanoidLevitationAnimation.FlightPose.Flying
                        : vertical > 0f
                            ? Presentation.HumanoidLevitationAnimation.FlightPose.Rising
                            : Presentation.HumanoidLevitationAnimation.FlightPose.Floating);
                if (!flyPose)
                {
                    if (_animator != null)
                    {
                        _animator.SetFloat(ForwardSpeed, 0f);
                        _animator.SetFloat(SideSpeed, 0f);
                    }
                    if (_animation != null)
                    {
                        _animation.SetBool("onGround", false);
                        _animation.SetBool("flying", false);
                        _animation.SetBool("falling", true);
                        // Without an enabled presentation, the jump trigger fires once, on the
                        // frame ascent begins; _wasRising tracks that edge.
                        if (_presentation == null || !_presentation.Enabled)
                        {
                            if (vertical > 0f && !_wasRising)
                            {
                                _animation.SetTrigger("jump");
                            }
                        }
                    }
                }
                _wasRising = vertical > 0f;
            }

            /// <summary>
            /// Restores settings only if the flight had started, and logs runs shorter than 1.5
            /// seconds with the player's state and a stack trace. The static pair is cleared only
            /// when this is the current flight, so a newer flight survives an older one's stop.
            /// Each stop stamps _landedAt, and the local player's levitation goes on an 8 second
            /// cooldown.
            /// </summary>
            public void Stop(MovementStopReason reason)
            {
                if (Player != null && _started)
                {
                    if (_elapsed < 1.5f)
                    {
                        UnityEngine.Debug.LogWarning(
                            "[MT.Magic] Levitation ended after " +
                            _elapsed.ToString("0.00") + " s: " + reason +
                            " canMove=" + CanMove(Player) +
                            " eitr=" + Player.GetEitr().ToString("0.0") +
                            " onGround=" + Player.IsOnGround() +
                            " stagger=" + Player.IsStaggering() +
                            " dodge=" + Player.InDodge() + "\n" +
                            Environment.StackTrace);
                    }
                    SpellSphereVisual.Flight(Player, false, true);
                    _presentation?.OnStop(Player);
                    _presentation = null;
                    Flying(Player) = _wasFlying;
                    Player.m_flySlowSpeed = _slow;
                    Player.m_flyFastSpeed = _fast;
                    Player.GetSEMan().RemoveStatusEffect(
                        "MT_Magic_Levitating".GetStableHashCode());
                    if (!Player.IsDead())
                    {
                        // The landing status is applied only to a living player.
                        WorldStatusEffects.Restart(Player, "MT_Magic_FlightLanding");
                    }
                }
                if (_flight == this)
                {
                    _flight = null;
                    _flightToken = null;
                }
                _landedAt = Time.time;
                if (Player != null && Player == Player.m_localPlayer)
                {
                    MTMagicPlugin.Current?.CastCtrl?.State.SetCooldown(
                        "levitar",
                        8f);
                }
                Player = null;
            }
        }

        /// <summary>
        /// True only for the actor of the stored flight, and only while its token is active.
        /// </summary>
        internal static bool InFlight(Character actor)
        {
            return _flight != null && _flight.Player == actor &&
                _flightToken != null && _flightToken.IsActive;
        }

        /// <summary>
        /// Returns false and does nothing when the actor is not flying.
        /// </summary>
        internal static bool StopFlight(Character actor)
        {
            if (!InFlight(actor))
            {
                return false;
            }
            _flightToken.Dispose();
            return true;
        }

        // Called by Character.UpdateFlying suffix while the real flight clock is running.
        internal static void ApplyFlying(Character actor, float dt)
        {
            if (InFlight(actor))
            {
                _flight.ApplyFlying(dt);
            }
        }

        /// <summary>
        /// Replaces the flight boost rather than adding to it; ApplyFlying then decays it.
        /// </summary>
        internal static bool TryBoostFlight(Player actor, Vector3 velocity)
        {
            if (!InFlight(actor))
            {
                return false;
            }
            _flight.Boost = velocity;
            return true;
        }

        /// <summary>
        /// Returns false when no movement service exists or the service refuses the request; the
        /// token stays null in that case.
        /// </summary>
        internal static bool Start(IMovementOperation operation, out IMovementToken token)
        {
            token = null;
            return MTFoundationPlugin.TryGetMovement(out IMovementService service) &&
                service.TryStart(
                    new MovementRequest(operation, 20),
                    out token);
        }

        internal static SpellOutcome Impulse(
            Player p,
            MagicSpellDefinition s,
            MagicCastContext ctx)
        {
            if (!CanMove(p)) return SpellOutcome.Failed;
            // Scale comes from the cast's charge compared against the maximum charge for the
            // school rank.
            float scale = WorldParityRules.ImpulseScale(ctx.Charge, MagicChargeRules.MaxCharge(ctx.SchoolRank));
            Vector3 dir = ImpulseDirection(p, s);
            // While this player levitates, the impulse becomes a flight boost of dir * 26 * scale
            // instead of a new operation.
            if (_flight != null && _flight.Player == p && _flightToken != null && _flightToken.IsActive)
            {
                _flight.Boost = dir * (26f * scale);
            }
            else if (!Start(new ImpulseOperation(p, s, dir, scale), out _))
            {
                return SpellOutcome.Failed;
            }
            WorldStatusEffects.Restart(p, "MT_Magic_WorldLanding");
            WindImpulseVisual.Spawn(p, dir, true);
            WorldStatusEffects.Apply(p, "MT_Magic_WorldSprint");
            // Leaf spread and count grow with scale: a scale of 1 gives 4 units and 30 leaves, and
            // 2.5 gives 8 units and 80 leaves.
            WindVfx.Leaves(p.transform.position + Vector3.up * 0.5f, -dir, 4f + 4f * ((scale - 1f) / 1.5f), Mathf.RoundToInt(30f + 50f * ((scale - 1f) / 1.5f)));
            WindVfx.Lines(MagicFx.CastOrigin(p), dir, 8f, 5);
            return SpellOutcome.Useful;
        }

        /// <summary>
        /// Non-instant casts follow the aim, which may point up or down. Instant casts use the flat
        /// move direction, or the flat facing when the player is not moving.
        /// </summary>
        private static Vector3 ImpulseDirection(Player p, MagicSpellDefinition s)
        {
            MagicCastMode authored = MagicActionProvider.ModeOf(s);
            if (MagicCastModeRules.Resolve(s, authored) != MagicActivation.Instant)
            {
                return MagicFx.AimDir(p);
            }
            Vector3 dir = p.GetMoveDir();
            dir.y = 0f;
            if (dir.sqrMagnitude < 0.01f)
            {
                dir = p.transform.forward;
                dir.y = 0f;
            }
            return dir.normalized;
        }

        /// <summary>
        /// The target is 15 units ahead along the flat facing, set to the solid height found by
        /// probing from 30 units above, then raised 0.2. Returns Fired; the useful-cast record
        /// waits until BurrowOperation reaches the target.
        /// </summary>
        internal static SpellOutcome Burrow(Player p, MagicSpellDefinition s, MagicCastContext ctx)
        {
            if (!CanMove(p)) return SpellOutcome.Failed;
            Vector3 dir = p.transform.forward;
            dir.y = 0f;
            dir.Normalize();
            Vector3 target = p.transform.position + dir * 15f;
            if (ZoneSystem.instance != null &&
                ZoneSystem.instance.GetSolidHeight(target + Vector3.up * 30f, out float h, 50))
            {
                target.y = h;
            }
            if (!Start(new BurrowOperation(p, s, target + Vector3.up * 0.2f), out _))
            {
                return SpellOutcome.Failed;
            }
            WorldStatusEffects.Apply(p, "MT_Magic_WorldLanding");
            return SpellOutcome.Fired;
        }

        /// <summary>
        /// A recast by the flying player ends the flight and counts as useful. Otherwise a new
        /// flight needs CanMove and at least 0.35 seconds since the last flight ended, and it is
        /// stored only after the service accepts it.
        /// </summary>
        internal static SpellOutcome Levitate(Player p, MagicSpellDefinition s, MagicCastContext ctx)
        {
            if (_flight != null && _flight.Player == p && _flightToken != null && _flightToken.IsActive)
            {
                UnityEngine.Debug.LogWarning(
                    "[MT.Magic] Levitation: recast toggled the flight off\n" +
                    Environment.StackTrace);
                _flightToken.Dispose();
                return SpellOutcome.Useful;
            }
            if (!CanMove(p) || Time.time - _landedAt < 0.35f) return SpellOutcome.Failed;
            FlightOperation flight = new(p, ctx.Power);
            if (!Start(flight, out IMovementToken token)) return SpellOutcome.Failed;
            _flight = flight;
            _flightToken = token;
            WorldParityVisuals.Gravity(p.transform.position, 1f, 2f);
            return SpellOutcome.Useful;
        }

        /// <summary>
        /// Disposes any active flight token and clears the stored flight.
        /// </summary>
        internal static void Shutdown()
        {
            _flightToken?.Dispose();
            _flightToken = null;
            _flight = null;
        }

        /// <summary>
        /// Every condition must hold. Impulse and flight steps recheck this each frame, so
        /// staggering or dodging mid-flight ends the flight.
        /// </summary>
        internal static bool CanMove(Player p)
        {
            return p != null && !p.IsDead() && !p.IsAttached() && !p.IsSwimming() && !p.IsStaggering() &&
                !p.InDodge() && !p.IsEncumbered() && !p.GetSEMan().HaveStatusEffect(WorldStatusEffects.ParalysisHash);
        }
    }

    [HarmonyPatch(typeof(Character), "UpdateFlying")]
    internal static class MagicFlightPhysicalPhasePatch
    {
        /// <summary>
        /// Runs the flight's velocity and animation update inside the game's own flying phase, only
        /// for the actor that is levitating.
        /// </summary>
        private static void Postfix(Character __instance, float dt)
        {
            WorldParityMovement.ApplyFlying(__instance, dt);
        }
    }

    [HarmonyPatch(typeof(Character), "Jump")]
    internal static class MagicFlightJumpPatch
    {
        /// <summary>
        /// Skips the original Jump for a levitating actor, so the Jump key only drives ascent.
        /// </summary>
        private static bool Prefix(Character __instance)
        {
            return !WorldParityMovement.InFlight(__instance);
        }
    }
}
