namespace PRIRONOR.Villages.Villagers
{
    /// <summary>
    /// A hand may leave their hearth, never abandon it.
    /// </summary>
    internal static class VillagerSafetyRules
    {
        internal const float MaxHomeDistance = 60f;
        // Minimum gap between threat-to-hearth and self-to-hearth before the hand hides.
        internal const float ThreatMargin = 3f;
        internal const float Arrived = 2.5f;

        internal static bool ShouldHide(float selfToHome, float threatToHome)
        {
            // A negative distance, or one past 60 m, never hides the hand.
            return selfToHome >= 0f
                && selfToHome <= MaxHomeDistance
                && threatToHome > selfToHome + ThreatMargin;
        }
    }
}
