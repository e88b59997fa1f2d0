/*
 * Turns expedition outcomes, guide availability and phases into localized text for the player. An
 * empty string means there is nothing to show, which is what the success cases return.
 */
using PRIRONOR.Guild.Expeditions;
using PRIRONOR.Guild.Expeditions.Runtime;
using PRIRONOR.Guild.Localization;
using PRIRONOR.Guild.Public.Expeditions;

namespace PRIRONOR.Guild.Expeditions.Runtime
{
    /// One human explanation for every authoritative refusal, so a stale click can
    /// never silently vanish while the player's own board still redraws normally.
    internal static class ExpeditionText
    {
        internal static string Outcome(ExpeditionOutcome outcome)
        {
            switch (outcome)
            {
                case ExpeditionOutcome.Applied:
                // Both success cases yield no text, matching OnReply, which never shows feedback
                // for them.
                case ExpeditionOutcome.Duplicate: return string.Empty;
                case ExpeditionOutcome.StaleRevision: return Tr.Get("guild_expedition_stale");
                case ExpeditionOutcome.NotAuthorized: return Tr.Get("guild_expedition_not_yours");
                case ExpeditionOutcome.NotPaid: return Tr.Get("guild_expedition_not_paid");
                case ExpeditionOutcome.GuideUnavailable: return Tr.Get("guild_expedition_no_guides");
                case ExpeditionOutcome.Busy: return Tr.Get("guild_expedition_company_busy");
                case ExpeditionOutcome.PlaceRejected: return Tr.Get("guild_scout_all_known");
                case ExpeditionOutcome.NoGuideInformation: return Tr.Get("guild_expedition_no_route");
                // Any outcome not listed here, including new enum values, gets the generic refusal
                // text.
                default: return Tr.Get("guild_expedition_refused");
            }
        }

        internal static string Availability(ExpeditionGuideAvailability availability)
        {
            switch (availability)
            {
                case ExpeditionGuideAvailability.Ready: return string.Empty;
                case ExpeditionGuideAvailability.Busy: return Tr.Get("guild_expedition_company_busy");
                case ExpeditionGuideAvailability.NoCompany: return Tr.Get("guild_expedition_no_company");
                // Any availability other than the three listed reads as no guides.
                default: return Tr.Get("guild_expedition_no_guides");
            }
        }

        internal static string Phase(ExpeditionPhase phase)
        {
            // The key uses the phase's numeric value, for example a phase with value 2 looks up
            // "guild_expedition_phase_2", so renumbering the enum changes which texts are shown.
            return Tr.Get("guild_expedition_phase_" + ((int)phase).ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
    }
}
