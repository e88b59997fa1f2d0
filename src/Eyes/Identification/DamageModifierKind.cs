/*
 * Seven damage modifier kinds; Normal is zero, and VeryResistant and VeryWeak come last at 5 and
 * 6.
 */
namespace PRIRONOR.Eyes.Identification
{
    public enum DamageModifierKind
    {
        Normal,
        Resistant,
        Weak,
        Immune,
        Ignore,
        VeryResistant,
        VeryWeak
    }
}
