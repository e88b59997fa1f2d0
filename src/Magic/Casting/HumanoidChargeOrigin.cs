using UnityEngine;

namespace PRIRONOR.Magic.Casting;

// De dónde sale la carga de cualquier humanoide: delante de la cara, a su derecha.
internal static class HumanoidChargeOrigin
{
    static readonly int SolidMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");

    // Junto a la cara, pero sin meter la bola en un muro: si hay algo sólido delante, se queda antes de tocarlo.
    internal static Vector3 For(Character actor)
    {
        Transform t = actor.transform;
        // Start is 1.85 up and 0.7 to the right of the actor's root, roughly beside the face.
        Vector3 start = t.position + Vector3.up * 1.85f + t.right * 0.7f;

        // A hit at 1.0 places the charge 0.7 ahead; a hit closer than 0.3 keeps it at the start
        // point.
        return Physics.Raycast(start, t.forward, out var hit, 2f, SolidMask, QueryTriggerInteraction.Ignore)
            ? start + t.forward * Mathf.Max(0f, hit.distance - 0.3f)
            : start + t.forward * 1.8f;
    }
}
