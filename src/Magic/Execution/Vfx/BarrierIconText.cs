/*
 * Builds the two-line barrier label of capacity and remaining seconds. It keeps the last string
 * and makes a new one only when either rounded value changes.
 */
using System;
using HarmonyLib;
using PRIRONOR.Magic.Definitions;
using UnityEngine;
using UnityEngine.ParticleSystemJobs;
using UnityEngine.Rendering;
namespace PRIRONOR.Magic.Execution.Vfx
{
    internal struct BarrierIconText
    {
        private int _capacity;
        private int _seconds;
        private string _text;

        internal string Get(float capacity, float remainingSeconds)
        {
            int rounded = Rounded(capacity);
            int remaining = Rounded(remainingSeconds);
            if (_text == null || rounded != _capacity || remaining != _seconds)
            {
                _capacity = rounded;
                _seconds = remaining;
                _text = rounded.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\n"
                    + remaining.ToString(System.Globalization.CultureInfo.InvariantCulture) + " s";
            }
            return _text;
        }

        private static int Rounded(float value)
        {
            // Rounds up, and non-positive, NaN or infinite values give 0; e.g. 12.1 gives 13 and
            // 3.0 gives 3.
            return value <= 0f || float.IsNaN(value) || float.IsInfinity(value)
                ? 0 : (int)Math.Min(int.MaxValue, Math.Ceiling(value));
        }
    }
}
