/*
 * Holds the fist power table and the fist tuning numbers. Pure functions turn a rank, mostly
 * clamped to 0–7, into charges, cooldowns, ranges, durations and damage scales. Evaluate decides
 * whether a power can be used now. Lookups by id go through an ordinal dictionary built once from
 * All.
 */
using System;
using System.Collections.Generic;

namespace PRIRONOR.Weapons.Fists
{
    internal sealed class FistDefinition
    {
        internal readonly string Id, NameToken;
        internal readonly int Rank;
        internal readonly float Cost, Cooldown;
        internal readonly FistCast Cast;

        internal FistDefinition(string id, int rank, float cost, float cooldown, FistCast cast)
        {
            Id = id; NameToken = "$mtsword_" + id + "_name"; Rank = rank; Cost = cost; Cooldown = cooldown; Cast = cast;
        }
    }

    internal static class FistRules
    {
        /// <summary>
        /// Rank is the level needed before Evaluate allows the power, Cost the stamina it needs,
        /// and Cooldown the base seconds before the rank reduction.
        /// </summary>
        internal static readonly FistDefinition[] All =
        {
            new FistDefinition("fist_step", 1, 12f, 8f, FistCast.Prepared),
            new FistDefinition("fist_plexus", 1, 15f, 10f, FistCast.Prepared),
            new FistDefinition("fist_palm", 2, 18f, 12f, FistCast.Prepared),
            new FistDefinition("fist_cadence", 3, 18f, 18f, FistCast.Prepared),
            new FistDefinition("fist_flurry", 4, 20f, 24f, FistCast.Flurry),
            new FistDefinition("fist_expansion", 5, 24f, 16f, FistCast.Prepared),
            new FistDefinition("fist_air", 6, 22f, 12f, FistCast.Prepared),
            new FistDefinition("fist_finale", 7, 28f, 20f, FistCast.Prepared),
        };
        internal const float PlexusReach = 1.2f, EchoDelay = .15f, EchoDamage = .4f,
            PhantomInterval = .2f, FutureLead = .06f, CadenceDamage = .28f, CadenceInterval = .3f, CadenceAdvance = .8f;
        /// <summary>
        /// Static fields initialise in textual order, so All is filled before Build reads it.
        /// </summary>
        private static readonly Dictionary<string, FistDefinition> ById = Build();

        internal const string Loadout = "weapon.fists";
        internal const int MaximumRank = 7;
        internal const double ComboSeconds = 3.0, FinaleRecovery = .4;
        internal const int MaximumWaveCharges = 10;
        internal const float AirStartScale = 1f, AirEndScale = 3f, StepDamage = 1.2f, StepPush = 18f, StepStagger = 2f,
            PalmDamage = .2f, PalmPush = 35f, PalmStagger = 1f, PalmConeDot = .5f, ExpansionDamage = .8f,
            ExpansionPush = 25f, ExpansionStagger = 2f, AirDamage = 1.25f, AirPush = 10f, AirStagger = 1.5f,
            AirSpeed = 24f, AirRadius = .45f,
            CadencePhantomDamage = .12f, CadencePhantomPush = 4f, CadencePhantomStagger = .4f, CadencePhantomGap = .1f,
            CadenceHitStamina = 6f,
            PlexusBonus = .15f, PlexusStagger = 3f, FinaleChargeBonus = .4f, FinaleStagger = 4f;
        internal const int ComboMaximum = 3;
        internal const double CadenceStackSeconds = 4.0;
        internal const float ExpansionRadiusMeters = 12f, StepSeconds = .3f;
        internal const double FlurryStackWindow = 3.0;

        internal static int CadenceBlows(bool flurry) { return flurry ? 2 : 1; }

