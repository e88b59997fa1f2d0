using PRIRONOR.Magic.Execution.Vfx;
using UnityEngine;

namespace PRIRONOR.Magic.Presentation.Water;

/// <summary>Authored Magic visuals for the ice subsystem while keeping gameplay in Magic.Execution.Water.</summary>
internal static class IcePrisonView
{
    internal static void Show(Character target, float duration)
    {
        // Skipped for missing or dead targets, on headless instances, and when custom effects are
        // off; gameplay does not depend on this view.
        if (target == null || target.IsDead() || ElementalVfxRpc.Headless ||
            !MagicVfxSettings.CustomEffects) return;
        // Reuse the mature IceBody material, shell and fracture language for ICE effects.
        IceBodyVisual.Show(target, duration, true);
    }
}
