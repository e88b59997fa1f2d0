/*
 * Priority constants for reticle bar reports: Spell is 10, Weapon 20.
 */
namespace PRIRONOR.Foundation.Public.Presentation
{
    public static class ReticleBarPriority
    {
        public const int Spell = 10;
        public const int Weapon = 20;
    }
}
