/*
 * Decides whether a slot input runs a registered action or is left to the game. Each failed check
 * returns PassThrough, so InvokeSlot is reached only when the UI is not blocking, the slot is in
 * range, the skill rule allows it and the registry reports the slot as non-empty.
 */
using System;

using UnityEngine;
namespace PRIRONOR.Foundation.Actions
{
    public sealed class ActionInputRouter
    {
        private readonly PRIRONOR.Foundation.Public.Actions.IActionRegistry _registry;

        public ActionInputRouter(PRIRONOR.Foundation.Public.Actions.IActionRegistry registry)
        {
            _registry = registry ?? throw new ArgumentNullException(nameof(registry));
        }

        public PRIRONOR.Foundation.Public.Actions.ActionInvocationResult RouteSlot(
            int slotIndex, bool altHeld, long playerId, bool hasActivePresenter,
            bool skillsWithAltConfig, bool isBlockedByUi)
        {
            // UI blocking is checked first, so no rule or registry lookup runs while the interface
            // owns input.
            if (isBlockedByUi)
                return PRIRONOR.Foundation.Public.Actions.ActionInvocationResult.PassThrough();

            // The slot index is checked against a count of 8 before the registry is asked about
            // it.
            if (!ActionSelectionRules.IsSlotInRange(slotIndex, 8))
                return PRIRONOR.Foundation.Public.Actions.ActionInvocationResult.PassThrough();

            if (!ActionSelectionRules.ShouldUseSkill(altHeld, hasActivePresenter, skillsWithAltConfig))
                return PRIRONOR.Foundation.Public.Actions.ActionInvocationResult.PassThrough();

            if (!_registry.TryGetActiveSlotState(slotIndex, out var slotState)
                || slotState.IsEmpty)
                return PRIRONOR.Foundation.Public.Actions.ActionInvocationResult.PassThrough();

            return _registry.InvokeSlot(slotIndex, playerId, altHeld);
        }
    }
}
