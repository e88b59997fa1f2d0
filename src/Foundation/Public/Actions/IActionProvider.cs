/*
 * Action provider contract: id and priority, loadouts and the active loadout id, descriptors, slot
 * and action state lookups, and invocation returning a result.
 */
using System.Collections.Generic;
using PRIRONOR.Foundation.Public.Npc;
using UnityEngine;

namespace PRIRONOR.Foundation.Public.Actions
{
    public interface IActionProvider
    {
        string ProviderId { get; }
        int Priority { get; }
        IReadOnlyList<ActionLoadoutDescriptor> GetLoadouts();
        string GetActiveLoadoutId();
        IReadOnlyList<ActionDescriptor> GetDescriptors();
        /// <summary>
        /// Slot state is looked up by index and action state by id, and both lookups return the
        /// same ActionSlotState type.
        /// </summary>
        bool TryGetSlotState(int slotIndex, out ActionSlotState state);
        bool TryGetActionState(string actionId, out ActionSlotState state);
        ActionInvocationResult Invoke(ActionInvocation invocation);
    }
}
