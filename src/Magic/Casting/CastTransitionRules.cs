/*
 * Decision rules that a cast loop queries at each step: why a cast stops, what follows reciting or
 * charging, and whether a new cast may begin. They read spell flags and other rule classes but
 * keep no state of their own.
 */
using PRIRONOR.Magic.Definitions;
using PRIRONOR.Magic.Resources;

namespace PRIRONOR.Magic.Casting
{
    public static class CastTransitionRules
    {
        /// <summary>
        /// Precedence is death, then cancel, then lost control. Dead and cancelled together yields
        /// Dead.
        /// </summary>
        public static CastInterrupt Interrupt(bool alive, bool cancelPressed, bool lostControl) =>
            !alive ? CastInterrupt.Dead : cancelPressed ? CastInterrupt.Cancelled
            : lostControl ? CastInterrupt.Interrupted : CastInterrupt.None;

        public static ReciteRelease WhileReciting(MagicSpellDefinition spell, bool held,
            float elapsed, float target, bool silentEnabled, int schoolRank)
        {
            // Early release is checked first, so a fizzle wins over a silent fire.
            if (MagicProjectileRules.ReleasedEarly(spell, held, elapsed, target)) return ReciteRelease.Fizzle;
            // Silent fire requires a non-channel spell, the setting on, release within 0.3 seconds
            // and a school rank that allows it.
            return !MagicProjectileRules.RequiresChannel(spell) && silentEnabled && !held
                && elapsed <= 0.3f && MagicCastingParityRules.CanCastSilently(spell, schoolRank)
                ? ReciteRelease.SilentFire : ReciteRelease.Continue;
        }

        public static ReciteEnd AfterRecite(MagicSpellDefinition spell, bool held)
        {
            // Sustained spells sustain while held and fire once released.
            if (MagicCastingParityRules.IsSustained(spell)) return held ? ReciteEnd.Sustain : ReciteEnd.Fire;
            // Spells that neither charge nor channel fire at once and then wait for the button to
            // be let go.
            if (!spell.IsChargeable && !MagicProjectileRules.RequiresChannel(spell))
                return ReciteEnd.FireAndAwaitRelease;
            return ReciteEnd.Charge;
        }

        public static bool Charges(MagicSpellDefinition spell, bool held)
            => held && (spell.IsChargeable || MagicProjectileRules.RequiresChannel(spell));

        /// <summary>
        /// While held, waiting lasts only 0.25 seconds after charging starts, unless the spell is
        /// sustained.
        /// </summary>
        public static bool KeepsWaiting(MagicSpellDefinition spell, bool held, float sinceChargeStart)
            => held && (sinceChargeStart < 0.25f || spell.Sustained);

        /// Single-rank form of the school-aware cast gate, using the base mana cost.
        public static bool CanInitiateCast(MagicSpellDefinition spell,
            IManaResource mana, CastState castState, int playerMagicRank,
            bool isLearned, out string reasonKey) =>
            CanInitiateCast(spell, mana, castState, playerMagicRank, playerMagicRank,
                isLearned, out reasonKey);

        /// A negative `manaCost` falls back to the spell's base cost.
        public static bool CanInitiateCast(MagicSpellDefinition spell,
            IManaResource mana, CastState castState, int primarySchoolRank,
            int secondarySchoolRank, bool isLearned, out string reasonKey,
            float manaCost = -1f)
        {
            // Check order picks the reason key: learning (its rule sets the key itself), then
            // cooldown, then an active cast, then mana.
            if (!MagicLearningRules.CanCast(isLearned, primarySchoolRank,
                    secondarySchoolRank, spell, out reasonKey)) return false;
            if (castState.IsOnCooldown(spell.Id, out float rem, out float tot))
            {
                reasonKey = "magic_error_on_cooldown";
                return false;
            }
            if (castState.Phase != CastPhase.Idle)
            {
                reasonKey = "magic_error_already_casting";
                return false;
            }
            // Only negative costs fall back to the base cost, so an explicit 0 is checked as 0.
            if (!ManaRules.CanCast(mana.CurrentMana, manaCost >= 0f ? manaCost : spell.ManaCost))
            {
                reasonKey = "magic_error_low_mana";
                return false;
            }
            return true;
        }

        public static bool ShouldInterruptOnStagger(CastPhase phase)
        {
            // Idle and any other phase not listed here are unaffected by stagger.
            return phase == CastPhase.Charging || phase == CastPhase.Channeling || phase == CastPhase.Sustaining;
        }

        public static bool ShouldInterruptOnDeath(CastPhase phase)
        {
            // Every non-idle phase ends on death.
            return phase != CastPhase.Idle;
        }
    }
}
