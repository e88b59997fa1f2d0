namespace PRIRONOR.Visuals;

using UnityEngine;

/// <summary>Shared transparent purple air arcs for gravity and earth effects.</summary>
internal static class GravityAirFronts
{
    internal static readonly Color Purple = new(0.70f, 0.26f, 1.00f, 0.85f);

    /// <summary>A radial front that travels outward or collapses inward.</summary>
    internal static void Radial(Vector3 center, float radius, bool inward, Color tint)
    {
        // Eight arcs spaced 45 degrees apart cover the whole circle.
        for (int i = 0; i < 8; i++)
        {
            var dir = Quaternion.AngleAxis(i * 45f, Vector3.up) * Vector3.forward;
            // Inward fronts start on the rim and aim at the centre; outward fronts start at the
            // centre. Length is never below 1.
            AirWarp.Burst(center + Vector3.up * 0.55f + (inward ? dir * radius : Vector3.zero),
                inward ? -dir : dir, Mathf.Max(1f, radius * 0.75f), 0.30f, 48f, 0.75f, tint, false);
        }
    }

    /// <summary>Downward gravity fronts from the caster toward both sides of the site.</summary>
    internal static void Downward(Vector3 center, float radius)
    {
        for (int side = 0; side < 2; side++)
        for (int i = 0; i < 8; i++)
        {
            // Pi/4 steps give eight points per ring; the two rings sit at 40 and 80 percent of the
            // radius.
            float angle = i * Mathf.PI * 0.25f;
            float distance = radius * (side == 0 ? 0.4f : 0.8f);
            var origin = new Vector3(Mathf.Cos(angle) * distance, 2.8f, Mathf.Sin(angle) * distance);
            AirWarp.Burst(center + origin, Vector3.down, 2.6f, 0.7f, 48f, 0.75f, Purple, true);
        }
    }
}
