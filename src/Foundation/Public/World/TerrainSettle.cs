/*
 * Public entry points for flattening terrain under a floor or location; they pass requests to
 * TerrainFoundationService and TerrainFoundationPatch with a default blend of 4. Settle logs a
 * warning rather than returning the failure.
 */
using UnityEngine;
using PRIRONOR.Foundation.World;

namespace PRIRONOR.Foundation.Public.World;

public static class TerrainSettle
{
    const float Blend = 4f;

    public static void Settle(Vector3 floor, float radius)
    {
        if (!TrySettle(floor, radius))
            UnityEngine.Debug.LogWarning(
                "[PRIRONOR.Foundation] Terrain foundation deferred: unloaded or invalid site at " + floor);
    }

    public static bool TrySettle(Vector3 floor, float radius, bool paved = false, float blend = Blend)
        => TerrainFoundationService.Place(floor, radius, blend, paved);

    public static void AddLocationFoundation(Transform parent, float radius, float blend = Blend)
        => TerrainFoundationPatch.AddModifiers(parent, radius, blend, false);
}
