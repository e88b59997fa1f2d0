namespace PRIRONOR.Foundation.Public.Npc
{
    /// <summary>
    /// Judgements on danger to the body itself, kept free of Unity so they are decided once and
    /// proven in a test.
    /// </summary>
    public static class NpcSurvivalRules
    {
        public const float ProjectileLookAhead = 0.75f;
        public const float ProjectileMinSpeed = 6f;

        /// <summary>
        /// How close a shaft's course has to come to the body to count as one to turn away from.
        /// </summary>
        public const float ProjectileMissRadius = 1.4f;

        // Striking a body three times inside a few seconds is being beaten, not trading blows.
        public const float PunishWindow = 3f;
        /// <summary>
        /// With the window of 3, the third hit in a chain where each gap is 3 seconds or less means
        /// the body is punished.
        /// </summary>
        public const int PunishHits = 3;

        /// <summary>
        /// Whether a shot is on a course to reach it, and which way off that course to commit to.
        /// The shaft is judged by its closest approach within the next
        /// <see cref="ProjectileLookAhead"/> seconds. A shaft the body is already past is not one
        /// to brace against, nor one travelling too slowly to matter.
        /// </summary>
        public static bool ProjectileThreat(float rx, float rz, float vx, float vz, out float side)
        {
            side = 0f;
            float speedSquared = vx * vx + vz * vz;
            // Speed is compared squared; the cutoff is a flat speed of 6.
            if (speedSquared < ProjectileMinSpeed * ProjectileMinSpeed) return false;

            // Where along its flight the shaft comes closest to where the body is standing: the
            // body sits at relative position (rx, rz) and the shaft moves by velocity over t.
            float t = -(rx * vx + rz * vz) / speedSquared;
            // If t is zero or less the shaft is moving away. The look-ahead limit ignores distant
            // approaches.
            if (t <= 0f || t > ProjectileLookAhead) return false;

            float nx = rx + vx * t, nz = rz + vz * t;
            // nx and nz give the offset at closest approach; anything beyond 1.4 counts as a miss.
            if (nx * nx + nz * nz > ProjectileMissRadius * ProjectileMissRadius) return false;

            // The side of the flight the body is on, from the cross product of velocity and offset.
            float cross = vx * rz - vz * rx;
            // A cross product of exactly zero, meaning dead on course, picks side +1.
            side = cross >= 0f ? 1f : -1f;
            return true;
        }

        /// <summary>
        /// Whether a body should now be pulling back: it starts below <c>leaveAt</c> and stays
        /// until its health has recovered past <c>returnAt</c>. <c>leaveAt</c> is zero when
        /// retreat is not asked for at all.
        /// </summary>
        public static bool Retreating(bool retreating, float healthFraction, float leaveAt, float returnAt)
        {
            if (leaveAt <= 0f) return false;
            // Hysteresis: with a leave point of 0.3 and a return point of 0.6, the body leaves
            // below 30% health and returns only above 60%.
            return retreating ? healthFraction < returnAt : healthFraction < leaveAt;
        }

        /// <summary>Whether a target has come close enough to be stepped away from, for a body that
        /// does not close with anything.</summary>
        public static bool TooClose(float distance, float safeDistance)
        {
            // A safe distance of zero or less disables the check.
            return safeDistance > 0f && distance < safeDistance;
        }

        public static int NextPunish(int hits, float lastHitAt, float now, bool struckBack)
        {
            if (struckBack) return 0;
            // A gap longer than the window restarts the count at 1, not 0, because this hit still
            // counts.
            return now - lastHitAt > PunishWindow ? 1 : hits + 1;
        }

        public static bool Punished(int hits) => hits >= PunishHits;
    }
}
