/*
 * Covers the bow side of the slot provider: display state for instant bow arts and execution of
 * every bow art. TryGetInstantBowState claims volley, retreat, fletching, focus and eagle; the
 * core state lookup builds the preparable piercing, god, bind and rain states itself.
 * ExecuteBowArt dispatches by id and maps each failure to a key of the form bow_<art>_<suffix>. It
 * shows that key through Notice and returns it in a failed result. A null result tells the caller
 * the id is not a bow id, so other families can be tried.
 */
using PRIRONOR.Foundation.Public.Actions;
using PRIRONOR.Weapons.Axes;
using PRIRONOR.Weapons.Bow;
using PRIRONOR.Weapons.Runtime;

namespace PRIRONOR.Weapons.Kernel
{
    internal sealed partial class SwordActionProvider
    {
        /// <summary>
        /// Returns false with an empty state for any other id, so the core lookup moves on to its
        /// next check.
        /// </summary>
        private static bool TryGetInstantBowState(SwordPlayerSession session, string actionId,
            out ActionSlotState state)
        {
            if (actionId == "bow_volley")
            {
                // Expire runs before reading the state so that finished volley preparation is not
                // shown as equipped.
                session.BowVolley.Expire();
                // Volley passes its own Ready and live charges, with the total fixed at 18
                // seconds.
                state = new ActionSlotState(-1, actionId, session.BowVolley.Ready,
                        session.BowVolley.Cooldown, 18f,
                        session.BowVolley.Charges, session.BowVolley.Maximum)
                    .AsEquipped(session.BowVolley.Prepared);
                return true;
            }

            if (actionId == "bow_retreat")
            {
                var availability = session.BowRetreat.Availability;
                float cooldown = availability == BowRetreatAvailability.Cooldown
                    ? session.BowRetreat.CooldownRemaining
                    : 0f;
                // Retreat gets the same cooldown masking as the preparable arts, but it is never
                // shown as equipped.
                state = new ActionSlotState(-1, actionId, availability == BowRetreatAvailability.Ready,
                    cooldown, (float)session.BowRetreat.CooldownTotal, 1, 1);
                return true;
            }

            // Fletching reports no charges and shows a channel phase with progress while it is
            // channeling.
            if (actionId == "bow_fletching")
            {
                // Fletching passes zero charges and maximum; progress is passed even when the
                // phase is None.
                state = new ActionSlotState(-1, actionId, session.BowFletching.Ready,
                    session.BowFletching.Remaining, session.BowFletching.CooldownTotal, 0, 0,
                    session.BowFletching.IsChanneling ? ActionCastPhase.Channeling : ActionCastPhase.None,
                    session.BowFletching.Progress);
                return true;
            }

            // Focus and eagle reuse the BowRetreatAvailability values for their comparisons.
            if (actionId == "bow_focus")
            {
                var availability = session.BowFocus.Availability;
                float cooldown = availability == BowRetreatAvailability.Cooldown
                    ? session.BowFocus.CooldownRemaining
                    : 0f;
                state = new ActionSlotState(-1, actionId, availability == BowRetreatAvailability.Ready,
                    cooldown, (float)session.BowFocus.CooldownTotal, 1, 1);
                return true;
            }

            if (actionId == "bow_eagle")
            {
                var availability = session.BowEagle.Availability;
                float cooldown = availability == BowRetreatAvailability.Cooldown
                    ? session.BowEagle.CooldownRemaining
                    : 0f;
                state = new ActionSlotState(-1, actionId, availability == BowRetreatAvailability.Ready,
                    cooldown, (float)session.BowEagle.CooldownTotal, 1, 1);
                return true;
            }

            // Reached only for ids this helper does not claim.
            state = ActionSlotState.Empty(-1);
            return false;
        }

