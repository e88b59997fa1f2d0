/*
 * Rules, runtime state and targeting for the knife's Raven Step teleport. RavenStepRules holds
 * constants and pure checks for distance, ground slope, cost and cooldown. RavenStepRuntime
 * manages one player's use: ToggleAim starts or cancels the preview, and Execute checks the
 * preview's target again and hands a RavenStepOperation to the movement service. Commit charges
 * stamina and starts the cooldown, and Stopped clears the operation when it reports back.
 * RavenStepTargeting picks a landing point along the look ray with capsule casts and overlap
 * tests, shortening and lifting the candidate until one fits.
 */
using System;
using PRIRONOR.Foundation.Public.Movement;
using PRIRONOR.Weapons.GameAccess;
using PRIRONOR.Weapons.Kernel;
using PRIRONOR.Weapons.Localization;
using PRIRONOR.Weapons.Presentation;
using PRIRONOR.Weapons.Progression;
using PRIRONOR.Weapons.Talents;
using UnityEngine;

namespace PRIRONOR.Weapons.Knives
{
    internal static class RavenStepRules
    {
        /// <summary>
        /// Also the prefix for the message keys built as Id plus _locked, _effects or _blocked.
        /// </summary>
        internal const string Id = "knife_ravenstep";
        /// <summary>
        /// Knife mastery rank required before Reason allows use.
        /// </summary>
        internal const int Rank = 3;
        internal const float Cost = 25F;
        internal const float Cooldown = 22F;
        /// <summary>
        /// Range limits the look ray and capsule sweep, and MaximumTravel caps what Reach returns
        /// and what Travel accepts.
        /// </summary>
        internal const float Range = 30F;
        internal const float MaximumTravel = 30F;
        internal const float VanishSeconds = 0.16F;
        internal const float MaximumOriginDrift = 3F;
        /// <summary>
        /// Travel requires strictly more than this, so a 0.5 m hop is rejected.
        /// </summary>
        internal const float MinimumTravel = 0.5F;
        /// <summary>
        /// Gap kept from a hit surface: above a ground hit and short of a wall or obstruction.
        /// </summary>
        internal const float Clearance = 0.08F;
        /// <summary>
        /// Slack added only to the upper travel bound, so a point computed at exactly 30 m is not
        /// rejected for rounding.
        /// </summary>
        private const float CoordinateTolerance = 0.005F;
        internal const float EventTravel = 60F;

        internal static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }

        internal static bool WithinRangeSquared(float distanceSquared)
        {
            // 30 squared plus 0.3 of slack, matching Range.
            const float limit = 900.3F;
            return Finite(distanceSquared) && distanceSquared >= 0F && distanceSquared <= limit;
        }

        /// <summary>
        /// Open at the bottom and closed at the top with tolerance. For example, 0.5 fails, 0.51
        /// passes, 30.005 passes and 30.006 fails. NaN and infinity fail.
        /// </summary>
        internal static bool Travel(float distance)
        {
            return Finite(distance) && distance > MinimumTravel
                && distance <= MaximumTravel + CoordinateTolerance;
        }

        /// <summary>
        /// The caller computes the three flags. Validate passes true for loaded because it has
        /// already checked that the area is ready.
        /// </summary>
        internal static bool Destination(float distance, bool loaded, bool pathClear, bool capsuleFree)
        {
            return Travel(distance) && loaded && pathClear && capsuleFree;
        }

        /// <summary>
        /// Takes the y component of a unit normal. A value of 0.7 or more, slopes up to about 45.6
        /// degrees, counts as ground, and the 1.00001 ceiling absorbs rounding on a flat normal.
        /// </summary>
        internal static bool GroundSurface(float normal)
        {
            return Finite(normal) && normal >= 0.7F && normal <= 1.00001F;
        }

        internal static bool WithinEventRangeSquared(float distanceSquared)
        {
            // 3600.6 is EventTravel squared plus 0.6 of slack.
            return Finite(distanceSquared) && distanceSquared >= 0F && distanceSquared <= 3600.6F;
        }

        internal static bool NearSharedEvent(float fromSquared, float toSquared)
        {
            // Both distances must be within 63, so the squared bound is 3969.
            const float maximum = 63F;
            return Finite(fromSquared) && Finite(toSquared) && fromSquared >= 0F && toSquared >= 0F
                && fromSquared <= maximum * maximum && toSquared <= maximum * maximum;
        }

