/*
 * Two public travel facts; BackHome is value zero and the default.
 */
namespace PRIRONOR.Companions.Public.Travel
{
    public enum CompanionTravelFact
    {
        BackHome,
        GuideDied
    }
}
