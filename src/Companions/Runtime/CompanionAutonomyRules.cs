/*
 * Decides whether a companion runs daily life: always without an external brain, otherwise only
 * when content delegates life and there is a leader.
 */
namespace PRIRONOR.Companions.Runtime
{
    internal static class CompanionAutonomyRules
    {
        internal static bool UsesDailyLife(bool externalBrain, bool contentDelegatesLife, bool hasLeader)
            => !externalBrain || (contentDelegatesLife && hasLeader);
    }
}
