/*
 * Holds the parameters of a rise-and-fall motion; Vertical turns normalized progress into a height
 * offset using only Height and Fall.
 */
using System;

namespace PRIRONOR.Hud.Visual
{
    internal readonly struct ImpactMotion
    {
        internal readonly float Height;
        internal readonly float Fall;
        internal readonly float Drift;
        internal readonly float Duration;
        internal readonly float Size;

        internal ImpactMotion(float height, float fall, float drift, float duration, float size)
        {
            Height = height;
            Fall = fall;
            Drift = drift;
            Duration = duration;
            Size = size;
        }

        internal float Vertical(float progress)
        {
            // Up to 0.42 the value eases out up to Height; after that it falls quadratically to
            // -Fall at 1. With Height 40 and Fall 10, progress 0.21 gives 30, 0.42 gives 40 and 1
            // gives -10.
            var clamped = Math.Max(0f, Math.Min(1f, progress));
            return clamped < .42f
                ? Height * (1f - (1f - clamped / .42f) * (1f - clamped / .42f))
                : Height - (Height + Fall) * ((clamped - .42f) / (1f - .42f))
                    * ((clamped - .42f) / (1f - .42f));
        }
    }
}
