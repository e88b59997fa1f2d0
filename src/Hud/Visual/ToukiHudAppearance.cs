using PRIRONOR.Foundation.Public.Icons;
using PRIRONOR.Foundation.Public.Resources;
using UnityEngine;

namespace PRIRONOR.Hud.Visual;

// Picks the bar art, tint and technique icons for the touki resource.
internal static class ToukiHudAppearance
{
    // Tint used for the bar colour once the touki is mastered.
    private static readonly Color NativeMasteredTint = new Color(0.85f, 0.85f, 0.85f);

    // Loads the bar art ahead of first use.
    internal static void Preload()
    {
        // The results are discarded; the calls only warm whatever loading HudSprites.Bar does.
        HudSprites.Bar("touki_mastered");
        HudSprites.Bar("mk_integrity");
    }

    // The configured normal colour, or the mastered tint once mastered.
    internal static Color BarColor(IToukiResource resource, Color normal)
    {
        return Mastered(resource) ? NativeMasteredTint : normal;
    }

    // Mastered touki gets its own bar art; otherwise the generic toki bar.
    internal static void UpdateBar(IToukiResource resource, ResourceBarView bar)
    {
        if (bar == null)
        {
            return;
        }

        bool mastered = Mastered(resource);
        // The tint is white because the art carries the colour; BarColor() is only for uses
        // without art.
        bar.SetAppearance(mastered ? "touki_mastered" : "toki",
                          Color.white);
        // A zero or negative MaxCharge is shown against 100, not 1 as Set() would use.
        bar.Set(resource.CurrentCharge, resource.MaxCharge > 0f ? resource.MaxCharge : 100f);
    }

    internal static bool Mastered(IToukiResource resource)
    {
        // A resource that doesn't implement IToukiAppearance always counts as not mastered.
        return resource is IToukiAppearance appearance && appearance.IsMastered;
    }

    // The two technique icons the resource declares; null unless mastered.
    internal static Sprite Step(IToukiResource resource)
    {
        // Same rule as Mastered(), so icons only appear when the bar shows mastered art.
        if (!(resource is IToukiAppearance appearance) || !appearance.IsMastered)
        {
            return null;
        }
        return IconService.GetActionSprite(appearance.StepIconId);
    }

    internal static Sprite Mantle(IToukiResource resource)
    {
        if (!(resource is IToukiAppearance appearance) || !appearance.IsMastered)
        {
            return null;
        }
        return IconService.GetActionSprite(appearance.MantleIconId);
    }
}
