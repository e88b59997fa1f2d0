/*
 * Pure hunger math on a 0–1 scale, plus a meat count capped at three.
 */
namespace PRIRONOR.Companions.Life
{
    // Reglas puras del hambre y la carne de cada compañero.
    internal static class HungerRules
    {
        internal const float Start = 0.2f;
        internal const float Hungry = 0.6f;
        internal const float Satisfied = 0.3f;
        internal const float RisePerSecond = 1f / 1200f;
        // Pegando sube mucho más rápido.
        internal const float RiseInCombatPerSecond = 1f / 400f;
        internal const int MaxMeat = 3;
        internal const float MealHeal = 0.3f;

        internal static float Rise(float hunger, bool inCombat, float seconds)
        {
            // NaN hunger resets to Start; zero or negative time leaves hunger unchanged but
            // clamped.
            if (seconds <= 0f || float.IsNaN(hunger)) return Clamp01(float.IsNaN(hunger) ? Start : hunger);
            return Clamp01(hunger + (inCombat ? RiseInCombatPerSecond : RisePerSecond) * seconds);
        }

        internal static bool IsHungry(bool wasHungry, float hunger)
        {
            // Hysteresis: hunger starts at 0.6 and lasts until it falls below 0.3, so 0.45 keeps a
            // hungry companion hungry but does not make a satisfied one hungry.
            return wasHungry ? hunger >= Satisfied : hunger >= Hungry;
        }

        internal static bool CanHunt(bool hungry, int meat, bool groupResting)
        {
            return hungry && meat < MaxMeat && !groupResting;
        }

        internal static int AddMeat(int meat)
        {
            int v = meat < 0 ? 0 : meat;
            // Negative counts are treated as 0, and the count never passes MaxMeat.
            return v >= MaxMeat ? MaxMeat : v + 1;
        }

        internal static float Clamp01(float v)
        {
            return v < 0f ? 0f : (v > 1f ? 1f : v);
        }
    }
}
