/*
 * Interface exposing three read-only floats: physical and elemental damage factors and a health
 * regeneration fraction.
 */
namespace PRIRONOR.ArmorMk.Public
{
    public interface IMkBodySupport
    {
        float PhysicalDamageFactor { get; }
        float ElementalDamageFactor { get; }
        float HealthRegenerationFraction { get; }
    }
}
