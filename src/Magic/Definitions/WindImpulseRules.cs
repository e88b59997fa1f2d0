/*
 * Holds the gate that decides whether a character may start a wind impulse, and the constant
 * ranges, timings and payloads of wind spells. Payload amounts are fractions of MagicPowerRules
 * base values at fixed ranks. Electric chain falloff comes from a private scale table that is read
 * only through ElectricChainHops and ElectricChainScale.
 */
using System;

namespace PRIRONOR.Magic.Definitions
{
    public static class WindImpulseRules
    {
        /// <summary>Only an unhindered character may start the impulse.</summary>
        public static bool CanStart(bool attached, bool swimming, bool encumbered,
            bool staggering, bool dodging, bool paralyzed) {
            // Any single true condition blocks the start; all six must be false.
            return !attached && !swimming && !encumbered && !staggering && !dodging && !paralyzed;
        }
    }

    /// <summary>Wind-school spell constants and payloads.</summary>
    public static class WindSpellRules
    {
        public const float GustRange = 7f;
        public const float GustConeCos = .5f;
        public const float GustLiftForward = 9f;
        public const float GustLiftUp = 13f;
        public const float BladeRange = 15f;
        public const float BladeWidth = 1.2f;
        public const float StepsSeconds = 10f;
        public const float StepBackAhead = 1.5f;
        public const float StepBackRadius = 3f;
        public const float StepBackImpulse = 34f;
        public const float StepBackLift = 8f;
        public const float ElectricRange = 30f;
        public const float ElectricCatchRadius = 3f;
        public const float ElectricHop = 8f;
        public const float ElectricMissArea = 2.5f;
        public const float ElectricParalysisTouch = 1.5f;
        public const float ElectricChainPush = 5f;
        public const float ElectricChainStagger = 1.2f;
        public const float ThunderRange = 60f;
        public const float ThunderArea = 2.5f;
        public const float ThunderStaggerInterval = 1.5f;
        public const float ThunderChainStagger = 1.5f;
        public const int ThunderChainHops = 2;
        public const float TornadoAim = 25f;
        public const float TornadoSeconds = 8f;
        public const float TornadoInterval = .5f;
        public const float TornadoSpeed = 1.5f;
        public const float TornadoRadius = 6f;
        public const float TornadoPull = 4f;
        public const float TornadoLift = 5f;
        public const float CurtainBreakSeconds = 10f;
        public const float CurtainBreakInterval = .2f;
        public const float CurtainBreakRadius = 4f;
        public const float CurtainSeconds = 30f;
        public const float CurtainPulse = .25f;
        public const float ClearSkySeconds = 180f;
        public const float StormWeatherSeconds = 30f;
        public const float StormInterval = .5f;
        public const float StormBaseSeconds = 4f;
        public const float StormRadius = 20f;
        public const float StormMissSpread = 15f;
        public const float StormStrikeArea = 4f;
        public const float HurricaneSeconds = 20f;
        public const float HurricaneInterval = 1f;
        public const float HurricaneRadius = 18f;
        public const float HurricaneTreeInterval = 5f;
        public const float HurricaneTreeDamage = 400f;

        /// <summary>
        /// The hop count follows the length of the scale table, which is three for the values
        /// shown.
        /// </summary>
        public static int ElectricChainHops { get { return ElectricChain.Length; } }
        public static float ElectricChainScale(int hop) {
            // Out-of-range hops return 0 instead of throwing: hop 0 gives .7, hop 2 gives .35 and
            // hop 3 gives 0.
            return hop < 0 || hop >= ElectricChain.Length ? 0f : ElectricChain[hop];
        }

        /// <summary>
        /// 8 s divided into .5 s intervals gives 16 pulses; rounding absorbs float error from the
        /// division.
        /// </summary>
        public static int TornadoPulses { get { return (int)Math.Round(TornadoSeconds / TornadoInterval); } }

        /// <summary>
        /// Each payload fills the same eight constructor slots, and its amounts are fractions of a
        /// rank's base; Gust takes 30% of the rank-0 base.
        /// </summary>
        public static readonly SpellAreaPayload Gust = new SpellAreaPayload(
            MagicPowerRules.Base(0) * .3f, 0f, 0f, 0f, 150f, 2f, 0f, 0f);
        public static readonly SpellAreaPayload Blade = new SpellAreaPayload(
            0f, MagicPowerRules.Base(1), 0f, 0f, 0f, 1f, 0f, 0f);
        public static readonly SpellAreaPayload StepBack = new SpellAreaPayload(
            MagicPowerRules.Base(2) * .4f, 0f, 0f, 0f, 60f, 3f, 0f, 0f);
        public static readonly SpellAreaPayload Electric = new SpellAreaPayload(
            0f, 0f, 0f, MagicPowerRules.Base(2) * .5f, 10f, 1.5f, 0f, 0f);
        /// <summary>
        /// Declared after Electric but read only inside methods, so the order of static field
        /// initialization does not affect it.
        /// </summary>
        private static readonly float[] ElectricChain = {.7f, .5f, .35f};
        public static readonly SpellAreaPayload Thunder = new SpellAreaPayload(
            0f, 0f, 0f, MagicPowerRules.Base(4), 0f, 2f, 0f, 0f);
        /// <summary>
        /// Tornado and Hurricane both take .1 and .08 of their rank's base in two separate slots,
        /// at ranks 3 and 6 respectively.
        /// </summary>
        public static readonly SpellAreaPayload Tornado = new SpellAreaPayload(
            MagicPowerRules.Base(3) * .1f, MagicPowerRules.Base(3) * .08f, 0f, 0f, 15f, 1.2f, 0f, 0f);
        public static readonly SpellAreaPayload Storm = new SpellAreaPayload(
            0f, 0f, 0f, MagicPowerRules.Base(5) * .6f, 25f, 2f, 0f, 0f);
        public static readonly SpellAreaPayload Hurricane = new SpellAreaPayload(
            MagicPowerRules.Base(6) * .1f, MagicPowerRules.Base(6) * .08f, 0f, 0f, 200f, 3f, 0f, 0f);
    }
}
