/*
 * Per-spell stat records for area fire spells, looked up by spell id. A static dictionary maps
 * each id to a factory, and Get runs that factory on the spell definition; most entries derive
 * their numbers from tier powers and shared constants, while a few copy fields straight from the
 * definition. The sorted id list is built from the same dictionary during type initialization.
 * Radius applies charge scaling only to entries flagged ChargeArea.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
namespace PRIRONOR.Magic.Definitions
{
    public struct FireAreaSpellStats
    {
        /// <summary>
        /// Unset stats default to 0, except Stagger, which defaults to 1, and TalentRange, which
        /// defaults to true.
        /// </summary>
        public readonly float Blunt, Fire, Push, Stagger, Radius, Reach, Duration, Interval, AfterFire;
        public readonly bool ChargeArea, TalentDuration, TalentRange;

        public FireAreaSpellStats(float blunt = 0, float fire = 0, float push = 0,
            float stagger = 1, float radius = 0, bool chargeArea = false, float reach = 0,
            float duration = 0, bool talentDuration = false, float interval = 0,
            float afterFire = 0, bool talentRange = true)
        {
            Blunt = blunt; Fire = fire; Push = push; Stagger = stagger; Radius = radius;
            ChargeArea = chargeArea; Reach = reach; Duration = duration; TalentDuration = talentDuration;
            Interval = interval; AfterFire = afterFire; TalentRange = talentRange;
        }

        public int Pulses
        {
            // The 0.0001 nudge keeps float error from dropping a tick when the quotient lands just
            // under a whole number, as 4 / 0.4 = 10 or 10 / 0.5 = 20 can. Without both an interval
            // and a duration, the spell gets a single pulse.
            get { return Interval > 0 && Duration > 0 ? (int)Math.Floor(Duration / Interval + 0.0001f) : 1; }
        }
    }

    public static class FireAreaSpellRules
    {
        public const int RiftSegments = 6;
        public const float RiftStep = 2.5f;
        public const float RiftDelay = 0.15f;
        public const float RiftStart = 1.5f;
        public const float WallThickness = 1.5f;
        public const float WallOffset = 5f;
        public const float BreathConeDot = 0.6f;
        public const float NovaSafeRadius = 2f;
        public const float NovaRingFraction = .8f;
        public const float NovaAfterFireFactor = .08f;
        public const float WhirlSpeed = 1.5f;
        public const float WhirlPull = 3f;
        public const float FirePillarVisualHeight = 18f;
        public const float FirePillarVisualDuration = 3f;

        public static IReadOnlyCollection<string> Ids { get { return SpellIds; } }
        /// <summary>
        /// A null id is rejected before the lookup, because Dictionary.ContainsKey throws on a null
        /// key.
        /// </summary>
        public static bool Contains(string spellId) { return spellId != null && Factories.ContainsKey(spellId); }

        public static FireAreaSpellStats Get(MagicSpellDefinition spell)
        {
            if (spell == null) throw new ArgumentNullException("spell");
            Func<MagicSpellDefinition, FireAreaSpellStats> factory;
            // Unregistered ids throw instead of returning default stats, so callers that may pass
            // other spells should check Contains first.
            if (!Factories.TryGetValue(spell.Id, out factory))
                throw new ArgumentException("No fire area rules registered for spell " + spell.Id + ".", "spell");
            return factory(spell);
        }

        // A finite charge shrinks only the preview circle; the compiled cast always uses full charge.
        public static float Radius(FireAreaSpellStats stats, float charge)
        {
            return stats.ChargeArea ? stats.Radius * MagicChargeRules.AreaScale(charge) : stats.Radius;
        }

        /// <summary>
        /// Shorthand for a tier's base power.
        /// </summary>
        private static float B(int tier) { return MagicPowerRules.Base(tier); }
        private static Dictionary<string, Func<MagicSpellDefinition, FireAreaSpellStats>> CreateFactories()
        {
            // Ordinal comparison makes id matching exact and case-sensitive.
            System.StringComparer ordinal = System.StringComparer.Ordinal;
            Dictionary<string, Func<MagicSpellDefinition, FireAreaSpellStats>> values =
                new Dictionary<string, Func<MagicSpellDefinition, FireAreaSpellStats>>(ordinal);
            values.Add("pilar_fuego", delegate (MagicSpellDefinition s) { return new FireAreaSpellStats(
                0, B(1) * 1.1f, 0, 1, 3.5f, true); });
            // Some entries borrow unrelated shared constants as multipliers: NovaRingFraction
            // (0.8) here, RiftDelay (0.15) for muralla_llamas and BreathConeDot (0.6) for
            // explosion. Editing those constants changes these damages too.
            values.Add("grieta_ardiente", delegate (MagicSpellDefinition s) { return new FireAreaSpellStats(
                0, B(3) * NovaRingFraction, 0, 2, 2, reach: 14, duration: .75f); });
            // 10 s at a 0.5 s interval gives 20 pulses; muralla_llamas and infierno also opt out
            // of talent range.
            values.Add("muralla_llamas", delegate (MagicSpellDefinition s) { return new FireAreaSpellStats(
                0, B(4) * RiftDelay, 0, 1, 5.5f, reach: 10, duration: 10, interval: .5f, talentRange: false); });
            values.Add("explosion", delegate (MagicSpellDefinition s) { return new FireAreaSpellStats(
                B(4) * BreathConeDot, B(4) * BreathConeDot, 80, 2, 6, true); });
            // 4 s at 0.4 s gives 10 pulses, with a radius of 0.
            values.Add("infierno", delegate (MagicSpellDefinition s) { return new FireAreaSpellStats(
                0, B(5) * .25f, 0, 1, 0, reach: 10, duration: 4, interval: .4f, talentRange: false); });
            values.Add("tormenta_fuego", delegate (MagicSpellDefinition s) { return new FireAreaSpellStats(
                0, B(3) * .9f, 0, 1.5f, 9, true); });
            // Positional form: blunt 0, fire, push 0, stagger 1, radius 4, charge area on, reach
            // 0, duration 15, talent duration on, and the interval from MagicPeriodicRules.
            values.Add("lava", delegate (MagicSpellDefinition s) { return new FireAreaSpellStats(
                0, B(3) * .4f, 0, 1, 4, true, 0, 15, true, MagicPeriodicRules.Interval("lava")); });
            // haz_abrasador and nova_ignea read their numbers from the passed definition, so
            // changes to the spell data flow through; the other entries ignore the argument.
            values.Add("haz_abrasador", delegate (MagicSpellDefinition s) { return new FireAreaSpellStats(
                0, s.Fire, 0, 1, s.Radius, true, s.Range, s.Duration, true,
                MagicPeriodicRules.Interval("haz_abrasador")); });
            values.Add("nova_ignea", delegate (MagicSpellDefinition s) { return new FireAreaSpellStats(
                s.Blunt, s.Fire, s.PushForce, s.StaggerMultiplier, s.Radius, true, 0, s.Duration, true,
                MagicPeriodicRules.Interval("nova_ignea"), s.Fire * NovaAfterFireFactor); });
            values.Add("remolino_fuego", delegate (MagicSpellDefinition s) { return new FireAreaSpellStats(
                B(3) * .06f, B(3) * .12f, 10, 1.2f, 6, true, duration: 8, interval: .5f, talentRange: false); });
            return values;
        }

        private static IReadOnlyCollection<string> CreateIds()
        {
            // The keys are copied, sorted ordinally and wrapped read-only, so callers get a stable
            // order they cannot modify.
            string[] values = new string[Factories.Count];
            Factories.Keys.CopyTo(values, 0);
            Array.Sort(values, System.StringComparer.Ordinal);
            return new ReadOnlyCollection<string>(values);
        }

        /// <summary>
        /// Must stay declared above SpellIds, because static initializers run in text order and
        /// CreateIds reads Factories.
        /// </summary>
        private static readonly Dictionary<string, Func<MagicSpellDefinition, FireAreaSpellStats>> Factories =
            CreateFactories();
        private static readonly IReadOnlyCollection<string> SpellIds = CreateIds();
    }
}
