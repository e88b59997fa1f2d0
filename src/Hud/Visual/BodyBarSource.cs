/*
 * Flattens the optional Touki and MK resources into plain values and hands them to
 * BodyBarRules.Resolve, which picks the bar to show.
 */
using PRIRONOR.Foundation.Public.Armor;
using PRIRONOR.Foundation.Public.Resources;

namespace PRIRONOR.Hud.Visual;

// Adapter odczytujący zasoby dla paska pół-ciała.
internal static class BodyBarSource
{
    internal static BodyBarState Read(IToukiResource? touki, IMkResource? mk)
    {
        // A null resource counts as not worn or not awakened, and its amounts become zero.
        bool wearingMk = mk != null && mk.IsWearingArmor;
        return BodyBarRules.Resolve(
            wearingMk, wearingMk ? mk!.IntegrityCurrent : 0f, wearingMk ? mk!.IntegrityMax : 0f,
            touki != null && touki.IsAwakened, touki?.CurrentCharge ?? 0f, touki?.MaxCharge ?? 0f,
            touki != null && touki.IsMantleActive);
    }
}
