/*
 * Construction provider contract with two calls on the same inputs: TryPreparePlacement returns a
 * plan through an out parameter, TryQueuePlacement hands its result to a callback, and both give a
 * refusal reason as an out string.
 */
using System;

namespace PRIRONOR.Foundation.Public.Construction
{
    public interface IWorldConstructionProvider
    {
        bool TryPreparePlacement(
            BlueprintDefinition blueprint,
            UnityEngine.Vector3 origin,
            float yaw,
            ConstructionPlacementOptions options,
            out ConstructionPlan plan,
            out string reason);
        bool TryQueuePlacement(
            BlueprintDefinition blueprint,
            UnityEngine.Vector3 origin,
            float yaw,
            ConstructionPlacementOptions options,
            Action<ConstructionPlacementResult> completed,
            out string reason);
    }
}
