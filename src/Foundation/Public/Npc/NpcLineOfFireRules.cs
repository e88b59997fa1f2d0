namespace PRIRONOR.Foundation.Public.Npc
{
    /// <summary>
    /// Whether a sphere around a point crosses the straight segment between a shooter and someone
    /// standing behind the point. Kept free of Unity's types so the geometry is decided once and
    /// proven in a test.
    /// </summary>
    public static class NpcLineOfFireRules
    {
        /// <summary>
        /// Half a fighter's frame from shoulder to shoulder. An ally beyond this is beside the line
        /// of fire rather than in it.
        /// </summary>
        public const double AllyRadius = 0.7;

        /// <summary>
        /// Whether the point (px, py, pz) lies within <paramref name="radius"/> of the segment from
        /// (ax, ay, az) to (bx, by, bz). A point close to either end of the segment blocks nothing.
        /// </summary>
        public static bool Blocks(double ax, double ay, double az, double bx, double by, double bz,
            double px, double py, double pz, double radius)
        {
            double dx = bx - ax, dy = by - ay, dz = bz - az;
            double length = dx * dx + dy * dy + dz * dz;
            // A degenerate segment, where shooter and target coincide, blocks nothing.
            if (length < 1e-6) return false;

            // t is the projection onto the segment; 0 is the shooter and 1 is the target.
            double t = ((px - ax) * dx + (py - ay) * dy + (pz - az) * dz) / length;
            // The outer 5% at each end is excluded, so allies touching the shooter or the target
            // do not count.
            if (t <= 0.05 || t >= 0.95) return false;

            double qx = ax + dx * t - px, qy = ay + dy * t - py, qz = az + dz * t - pz;
            // Squared distances are compared, which avoids a square root.
            return qx * qx + qy * qy + qz * qz < radius * radius;
        }
    }
}
