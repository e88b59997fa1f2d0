/*
 * Five guide orders; Go is value zero and the default.
 */
namespace PRIRONOR.Companions.Travel
{
    public enum GuideOrder
    {
        Go,
        Wait,
        Return,
        Farewell,
        Identified
    }
}
