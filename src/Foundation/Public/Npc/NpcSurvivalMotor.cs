using HarmonyLib;
using UnityEngine;

namespace PRIRONOR.Foundation.Public.Npc
{
    /// <summary>
    /// Movement a body makes for itself rather than having made by its leader: stepping back from
    /// something overrunning it and stepping aside from something it is outmatched by. Both are
    /// spoken here because only the caller knows whether the body is walking or striking at the time.
    /// </summary>
    public sealed class NpcSurvivalMotor
    {
        /// <summary>
        /// The private MoveTo is bound once. If the lookup fails the field may be null, and Tick
        /// then stops.
        /// </summary>
        private static readonly System.Func<BaseAI, float, Vector3, float, bool, bool> MoveTo =
            AccessTools.MethodDelegate<System.Func<BaseAI, float, Vector3, float, bool, bool>>(
                AccessTools.Method(typeof(BaseAI), "MoveTo",
                    new System.Type[] { typeof(float), typeof(Vector3), typeof(float), typeof(bool) }));

        private Vector3 _point;
        private float _until;

        /// <summary>
        /// Moving is derived purely from time, so Reset sets the deadline to zero.
        /// </summary>
        public bool Moving => Time.time < _until;

        public void Reset() => _until = 0f;

        /// <summary>
        /// Launches the body by its own impulse and leaves the vertical motion to the game.
        /// </summary>
        public static bool Hop(Character body, Vector3 direction, float horizontal, float up)
        {
            if (body == null || body.IsDead() || !body.IsOnGround() || body.IsSwimming()
                || body.InAttack() || body.IsStaggering() || !body.CanMove()) return false;
            direction.y = 0f;
            // A direction that is nearly vertical has no usable heading and is refused.
            if (direction.sqrMagnitude < 0.01f) return false;
            body.ForceJump(direction.normalized * horizontal + Vector3.up * up);
            return true;
        }

        /// <summary>
        /// Walks to one fixed place rather than re-deciding each tick, for at most the given seconds.
        /// </summary>
        public void Begin(Vector3 point, float seconds)
        {
            _point = point;
            _until = Time.time + seconds;
        }

        public bool Tick(BaseAI ai, Character body, float dt)
        {
            if (!Moving) return false;
            if (ai == null || body == null || body.IsDead() || MoveTo == null)
            {
                Reset();
                return false;
            }

            // A true result from MoveTo means the point is reached within 1.5, and the walk ends
            // early.
            if (MoveTo(ai, dt, _point, 1.5f, true))
            {
                Reset();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Walks straight away from a threat, bent towards nearby allies when they lie roughly
        /// that way.
        /// </summary>
        public static Vector3 AwayFrom(Vector3 self, Vector3 threat, float distance,
            bool hasAllies, Vector3 allies)
        {
            Vector3 away = self - threat;
            away.y = 0f;
            // When standing on the threat, forward is used so the result is never zero.
            away = away.sqrMagnitude > 0.01f ? away.normalized : Vector3.forward;

            if (hasAllies)
            {
                // Allies at one's feet, or back towards the threat, must not pull the direction round.
                Vector3 toward = allies - self;
                toward.y = 0f;
                // Allies must be more than 2 units away flat, and their direction must not point
                // too far back towards the threat.
                if (toward.sqrMagnitude > 4f && Vector3.Dot(toward.normalized, away) > -0.3f)
                    away = (away + toward.normalized * 1.5f).normalized;
            }

            return self + away * distance;
        }
    }
}
