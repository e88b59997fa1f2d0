/*
 * Action registry contract: register a provider for a disposable handle, reach the pack
 * coordinator, read active slot state and invoke slots.
 */
namespace PRIRONOR.Foundation.Public.Actions
{
    public interface IActionRegistry
    {
        IActionRegistration Register(IActionProvider provider);
        IActionPackCoordinator Packs { get; }
        bool TryGetActiveSlotState(int slotIndex, out ActionSlotState state);
        ActionInvocationResult InvokeSlot(int slotIndex, long playerId, bool altHeld);
        /// <summary>
        /// This overload adds an explicit invocation source, which the other overload does not
        /// take.
        /// </summary>
        ActionInvocationResult InvokeSlot(int slotIndex, long playerId, bool altHeld, ActionInvocationSource source);
    }
}