        internal static bool NearEvent(float fromSquared, float toSquared)
        {
            // Squared bound 1089 for both distances.
            const float limit = 33F;
            return Finite(fromSquared) && Finite(toSquared) && fromSquared >= 0F && toSquared >= 0F
                && fromSquared <= limit * limit && toSquared <= limit * limit;
        }

        /// <summary>
        /// Clamps the desired distance to MaximumTravel and, when a cast hit something, to
        /// Clearance short of that hit. Invalid inputs yield 0, which Travel rejects. For example,
        /// desired 25 blocked at 10 gives min(25, 9.92) = 9.92, and blocked at 0.05 gives max(0,
        /// -0.03) = 0.
        /// </summary>
        internal static float Reach(float desired, bool blocked, float obstruction)
        {
            if (!Finite(desired) || desired < 0F || (blocked && (!Finite(obstruction) || obstruction < 0F))) return 0F;
            float cap = Math.Min(desired, MaximumTravel);
            if (!blocked) return cap;
            return Math.Max(0F, Math.Min(cap, obstruction - Clearance));
        }

        /// <summary>
        /// Needs finite times, at least Cost stamina and now at or past ready.
        /// </summary>
        internal static bool CanPay(float stamina, double now, double ready)
        {
            return Finite(stamina) && !double.IsNaN(now) && !double.IsInfinity(now)
                && !double.IsNaN(ready) && !double.IsInfinity(ready) && stamina >= Cost && now >= ready;
        }
    }

    internal sealed class RavenStepRuntime : IDisposable
    {
        private readonly SwordPlayerSession _session;
        private readonly PRIRONOR.Foundation.Public.Movement.IMovementService _movement;
        private PRIRONOR.Foundation.Public.Movement.IMovementToken _token;
        private RavenStepOperation _operation;
        /// <summary>
        /// Cooldown end in Time.timeAsDouble seconds. It is 0 until the first Commit, so Remaining
        /// starts at 0.
        /// </summary>
        private double _ready;
        private bool _disposed;
        private RavenStepPreview _preview;

        internal Player Player { get { return _session.Player; } }
        /// <summary>
        /// Stays true from a successful Execute until Stopped receives that same operation.
        /// </summary>
        internal bool Active { get { return _operation != null; } }
        internal bool Aiming { get; private set; }
        // Combat owns the next pointer transition. The operation may finish during the menu press;
        // that press must not become an immediate strike when the player returns to the weapon.
        internal bool AwaitingPrimaryRelease { get; set; }

        /// <summary>
        /// While aiming, a call cancels and reports success. Otherwise Reason must be null and the
        /// preview must build, and a failed build reports the _effects key. Aiming is set before
        /// the first RefreshTarget because that method selects nothing unless the runtime is
        /// aiming.
        /// </summary>
        internal bool ToggleAim(out string reason)
        {
            reason = null;
            if (Aiming)
            {
                Cancel();
                return true;
            }
            reason = Reason;
            if (reason != null) return false;
            _preview = RavenStepPreview.Begin(Player, this);
            if (_preview == null)
            {
                reason = RavenStepRules.Id + "_effects";
                return false;
            }
            Aiming = true;
            _preview.RefreshTarget();
            return true;
        }

        internal float Remaining
        {
            // Seconds left on the cooldown, clamped so it is never negative.
            get { return Mathf.Max(0F, (float)(_ready - UnityEngine.Time.timeAsDouble)); }
        }

        internal bool Valid
        {
            // The preview's LateUpdate cancels the aim as soon as this turns false.
            get
            {
                return !_disposed && Player != null && Player.isActiveAndEnabled
                    && Player == Player.m_localPlayer
                    && Player.IsOwner() && !Player.IsDead() && !Player.IsTeleporting()
                    && Player.GetCurrentWeapon() != null;
            }
        }

        internal string Reason
        {
            // Checks run in order and the first failure wins: unavailable (also while an operation
            // is active), then locked below rank 3, then cooldown, then stamina below 25. Null
            // lets ToggleAim and Execute go ahead.
            get
            {
                if (!Valid || Active) return "tech_unavailable";
                if (_session.WeaponMastery.Rank(WeaponMasteryKind.Knives) < RavenStepRules.Rank)
                    return RavenStepRules.Id + "_locked";
                if (Remaining > 0F) return "tech_cooldown";
                if (WeaponTalents.Available(Player) < RavenStepRules.Cost) return "utility_stamina";
                return null;
            }
        }

        internal RavenStepRuntime(PRIRONOR.Weapons.Kernel.SwordPlayerSession session, PRIRONOR.Foundation.Public.Movement.IMovementService movement)
        {
            _session = session;
            _movement = movement;
        }

        /// <summary>
        /// Checks Reason again and requires the effects and the player's RavenStepNetwork to be
        /// ready. The preview target is refreshed and must pass Destination again from the player's
        /// current position. The movement service must return an active token; a token that is not
        /// active is disposed. Only then does the method clear the veil, stop aiming and store the
        /// operation and token.
        /// </summary>
        internal bool Execute(out string reason)
        {
            reason = Reason;
            if (reason != null || _movement == null) return false;
            RavenStepFx.Preload();
            // The ?.Ready != true test treats a missing network component as not ready.
            if (!RavenStepFx.Ready || Player.GetComponent<RavenStepNetwork>()?.Ready != true)
            {
                reason = RavenStepRules.Id + "_effects";
                return false;
            }
            _preview?.RefreshTarget();
            Vector3 destination;
            Quaternion facing;
            Vector3 look;
            if (_preview == null || !_preview.TryGetTarget(out destination, out facing, out look)
                || !RavenStepTargeting.Destination(Player, destination))
            {
                reason = RavenStepRules.Id + "_blocked";
                return false;
            }
            RavenStepOperation operation = new RavenStepOperation(this, destination, facing, look);
            PRIRONOR.Foundation.Public.Movement.IMovementToken token;
            if (!_movement.TryStart(new PRIRONOR.Foundation.Public.Movement.MovementRequest(operation, 20), out token)
                || token == null || !token.IsActive)
            {
                token?.Dispose();
                reason = "tech_unavailable";
                return false;
            }
            // A busy rejection, or a pre-freeze stop request consumed above, must not erase the
            // form the player armed. Clear it only after exclusive ownership is established.
            _session.KnifeVeil.Cancel();
            // Aiming is cleared before End so the preview's OnDisable does not call Cancel.
            Aiming = false;
            _preview?.End();
            _operation = operation;
            _token = token;
            return true;
        }

        internal bool CanCommit(ItemDrop.ItemData weapon)
        {
            // ReferenceEquals requires the very same weapon item object still to be equipped when
            // the cost is paid.
            return Valid && ReferenceEquals(weapon, Player.GetCurrentWeapon())
                && RavenStepRules.CanPay(WeaponTalents.Available(Player), Time.timeAsDouble, _ready);
        }

        /// <summary>
        /// Charges the talent-adjusted cost and restarts the cooldown from now. For example, a
        /// commit at t=100 makes Reason report cooldown until t=122.
        /// </summary>
        internal void Commit()
        {
            Player.UseStamina(WeaponTalents.Cost(Player, RavenStepRules.Cost));
            _ready = Time.timeAsDouble + RavenStepRules.Cooldown;
        }

        internal void Stopped(RavenStepOperation operation, bool moved)
        {
            // Reports from any operation other than the current one are ignored.
            if (!ReferenceEquals(operation, _operation)) return;
            _operation = null;
            _token = null;
            if (!moved && Valid)
                Player.Message(MessageHud.MessageType.TopLeft, Tr.Get(RavenStepRules.Id + "_blocked"), 0, null, false);
        }

        /// <summary>
        /// Disposing the token gives up the movement slot. _operation stays set until Stopped
        /// reports it.
        /// </summary>
        internal void Cancel()
        {
            Aiming = false;
            _preview?.End();
            _token?.Dispose();
            _token = null;
        }

        public void Dispose()
        {
            // Repeat calls do nothing. After disposal Valid is false, so Reason reports
            // unavailable.
            if (_disposed) return;
            _disposed = true;
            Cancel();
        }
    }

    internal static class RavenStepTargeting
    {
        private static readonly int Walls = LayerMask.GetMask(
            "Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
        /// <summary>
        /// Walls is used for rays and sweeps. Occupied adds the character layers for the final
        /// overlap test, so the landing point may not sit inside another character.
        /// </summary>
        private static readonly int Occupied = Walls | LayerMask.GetMask("character", "character_net");

        /// <summary>
        /// Shared result buffer for OverlapCapsuleNonAlloc. Validate nulls each used slot
        /// afterwards.
        /// </summary>
        private static readonly Collider[] Overlaps = new Collider[32];
        /// <summary>
        /// Fractions of the allowed distance, tried in order from full reach down to 35 percent.
        /// </summary>
        private static readonly float[] Shortening = { 1F, 0.9F, 0.78F, 0.65F, 0.5F, 0.35F };
        /// <summary>
        /// Upward offsets in metres, all tried at each distance before shortening further.
        /// </summary>
        private static readonly float[] Lifts = { 0F, 0.35F, 0.8F };

        /// <summary>
        /// A ground hit, with normal y at least 0.7, targets Clearance above the hit point measured
        /// from the feet. A steeper hit targets along the look ray, stopping Clearance short. No
        /// hit targets the full Range. The body capsule is then swept and Reach trims the distance.
        /// For allowed 20, the distances tried are 20, 18, 15.6, 13, 10 and 7, each at lifts 0,
        /// 0.35 and 0.8, stopping once a distance fails Travel.
        /// </summary>
        internal static bool Select(Player player, out Vector3 point, out Quaternion facing, out Vector3 look)
        {
            point = default(Vector3);
            facing = Quaternion.identity;
            look = default(Vector3);
            CapsuleCollider capsule;
            Vector3 center;
            Vector3 offset;
            float radius;
            if (!Geometry(player, out capsule, out center, out offset, out radius)) return false;
            Vector3 origin = player.transform.position;
            Vector3 eye = player.GetEyePoint();
            look = player.GetLookDir();
            if (!Finite(look) || look.sqrMagnitude < 0.001F || !Finite(eye)) return false;
            look.Normalize();
            Vector3 offsetFromLook = look * RavenStepRules.Range;
            RaycastHit surface;
            if (Physics.Raycast(eye, look, out surface, RavenStepRules.Range, Walls, QueryTriggerInteraction.Ignore))
                offsetFromLook = RavenStepRules.GroundSurface(surface.normal.y)
                    ? surface.point + Vector3.up * RavenStepRules.Clearance - origin
                    : look * Mathf.Max(0F, surface.distance - RavenStepRules.Clearance);
            float distance = offsetFromLook.magnitude;
            if (!RavenStepRules.Finite(distance) || distance <= RavenStepRules.MinimumTravel) return false;
            Vector3 direction = offsetFromLook / distance;
            // The MinimumTravel cutoff above uses the unclamped length, and the clamp to Range
            // comes after the direction is fixed.
            distance = Mathf.Min(distance, RavenStepRules.Range);
            RaycastHit hit;
            bool blocked = Physics.CapsuleCast(center + offset, center - offset, radius, direction,
                out hit, distance, Walls, QueryTriggerInteraction.Ignore);
            float allowed = RavenStepRules.Reach(distance, blocked, hit.distance);
            if (!RavenStepRules.Travel(allowed)) return false;
            Vector3 flat = Vector3.ProjectOnPlane(look, Vector3.up);
            // Looking nearly straight up or down leaves no horizontal direction, so the player's
            // current rotation is kept.
            facing = flat.sqrMagnitude > 0.001F ? Quaternion.LookRotation(flat) : player.transform.rotation;
            // Resolve the obstruction/ledge answer first. Only after those geometry checks do we
            // consider overlap, shortening, and a final vertical lift. Every attempt is a pure
            // capsule query (no discrete movement), with extensive retries when the first position
            // clips a character or physical prop.
            for (int shortened = 0; shortened < Shortening.Length; shortened++)
            {
                float candidateDistance = allowed * Shortening[shortened];
                if (!RavenStepRules.Travel(candidateDistance)) break;
                for (int lifted = 0; lifted < Lifts.Length; lifted++)
                {
                    point = origin + direction * candidateDistance + Vector3.up * Lifts[lifted];
                    if (Validate(player, point, capsule, center, offset, radius, origin)) return true;
                }
            }
            return false;
        }

        internal static bool Destination(Player player, Vector3 point)
        {
            // Measures range from the player's current position; the overload below lets a caller
            // measure from another origin.
            return player != null && Destination(player, point, player.transform.position);
        }

        internal static bool Destination(Player player, Vector3 point, Vector3 rangeOrigin)
        {
            CapsuleCollider capsule;
            Vector3 center;
            Vector3 offset;
            float radius;
            return Geometry(player, out capsule, out center, out offset, out radius)
                && Validate(player, point, capsule, center, offset, radius, rangeOrigin);
        }

        /// <summary>
        /// Builds a world-space vertical capsule from the player's collider. The radius is scaled
        /// by the larger horizontal scale, and the half height by the y scale but never below the
        /// radius. For example, radius 0.4 and height 1.8 at unit scale give half 0.9 and an offset
        /// of 0.5 up. It fails for a kinematic body or a capsule whose direction is not 1.
        /// </summary>
        private static bool Geometry(Player player, out CapsuleCollider capsule,
            out Vector3 center, out Vector3 offset, out float radius)
        {
            capsule = null;
            offset = center = default(Vector3);
            radius = 0F;
            if (player == null || !Finite(player.transform.position)) return false;
            capsule = SwordFields.Collider.Invoke(player);
            Rigidbody body = SwordFields.Body.Invoke(player);
            if (capsule == null || body == null || body.isKinematic || capsule.direction != 1) return false;
            Vector3 scale = capsule.transform.lossyScale;
            radius = capsule.radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z));
            float half = Mathf.Max(radius, capsule.height * Mathf.Abs(scale.y) * 0.5F);
            center = capsule.transform.TransformPoint(capsule.center);
            offset = Vector3.up * (half - radius);
            return Finite(center) && Finite(offset) && RavenStepRules.Finite(radius) && radius > 0F;
        }

        /// <summary>
        /// The distance from rangeOrigin must pass Travel and the distance from the player must
        /// exceed MinimumTravel. The area must be ready. The body sweep and an eye-level line along
        /// the same move must both miss Walls, and the moved capsule must overlap only the player's
        /// own colliders. The capsule is shifted by move rather than placed at point, so point is a
        /// feet position like transform.position.
        /// </summary>
        private static bool Validate(Player player, Vector3 point, CapsuleCollider capsule,
            Vector3 center, Vector3 offset, float radius, Vector3 rangeOrigin)
        {
            if (!Finite(point)) return false;
            Vector3 move = point - player.transform.position;
            float distance = move.magnitude;
            float originDistance = (point - rangeOrigin).magnitude;
            if (!RavenStepRules.Travel(originDistance) || !RavenStepRules.Finite(distance)
                || distance <= RavenStepRules.MinimumTravel
                || ZNetScene.instance == null || !ZNetScene.instance.IsAreaReady(point)) return false;
            Vector3 destination = center + move;
            RaycastHit path;
            bool pathClear = !Physics.CapsuleCast(center + offset, center - offset, radius,
                    move / distance, out path, distance, Walls, QueryTriggerInteraction.Ignore)
                && !Physics.Linecast(player.GetEyePoint(), player.GetEyePoint() + move, Walls, QueryTriggerInteraction.Ignore);
            if (!pathClear) return false;
            Collider[] all = Overlaps;
            int measured = Physics.OverlapCapsuleNonAlloc(destination + offset, destination - offset, radius,
                all, Occupied, QueryTriggerInteraction.Ignore);
            // A full result buffer means at least one overlap could not be proven absent; reject
            // instead of accepting a mathematically valid path through an unmeasured prop.
            bool exactFit = measured < all.Length;
            for (int i = 0; i < measured; i++)
            {
                Collider hit = all[i];
                // Clearing the slot keeps the static buffer from holding collider references
                // between calls.
                all[i] = null;
                if (hit != null && hit != capsule && !hit.transform.IsChildOf(player.transform))
                    exactFit = false;
            }
            return RavenStepRules.Destination(originDistance, true, pathClear, exactFit);
        }

        private static bool Finite(Vector3 point)
        {
            return RavenStepRules.Finite(point.x) && RavenStepRules.Finite(point.y) && RavenStepRules.Finite(point.z);
        }
    }
}
