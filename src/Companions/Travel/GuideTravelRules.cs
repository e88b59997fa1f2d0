using System;

namespace PRIRONOR.Companions.Travel
{
    public static class GuideTravelRules
    {
        public const float LegLength = 15f;
        public const float StartDistance = 12f;
        public const float WaitDistance = 25f;
        public const float ResumeDistance = 15f;
        public const float RegroupDistance = 40f;
        public const float ContactLostLimit = 8f;
        public const float StableToResume = 2f;
        public const float NearTarget = 6f;
        public const float AreaSearchRadius = 220f;
        public const float HomeReached = 8f;
        /// How long a companion waits for a party member that is out of contact (separated,
        /// logged off) before it suspends and lets play continue.
        public const float SuspendAfter = 60f;
        /// Widest water a follower will swim across.
        public const float MaximumSwim = 40f;

        public static GuideActivity Next(GuideActivity current, GuideSense s, out GuideSignal signal)
        {
            signal = GuideSignal.None;
            // Finished is final: no later order or sense can leave it.
            if (current == GuideActivity.Finished) return current;
            if (s.Order == GuideOrder.Return || s.Order == GuideOrder.Farewell)
            {
                if (current != GuideActivity.Returning) signal = GuideSignal.Farewell;
                // An invalid distance to home (NaN, infinite or negative) keeps the guide
                // returning instead of finishing.
                return Valid(s.ToHome) && s.ToHome <= HomeReached ? GuideActivity.Finished : GuideActivity.Returning;
            }
            if (s.Order == GuideOrder.Identified)
            {
                if (current != GuideActivity.AtTarget) signal = GuideSignal.Found;
                return GuideActivity.AtTarget;
            }
            // Once at the target, only return, farewell or identified orders can change the state.
            if (current == GuideActivity.AtTarget) return current;
            if (s.Order == GuideOrder.Wait)
            {
                if (current != GuideActivity.Holding) signal = GuideSignal.Stop;
                return GuideActivity.Holding;
            }

            // The whole party, not a lead-follower gap, decides everything below.
            bool absent = s.Laggard < 0f;
            // A negative laggard distance means a party member is out of contact; after 60 seconds
            // of lost contact the guide suspends.
            if (absent && s.ContactLostSeconds >= SuspendAfter) return GuideActivity.Suspended;
            if (current == GuideActivity.Gathering || current == GuideActivity.Holding || current == GuideActivity.Suspended)
            {
                // Holding turns into Gathering once the wait order is lifted, until the whole
                // party is within 12 units.
                if (absent || s.Laggard > StartDistance) return current == GuideActivity.Holding ? GuideActivity.Gathering : current;
                signal = GuideSignal.Direction;
                return Lead(s);
            }
            if (absent || s.ContactLostSeconds >= ContactLostLimit || s.Laggard > RegroupDistance)
            {
                if (current != GuideActivity.Regrouping) signal = GuideSignal.Regroup;
                return GuideActivity.Regrouping;
            }
            // Regrouping ends only when the furthest member is within 15 units, and the guide then
            // waits for things to settle.
            if (current == GuideActivity.Regrouping) return s.Laggard <= ResumeDistance ? GuideActivity.WaitingForParty : GuideActivity.Regrouping;
            if (current == GuideActivity.WaitingForParty)
            {
                // Leading resumes only after the party has stayed within range for two stable
                // seconds.
                if (s.Laggard > ResumeDistance || s.StableSeconds < StableToResume) return current;
                signal = GuideSignal.Direction;
                return Lead(s);
            }
            if (s.Laggard > WaitDistance)
            {
                signal = GuideSignal.Stop;
                return GuideActivity.WaitingForParty;
            }
            // Water a follower cannot swim is not crossed: travel waits at its edge for a boat and
            // resumes leading once the water is behind or safe to swim.
            if (current == GuideActivity.WaitingForBoat) return s.WaterAhead && !s.SwimCrossingSafe ? current : Lead(s);
            if (s.WaterAhead && !s.SwimCrossingSafe && current == GuideActivity.Moving)
            {
                signal = GuideSignal.NeedBoat;
                return GuideActivity.WaitingForBoat;
            }
            // The swim signal is only shown when a guide that is already moving reaches safe
            // water.
            if (s.WaterAhead && s.SwimCrossingSafe && current == GuideActivity.Moving) signal = GuideSignal.Swim;
            return Lead(s);
        }

        private static GuideActivity Lead(GuideSense s)
        {
            // Within 6 units the guide stops at an exact target and searches around a rough one.
            if (Valid(s.ToTarget) && s.ToTarget <= NearTarget) return s.ExactTarget ? GuideActivity.AtTarget : GuideActivity.Searching;
            return GuideActivity.Moving;
        }

        public static float LegFraction(float toTarget)
        {
            // Example: a target 60 units away gives 15 / 60 = 0.25 of the way per leg; nearby or
            // invalid distances give a full leg.
            return Valid(toTarget) && toTarget > 0.01f ? Math.Min(1f, LegLength / toTarget) : 1f;
        }

        /// Whether a follower can swim a crossing of this width: not too wide, and everyone in
        /// the party has the stamina.
        public static bool SwimSafe(float waterLength, bool everyoneHasStamina)
        {
            // Invalid widths count as unsafe, so unknown water is never swum.
            return Valid(waterLength) && waterLength <= MaximumSwim && everyoneHasStamina;
        }

        /// Offset for the Nth candidate in an unloaded-area search, on a deterministic spiral
        /// growing outward from the centre.
        public static void SearchOffset(int step, out float x, out float z)
        {
            int n = Math.Max(0, step);
            // Consecutive steps turn by a fixed angle of about 2.4 radians, which spreads the
            // points evenly around the spiral.
            double angle = n * 2.399963;
            // Example: step 4 gives 25 + 12 × 2 × 4 = 121 units; the radius is capped at 220,
            // which is reached once the step is about 17 or more.
            double radius = Math.Min(AreaSearchRadius, 25d + 12d * Math.Sqrt(n) * 4d);
            x = (float)(Math.Cos(angle) * radius);
            z = (float)(Math.Sin(angle) * radius);
        }

        private static bool Valid(float v) => !float.IsNaN(v) && !float.IsInfinity(v) && v >= 0f;
    }
}
