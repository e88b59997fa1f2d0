/*
 * Contract returning a character's personal name.
 */
namespace PRIRONOR.Foundation.Public.Npc
{
    public interface ICompanionPersonalNames
    {
        string PersonalName(Character character);
    }
}
