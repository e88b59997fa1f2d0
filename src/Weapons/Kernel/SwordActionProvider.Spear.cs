/*
 * Answers slot-state queries and carries out activations for the spear arts of one player session.
 * TryGetSpearProjectionState turns the session's teleport or projection state into an
 * ActionSlotState, and returns false for an id that is neither. ExecuteSpearArt checks the action
 * id against each spear art in turn and returns null for an id it does not handle, so a caller can
 * try other handlers. Failures carry a reason string. For teleport, a direct lunge press, vault,
 * guard and dragon, the same string is first shown to the player through Notice.
 */
using PRIRONOR.Foundation.Public.Actions;
using PRIRONOR.Weapons.Spears;

namespace PRIRONOR.Weapons.Kernel
{
    internal sealed partial class SwordActionProvider
    {
        /// <summary>
        /// Expire is called first so that an elapsed teleport window is cleared before its state is
        /// read. Teleport shows one charge at most and a total cooldown of 20 seconds.
        /// </summary>
        private static bool TryGetSpearProjectionState(SwordPlayerSession session, string id,
            out ActionSlotState state)
        {
            // Teleport is handled apart from projections: its availability, cooldown and charges
            // come from session.SpearTeleport rather than from a per-kind lookup.
            if (id == "spear_teleport")
            {
                session.SpearTeleport.Expire();
                // The slot counts as equipped exactly while the teleport is Active. That flag is
                // read after Expire, so a window that has just elapsed already shows as
                // unequipped.
                state = new ActionSlotState(-1, id, session.SpearTeleport.Available,
                        session.SpearTeleport.Cooldown, SpearTeleportRules.Cooldown,
                        session.SpearTeleport.Charges,
                        1)
                    .AsEquipped(session.SpearTeleport.Active);
                return true;
            }

            int kind = Spears.SpearProjectionRules.Kind(id);
            // state is set to Empty before the kind check because an out parameter must be
            // assigned on every return path. A negative kind means the id is no spear projection,
            // and false lets the caller look elsewhere.
            state = ActionSlotState.Empty(-1);
            if (kind < 0) return false;
            // Projections show charges only while prepared and zero otherwise, with a fixed total
            // cooldown of 18 seconds.
            bool Prepared = session.SpearProjection.PreparedId == id;
            state = new ActionSlotState(-1, id,
                    Prepared || session.SpearProjection.Ready(kind),
                    session.SpearProjection.Cooldown(kind), SpearProjectionRules.Cooldown, Prepared
                        ? session.SpearProjection.Charges
                        : 0, Prepared ? session.SpearProjection.Maximum : 0)
                .AsEquipped(Prepared);
            return true;
        }

        private ActionInvocationResult? ExecuteSpearArt(SwordPlayerSession session, string actionId)
        {
            var player = session.Player;
            if (actionId == "spear_teleport")
            {
                // Execute reports only success or failure, so every teleport refusal gets the
                // single reason spear_teleport_unavailable.
                if (session.SpearTeleport.Execute())
                    return ActionInvocationResult.Succeeded();
                Notice(player, "spear_teleport_unavailable");
                return ActionInvocationResult.Failed("spear_teleport_unavailable");
            }

            // Projection toggles fail silently, with no notice, unlike most other arts.
            if (SpearProjectionRules.Kind(actionId) >= 0)
                return session.SpearProjection.Toggle(actionId)
                    ? ActionInvocationResult.Succeeded()
                    : ActionInvocationResult.Failed("tech_unavailable");
            // When the lunge is a prepared attack that is firing, it is re-prepared and swung
            // straight away. If the swing fails, preparation is cancelled so no stale lunge is
            // left armed.
            if (actionId == "spear_lunge" && session.PreparedWeaponAttacks.IsPrepared(actionId))
            {
                // The refusal reason from TryPrepare is discarded here, so this path always fails
                // with tech_unavailable and sends no notice. The direct press below, by contrast,
                // names the reason to the player.
                if (!session.SpearLunge.TryPrepare(out _))
                    return ActionInvocationResult.Failed("tech_unavailable");
                if (session.SpearLunge.OnSwing())
                    return ActionInvocationResult.Succeeded();
                session.SpearLunge.CancelPreparation();
                return ActionInvocationResult.Failed("tech_unavailable");
            }

            if (actionId == "spear_lunge")
            {
                // Outside the prepared-attack path, pressing lunge again while it is prepared
                // cancels it.
                if (session.SpearLunge.IsPrepared)
                {
                    session.SpearLunge.CancelPreparation();
                    return ActionInvocationResult.Succeeded();
                }

                // This availability value reports why preparing failed; unlike in the
                // prepared-attack branch above, it is kept and turned into a specific reason.
                if (!session.SpearLunge.TryPrepare(out var availability))
                {
                    // Maps the three known refusals to their own reasons and any other value to
                    // spear_lunge_unavailable. For example, Cooldown gives spear_lunge_cooldown,
                    // which is both shown and returned.
                    var reason = availability == SpearLungeAvailability.InsufficientStamina
                        ? "spear_lunge_stamina"
                        : availability == SpearLungeAvailability.Cooldown
                            ? "spear_lunge_cooldown"
                            : availability == SpearLungeAvailability.NotLearned
                                ? "spear_lunge_locked"
                                : "spear_lunge_unavailable";
                    Notice(player, reason);
                    return ActionInvocationResult.Failed(reason);
                }

                // Success here means only that the lunge was prepared; no swing is started on this
                // path.
                return ActionInvocationResult.Succeeded();
            }

            if (actionId == "spear_vault")
            {
                // Vault, guard and dragon act at once through TryExecute with no prepare step, and
                // they map their availability to reasons in the same shape as the lunge.
                if (!session.SpearVault.TryExecute(out var availability))
                {
                    var reason = availability == SpearVaultAvailability.InsufficientStamina
                        ? "spear_vault_stamina"
                        : availability == SpearVaultAvailability.Cooldown
                            ? "spear_vault_cooldown"
                            : availability == SpearVaultAvailability.NotLearned
                                ? "spear_vault_locked"
                                : "spear_vault_unavailable";
                    Notice(player, reason);
                    return ActionInvocationResult.Failed(reason);
                }

                return ActionInvocationResult.Succeeded();
            }

            if (actionId == "spear_guard")
            {
                if (!session.SpearGuard.TryExecute(out var availability))
                {
                    var reason = availability == SpearGuardAvailability.InsufficientStamina
                        ? "spear_guard_stamina"
                        : availability == SpearGuardAvailability.Cooldown
                            ? "spear_guard_cooldown"
                            : availability == SpearGuardAvailability.NotLearned
                                ? "spear_guard_locked"
                                : "spear_guard_unavailable";
                    Notice(player, reason);
                    return ActionInvocationResult.Failed(reason);
                }

                return ActionInvocationResult.Succeeded();
            }

            if (actionId == "spear_dragon")
            {
                if (!session.SpearDragon.TryExecute(out var availability))
                {
                    var reason = availability == SpearDragonAvailability.InsufficientStamina
                        ? "spear_dragon_stamina"
                        : availability == SpearDragonAvailability.Cooldown
                            ? "spear_dragon_cooldown"
                            : availability == SpearDragonAvailability.NotLearned
                                ? "spear_dragon_locked"
                                : "spear_dragon_unavailable";
                    Notice(player, reason);
                    return ActionInvocationResult.Failed(reason);
                }

                return ActionInvocationResult.Succeeded();
            }

            // null tells the caller that the id belongs to no spear art. That differs from a
            // Failed result, which means a known art could not run.
            return default;
        }
    }
}