        private static Dictionary<string, FistDefinition> Build()
        {
            Dictionary<string, FistDefinition> definitions = new Dictionary<string, FistDefinition>(StringComparer.Ordinal);
            for (int i = 0; i < All.Length; i++) definitions.Add(All[i].Id, All[i]);
            return definitions;
        }
        internal static bool TryGet(string id, out FistDefinition definition)
        {
            definition = null;
            // A null id returns false without touching the dictionary.
            return id != null && ById.TryGetValue(id, out definition);
        }
        /// <summary>
        /// LegacyRank divided by AirPush (10); cooldowns, ranges, durations and damage scales all
        /// grow linearly with this value.
        /// </summary>
        internal static float Progress(int rank) { return PRIRONOR.Weapons.Progression.MasteryLadderRules.LegacyRank(rank, 0) / AirPush; }
        internal static float Cooldown(FistDefinition definition, int rank)
        {
            // With a table cooldown of 20 s and progress 0.5, the result is 20 × 0.875 = 17.5 s.
            return definition.Cooldown * (1f - .25f * Progress(rank));
        }
        /// <summary>
        /// Integer division: ranks 0–2 give 3, 3–5 give 4, 6–7 give 5.
        /// </summary>
        internal static int AttackCharges(int rank) { return 3 + Math.Max(0, Math.Min(MaximumRank, rank)) / 3; }
        internal static int AttackCharges(string id, int rank)
        {
            // Cadence gives 2 × (rank − 1) kept within 3..10, so rank 3 gives 4 and rank 7 gives
            // 10. Expansion gives 6 + 2 × (rank − 5) within 6..10, so rank 5 gives 6 and rank 7
            // gives 10.
            if (id == "fist_cadence") return Math.Max(3, Math.Min(MaximumWaveCharges, 2 * (Math.Max(0, Math.Min(MaximumRank, rank)) - 1)));
            if (id == "fist_expansion") return Math.Max(6, Math.Min(MaximumWaveCharges, 6 + 2 * (Math.Max(0, Math.Min(MaximumRank, rank)) - 5)));
            return AttackCharges(rank);
        }
        internal static int PreparedAttacks(string id, int rank, int talentCharges)
        {
            int charges = AttackCharges(id, rank);
            // Every base count is at least 3, so talent charges always add; the two wave powers
            // are capped at 10 again afterwards.
            if (charges > 1) charges += talentCharges;
            return (id == "fist_cadence" || id == "fist_expansion") ? Math.Min(MaximumWaveCharges, charges) : charges;
        }
        internal static bool TimedPreparation(string id, int rank) { return id == "fist_cadence" && rank >= MaximumRank; }
        /// <summary>
        /// 18 + 2 × clamped rank seconds, so rank 3 gives 24.
        /// </summary>
        internal static float EquippedSeconds(int rank) { return StepPush + 2f * Math.Max(0, Math.Min(MaximumRank, rank)); }
        internal static float CompressedReach(int rank) { return PlexusReach + .6f * Progress(rank); }
        internal static float AirRange(int rank) { return ExpansionPush + ExpansionPush * Progress(rank); }
        internal static float AirScale(float travelledFraction) { return AirStartScale + (AirEndScale - AirStartScale) * Math.Max(0f, Math.Min(1f, travelledFraction)); }
        internal static float StepDistance(int rank) { return ExpansionRadiusMeters + 13f * Progress(rank); }
        internal static float SkillScale(float skillFactor) { return .6f + .4f * skillFactor; }
        internal static float PalmRange(int rank) { return 3f + .5f * Progress(rank); }
        internal static float PlexusDamage(int rank) { return PlexusBonus * DamageScale(rank); }
        /// <summary>
        /// Integer math of 3 + rank × 4 / 7: rank 4 gives 5 and rank 7 gives 7.
        /// </summary>
        internal static int PhantomHits(int rank) { return 3 + Math.Max(0, Math.Min(MaximumRank, rank)) * 4 / MaximumRank; }
        internal static int CadenceMaxStacks(int rank) { return PhantomHits(rank); }
        internal static int FutureHits(int rank) { return rank >= 5 ? 3 : 2; }
        internal static float ExpansionRadius(int rank) { return ExpansionRadiusMeters; }
        internal static float NpcExpansionRadius(int rank) { return 3f + 2f * Progress(rank); }
        internal static float Wear(int rank) { return 1f - .3f * Progress(rank); }
        internal static float FlurryDuration(int rank) { return ExpansionRadiusMeters + 6f * Progress(rank); }
        internal static int FlurryMaxStacks(int rank) { return 5 + (int)Math.Round(5f * Progress(rank)); }
        internal static float FlurryPerStack(int rank) { return .04f + .02f * Progress(rank); }
        internal static float FlurrySpeed(int rank, int stacks)
        {
            // Stacks are clamped to 0..FlurryMaxStacks, so stacks beyond that add no speed.
            return 1f + FlurryPerStack(rank) * Math.Max(0, Math.Min(FlurryMaxStacks(rank), stacks));
        }
        internal static float DamageScale(int rank) { return 1f + .2f * Progress(rank); }
        internal static float FinaleMultiplier(int charges, int rank)
        {
            // Each of up to three charges adds 40 %, so 3 charges give 2.2 × DamageScale.
            return (1f + FinaleChargeBonus * Math.Max(0, Math.Min(ComboMaximum, charges))) * DamageScale(rank);
        }

        internal static FistAvailability Evaluate(FistDefinition definition, bool equipped, bool valid,
            int rank, float stamina, double now, double availableAt, int charges)
        {
            // Checks run in a fixed order and the first failure is the reported reason: weapon,
            // then state (including NaN or infinite times and stamina), learned rank, cooldown and
            // stamina.
            if (!equipped) return FistAvailability.WrongWeapon;
            if (!valid || definition == null || !Finite(now) || !Finite(availableAt) || !Finite(stamina))
                return FistAvailability.InvalidState;
            if (rank < definition.Rank) return FistAvailability.NotLearned;
            if (now < availableAt) return FistAvailability.Cooldown;
            if (stamina < definition.Cost) return FistAvailability.Stamina;
            return FistAvailability.Ready;
        }
        private static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }
    }
}
