/*
 * Magic progression enums: learning sources, blockers, study phases and trials.
 */
namespace PRIRONOR.Magic.Definitions
{
    public enum MagicLearningSource
    {
        Runestone,
        MagicScroll,
        GravityScroll,
        Fusion
    }

    /// <summary>
    /// None is 0, so a default blocker reads as None.
    /// </summary>
    public enum MagicProgressionBlocker
    {
        None,
        Practice,
        Defeats,
        BossMilestone,
        ManaReserve,
        MaximumSchoolRank,
        Trial
    }

    public enum MagicStudyPhase
    {
        Observe,
        Experiment,
        Theorize,
        Done
    }

    public enum MagicTrial
    {
        None,
        Troll,
        Seeker,
        Boss
    }
}
