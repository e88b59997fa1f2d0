/*
 * Defines the fixed tuning of the four mini-boss powers and the pure checks the motor uses to
 * choose, start and land them. For picks a profile from the prefab name, testing root, venom and
 * heavy prefixes in that order, and falls back to Cleave for armed melee creatures or to no power.
 * InArea accepts victims inside a cone of the profile's radius, a full circle at 180°, within 2 of
 * height. CanStart gates a new cast on range and visibility.
 */
using PRIRONOR.Monsters.Tactics;

namespace PRIRONOR.Monsters.MiniBosses
{
    /// <summary>
    /// HalfAngle is in degrees; Windup, Recovery and Cooldown are in seconds.
    /// </summary>
    public sealed class MiniBossPowerProfile
    {
        public readonly MiniBossPower Kind;
        public readonly float Radius;
        public readonly float HalfAngle;
        public readonly float Windup;
        public readonly float Recovery;
        public readonly float Cooldown;
        public readonly float Damage;
        public readonly float Push;

        public MiniBossPowerProfile(MiniBossPower kind, float radius, float halfAngle, float windup, float recovery, float cooldown, float damage, float push)
        {
            Kind = kind;
            Radius = radius;
            HalfAngle = halfAngle;
            Windup = windup;
            Recovery = recovery;
            Cooldown = cooldown;
            Damage = damage;
            Push = push;
        }
    }

    public static class MiniBossPowerRules
    {
        /// <summary>
        /// Arguments follow the constructor order: radius, half-angle, windup, recovery, cooldown,
        /// damage, push.
        /// </summary>
        public static readonly MiniBossPowerProfile Cleave = new MiniBossPowerProfile(MiniBossPower.Cleave, 4f, 55f, 1.2f, 0.9f, 15f, 18f, 12f);
        public static readonly MiniBossPowerProfile Tremor = new MiniBossPowerProfile(MiniBossPower.Tremor, 4.5f, 180f, 1.6f, 1f, 20f, 16f, 18f);
        public static readonly MiniBossPowerProfile Roots = new MiniBossPowerProfile(MiniBossPower.Roots, 6f, 35f, 1.5f, 1f, 18f, 14f, 8f);
        public static readonly MiniBossPowerProfile Venom = new MiniBossPowerProfile(MiniBossPower.Venom, 4f, 180f, 1.7f, 1f, 22f, 10f, 0f);
        private static readonly string[] RootKin = { "Greydwarf", "Abomination" };
        private static readonly string[] VenomKin = { "Blob", "Oozer" };
        private static readonly string[] HeavyKin = { "Troll", "Lox", "StoneGolem", "GoblinBrute", "Morgen", "SeekerBrute" };

        public static MiniBossPowerProfile For(string prefab, bool armedMelee)
        {
            if (TacticsRules.MatchesPrefix(prefab, RootKin))
            {
                return Roots;
            }

            if (TacticsRules.MatchesPrefix(prefab, VenomKin))
            {
                return Venom;
            }

            if (TacticsRules.MatchesPrefix(prefab, HeavyKin))
            {
                return Tremor;
            }

            // Creatures matching no list and not armed for melee get null, which keeps the motor
            // from ever acting.
            return armedMelee ? Cleave : null;
        }

        public static bool InArea(MiniBossPowerProfile profile, float distanceSquared, float height, float facingDot)
        {
            if (profile == null || !Finite(distanceSquared) || !Finite(height) || !Finite(facingDot) ||
                distanceSquared < 0f || distanceSquared > profile.Radius * profile.Radius ||
                System.Math.Abs(height) > 2f)
            {
                return false;
            }

            // A victim almost on the origin is always hit, since its direction is undefined;
            // otherwise the facing dot must reach cos(half-angle): about 0.574 for 55°, while 180°
            // gives -1 and accepts every direction.
            return distanceSquared < 0.01f ||
                facingDot >= System.Math.Cos(profile.HalfAngle * System.Math.PI / 180.0);
        }

        /// <summary>
        /// Distance must lie between 1 and the radius inclusive; a NaN or infinite value never
        /// starts a cast.
        /// </summary>
        public static bool CanStart(bool enabled, bool miniBoss, bool busy, bool visible, float distance, float radius)
            => enabled && miniBoss && !busy && visible && Finite(distance) && Finite(radius) && distance >= 1f &&
               distance <= radius;
        private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    }
}
