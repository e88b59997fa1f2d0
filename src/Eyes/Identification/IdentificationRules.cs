/*
 * Range, timing and damage-modifier display helpers for identification. Convert turns the game's
 * integer modifier into DamageModifierKind, IsSignificantModifier drops the neutral kinds, and
 * ModifierSymbol gives each remaining kind a short marker.
 */
using System;

namespace PRIRONOR.Eyes.Identification
{
    public static class IdentificationRules
    {
        public const float BaseScanDistance = 60f;
        public const float FarSightMultiplier = 3f;
        public const float FocusDelaySeconds = 0.3f;
        public const float FadeDuration = 0.2f;

        /// <summary>
        /// 60 m normally, 3 * 60 = 180 m while far sight is active.
        /// </summary>
        public static float CalculateScanDistance(bool isFarSightActive)
        {
            return BaseScanDistance * (isFarSightActive ? FarSightMultiplier : 1f);
        }

        public static string ModifierSymbol(DamageModifierKind mod)
        {
            // "++" and "+" mark weakness, "-" and "--" resistance, "0" immunity; any other kind,
            // including Normal and Ignore, gives an empty string.
            switch (mod)
            {
                case DamageModifierKind.VeryWeak: return "++";
                case DamageModifierKind.Weak: return "+";
                case DamageModifierKind.Resistant: return "-";
                case DamageModifierKind.VeryResistant: return "--";
                case DamageModifierKind.Immune: return "0";
                default: return "";
            }
        }

        public static bool IsSignificantModifier(DamageModifierKind mod)
        {
            return mod != DamageModifierKind.Normal && mod != DamageModifierKind.Ignore;
        }

        public static DamageModifierKind Convert(int modValue)
        {
            // A plain cast with no range check; the value passes through unchanged.
            return (DamageModifierKind)modValue;
        }
    }
}
