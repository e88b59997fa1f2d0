/*
 * Makes a spear lunge: a player holding a spear arms it, and the next swing moves the player's
 * rigidbody in a straight line for a fixed time and then damages hostile characters along that
 * path. SpearLungeRules holds the pure availability check and the rank-scaled range and damage.
 * SpearLungeRuntime checks player state before arming and swinging, starts a movement operation,
 * charges stamina and sets the cooldown. The nested operation moves the body each tick and, on
 * Stop, calls back into the runtime, which applies the line hit only after a completed move that
 * actually travelled. Each line hit sends an effect event over a routed RPC, and every peer drops
 * repeats by sender and event id.
 */
using System;
using System.Collections.Generic;
using PRIRONOR.Foundation.Public.Movement;
using PRIRONOR.Weapons.GameAccess;
using PRIRONOR.Weapons.Kernel;
using PRIRONOR.Weapons.Localization;
using PRIRONOR.Weapons.Progression;
using PRIRONOR.Weapons.Runtime;
using PRIRONOR.Weapons.Talents;
using UnityEngine;

namespace PRIRONOR.Weapons.Spears
{
    internal static class SpearLungeRules
    {
        internal const string ActionId = "spear_lunge";
        internal const int RequiredRank = 1;
        internal const float StaminaCost = 20f;
        internal const double CooldownSeconds = 0.0;
        internal const float BaseRange = 8f;
        internal const float HitWidth = 1.2f;
        internal const float DurationSeconds = 0.25f;
        internal const float BaseDamageMultiplier = 1.2f;
        internal const float Knockback = 20f;
        internal const float Stagger = 1.5f;

        /// <summary>
        /// The checks run in a fixed order and the first failure wins. For example, an unarmed
        /// player with 5 stamina gets WrongWeapon, not InsufficientStamina. Non-finite or negative
        /// times give InvalidState before the cooldown comparison.
        /// </summary>
        internal static SpearLungeAvailability Evaluate(
            bool spearEquipped, int rank, float stamina, double now, double availableAt, bool prepared)
        {
            if (!spearEquipped) return SpearLungeAvailability.WrongWeapon;
            if (rank < RequiredRank) return SpearLungeAvailability.NotLearned;
            if (prepared) return SpearLungeAvailability.AlreadyPrepared;
            if (!Finite(now) || !Finite(availableAt) || now < 0.0 || availableAt < 0.0)
                return SpearLungeAvailability.InvalidState;
            if (now < availableAt) return SpearLungeAvailability.Cooldown;
            if (!Finite(stamina) || stamina < StaminaCost) return SpearLungeAvailability.InsufficientStamina;
            return SpearLungeAvailability.Ready;
        }

        /// <summary>
        /// Ranks above RequiredRank, after mapping through MasteryLadderRules.LegacyRank, clamped
        /// to 0..5. A mapped rank of 4 gives 3, and a mapped rank of 9 gives 5.
        /// </summary>
        internal static int ExcessRank(int rank)
        {
            return Math.Max(0, Math.Min(5, MasteryLadderRules.LegacyRank(rank, RequiredRank) - RequiredRank));
        }

        internal static float Range(int rank)
        {
            // Adds 6% per excess rank: 0 gives 8 units, and 5 gives 8 × 1.3 = 10.4.
            return BaseRange * (1f + ExcessRank(rank) * 0.06f);
        }

        internal static float DamageMultiplier(int rank, float skillFactor)
        {
            // Adds 8% per excess rank, times a skill term running from 0.6 to 1.0. With excess 5
            // and skill 0.5 the result is 1.2 × 1.4 × 0.8 = 1.344. A NaN skill counts as 0, so the
            // skill term is 0.6.
            return BaseDamageMultiplier * (1f + ExcessRank(rank) * 0.08f) * (0.6f + 0.4f * Clamp01(skillFactor));
        }

        private static float Clamp01(float value)
        {
            // Non-finite input maps to 0 rather than being clamped to a bound.
            return Finite(value) ? Math.Max(0f, Math.Min(1f, value)) : 0f;
        }

