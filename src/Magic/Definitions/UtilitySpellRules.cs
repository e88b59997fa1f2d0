using System;

namespace PRIRONOR.Magic.Definitions
{
    /// <summary>Pure utility spell contracts.</summary>
    public static class UtilitySpellRules
    {
        /// <summary>Lua: (clamp(rank,0,6) - required); never below zero.</summary>
        public static int ExtraRanks(int rank, int required) {
            // Rank is clamped to 0..6 before subtracting. For example, rank 9 with 4 required
            // gives 2.
            return Math.Max(0, Math.Max(0, Math.Min(6, rank)) - required);
        }

        /// <summary>
        /// Conservative active-session step. Finite dt, mana ≥ 0, and rate ≥ 0 required;
        /// mana is enforced before elapsed time. Rate 0 consumes only elapsed time.
        /// </summary>
        public static float ActiveStep(float dt, float remaining, float mana, float rate) {
            // Any invalid input yields 0, so neither time nor mana advances.
            if (!Finite(dt) || !Finite(remaining) || !Finite(mana) || !Finite(rate) || dt <= 0f || mana < 0f || rate < 0f) return 0f;
            var step = Math.Min(dt, Math.Max(0f, remaining));
            // Mana caps time at what it can pay for. For example, dt 0.5 with mana 2 at rate 8
            // gives 0.25.
            return rate <= 0f ? step : Math.Min(step, mana / rate);
        }

        public static bool Finite(float n) { return !float.IsNaN(n) && !float.IsInfinity(n); }

        /// <summary>Upkeep rates of the session spells; zero for all others.</summary>
        public static float Upkeep(string id) {
            // A new case here also becomes a session, a persistent cooldown and a selected spell.
            switch (id) {
                case "antorcha_viva": return .6f;
                case "mover_objeto": return 4f;
                case "vinculo_vital": return 1.5f;
                case "transfusion": return 8f;
                case "hada_sanadora": return 1.2f;
                default: return 0f;
            }
        }

        /// <summary>Sessions, Fertility, and Chronosphere use the persistent cooldown.</summary>
        public static bool PersistentCooldown(string id) { return IsSession(id) || id == "fertilidad" || id == "chronosphere"; }
        /// <summary>
        /// A spell is a session exactly when its upkeep is nonzero.
        /// </summary>
        public static bool IsSession(string id) { return Upkeep(id) > 0f; }
        public static bool IsSelectedSpell(string id) { return IsSession(id) || id == "repulsion" || id == "fertilidad"; }
    }
}
