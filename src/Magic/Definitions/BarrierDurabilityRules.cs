/*
 * Scales a barrier's base life by a power factor and splits incoming damage into the amount a
 * barrier stops and the amount it reflects. Non-finite or non-positive power leaves the life
 * unscaled. Reflected returns a fixed share of the stopped amount.
 */
namespace PRIRONOR.Magic.Definitions
{
    internal static class BarrierDurabilityRules
    {
        internal const float BlockFraction = 1f;
        internal const float ReflectReturn = 0.30f;
        internal const float ArrowLife = 200f;
        internal const float SacredLife = 400f;
        internal const float ReflectLife = 600f;
        internal const float FortressLife = 1500f;

        internal static float Life(float baseLife, float power)
            => float.IsNaN(power) || float.IsInfinity(power) || power <= 0f ? baseLife : baseLife * power;

        internal static float Stopped(float damage, float fraction, float life)
        {
            if (!PositiveFinite(damage) || !PositiveFinite(fraction) || !PositiveFinite(life)) return 0f;
            // A fraction above 1 is clamped: damage 50, fraction 1.5 and life 20 request 50, which
            // is then capped to 20.
            float requested = damage * (fraction > 1f ? 1f : fraction);
            return requested >= life ? life : requested;
        }

        internal static float Reflected(float stopped) => !PositiveFinite(stopped) ? 0f : stopped * ReflectReturn;

        private static bool PositiveFinite(float value) => value > 0f && !float.IsNaN(value) && !float.IsInfinity(value);
    }
}