        private static bool Finite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        private static bool Finite(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value);
        }
    }

    internal sealed class SpearLungeRuntime : IDisposable
    {
        /// <summary>
        /// Stored in m_statusEffectHash of every hit the lunge makes.
        /// </summary>
        internal static readonly int HitMarker = "PRIRONOR.Sword.SpearLunge".GetStableHashCode();
        /// <summary>
        /// If the overlap query fills this buffer, ApplyLineHit deals no damage for that lunge.
        /// </summary>
        private const int ColliderCapacity = 128;
        private static readonly int CharacterMask = LayerMask.GetMask("character", "character_net");
        private static readonly int ObstacleMask = LayerMask.GetMask(
            "Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
        private readonly SwordPlayerSession _session;
        private readonly IMovementService _movement;
        /// <summary>
        /// Time.timeAsDouble at which the next lunge is allowed. It starts at 0, so the first lunge
        /// is never on cooldown.
        /// </summary>
        private double _availableAt;
        /// <summary>
        /// Non-null while a lunge is moving. Availability and OnSwing both refuse while it is set.
        /// </summary>
        private IMovementToken _token;
        /// <summary>
        /// Armed flag. TryPrepare sets it; a successful swing, CancelPreparation or Dispose clears
        /// it.
        /// </summary>
        private bool _prepared;
        private bool _disposed;
        private readonly Collider[] _colliders = new Collider[ColliderCapacity];
        /// <summary>
        /// Instance IDs already damaged in the current line hit, so a character with several
        /// colliders takes one hit.
        /// </summary>
        private readonly HashSet<int> _hitTargets = new HashSet<int>();

        internal SpearLungeRuntime(SwordPlayerSession session, IMovementService movement)
        {
            _session = session;
            _movement = movement;
        }

        /// <summary>
        /// Clamped at 0, so it never reads negative after the cooldown passes.
        /// </summary>
        internal float CooldownRemaining { get { return Mathf.Max(0f, (float)(_availableAt - Time.timeAsDouble)); } }
        internal bool IsPrepared { get { return _prepared; } }

        internal SpearLungeAvailability Availability
        {
            // Runs in four stages: local-owner and life checks, then the armed case
            // (AlreadyPrepared, or WrongWeapon if the spear was put away), then movement-state
            // checks, then Evaluate with stamina from WeaponTalents.Available. By the last stage
            // _prepared is false, so Evaluate cannot return AlreadyPrepared from here.
            get
            {
                Player player = _session.Player;
                if (_disposed || player == null || player != Player.m_localPlayer || !player.IsOwner()
                    || player.IsDead() || _token != null || _movement == null)
                    return SpearLungeAvailability.InvalidState;
                bool equipped = player.GetCurrentWeapon()?.m_shared?.m_skillType == Skills.SkillType.Spears;
                if (_prepared)
                    return equipped ? SpearLungeAvailability.AlreadyPrepared : SpearLungeAvailability.WrongWeapon;
                if (player.IsTeleporting() || player.IsStaggering() || player.IsSwimming()
                    || player.InWater() || !player.IsOnGround())
                    return SpearLungeAvailability.InvalidState;
                return SpearLungeRules.Evaluate(equipped, _session.WeaponMastery.Rank(WeaponMasteryKind.Spears),
                    WeaponTalents.Available(player), Time.timeAsDouble, _availableAt, _prepared);
            }
        }

        /// <summary>
        /// result is filled even on failure, so the caller can report the reason. Only Ready arms
        /// the lunge.
        /// </summary>
        internal bool TryPrepare(out SpearLungeAvailability result)
        {
            result = Availability;
            if (_disposed || result != SpearLungeAvailability.Ready) return false;
            _prepared = true;
            _session.RefreshPreparationVisual();
            return true;
        }

        internal void CancelPreparation()
        {
            _prepared = false;
            _session.RefreshPreparationVisual();
        }

        /// <summary>
        /// Returns true only when a lunge has started. State is checked again after the movement
        /// token is granted, and the token is disposed on any failure. This way stamina, cooldown
        /// and training are applied only to a lunge that is actually running.
        /// </summary>
        internal bool OnSwing()
        {
            Player player = _session.Player;
            if (_disposed || !_prepared || player == null || player != Player.m_localPlayer
                || !player.IsOwner() || player.IsDead() || player.IsTeleporting()
                || player.IsStaggering() || player.IsSwimming() || player.InWater()
                || !player.IsOnGround() || _token != null || _movement == null)
                return false;
            ItemDrop.ItemData weapon = player.GetCurrentWeapon();
            if (weapon == null || weapon.m_shared?.m_skillType != Skills.SkillType.Spears) return false;
            int rank = _session.WeaponMastery.Rank(WeaponMasteryKind.Spears);
            Vector3 direction = player.transform.forward;
            // The y component is flattened so the lunge stays horizontal. A near-zero forward
            // vector falls back to world forward.
            direction.y = 0f;
            if (direction.sqrMagnitude < 0.001f) direction = Vector3.forward;
            else direction.Normalize();
            SpearLungeOperation operation = new SpearLungeOperation(this, player, direction,
                WeaponTalents.Reach(player, Skills.SkillType.Spears, SpearLungeRules.Range(rank)));
            if (!operation.IsValid || !_movement.TryStart(
                new MovementRequest(operation, 20), out IMovementToken token))
                return false;
            if (token == null || !token.IsActive || !CanContinue(player) || !player.IsOnGround()
                || player.GetCurrentWeapon()?.m_shared?.m_skillType != Skills.SkillType.Spears)
            {
                token?.Dispose();
                return false;
            }
            // Stamina is tested only after the token exists. A shortfall disposes the token and
            // shows a message instead of moving.
            if (!player.HaveStamina(WeaponTalents.Cost(player, SpearLungeRules.StaminaCost)))
            {
                token.Dispose();
                player.Message(MessageHud.MessageType.TopLeft, Tr.Get("spear_lunge_stamina"));
                return false;
            }
            // Complete compares this token with _token to tell whether this operation is still the
            // current one.
            operation.Token = token;
            _token = token;
            player.UseStamina(WeaponTalents.Cost(player, SpearLungeRules.StaminaCost));
            // The base cooldown is 0, so any wait comes from what WeaponTalents.Cooldown returns.
            _availableAt = Time.timeAsDouble + WeaponTalents.Cooldown(_session.Player, Skills.SkillType.Spears, SpearLungeRules.CooldownSeconds);
            _session.TrainWeapon(WeaponMasteryKind.Spears, 3);
            // A successful swing uses up the arm, so the next lunge needs a new TryPrepare.
            _prepared = false;
            _session.RefreshPreparationVisual();
            return true;
        }

        /// <summary>
        /// Called from the operation's Stop. _token is cleared only when it belongs to this
        /// operation, so a stop from an older operation leaves a newer one in place. Damage happens
        /// only for a Completed stop after more than 0.1 units of travel, while the player can
        /// still act and holds a spear.
        /// </summary>
        private void Complete(SpearLungeOperation operation, MovementStopReason reason)
        {
            if (ReferenceEquals(_token, operation.Token)) _token = null;
            if (_disposed || reason != MovementStopReason.Completed || !operation.Travelled || !CanContinue(operation.Player))
                return;
            ItemDrop.ItemData weapon = operation.Player.GetCurrentWeapon();
            if (weapon == null || weapon.m_shared?.m_skillType != Skills.SkillType.Spears) return;
            ApplyLineHit(operation.Player, weapon, operation.Rank, operation.Start, operation.End, operation.Direction);
        }

        /// <summary>
        /// The segment is raised 1.1 units above the start and end points; one shorter than 0.2
        /// gets neither effect nor damage. A sphere around the segment finds candidates first, then
        /// each candidate is tested against the segment and for line of sight. The damage is scaled
        /// once and cloned for each target.
        /// </summary>
        private void ApplyLineHit(Player player, ItemDrop.ItemData weapon, int rank,
            Vector3 start, Vector3 end, Vector3 direction)
        {
            Vector3 lineStart = start + Vector3.up * 1.1f;
            Vector3 lineEnd = end + Vector3.up * 1.1f;
            Vector3 line = lineEnd - lineStart;
            float length = line.magnitude;
            if (length < 0.2f) return;
            SpearLungeVfxRpc.Broadcast(lineStart, lineEnd);
            Vector3 center = (lineStart + lineEnd) * 0.5f;
            // Covers half the segment plus hit width plus a 1.5 margin. An 8-unit lunge gives 4 +
            // 1.2 + 1.5 = 6.7.
            float radius = length * 0.5f + SpearLungeRules.HitWidth + 1.5f;
            int count = Physics.OverlapSphereNonAlloc(center, radius, _colliders, CharacterMask, QueryTriggerInteraction.Ignore);
            if (count >= _colliders.Length)
            {
                ClearColliders(count);
                return;
            }
            HitData.DamageTypes baseDamage = weapon.GetDamage();
            baseDamage.Modify(SpearLungeRules.DamageMultiplier(rank, player.GetSkillFactor(Skills.SkillType.Spears)));
            _hitTargets.Clear();
            try
            {
                for (int i = 0; i < count; i++)
                {
                    Collider collider = _colliders[i];
                    // Each slot is nulled as it is read, so the buffer keeps no collider
                    // references.
                    _colliders[i] = null;
                    Character target = collider != null ? collider.GetComponentInParent<Character>() : null;
                    // Add returns false for an ID already hit, which skips a second collider of
                    // the same character.
                    if (!IsHostile(player, target) || !_hitTargets.Add(target.GetInstanceID())) continue;
                    Vector3 point = target.GetCenterPoint();
                    // Projection of the target onto the segment, clamped to 0..1. On a 10-unit
                    // segment, a target 3 units along gives 0.3; one behind the start gives 0.
                    float along = Mathf.Clamp01(Vector3.Dot(point - lineStart, line) / line.sqrMagnitude);
                    Vector3 closestPoint = lineStart + line * along;
                    // A target counts when it is within hit width plus its own radius of the
                    // segment and no obstacle lies between the segment start and its center.
                    float maximumDistance = SpearLungeRules.HitWidth + target.GetRadius();
                    if ((point - closestPoint).sqrMagnitude > maximumDistance * maximumDistance
                        || Physics.Linecast(lineStart, point, ObstacleMask, QueryTriggerInteraction.Ignore)) continue;
                    HitData hit = new HitData
                    {
                        m_damage = baseDamage.Clone(), m_point = point, m_dir = direction,
                        m_skill = Skills.SkillType.Spears, m_pushForce = SpearLungeRules.Knockback,
                        m_staggerMultiplier = SpearLungeRules.Stagger, m_statusEffectHash = HitMarker,
                        m_skillLevel = Mathf.Max(3f, baseDamage.GetTotalPhysicalDamage() * 0.08f)
                    };
                    hit.SetAttacker(player);
                    WeaponTalents.Hit(target, hit, false);
                    target.Damage(hit);
                    // Ends the loop once the player can no longer act. The finally block still
                    // clears the buffers.
                    if (!CanContinue(player)) return;
                }
            }
            finally
            {
                ClearColliders(count);
                _hitTargets.Clear();
            }
        }

        /// <summary>
        /// Does not check IsOnGround; OnSwing tests that separately.
        /// </summary>
        private static bool CanContinue(Player player)
        {
            return player != null && player == Player.m_localPlayer && player.IsOwner()
                && !player.IsDead() && !player.IsTeleporting() && !player.IsStaggering()
                && !player.IsSwimming() && !player.InWater();
        }

        /// <summary>
        /// Players and tamed creatures are never hit. BaseAI.IsEnemy decides for the rest.
        /// </summary>
        private static bool IsHostile(Player player, Character target)
        {
            return target != null && target != player && !target.IsDead() && !target.IsPlayer()
                && !target.IsTamed() && BaseAI.IsEnemy(player, target);
        }

        private void ClearColliders(int count)
        {
            // Guards against a count above the buffer length.
            int cleared = Mathf.Min(count, _colliders.Length);
            for (int i = 0; i < cleared; i++) _colliders[i] = null;
        }

        /// <summary>
        /// Runs once. _disposed is set before the token is disposed, so if that stops the
        /// operation, Complete sees _disposed and deals no damage.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            _prepared = false;
            _session.RefreshPreparationVisual();
            _token?.Dispose();
            _token = null;
            ClearColliders(_colliders.Length);
            _hitTargets.Clear();
        }

        /// <summary>
        /// One lunge's movement. It captures origin, direction, distance and rank when it is
        /// created.
        /// </summary>
        private sealed class SpearLungeOperation : IMovementOperation
        {
            private readonly SpearLungeRuntime _owner;
            private readonly Rigidbody _body;
            private readonly CapsuleCollider _collider;
            private readonly Vector3 _origin;
            private readonly Vector3 _direction;
            private readonly float _distance;
            private float _elapsed;
            private bool _stopped;
            private bool _travelled;
            private Vector3 _end;
            internal readonly Player Player;
            internal readonly int Rank;
            internal Vector3 Start { get { return _origin; } }
            internal Vector3 End { get { return _end; } }
            internal Vector3 Direction { get { return _direction; } }
            internal bool Travelled { get { return _travelled; } }
            internal IMovementToken Token { get; set; }
            /// <summary>
            /// Requires a Y-axis capsule (direction 1), because Step builds the capsule ends along
            /// transform.up.
            /// </summary>
            internal bool IsValid { get { return _body != null && _collider != null && _collider.direction == 1; } }

            internal SpearLungeOperation(SpearLungeRuntime owner, Player player, Vector3 direction, float distance)
            {
                _owner = owner;
                Player = player;
                Rank = owner._session.WeaponMastery.Rank(WeaponMasteryKind.Spears);
                _body = SwordFields.Body(player);
                _collider = SwordFields.Collider(player);
                // With no body the origin is zero, but IsValid is then false and OnSwing rejects
                // the operation.
                _origin = _body != null ? _body.position : Vector3.zero;
                _end = _origin;
                _direction = direction.sqrMagnitude > 0.001f ? direction.normalized : Vector3.forward;
                _distance = distance;
            }

            /// <summary>
            /// Returns true to continue and false to end. The target position comes from elapsed
            /// time, not velocity, so frame rate does not change the distance. With 8 units over
            /// 0.25 s, after 0.1 s the target is 3.2 units out. A capsule cast 0.3 beyond the step
            /// stops the player 0.3 short of an obstacle, moving there only if that gap exceeds
            /// 0.05.
            /// </summary>
            public bool Step(float deltaTime)
            {
                ItemDrop.ItemData weapon = Player.GetCurrentWeapon();
                if (_stopped || !CanContinue(Player) || weapon == null || weapon.m_shared?.m_skillType != Skills.SkillType.Spears
                    || _body == null || _collider == null || float.IsNaN(deltaTime) || float.IsInfinity(deltaTime) || deltaTime <= 0f)
                    return false;
                _elapsed = Mathf.Min(SpearLungeRules.DurationSeconds, _elapsed + deltaTime);
                float progress = _elapsed / SpearLungeRules.DurationSeconds;
                Vector3 from = _body.position;
                Vector3 to = _origin + _direction * (_distance * progress);
                Vector3 delta = to - from;
                float length = delta.magnitude;
                if (length > 0.0001f)
                {
                    Vector3 scale = _collider.transform.lossyScale;
                    // Scales the capsule by its world scale. The radius uses the larger horizontal
                    // axis, and halfAxis runs from the center to each end sphere.
                    float radiusScale = Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z));
                    float height = _collider.height * Mathf.Abs(scale.y);
                    float radius = _collider.radius * radiusScale;
                    float axis = Mathf.Max(radius, height * 0.5f);
                    Vector3 center = _collider.transform.TransformPoint(_collider.center);
                    Vector3 halfAxis = _collider.transform.up * (axis - radius);
                    Vector3 unit = delta / length;
                    if (Physics.CapsuleCast(center + halfAxis, center - halfAxis, radius * 0.9f, unit, out RaycastHit hit,
                        length + 0.3f, SpearLungeRuntime.ObstacleMask, QueryTriggerInteraction.Ignore))
                    {
                        float allowed = Mathf.Max(0f, hit.distance - 0.3f);
                        if (allowed > 0.05f) Apply(from + unit * Mathf.Min(length, allowed));
                        return false;
                    }
                    Apply(to);
                }
                _end = _body.position;
                return _elapsed < SpearLungeRules.DurationSeconds;
            }

            /// <summary>
            /// Sets both the rigidbody and the transform and zeroes velocity. It also sets the
            /// stored maximum air altitude to the new height.
            /// </summary>
            private void Apply(Vector3 position)
            {
                _body.position = position;
                _body.linearVelocity = Vector3.zero;
                Player.transform.position = position;
                SwordFields.MaximumAirAltitude(Player) = position.y;
                _end = position;
                // Recomputed on each move: true once the body is more than 0.1 units from the
                // origin.
                _travelled = Vector3.Distance(_origin, position) > 0.1f;
            }

            public void Stop(MovementStopReason reason)
            {
                // _stopped makes Complete run once and makes later Step calls return false.
                if (_stopped) return;
                _stopped = true;
                if (_travelled && CanContinue(Player) && _body != null)
                {
                    _body.linearVelocity = Vector3.zero;
                    SwordFields.MaximumAirAltitude(Player) = _body.position.y;
                }
                _owner.Complete(this, reason);
            }
        }
    }

    /// <summary>
    /// Broadcast shows the effect locally at once and sends it to everybody. The local key is
    /// marked as seen first, so an echo that comes back with the same sender id is ignored.
    /// </summary>
    internal static class SpearLungeVfxRpc
    {
        private const string RpcName = "MT_Sword_SpearLungeVfx_v2";
        private const int RecentEventCapacity = 128;
        /// <summary>
        /// Keeps the 128 most recent keys. The queue records insertion order so the oldest key can
        /// be evicted.
        /// </summary>
        private static readonly HashSet<EventKey> Seen = new HashSet<EventKey>();
        private static readonly Queue<EventKey> SeenOrder = new Queue<EventKey>();
        /// <summary>
        /// Registration happens once per router instance; a new router instance registers again.
        /// </summary>
        private static ZRoutedRpc _registeredRouter;
        private static long _nextEventId;

        internal static void Register()
        {
            ZRoutedRpc router = ZRoutedRpc.instance;
            if (router == null || ReferenceEquals(router, _registeredRouter)) return;
            router.Register<Vector3, Vector3, long>(RpcName, OnVfx);
            _registeredRouter = router;
        }

        internal static void Broadcast(Vector3 start, Vector3 end)
        {
            ZRoutedRpc router = ZRoutedRpc.instance;
            // Without ZNet the sender is 0.
            long sender = ZNet.instance != null ? ZNet.GetUID() : 0L;
            long eventId = NextEventId();
            if (MarkSeen(sender, eventId))
            {
                MTSwordPlugin.Current?.SpearLungeVisual?.Show(start, end);
            }
            if (router != null)
            {
                SwordProfiler.CountRpc();
                router.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcName, start, end, eventId);
            }
        }

        /// <summary>
        /// Rejects non-positive ids, non-finite points, segments longer than 20 units and keys
        /// already seen.
        /// </summary>
        private static void OnVfx(long sender, Vector3 start, Vector3 end, long eventId)
        {
            if (eventId <= 0 || !IsFinite(start) || !IsFinite(end) || (end - start).sqrMagnitude > 20f * 20f
                || !MarkSeen(sender, eventId)) return;
            SpearLungeVisual visual = MTSwordPlugin.Current?.SpearLungeVisual;
            visual?.Show(start, end);
        }

        /// <summary>
        /// Wraps to 1 after overflow, so ids stay positive as OnVfx requires.
        /// </summary>
        private static long NextEventId()
        {
            long value = System.Threading.Interlocked.Increment(ref _nextEventId);
            if (value > 0) return value;
            System.Threading.Interlocked.Exchange(ref _nextEventId, 1L);
            return 1L;
        }

        private static bool IsFinite(Vector3 value)
        {
            return IsFinite(value.x) && IsFinite(value.y) && IsFinite(value.z);
        }

        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        /// <summary>
        /// Returns true only the first time a key is seen. After 128 newer keys the oldest is
        /// forgotten, so it would be accepted again.
        /// </summary>
        private static bool MarkSeen(long sender, long eventId)
        {
            EventKey key = new EventKey(sender, eventId);
            if (!Seen.Add(key)) return false;
            SeenOrder.Enqueue(key);
            while (SeenOrder.Count > RecentEventCapacity) Seen.Remove(SeenOrder.Dequeue());
            return true;
        }

        private readonly struct EventKey : IEquatable<EventKey>
        {
            private readonly long _sender;
            private readonly long _eventId;

            internal EventKey(long sender, long eventId)
            {
                _sender = sender;
                _eventId = eventId;
            }

            public bool Equals(EventKey other) { return _sender == other._sender && _eventId == other._eventId; }
            public override bool Equals(object obj) { return obj is EventKey && Equals((EventKey)obj); }
            public override int GetHashCode() { return _sender.GetHashCode() * 397 ^ _eventId.GetHashCode(); }
        }
    }

    /// <summary>
    /// A Harmony postfix registers the RPC after Game.Start.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(Game), "Start")]
    internal static class SpearLungeVfxRegistrationPatch
    {
        private static void Postfix() { SpearLungeVfxRpc.Register(); }
    }

    internal sealed class SpearLungeVisual : MonoBehaviour
    {
        internal void Show(Vector3 start, Vector3 end) { Presentation.WeaponArtLooks.SpearLunge(start, end); }
        internal void Hide() { }
    }
}
