/*
 * Combat number kinds start at 1000, and Critical through Frost follow as 1001 to 1006.
 */
namespace PRIRONOR.Foundation.Public.Combat
{
    public enum CombatNumberKind
    {
        Normal = 1000,
        Critical,
        Bleeding,
        BloodBurst,
        Poison,
        Fire,
        Frost
    }
}
