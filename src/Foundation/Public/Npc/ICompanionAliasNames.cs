/*
 * Alias naming contract combining a character with a personal name string.
 */
namespace PRIRONOR.Foundation.Public.Npc
{
    public interface ICompanionAliasNames
    {
        string WithAlias(Character character, string personalName);
    }
}
