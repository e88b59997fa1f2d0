/*
 * Value struct of guide readings: distances to target and home, Laggard, two timers in seconds,
 * the exact-target flag, the current order and two water flags.
 */
using PRIRONOR.Companions.Life;
using PRIRONOR.Dialogue.Core;
using PRIRONOR.Dialogue.Rules;
using UnityEngine;

namespace PRIRONOR.Companions.Travel
{
    public struct GuideSense
    {
        public float ToTarget;
        public float ToHome;
        public float Laggard;
        public float ContactLostSeconds;
        public float StableSeconds;
        public bool ExactTarget;
        public GuideOrder Order;
        public bool WaterAhead;
        public bool SwimCrossingSafe;
    }
}
