namespace PRIRONOR.Foundation.Public.Npc
{
    /// <summary>
    /// The judgments behind unblocked pursuit, kept free of Unity so they are decided once and tested.
    /// Progress is the one honest measure: an NPC that closed no distance over a stretch is stuck.
    /// </summary>
    public static class NpcPursuitRules
    {
        public const float ProgressStep = 0.5f;
        public const int SteerAfter = 2;
        public const int JumpAfter = 3;
        public const int GiveUpAfter = 9;
        public const float SteerSeconds = 1.5f;
        public const float JumpCooldown = 1.6f;
        public const float IgnoreSeconds = 12f;

        /// <summary>
        /// The steer duration is also added to reach as slack. For example, with a reach of 2, a
        /// target 3.4 away counts as in reach if it is under 2.2 up or down.
        /// </summary>
        public static bool InReach(float flatDistance, float heightDifference, float reach)
            => flatDistance <= reach + SteerSeconds && System.Math.Abs(heightDifference) < 2.2f;

        /// <summary>
        /// Only a gain of more than half a unit beats the best distance. For example, a best of 10
        /// needs under 9.5 to count.
        /// </summary>
        public static int NextStuck(int stuck, float best, float distance)
            => best < 0f || distance < best - ProgressStep ? 0 : stuck + 1;

        public static float NextBest(float best, float distance)
            => best < 0f || distance < best - ProgressStep ? distance : best;
    }
}
