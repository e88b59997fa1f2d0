namespace PRIRONOR.Magic.Definitions
{
    // Fire spells may melt snow only inside their visible area, then clear the remaining standing layer.
    public static class FireSnowRules
    {
        public static bool Inside(float horizontalSquared, float vertical, float radius)
        {
            // A spherical test; a non-positive or non-finite radius never melts anything.
            return !float.IsNaN(radius) && !float.IsInfinity(radius) && radius > 0 &&
                horizontalSquared + vertical * vertical <= radius * radius;
        }
        /// <summary>
        /// Clearing goes on until a full clear is reached and no depth remains.
        /// </summary>
        public static bool NeedsClearing(float cleared, float depth) { return cleared < 1f || depth > 0; }
    }
}
