/*
 * Defines immutable heal and summon profiles and registers them in ordinal dictionaries keyed by
 * spell id. Callers test membership with IsHeal or IsSummon and then fetch the profile; the fetch
 * throws on a null or unregistered id. HealAmount feeds a heal profile into
 * SupportParityRules.ScaledHeal. The regeneration and purge values combine the constants here with
 * SupportParityRules and MagicPowerRules.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace PRIRONOR.Magic.Definitions
{
    /// <summary>
    /// Flat and Weight are the inputs to ScaledHeal. CompanionRadius and CompanionRank gate a
    /// second radius that opens from a given rank.
    /// </summary>
    public sealed class SupportHealProfile
    {
        /// <summary>
        /// The defaults turn the companion off: radius 0 and rank -1 both make HasCompanion false.
        /// </summary>
        public SupportHealProfile(float flat, float weight, float radius = 0f,
            float companionRadius = 0f, int companionRank = -1) {
            Flat = flat; Weight = weight; Radius = radius;
            CompanionRadius = companionRadius; CompanionRank = companionRank;
        }
        public float Flat { get; }
        public float Weight { get; }
        public float Radius { get; }
        public float CompanionRadius { get; }
        public int CompanionRank { get; }
        /// <summary>
        /// All three conditions must hold. For curar (radius 10, rank 3), rank 3 or higher
        /// qualifies and rank 2 does not.
        /// </summary>
        public bool HasCompanion(int rank) { return CompanionRadius > 0f && CompanionRank >= 0 && rank >= CompanionRank; }
    }

    public sealed class SupportSummonProfile
    {
        public SupportSummonProfile(string prefab, int count, float seconds, bool big = false,
            float scale = 1f, int level = 1, bool saddle = false) {
            Prefab = prefab; Count = count; Seconds = seconds;
            Big = big; Scale = scale; Level = level; Saddle = saddle;
        }
        public string Prefab { get; }
        public int Count { get; }
        public float Seconds { get; }
        public bool Big { get; }
        public float Scale { get; }
        public int Level { get; }
        public bool Saddle { get; }
        /// <summary>
        /// Uses the same weighting as SupportParityRules.CanSummon; invocar_draken's two big
        /// Hatchlings take 4 slots.
        /// </summary>
        public int Slots { get { return Count * (Big ? 2 : 1); } }
    }

    /// <summary>One-shot support spell contracts: heals, summons and purge.</summary>
    public static class SupportSpellRules
    {
        public const float RegenerationBase = 4f;
        public const float RegenerationCompanionRadius = 10f;
        public const float FullHealRadius = 10f;
        public const float RebirthRadius = 10f;
        public const float WarmBloodRadius = 10f;
        public const float AreaPurifyRadius = 8f;
        public const float PurgeRadius = 15f;
        public const float PurgeSpiritShare = .5f;
        public const int PurgeBaseRank = 6;
        public const float SanctuaryRadius = 8f;
        public const float SanctuarySeconds = 20f;
        public const float SanctuaryInterval = 1f;
        public const float AntidoteCompanionRadius = 10f;
        public const float GuideSeconds = 300f;

        /// <summary>
        /// Keys are exact, case-sensitive ids, and only curar sets a companion radius and rank.
        /// </summary>
        private static readonly Dictionary<string, SupportHealProfile> Heals =
            new Dictionary<string, SupportHealProfile>(StringComparer.Ordinal) {
                {"curar", new SupportHealProfile(20f, .6f, 0f, 10f, 3)},
                {"curacion_mayor", new SupportHealProfile(50f, 1.4f)},
                {"curacion_area", new SupportHealProfile(35f, 1f, SanctuaryRadius)},
                {"santuario", new SupportHealProfile(8f, .1f, SanctuaryRadius)}
            };

        /// <summary>
        /// Several entries share a prefab and differ only in count, size flag, level or scale.
        /// </summary>
        private static readonly Dictionary<string, SupportSummonProfile> Summons =
            new Dictionary<string, SupportSummonProfile>(StringComparer.Ordinal) {
                {"invocar_lobo", new SupportSummonProfile("Wolf", 1, 180f, level: 2)},
                {"espiritus_fuego", new SupportSummonProfile("Surtling", 2, 135f, level: 2)},
                {"invocar_bestia", new SupportSummonProfile("Lox", 1, 0f, true, 1f, 3, true)},
                {"invocar_asksvin", new SupportSummonProfile("Asksvin", 1, 0f, true, 1f, 2, true)},
                {"invocar_alce", new SupportSummonProfile("Moose", 1, 0f, true, 1f, 3, true)},
                {"llamada_enjambre", new SupportSummonProfile("Seeker", 3, 90f, level: 2)},
                {"raiz_guardiana", new SupportSummonProfile("TentaRoot", 2, 120f, level: 2)},
                {"invocar_golem", new SupportSummonProfile("StoneGolem", 1, 180f, true, 1f, 3)},
                {"invocar_draken", new SupportSummonProfile("Hatchling", 2, 150f, true, 1f, 3)},
                {"invocar_dragon", new SupportSummonProfile("Hatchling", 1, 180f, true, 2.5f, 3)}
            };

        /// <summary>
        /// The keys are copied into a list during type initialization and wrapped read-only, so
        /// callers cannot change the registry through this property.
        /// </summary>
        public static IReadOnlyCollection<string> HealIds { get; } = new ReadOnlyCollection<string>(new List<string>(Heals.Keys));
        public static IReadOnlyCollection<string> SummonIds { get; } = new ReadOnlyCollection<string>(new List<string>(Summons.Keys));

        /// <summary>
        /// A null id returns false here instead of throwing as Heal does.
        /// </summary>
        public static bool IsHeal(string id) { return id != null && Heals.ContainsKey(id); }
        public static bool IsSummon(string id) { return id != null && Summons.ContainsKey(id); }

        public static SupportHealProfile Heal(string id) {
            if (id == null) throw new ArgumentNullException("id");
            SupportHealProfile p;
            // An unknown id throws rather than returning null, so check IsHeal first.
            if (!Heals.TryGetValue(id, out p)) throw new ArgumentException("Unregistered heal: " + id, "id");
            return p;
        }

        public static SupportSummonProfile Summon(string id) {
            if (id == null) throw new ArgumentNullException("id");
            SupportSummonProfile p;
            if (!Summons.TryGetValue(id, out p)) throw new ArgumentException("Unregistered summon: " + id, "id");
            return p;
        }

        /// <summary>Scaled one-shot heal amount.</summary>
        public static float HealAmount(string id, float power, int rank, float targetMaxHealth) {
            var p = Heal(id);
            // Example: curacion_mayor with power 1, rank 6 and 100 max health gives 50 +
            // 100*.28*1.4 = 89.2.
            return SupportParityRules.ScaledHeal(p.Flat, power, p.Weight, rank, targetMaxHealth);
        }

        public static float RegenerationPerTick(float power, int rank) {
            // At power 1 and rank 2 this gives 4 * 1.8 = 7.2 per tick.
            return RegenerationBase * power * SupportParityRules.RegenerationRankFactor(rank);
        }

        /// <summary>Purge spirit damage, doubled against poisoned or burning targets.</summary>
        public static float PurgeSpirit(bool poisoned, bool burning) {
            // Always uses the rank-6 base regardless of the caster's rank: half of that base,
            // doubled back to the full base when the target is poisoned or burning.
            return MagicPowerRules.Base(PurgeBaseRank) * PurgeSpiritShare * SupportParityRules.PurgeMultiplier(poisoned, burning);
        }

        /// <summary>Purge radius scaled by the caller's area multiplier.</summary>
        public static float PurgeArea(float areaMult) {
            // The multiplier is not clamped; 1.2 gives a radius of 18.
            return PurgeRadius * areaMult;
        }
    }
}
