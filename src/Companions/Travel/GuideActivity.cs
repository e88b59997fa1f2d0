/*
 * Twelve guide activity states; Gathering comes first, so any unset GuideActivity reads as
 * Gathering.
 */
namespace PRIRONOR.Companions.Travel
{
    public enum GuideActivity
    {
        Gathering,
        Moving,
        WaitingForParty,
        Regrouping,
        Searching,
        AtTarget,
        Holding,
        Returning,
        Finished,
        Suspended,
        WaitingForBoat,
        Free
    }
}
