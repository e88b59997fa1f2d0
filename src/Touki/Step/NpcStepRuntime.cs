/*
 * Moves monsters in short owner-side steps, using a static table of active motions keyed by
 * Character. Enable registers one instance with NpcCombatStep and keeps the returned lease. Begin
 * checks the actor and records a Motion. ApplyVelocity, when called for an actor, pushes
 * horizontal velocity or ends the motion once its conditions fail. End, EndMotion and Disable
 * remove entries and zero horizontal velocity. NpcStepView broadcasts a burst at the start of a
 * step and a trail at its end.
 */
using PRIRONOR.Foundation.Public.Npc;
using UnityEngine;

namespace PRIRONOR.Touki.Step
{
    /// <summary>Owner-mediated, bounded ToukiStep movement for monsters.</summary>
    internal sealed class NpcStepRuntime : INpcCombatStepProvider
    {
        /// <summary>
        /// Per-step record: the body to push, the view whose ownership is rechecked on each call,
        /// the flattened unit direction, and the start position used for the end trail.
        /// </summary>
        sealed class Motion
        {
            internal Rigidbody Body;
            internal ZNetView View;
            internal Vector3 Direction;
            internal Vector3 Start;
        }

        static readonly System.Collections.Generic.Dictionary<Character, Motion> Moving = new System.Collections.Generic.Dictionary<Character, Motion>();
        /// <summary>
        /// A non-null lease means the runtime is registered, so repeated Enable calls register only
        /// once.
        /// </summary>
        static System.IDisposable _lease;

        internal static void Enable()
        {
            _lease ??= NpcCombatStep.Register(new NpcStepRuntime());
        }

        internal static void Disable()
        {
            _lease?.Dispose();
            _lease = null;
            // Velocity is zeroed before the table is cleared, so no monster keeps sliding after
            // the system is turned off.
            foreach (var moving in Moving) StopVelocity(moving.Value);
            Moving.Clear();
        }

        public bool Begin(Character actor, Vector3 direction, float duration)
        {
            // Refuses dead, busy, airborne, swimming or immobile actors. It also refuses durations
            // that are NaN or outside (0, 0.6], directions shorter than 0.1 (0.01 = 0.1²), and
            // actors already mid-step.
            if (actor == null || actor is Player || actor.IsDead() || actor.IsStaggering() || actor.InAttack() ||
                actor.InDodge() || actor.IsSwimming() || !actor.IsOnGround() || !actor.CanMove() ||
                float.IsNaN(duration) || duration <= 0f || duration > 0.6f ||
                !Finite(direction) || direction.sqrMagnitude < 0.010f || Moving.ContainsKey(actor)) return false;
            var zdo = actor.GetComponent<ZNetView>();
            var body = actor.GetComponent<Rigidbody>();
            var view = actor.GetComponent<NpcStepView>();
            // Only the ZDO owner moves the body, and an NpcStepView must exist to broadcast.
            if (zdo == null || !zdo.IsValid() || !zdo.IsOwner() || body == null || view == null) return false;
            // The vertical part is dropped and the length checked again. For example, (0, 1, 0.05)
            // passes the first check but flattens to length 0.05, below 0.1, and is refused.
            direction.y = 0f;
            if (direction.sqrMagnitude < 0.010f) return false;
            var motion = new Motion { Body = body, View = zdo, Direction = direction.normalized, Start = actor.transform.position };
            Moving.Add(actor, motion);
            // Sends from equal to to with trail false, so peers play the line burst.
            view.Broadcast(motion.Start, motion.Start, false);
            return true;
        }

        public void End(Character actor) => EndMotion(actor);

        internal static void EndMotion(Character actor)
        {
            // The `is null` reference test lets an already-destroyed Unity object still find and
            // remove its entry. The later `!=` check uses Unity's destroyed test before reading
            // the transform.
            if (actor is null || !Moving.TryGetValue(actor, out var motion)) return;
            Moving.Remove(actor);
            StopVelocity(motion);
            if (actor != null && motion.View != null && motion.View.IsValid() && motion.View.IsOwner())
                actor.GetComponent<NpcStepView>()?.Broadcast(motion.Start, actor.transform.position, true);
        }

        internal static void ApplyVelocity(Character actor)
        {
            if (!Moving.TryGetValue(actor, out var motion)) return;
            // The step ends instead of pushing once any condition that Begin required stops
            // holding, or once ownership is lost.
            if (actor.IsDead() || actor.IsStaggering() || actor.InDodge() || actor.InAttack() || actor.IsSwimming() ||
                !actor.CanMove() || !actor.IsOnGround() || motion.View == null || !motion.View.IsValid() || !motion.View.IsOwner())
            { EndMotion(actor); return; }
            // Speed is 16 m/s along the unit direction. For example, (0.6, 0, 0.8) gives (9.6, 0,
            // 12.8). The body's current vertical speed is kept.
            var velocity = motion.Direction * 16f;
            motion.Body.linearVelocity = new Vector3(velocity.x, motion.Body.linearVelocity.y, velocity.z);
        }

        static void StopVelocity(Motion motion)
        {
            // Only the owner writes velocity, and a missing or foreign body is left alone.
            if (motion.Body == null || motion.View == null || !motion.View.IsValid() || !motion.View.IsOwner()) return;
            var velocity = motion.Body.linearVelocity;
            motion.Body.linearVelocity = new Vector3(0f, velocity.y, 0f);
        }

        /// <summary>
        /// True when no component is NaN or ±Infinity. Begin and NpcStepView use it to check
        /// direction and network vectors.
        /// </summary>
        internal static bool Finite(Vector3 v)
            => !float.IsNaN(v.x) && !float.IsNaN(v.y) && !float.IsNaN(v.z) &&
               !float.IsInfinity(v.x) && !float.IsInfinity(v.y) && !float.IsInfinity(v.z);
    }
}
