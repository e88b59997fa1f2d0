/*
 * Validates wave parameters before motion sampling. Every value must be finite, each origin
 * coordinate within ±20000, the direction roughly unit length, and range, speed and width within
 * fixed bounds.
 */
using System;

namespace PRIRONOR.Weapons.Techniques.Rules {
    /// <summary>Pure geometry validation for native motion sampling.</summary>
    internal static class SwordPresentationRules {
        internal static bool Finite(float value) {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        internal static bool ValidWave(float x,float y,float z,float dx,float dy,float dz,
            float range,float speed,float width) {
            if(!Finite(x) || !Finite(y) || !Finite(z)
                || !Finite(dx) || !Finite(dy) || !Finite(dz)
                || !Finite(range) || !Finite(speed) || !Finite(width))
                return false;
            // Keep the integration intact, but reject implausible origins.
            float directionLength=dx*dx + dy*dy + dz*dz;
            // The 0.95..1.05 bounds apply to the squared length, so the length itself must lie
            // within about 0.975..1.025; for example (0,0,1.02) passes at 1.0404.
            return Math.Abs(x)<=20000f && Math.Abs(y)<=20000f
                && Math.Abs(z)<=20000f && directionLength>=0.95f
                && directionLength<=1.05f && range>0f && range<=200f && speed>=15f
                && speed<=200f && width>0f && width<=10f;
        }
    }
}
