/*
 * Combat policy contract deciding whether a target may be engaged.
 */
namespace PRIRONOR.Foundation.Public.Npc
{
    public interface ICompanionCombatPolicy
    {
        bool CanEngage(Character target);
    }
}
