/*
 * Rules for the supersonic flight technique: choosing a path shape, fading its trace, checking the
 * focus distance, scaling range, and sampling points along a path. Whip maps normalized time t in
 * [0, 1] to an offset in a forward/side/up frame, so callers sample it repeatedly to draw or move
 * along a path.
 */
using System;

namespace PRIRONOR.Weapons.Techniques.Rules
{
    /// <summary>
    /// Offset along the caster's forward, sideways and upward axes, as produced by Whip.
    /// </summary>
    internal readonly struct SupersonicPoint
    {
        internal readonly float Forward;
        internal readonly float Side;
        internal readonly float Up;
        internal SupersonicPoint(float forward, float side, float up)
        {
            Forward = forward; Side = side; Up = up;
        }
    }

    internal static class SupersonicRules
    {
        internal const int Points = 72;
        internal const float Speed = 65f;
        internal const float TraceHold = .45f;
        internal const float TraceFade = 1.05f;
        internal const float Fade = 1.5f;
        internal static readonly int[] Shapes = { 0, 1, 2, 3, 4, 5 };
        private static readonly int[] SingleShapes = { 0, 1 };
        private static readonly int[] ComboShapes = { 4, 5 };

        internal static bool ValidShape(int shape)
        {
            return shape >= 0 && shape < Shapes.Length;
        }
        /// <summary>
        /// The last step of a combo with more than one level always uses shape 2; an opening attack
        /// (chain 0) picks 0 or 1, later steps pick 4 or 5. Masking the sign bit keeps the index
        /// non-negative: variation −3 becomes 2147483645, an odd number, so chain 1 picks shape 5.
        /// </summary>
        internal static int AttackShape(int chain, int levels, int variation)
        {
            if (levels > 1 && chain >= levels - 1) return 2;
            int[] choices = chain > 0 ? ComboShapes : SingleShapes;
            return choices[(variation & 0x7fffffff) % choices.Length];
        }
        internal static float TraceAlpha(float secondsAfterFlight)
        {
            if (float.IsNaN(secondsAfterFlight)) return 0f;
            // The trace stays fully opaque for TraceHold seconds, then fades with a smoothstep
            // over TraceFade: at 0.975 s, t = .525 / 1.05 = .5 and the alpha is .5.
            float t = Math.Max(0f, Math.Min(1f, (secondsAfterFlight - TraceHold) /
                                                 TraceFade));
            return 1f - t * t * (3f - 2f * t);
        }
        internal static bool ValidFocus(float focus, float range)
        {
            // Focus must be finite, positive, and no farther than the 80% of range that Whip
            // travels, with a tiny tolerance for rounding.
            return !float.IsNaN(focus) && !float.IsInfinity(focus) && focus > 0f &&
                   focus <= range * .8f + .001f;
        }
        internal static SupersonicPoint Whip(float range, float focus, int shape, float t)
        {
            // Out-of-range t and focus are clamped here, so Whip accepts values that ValidFocus
            // would reject.
            t = Math.Max(0f, Math.Min(1f, t));
            float arc = range * .8f;
            focus = Math.Max(.1f, Math.Min(arc, focus));
            float travel = arc * t;
            // Shape 3 ignores focus and sweeps a 250-degree circular arc of radius .42 × range,
            // curving to the negative side.
            if (shape == 3)
            {
                float angle = t * 250f * 3.1415927f / 180f;
                float radius = range * .42f;
                return new SupersonicPoint(radius * (1f - (float)Math.Cos(angle)),
                                           -radius * (float)Math.Sin(angle), 0f);
            }
            float sign = shape == 0 || shape == 4 ? 1f : -1f;
            float amplitude = Math.Min(range * .13f, focus * .35f);
            if (shape == 2)
            {
                // Shape 2 flies straight to the focus point and then loops upward in the
                // forward/up plane. With too little room past focus it stays straight.
                if (travel <= focus || arc - focus < .1f)
                    return new SupersonicPoint(travel, 0f, 0f);
                float loop = (travel - focus) / (arc - focus);
                float angle = 3.5185838f * loop;
                // The loop size is capped at 4.5 and also by the distance left past focus divided
                // by the sweep angle.
                float diameter = Math.Min(4.5f, (arc - focus) / 3.5185838f);
                return new SupersonicPoint(
                    focus + diameter * (float)Math.Sin(angle),
                    0f,
                    diameter * (1f - (float)Math.Cos(angle)));
            }
            bool near = travel <= focus;
            // The path splits at focus. p runs from 0 to 1 on the near segment and again on the
            // far segment, and each segment gets one sin² bump.
            float p = near ? travel / focus : (travel - focus) / Math.Max(.1f, arc - focus);
            float s = (float)Math.Sin(3.141592653589793 * p);
            // The far-segment bump is reversed and scaled by .22, so the path swings out before
            // focus and slightly back after it. Shapes 0 and 4 bend to the positive side, the
            // others to the negative side.
            float lateral = sign * amplitude * s * s * (near ? 1f : -.22f);
            // Only shapes 4 and 5 add a vertical bump, up for 4 and down for 5, capped at .65.
            float vertical = shape >= 4
                ? (shape == 4 ? 1f : -1f) *
                  Math.Min(.65f, amplitude * .35f) * s * s * (near ? 1f : -.22f)
                : 0f;
            return new SupersonicPoint(travel, lateral, vertical);
        }
        internal static float Range(int rank, float skill)
        {
            // Rank counts only from 4 to 6, and skill is clamped to [0, 1] with non-finite values
            // taken as 0. Rank 5 with skill .5 gives 22 + 4 + 4 = 30, and the range never exceeds
            // 36.
            if (float.IsNaN(skill) || float.IsInfinity(skill)) skill = 0f;
            return 22f + 2f * Math.Max(0, Math.Min(6, rank) - 3) +
                   8f * Math.Max(0f, Math.Min(1f, skill));
        }
    }
}
