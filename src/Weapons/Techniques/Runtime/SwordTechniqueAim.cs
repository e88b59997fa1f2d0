/*
 * Aims techniques along the camera's view. A ray from the camera finds the nearest surface ahead
 * of the cast origin that is not the caster. The direction from the origin to that point is
 * returned, with its distance clamped to reach as focus. Without a camera, the fallback direction
 * and full reach are returned.
 */
using UnityEngine;

namespace PRIRONOR.Weapons.Techniques.Runtime
{
    /// <summary>
    ///     Shared aim resolution: she aims with the camera, so techniques target where she's
    ///     looking — bounded by how far the technique reaches — instead of snapping to a world mob.
    /// </summary>
    internal static class SwordTechniqueAim
    {
        /// <summary>
        /// Shared hit buffer; it is replaced by a larger one whenever a cast fills it, so it cannot
        /// be readonly.
        /// </summary>
        private static RaycastHit[] Hits = new RaycastHit[64];

        private static readonly int Mask = LayerMask.GetMask(
            "Default", "static_solid", "terrain", "piece", "character",
            "character_net", "character_ghost", "character_noenv", "hitbox");

        /// <summary>Unit direction along the camera towards the world point under her crosshair.</summary>
        internal static Vector3 Resolve(Player player, Vector3 origin, Vector3 fallback, float reach,
                                        out float focus)
        {
            Transform cam = GameCamera.instance != null ? GameCamera.instance.transform : null;
            if (cam == null)
            {
                focus = reach;
                return fallback.normalized;
            }

            // The ray starts at the camera, so the camera-to-origin distance is added: a camera 4
            // units behind the origin with reach 10 casts 14 units.
            var maxDist = reach + Vector3.Distance(cam.position, origin);
            var target = cam.position + cam.forward * maxDist;
            var count = Physics.RaycastNonAlloc(cam.position, cam.forward, Hits, maxDist, Mask,
                                                QueryTriggerInteraction.Ignore);
            // A full buffer may have dropped hits, so it doubles and recasts until at least one
            // slot stays free.
            while (count == Hits.Length)
            {
                Hits = new RaycastHit[Hits.Length * 2];
                count = Physics.RaycastNonAlloc(cam.position, cam.forward, Hits, maxDist, Mask,
                                                QueryTriggerInteraction.Ignore);
            }

            var best = float.MaxValue;
            for (var i = 0; i < count; i++)
            {
                var hit = Hits[i];
                // The caster's own colliders would block the view ray, so they are skipped.
                if (hit.collider.GetComponentInParent<Player>() == player)
                {
                    continue;
                }

                // Hits less than 0.1 ahead of the origin along the view, such as things between
                // the camera and the caster, are ignored; among the rest the nearest wins.
                if (hit.distance >= best || Vector3.Dot(hit.point - origin, cam.forward) <= 0.1f)
                {
                    continue;
                }

                best = hit.distance;
                target = hit.point;
            }

            var to = target - origin;
            // Focus stays within 0.1 and reach even when the ray end lies farther from the origin
            // than reach.
            focus = Mathf.Clamp(to.magnitude, 0.1f, reach);
            // When nothing is chosen, the target is the ray's end point; a near-zero offset falls
            // back to the given direction.
            return to.sqrMagnitude > 0.0001f ? to.normalized : fallback.normalized;
        }
    }
}
