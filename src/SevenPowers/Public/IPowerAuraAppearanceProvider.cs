using UnityEngine;

namespace PRIRONOR.SevenPowers.Public
{
    /// <summary>
    /// Compatibility seam for a tournament power's temporary outer appearance.
    /// The capability may decorate its own coexisting aura representation only;
    /// state, duration, permissions and friend policy remain owned by Power Aura.
    /// </summary>
    public interface IPowerAuraAppearanceProvider
    {
        /// <summary>
        /// Appearance is cosmetic only; the provider must not change aura state or duration.
        /// </summary>
        void Configure(Character actor, Color tint, float appearance);
    }
}
