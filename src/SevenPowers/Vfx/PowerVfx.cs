/*
 * Exposes one static call per effect kind. Each call packs its arguments into a shared shape of
 * kind, two points, rotation, one number and seconds, which PowerVfxRpc sends. Draw maps that
 * shape back to pooled primitives. The meaning of x depends on the kind: radius for circles and
 * waves, width for lines and speed for bullets. Draw shows nothing for the pool-based kinds when
 * no PowerFxPool instance exists.
 */
using UnityEngine;

namespace PRIRONOR.SevenPowers.Vfx
{
    /// <summary>
    /// Public entry point for power visuals, drawn with pooled Unity primitives.
    /// </summary>
    public static class PowerVfx
    {
        /// <summary>
        /// Red marks circles and lines, Gold and Blue mark waves, recitals and the gate fallback,
        /// and Stone marks bullets.
        /// </summary>
        public static readonly Color Red = new Color(1f, 0.15f, 0.08f, 0.55f);
        public static readonly Color Gold = new Color(1f, 0.8f, 0.25f, 0.6f);
        public static readonly Color Blue = new Color(0.35f, 0.65f, 1f, 0.55f);
        public static readonly Color Stone = new Color(0.55f, 0.45f, 0.35f, 0.95f);

        // Every effect is drawn locally by its caller and broadcast to the other peers.

        public static void Circle(Vector3 center, float radius, float seconds)
        { PowerVfxRpc.Send(PowerVfxKind.Circle, center, Vector3.zero, Quaternion.identity, radius, seconds); }

        public static void Line(Vector3 from, Vector3 to, float width, float seconds)
        { PowerVfxRpc.Send(PowerVfxKind.Line, from, to, Quaternion.identity, width, seconds); }

        /// <summary>
        /// Waves always last 0.45 s; callers cannot choose a duration.
        /// </summary>
        public static void Wave(Vector3 center, float radius, bool golden)
        { PowerVfxRpc.Send(golden ? PowerVfxKind.GoldWave : PowerVfxKind.BlueWave, center, Vector3.zero, Quaternion.identity, radius, 0.45f); }

        /// <summary>
        /// Draw ignores seconds for bullets, because the pool derives their duration from distance
        /// and speed.
        /// </summary>
        public static void Bullet(Vector3 from, Vector3 to, float speed)
        { PowerVfxRpc.Send(PowerVfxKind.Bullet, from, to, Quaternion.identity, speed, 0f); }

        public static void Trail(Vector3 from, Vector3 to)
        { PowerVfxRpc.Send(PowerVfxKind.Trail, from, to, Quaternion.identity, 0f, 0f); }

        public static void Recite(Vector3 feet, Vector3 hand, float seconds)
        { PowerVfxRpc.Send(PowerVfxKind.Recite, feet, hand, Quaternion.identity, 0f, seconds); }

        public static void Gate(Vector3 position, Quaternion rotation, float seconds)
        { PowerVfxRpc.Send(PowerVfxKind.Gate, position, Vector3.zero, rotation, 0f, seconds); }

        /// <summary>Draws an effect locally, for the sender and for packets that arrived.</summary>
        internal static void Draw(PowerVfxKind kind, Vector3 a, Vector3 b, Quaternion rotation, float x, float seconds)
        {
            var pool = PowerFxPool.Instance;
            switch (kind)
            {
                case PowerVfxKind.Circle:
                    // Unity's cylinder is one unit across, so scaling by x * 2 gives radius x; the
                    // small lift keeps the disc just above the point it marks.
                    pool?.Flash(PrimitiveType.Cylinder, a + Vector3.up * 0.05f, Quaternion.identity, new Vector3(x * 2f, 0.04f, x * 2f), Red, seconds);
                    break;
                case PowerVfxKind.Line:
                {
                    // Only the horizontal span counts. A line shorter than 0.1 m is skipped, which
                    // also keeps LookRotation from getting a zero vector.
                    var direction = b - a; direction.y = 0f; if (direction.sqrMagnitude < 0.01f) break;
                    // A unit cube is centred between the ends and stretched to the span's length.
                    // From 0 to 18 m with width 2.5, it becomes a 2.5 by 18 strip.
                    pool?.Flash(PrimitiveType.Cube, (a + b) * 0.5f + Vector3.up * 0.05f, Quaternion.LookRotation(direction.normalized, Vector3.up),
                        new Vector3(x, 0.04f, direction.magnitude), Red, seconds);
                    break;
                }
                case PowerVfxKind.GoldWave:
                case PowerVfxKind.BlueWave: pool?.Wave(a, x, kind == PowerVfxKind.GoldWave ? Gold : Blue, seconds); break;
                case PowerVfxKind.Bullet: pool?.Bullet(a, b, x, 0.45f, Stone); break;
                case PowerVfxKind.Trail:
                    if (pool == null) break;
                    // Five spheres sit at 0, 1/4, 1/2, 3/4 and all the way along, lasting 0.25 to
                    // 0.45 s, so the far end lingers longest.
                    for (int i = 0; i <= 4; i++)
                        pool.Flash(PrimitiveType.Sphere, Vector3.Lerp(a, b, i / 4f) + Vector3.up, Quaternion.identity, Vector3.one * 0.6f, Blue, 0.25f + i * 0.05f);
                    break;
                case PowerVfxKind.Recite:
                    if (pool == null) break;
                    pool.Flash(PrimitiveType.Cylinder, a + Vector3.up * 0.06f, Quaternion.identity, new Vector3(3f, 0.03f, 3f), Gold, seconds);
                    pool.Flash(PrimitiveType.Cylinder, a + Vector3.up * 0.08f, Quaternion.identity, new Vector3(2f, 0.03f, 2f), Blue, seconds);
                    pool.Wave(b, 0.35f, Gold, seconds);
                    break;
                case PowerVfxKind.Gate:
                    if (DragonGateVisual.Show(a, rotation, seconds)) break;
                    // Fallback if the embedded model is missing: a flat gold pad.
                    pool?.Flash(PrimitiveType.Cylinder, a, rotation * Quaternion.Euler(90f, 0f, 0f), new Vector3(2.2f, 0.03f, 2.2f), Gold, seconds);
                    break;
            }
        }
    }
}