        /// <summary>
        /// Returns null for ids that are not bow ids. Volley toggles without a notice on failure.
        /// </summary>
        private ActionInvocationResult? ExecuteBowArt(SwordPlayerSession session, string actionId)
        {
            var player = session.Player;
            // Volley uses Toggle, so the same press that prepares it also clears it.
            if (actionId == "bow_volley")
                return session.BowVolley.Toggle()
                    ? ActionInvocationResult.Succeeded()
                    : ActionInvocationResult.Failed("tech_unavailable");
            if (actionId == "bow_fletching")
            {
                // The runtime supplies the failure key itself, so it is passed through unchanged
                // to the notice and the result.
                if (session.BowFletching.TryExecute(out var Reason))
                    return ActionInvocationResult.Succeeded();
                Notice(player, Reason);
                return ActionInvocationResult.Failed(Reason);
            }

            if (actionId == "bow_retreat")
            {
                if (!session.BowRetreat.TryExecute(out var availability))
                {
                    // Maps the availability to a key; for example, Cooldown gives
                    // "bow_retreat_cooldown", and any value not named here, such as an invalid
                    // state, falls to "bow_retreat_unavailable".
                    var reason = availability == BowRetreatAvailability.InsufficientStamina
                        ? "bow_retreat_stamina"
                        : availability == BowRetreatAvailability.Cooldown
                            ? "bow_retreat_cooldown"
                            : availability == BowRetreatAvailability.NotLearned
                                ? "bow_retreat_locked"
                                : "bow_retreat_unavailable";
                    Notice(player, reason);
                    return ActionInvocationResult.Failed(reason);
                }

                return ActionInvocationResult.Succeeded();
            }

            if (actionId == "bow_focus")
            {
                // Focus and eagle use the same mapping over BowRetreatAvailability, each with its
                // own key prefix.
                if (!session.BowFocus.TryExecute(out var availability))
                {
                    var reason = availability == BowRetreatAvailability.InsufficientStamina
                        ? "bow_focus_stamina"
                        : availability == BowRetreatAvailability.Cooldown
                            ? "bow_focus_cooldown"
                            : availability == BowRetreatAvailability.NotLearned
                                ? "bow_focus_locked"
                                : "bow_focus_unavailable";
                    Notice(player, reason);
                    return ActionInvocationResult.Failed(reason);
                }

                return ActionInvocationResult.Succeeded();
            }

            if (actionId == "bow_eagle")
            {
                if (!session.BowEagle.TryExecute(out var availability))
                {
                    var reason = availability == BowRetreatAvailability.InsufficientStamina
                        ? "bow_eagle_stamina"
                        : availability == BowRetreatAvailability.Cooldown
                            ? "bow_eagle_cooldown"
                            : availability == BowRetreatAvailability.NotLearned
                                ? "bow_eagle_locked"
                                : "bow_eagle_unavailable";
                    Notice(player, reason);
                    return ActionInvocationResult.Failed(reason);
                }

                return ActionInvocationResult.Succeeded();
            }

            if (actionId == "bow_piercing")
            {
                // A press on an already prepared piercing cancels it and still reports success.
                if (session.BowPiercing.IsPrepared)
                {
                    session.BowPiercing.CancelPreparation();
                    return ActionInvocationResult.Succeeded();
                }

                // Piercing, god, bind and rain are mutually exclusive: preparing one cancels the
                // other three first. A second press on a prepared one cancels it.
                session.BowBind.CancelPreparation();
                session.BowRain.CancelPreparation();
                session.BowGod.CancelPreparation();
                // The other three preparations are already cancelled when TryPrepare runs, so a
                // failed attempt leaves no bow art prepared.
                if (!session.BowPiercing.TryPrepare(out var availability))
                {
                    // AlreadyPrepared is tested first, then stamina, cooldown and rank; anything
                    // else reports unavailable.
                    var reason = availability == BowPiercingAvailability.AlreadyPrepared
                        ? "bow_piercing_prepared"
                        : availability == BowPiercingAvailability.InsufficientStamina
                            ? "bow_piercing_stamina"
                            : availability == BowPiercingAvailability.Cooldown
                                ? "bow_piercing_cooldown"
                                : availability == BowPiercingAvailability.NotLearned
                                    ? "bow_piercing_locked"
                                    : "bow_piercing_unavailable";
                    Notice(player, reason);
                    return ActionInvocationResult.Failed(reason);
                }

                return ActionInvocationResult.Succeeded();
            }

            if (actionId == "bow_god")
            {
                if (session.BowGod.IsPrepared)
                {
                    session.BowGod.CancelPreparation();
                    return ActionInvocationResult.Succeeded();
                }

                // Cancels the three other preparable arts so that at most one stays prepared.
                session.BowPiercing.CancelPreparation();
                session.BowBind.CancelPreparation();
                session.BowRain.CancelPreparation();
                if (!session.BowGod.TryPrepare(out var availability))
                {
                    var reason = availability == BowGodAvailability.AlreadyPrepared
                        ? "bow_god_prepared"
                        : availability == BowGodAvailability.InsufficientStamina
                            ? "bow_god_stamina"
                            : availability == BowGodAvailability.Cooldown
                                ? "bow_god_cooldown"
                                : availability == BowGodAvailability.NotLearned
                                    ? "bow_god_locked"
                                    : "bow_god_unavailable";
                    Notice(player, reason);
                    return ActionInvocationResult.Failed(reason);
                }

                return ActionInvocationResult.Succeeded();
            }

            if (actionId == "bow_bind")
            {
                if (session.BowBind.IsPrepared)
                {
                    session.BowBind.CancelPreparation();
                    return ActionInvocationResult.Succeeded();
                }

                // Same exclusivity for bind: the other three are cleared first.
                session.BowPiercing.CancelPreparation();
                session.BowGod.CancelPreparation();
                session.BowRain.CancelPreparation();
                if (!session.BowBind.TryPrepare(out var availability))
                {
                    var reason = availability == BowBindAvailability.AlreadyPrepared
                        ? "bow_bind_prepared"
                        : availability == BowBindAvailability.InsufficientStamina
                            ? "bow_bind_stamina"
                            : availability == BowBindAvailability.Cooldown
                                ? "bow_bind_cooldown"
                                : availability == BowBindAvailability.NotLearned
                                    ? "bow_bind_locked"
                                    : "bow_bind_unavailable";
                    Notice(player, reason);
                    return ActionInvocationResult.Failed(reason);
                }

                return ActionInvocationResult.Succeeded();
            }

            if (actionId == "bow_rain")
            {
                if (session.BowRain.IsPrepared)
                {
                    session.BowRain.CancelPreparation();
                    return ActionInvocationResult.Succeeded();
                }

                // Same exclusivity for rain before it tries to prepare.
                session.BowPiercing.CancelPreparation();
                session.BowGod.CancelPreparation();
                session.BowBind.CancelPreparation();
                if (!session.BowRain.TryPrepare(out var availability))
                {
                    var reason = availability == BowRainAvailability.AlreadyPrepared
                        ? "bow_rain_prepared"
                        : availability == BowRainAvailability.InsufficientStamina
                            ? "bow_rain_stamina"
                            : availability == BowRainAvailability.Cooldown
                                ? "bow_rain_cooldown"
                                : availability == BowRainAvailability.NotLearned
                                    ? "bow_rain_locked"
                                    : "bow_rain_unavailable";
                    Notice(player, reason);
                    return ActionInvocationResult.Failed(reason);
                }

                return ActionInvocationResult.Succeeded();
            }

            // default of the nullable result is null, which marks the id as not a bow id.
            return default;
        }
    }
}
