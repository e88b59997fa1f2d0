/*
 * Loot policy contract: map a character and level to an int level, and resolve a loot context.
 */
namespace PRIRONOR.Foundation.Public.Loot
{
    public interface ICreatureLootPolicy
    {
        int NativeLevel(Character character, int level);

        bool Resolve(CreatureLootContext context);
    }
}
