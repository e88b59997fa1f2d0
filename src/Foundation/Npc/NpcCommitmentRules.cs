/*
 * Turns a minimum commitment into an end time and decides whether a candidate intent may replace
 * the current one.
 */
using PRIRONOR.Foundation.Public.Npc;

namespace PRIRONOR.Foundation.Npc
{
    // While an intent is committed, only a higher-ranked intent may take over.
    internal static class NpcCommitmentRules
    {
        internal static float CommittedUntil(float now, float minSeconds)
        {
            // Invalid or non-positive minimums yield 0, which Locked reads as unlocked; now 100
            // with a minimum of 3 gives 103.
            if (float.IsNaN(minSeconds) || float.IsInfinity(minSeconds) || minSeconds <= 0f) return 0f;
            return now + minSeconds;
        }

        internal static bool Locked(float now, float committedUntil) =>
            committedUntil > 0f && now < committedUntil;

        internal static bool MayTakeOver(NpcIntentKind candidate, NpcIntentKind current, bool locked) =>
            !locked || candidate > current;
    }
}
