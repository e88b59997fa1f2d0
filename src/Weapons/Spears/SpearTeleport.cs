/*
 * Runs the spear teleport as a chain of phases. A first Execute prepares the next throw, Release
 * launches a tracked projectile and spends stamina, and Impact marks the landing point and starts
 * a movement operation that carries the player there. SpearTeleportState holds the phase, a
 * generation counter that rejects callbacks from older throws, the expiry time and the cooldown
 * deadline. Every exit path goes through Clear, which cancels the flight, disposes the movement
 * token and refreshes the preparation visual.
 */
using System;
using PRIRONOR.Foundation.Public.Movement;
using PRIRONOR.Weapons.Kernel;
using PRIRONOR.Weapons.Knives;
using PRIRONOR.Weapons.Presentation;
using PRIRONOR.Weapons.Progression;
using PRIRONOR.Weapons.Talents;
using UnityEngine;

namespace PRIRONOR.Weapons.Spears
{
    sealed class SpearTeleportRuntime : IDisposable
    {
        internal const string ActionId = "spear_teleport";
        readonly SwordPlayerSession _session;
        readonly IMovementService _movement;
        readonly SpearTeleportSettings _settings;
        readonly SpearTeleportState _state = new SpearTeleportState();
        ItemDrop.ItemData _weapon;
        SpearTeleportProjectile _flight;
        IMovementToken _token;
        Vector3 _impact;
        bool _disposed;
        internal Player Player => _session.Player;
        internal bool Prepared => _state.Phase == SpearTeleportPhase.Prepared;
        internal string PreparedId => Prepared ? ActionId : null;
        internal bool Active => _state.Active;
        /// <summary>
        /// Reports one charge while prepared or while a mark waits to be travelled to, and none
        /// during flight or travel.
        /// </summary>
        internal int Charges => Prepared || _state.Phase == SpearTeleportPhase.Marked ? 1 : 0;
        internal float CooldownTotal => _settings.Cooldown;
        internal float Cooldown => UnityEngine.Mathf.Max(0f, (float)(_state.ReadyAt - Time.timeAsDouble));
        internal float Remaining => Active ? UnityEngine.Mathf.Max(0f, (float)(_state.ExpiresAt - Time.timeAsDouble)) : 0f;
        /// <summary>
        /// Once a weapon is captured on prepare, switching to any other item invalidates the
        /// ability.
        /// </summary>
        internal bool Valid => !_disposed && Player != null && Player.isActiveAndEnabled && Player == Player.m_localPlayer && Player.IsOwner() && !Player.IsDead() && !Player.IsTeleporting() && !Player.IsStaggering() && !Player.IsSwimming() && !Player.IsRiding() && !Player.InCutscene() && Player.GetCurrentWeapon()?.m_shared?.m_skillType == Skills.SkillType.Spears && (_weapon == null || _weapon == Player.GetCurrentWeapon());
        /// <summary>
        /// Flying and Travelling are left out, so Execute cannot interrupt a throw in the air or a
        /// teleport under way.
        /// </summary>
        internal bool Available => Valid && _movement != null && Cooldown <= 0f && _session.WeaponMastery.Rank(WeaponMasteryKind.Spears) >= _settings.Rank && (_state.Phase == SpearTeleportPhase.Idle || _state.Phase == SpearTeleportPhase.Prepared || _state.Phase == SpearTeleportPhase.Marked);
        internal SpearTeleportRuntime(SwordPlayerSession session, IMovementService movement, SpearTeleportSettings settings)
        {
            _session = session ?? throw new ArgumentNullException(nameof(session));
            _movement = movement;
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        }
        internal bool Toggle() => Execute();
        internal bool Execute()
        {
            // Expiring first lets a timed-out attempt fall back to Idle before availability is
            // judged.
            Expire();
            if (!Available) return false;
            // A second press while prepared cancels. State.Clear only starts the cooldown from
            // Flying, Marked or Travelling, so cancelling an unthrown preparation costs no
            // cooldown.
            if (Prepared) { Clear(); return true; }
            if (_state.Phase == SpearTeleportPhase.Marked) return Travel();
            RavenStepFx.Preload();
            RavenStepNetwork drive = Player.GetComponent<RavenStepNetwork>();
            if (drive == null || !drive.Ready || !RavenStepFx.Ready) return false;
            if (!_state.Prepare(Time.timeAsDouble, _settings.Lifetime)) return false;
            _weapon = Player.GetCurrentWeapon();
            _session.KeepOnlyPreparedAttack(ActionId);
            _session.RefreshPreparationVisual();
            return true;
        }
        internal bool Release(Attack attack)
        {
            Expire();
            // Only a projectile attack that consumes the item qualifies. Stamina is checked at the
            // talent-adjusted cost but spent only after the state has moved to Flying.
            if (!Prepared || !Available || attack == null || attack.m_attackType != Attack.AttackType.Projectile || !attack.m_consumeItem || !Player.HaveStamina(WeaponTalents.Cost(Player, _settings.Cost))) return false;
            if (!SpearTeleportProjectile.Launch(this, attack, _weapon, _state.Generation, _settings, out _flight)) return false;
            // If the state refuses the throw, the launched projectile is cancelled so no untracked
            // flight remains.
            if (!_state.Thrown(_state.Generation, Time.timeAsDouble, _settings.Lifetime))
            {
                _flight.Cancel();
                _flight = null;
                return false;
            }
            Player.UseStamina(WeaponTalents.Cost(Player, _settings.Cost));
            _session.RefreshPreparationVisual();
            return true;
        }
        internal void Impact(SpearTeleportProjectile flight, long generation, Vector3 point, bool water)
        {
            // Callbacks from any projectile other than the current one are ignored, including ones
            // already replaced or cleared.
            if (!ReferenceEquals(flight, _flight)) return;
            _flight = null;
            // Each of these ends the attempt: water, a non-finite point, a stale generation, or a
            // point beyond Range. Range is compared squared, so range 12 means 144. Clear starts
            // the cooldown if the phase is still Flying.
            if (!Valid || water || !SpearTeleportLanding.Finite(point) || (point - Player.transform.position).sqrMagnitude > _settings.Range * _settings.Range || !_state.Mark(generation, Time.timeAsDouble)) { Clear(); return; }
            _impact = point;
            _session.RefreshPreparationVisual();
            if (!Travel()) Clear();
        }
        internal void Lost(SpearTeleportProjectile flight)
        {
            if (!ReferenceEquals(flight, _flight)) return;
            _flight = null;
            Clear();
        }
        bool Travel()
        {
            RavenStepNetwork drive = Player.GetComponent<RavenStepNetwork>();
            // The landing search here only confirms that a destination exists; the operation
            // itself receives the raw impact point and range.
            if (drive == null || !drive.Ready || !RavenStepFx.Ready || !SpearTeleportLanding.Find(Player, _impact, _settings.Range, out Vector3 _)) return false;
            SpearTeleportOperation operation = new SpearTeleportOperation(this, drive, _impact, _settings.Range);
            // A refused start, a null token or an inactive token all count as failure, and any
            // token handed back is disposed.
            if (!_movement.TryStart(new MovementRequest(operation, 20), out IMovementToken token) || token == null || !token.IsActive)
            {
                token?.Dispose();
                return false;
            }
            // The state can still refuse if the mark has expired, and then the movement just
            // started is disposed.
            if (!_state.BeginTravel(Time.timeAsDouble))
            {
                token.Dispose();
                return false;
            }
            _token = token;
            return true;
        }
        internal bool TryDestination(Vector3 impact, float range, out Vector3 destination)
        {
            destination = default(Vector3);
            return Valid && SpearTeleportLanding.Find(Player, impact, range, out destination);
        }
        internal void Stopped()
        {
            // Dropping the token before Clear keeps Clear from disposing a token whose operation
            // has already stopped.
            _token = null;
            Clear();
        }
        internal void Expire()
        {
            if (!Active) return;
            // Travelling is exempt from time expiry in the state, so only invalid player
            // conditions end a teleport under way.
            if (!Valid || _state.Expired(Time.timeAsDouble)) Clear();
        }
        internal void Cancel() => Clear();
        internal void Clear()
        {
            // Fields are moved to locals and nulled before Cancel and Dispose run. A Lost callback
            // raised by the cancel is then ignored, and a nested Clear finds no flight or token to
            // release again.
            IMovementToken token = _token;
            _token = null;
            SpearTeleportProjectile flight = _flight;
            _flight = null;
            _state.Clear(Time.timeAsDouble, _settings.Cooldown);
            _weapon = null;
            flight?.Cancel();
            token?.Dispose();
            _session.RefreshPreparationVisual();
        }
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            Clear();
        }
    }
    sealed class SpearTeleportState
    {
        internal SpearTeleportPhase Phase { get; private set; }
        internal long Generation { get; private set; }
        internal double ExpiresAt { get; private set; }
        internal double ReadyAt { get; private set; }
        internal bool Active => Phase != SpearTeleportPhase.Idle;
        internal bool Expired(double now) => Active && Phase != SpearTeleportPhase.Travelling && now >= ExpiresAt;
        internal bool Prepare(double now, float lifetime)
        {
            // Preparation is refused while any phase is active or before ReadyAt. Each success
            // bumps Generation so this attempt can be told apart from older ones.
            if (!Finite(now) || !Finite(lifetime) || lifetime <= 0f || Active || now < ReadyAt) return false;
            Generation++;
            Phase = SpearTeleportPhase.Prepared;
            ExpiresAt = now + lifetime;
            return true;
        }
        internal bool Thrown(long generation, double now, float lifetime)
        {
            if (generation != Generation || Phase != SpearTeleportPhase.Prepared || Expired(now) || !Finite(now) || !Finite(lifetime) || lifetime <= 0f) return false;
            Phase = SpearTeleportPhase.Flying;
            // The lifetime restarts on the throw, so the flight gets the full window however long
            // the preparation waited.
            ExpiresAt = now + lifetime;
            return true;
        }
        internal bool Mark(long generation, double now)
        {
            if (generation != Generation || Phase != SpearTeleportPhase.Flying || !Finite(now) || Expired(now)) return false;
            Phase = SpearTeleportPhase.Marked;
            return true;
        }
        internal bool BeginTravel(double now)
        {
            if (Phase != SpearTeleportPhase.Marked || !Finite(now) || Expired(now)) return false;
            Phase = SpearTeleportPhase.Travelling;
            return true;
        }
        internal void Clear(double now, float cooldown)
        {
            // The cooldown never shortens an existing deadline: at now 100 with cooldown 8,
            // ReadyAt becomes at least 108, and Prepare fails before then.
            if ((Phase == SpearTeleportPhase.Flying || Phase == SpearTeleportPhase.Marked || Phase == SpearTeleportPhase.Travelling) && Finite(now) && Finite(cooldown) && cooldown >= 0f) ReadyAt = Math.Max(ReadyAt, now + cooldown);
            // Incrementing even from Idle invalidates any callback still holding the previous
            // generation.
            Generation++;
            Phase = SpearTeleportPhase.Idle;
            ExpiresAt = 0d;
        }
        internal static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
    }
    sealed class SpearTeleportSettings
    {
        internal readonly int Rank;
        internal readonly float Cost;
        internal readonly float Cooldown;
        internal readonly float Range;
        internal readonly float Lifetime;
        internal SpearTeleportSettings(int rank, float cost, float cooldown, float range, float lifetime)
        {
            // Any bad value throws the same exception naming rank, whichever field is wrong. Range
            // and lifetime must be positive, and cost and cooldown non-negative.
            if (rank < 0 || !SpearTeleportState.Finite(cost) || cost < 0f || !SpearTeleportState.Finite(cooldown) || cooldown < 0f || !SpearTeleportState.Finite(range) || range <= 0f || !SpearTeleportState.Finite(lifetime) || lifetime <= 0f) throw new ArgumentOutOfRangeException(nameof(rank));
            Rank = rank;
            Cost = cost;
            Cooldown = cooldown;
            Range = range;
            Lifetime = lifetime;
        }
    }
}
