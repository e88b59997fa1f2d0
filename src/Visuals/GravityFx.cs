/*
 * Composes AirWarpFx bursts into gravity-style patterns around a point. Radial fires eight
 * horizontal bursts in a caller-given tint, and Downward fires sixteen vertical ones in Purple.
 */
using UnityEngine;

namespace PRIRONOR.Visuals
{
    /// <summary>Shared palette. Callers own rocks, targets, ground, and state.</summary>
    internal static class GravityFx
    {
        internal static readonly Color Purple = new Color(0.7f, 0.26f, 1f, 0.85f);

        internal static void Radial(Vector3 center, float radius, bool inward, Color tint)
        {
            // Eight radial bodies, not an antialiased silhouette.
            for (int i = 0; i < 8; i++)
            {
                // Eight spokes at 45° steps. Inward bursts start on the rim and point back at the
                // center; outward ones start at the center. Range is radius * 0.75 floored at 1,
                // so radius 4 gives 3.
                Vector3 side = Quaternion.AngleAxis(i * 45f, Vector3.up) * Vector3.forward;
                AirWarpFx.Burst(center + Vector3.up * 0.55f + (inward ? side * radius : Vector3.zero),
                    inward ? -side : side, Mathf.Max(1f, radius * 0.75f), 0.30f, 48f, 0.75f,
                    new Color?(tint));
            }
        }

        internal static void Downward(Vector3 center, float radius)
        {
            // Two blended rings, not individual meteor effects.
            for (int ring = 0; ring < 2; ring++)
                for (int i = 0; i < 8; i++)
                {
                    float angle = i * Mathf.PI * 0.25f;
                    float range = radius * (ring == 0 ? 0.4f : 0.8f);
                    Vector3 offset = new Vector3(Mathf.Cos(angle) * range, 2.8f, Mathf.Sin(angle) * range);
                    // pitch true keeps Vector3.down; without it, Flat would drop y and the burst
                    // would face world forward. The rings sit at 0.4 and 0.8 of radius, 2.8 above
                    // the center.
                    AirWarpFx.Burst(center + offset, Vector3.down, 2.6f, 0.70f, 48f, 0.75f,
                        new Color?(Purple), true);
                }
        }
    }
}
