namespace PRIRONOR.Hud.Visual;

// Czysta reguła odświeżania pół-ciała: brak Unity, brak efektów ubocznych — wejście
// to stan zasobów, wyjście — stan paska. Priorytet MK przed Touki.
internal static class BodyBarRules
{
    internal const float FallbackMax = 100f;

    internal static BodyBarState Resolve(bool wearingMk, float mkCurrent, float mkMax,
        bool toukiAwakened, float toukiCurrent, float toukiMax, bool mantleActive)
    {
        if (wearingMk)
        {
            // Negative, zero or NaN max hides the bar instead of dividing by it.
            if (!(mkMax > 0f)) return default;
            return new BodyBarState(BodyBarKind.MkIntegrity, Clamp(mkCurrent, mkMax), mkMax, false);
        }

        if (!toukiAwakened) return default;

        // Touki falls back to max 100 when none is reported, so the bar still shows.
        float max = toukiMax > 0f ? toukiMax : FallbackMax;
        return new BodyBarState(BodyBarKind.Touki, Clamp(toukiCurrent, max), max, mantleActive);
    }

    private static float Clamp(float value, float max)
    {
        // NaN and negatives become 0; values above max clamp to max.
        if (float.IsNaN(value) || value < 0f) return 0f;
        return value > max ? max : value;
    }
}
