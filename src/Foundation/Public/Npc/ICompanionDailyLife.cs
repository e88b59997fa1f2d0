/*
 * Contract exposing whether companion daily life is used.
 */
namespace PRIRONOR.Foundation.Public.Npc
{
    public interface ICompanionDailyLife
    {
        bool UsesCompanionDailyLife { get; }
    }
}
