/*
 * Decides which species ability a creature gets and when it may fire, and provides the timed stat
 * effects those abilities grant. For maps prefab, agility and role to an ability. CanBoost,
 * CanPounce and the pounce helpers are pure checks on health, distance and height.
 * SpeciesBoost.Initialize builds four shared SE_Stats instances and SpeciesBoost.For picks one per
 * ability; Howl shares Pursuit, and the other abilities get none.
 */
using System;
using PRIRONOR.Monsters.Tactics;
using UnityEngine;
namespace PRIRONOR.Monsters.Tactics
{
    /// <summary>Deterministic thresholds for role-specific species powers.</summary>
    public static class SpeciesAbilityRules
    {
        /// <summary>
        /// For tries these prefix lists in declaration order: Berserk, Harden, Venom, Howl.
        /// </summary>
        static readonly string[] BerserkPrefixes = { "Boar", "Bjorn", "Unbjorn", "SeekerBrute", "GoblinBrute", "Troll", "Lox", "Morgen" },
            HardenPrefixes = { "StoneGolem", "Draugr", "Skeleton", "Charred", "Abomination", "Greydwarf_Elite" },
            VenomPrefixes = { "Seeker", "Deathsquito", "Leech", "Blob", "Tick", "Neck" },
            HowlPrefixes = { "Wolf", "Fenring", "Ulv", "Asksvin" };
        /// <summary>
        /// Times are in seconds and distances in metres. Health values are fractions of maximum,
        /// and speed values are modifiers.
        /// </summary>
        public const float BoostSeconds = 7f, BoostCooldown = 20f, RageHealth = 0.5f, RageDamage = 1.3f, RageSpeed = 0.25f,
            PursuitSpeed = 0.2f, VenomFraction = 0.4f, VenomRange = 6f, HardenHealth = 0.6f, HowlMaxDistance = 20f, HowlRadius = 15f;
        public const float PounceMin = 4f, PounceMax = 10f, PounceCooldown = 7f, PounceChance = 0.35f, PounceCheckEvery = 0.5f;

        /// <summary>
        /// Role None yields None whatever the prefab, and the first matching list wins. Only when
        /// no list matches do role and agility decide: Brute gets Berserk, agile gets Backstep, and
        /// Pack or Skirmisher gets Pursuit.
        /// </summary>
        public static SpeciesAbility For(string prefab, bool agile, CreatureRole role)
        {
            if (string.IsNullOrEmpty(prefab) || role == CreatureRole.None) return SpeciesAbility.None;
            if (TacticsRules.MatchesPrefix(prefab, BerserkPrefixes)) return SpeciesAbility.Berserk;
            if (TacticsRules.MatchesPrefix(prefab, HardenPrefixes)) return SpeciesAbility.Harden;
            if (TacticsRules.MatchesPrefix(prefab, VenomPrefixes)) return SpeciesAbility.Venom;
            if (TacticsRules.MatchesPrefix(prefab, HowlPrefixes)) return SpeciesAbility.Howl;
            if (role == CreatureRole.Brute) return SpeciesAbility.Berserk;
            if (agile) return SpeciesAbility.Backstep;
            return role == CreatureRole.Pack || role == CreatureRole.Skirmisher ? SpeciesAbility.Pursuit : SpeciesAbility.None;
        }

        public static bool CanBoost(SpeciesAbility ability, float health, float maximum, float distance, bool attacking, bool disabled)
        {
            // Always refuses when health or maximum is non-finite, health is gone, or distance is
            // negative.
            if (disabled || attacking || maximum <= 0f || health <= 0f || distance < 0f || float.IsNaN(health) || float.IsInfinity(health)
                || float.IsNaN(maximum) || float.IsInfinity(maximum))
                return false;
            switch (ability)
            {
                // Example: with maximum 200, health 90 is at or under 100, so Berserk fires within
                // 8 m.
                case SpeciesAbility.Berserk: return health <= maximum * RageHealth && distance <= 8f;
                case SpeciesAbility.Harden: return health <= maximum * HardenHealth && distance <= 8f;
                case SpeciesAbility.Venom: return distance <= VenomRange;
                // Howl and Pursuit need the target at least 6 m away; Backstep and None never
                // boost here.
                case SpeciesAbility.Howl: return distance >= 6f && distance <= HowlMaxDistance;
                case SpeciesAbility.Pursuit: return distance >= 6f && distance <= 16f;
                default: return false;
            }
        }

        /// <summary>
        /// Example: a 25-damage hit adds 10 poison; NaN or non-positive damage adds none.
        /// </summary>
        public static float VenomPoison(float hitDamage) { return float.IsNaN(hitDamage) || hitDamage <= 0f ? 0f : hitDamage * VenomFraction; }

        public static bool CanPounce(SpeciesAbility ability, bool humanoid, float distance, float heightAbove, bool canSee, bool disabled)
        {
            // Humanoids, creatures without an ability, and creatures with no sight of the target
            // never pounce.
            if (disabled || humanoid || ability == SpeciesAbility.None || !canSee) return false;
            // The target must be 4 to 10 m away and at most 3 m higher.
            if (float.IsNaN(distance) || distance < PounceMin || distance > PounceMax) return false;
            return heightAbove <= 3f;
        }

        /// <summary>
        /// Scales with distance, then clamps: 4 m gives 6, 5 m gives 7 and 10 m gives 12.
        /// </summary>
        public static float PounceForward(float distance) { return Math.Max(6f, Math.Min(12f, distance * 1.4f)); }
        /// <summary>
        /// Targets more than 0.8 m above get the higher leap.
        /// </summary>
        public static float PounceUp(float heightAbove) { return heightAbove > 0.8f ? 8f : 5f; }
    }

    /// <summary>Timed stat modifier granted by species abilities.</summary>
    internal sealed class SpeciesBoost : SE_Stats
    {
        /// <summary>
        /// Scales outgoing damage in ModifyAttack; 1 leaves it unchanged.
        /// </summary>
        [SerializeField] float _damageMultiplier = 1f;
        [SerializeField] bool _venom;
        /// <summary>
        /// Shared instances that Initialize builds and Shutdown destroys.
        /// </summary>
        internal static SpeciesBoost Rage, Pursuit, Venom, Harden;

        internal static void Initialize()
        {
            Rage = ScriptableObject.CreateInstance<SpeciesBoost>(); Rage.name = "MT_Monsters_SpeciesRage"; Rage.m_ttl = SpeciesAbilityRules.BoostSeconds;
            // Rage adds a 0.25 speed modifier and multiplies hit damage by 1.3.
            Rage.m_speedModifier = SpeciesAbilityRules.RageSpeed; Rage._damageMultiplier = SpeciesAbilityRules.RageDamage;
            Pursuit = ScriptableObject.CreateInstance<SpeciesBoost>(); Pursuit.name = "MT_Monsters_SpeciesPursuit"; Pursuit.m_ttl = SpeciesAbilityRules.BoostSeconds;
            Pursuit.m_speedModifier = SpeciesAbilityRules.PursuitSpeed;
            Venom = ScriptableObject.CreateInstance<SpeciesBoost>(); Venom.name = "MT_Monsters_SpeciesVenom"; Venom.m_ttl = SpeciesAbilityRules.BoostSeconds; Venom._venom = true;
            Harden = ScriptableObject.CreateInstance<SpeciesBoost>(); Harden.name = "MT_Monsters_SpeciesHarden"; Harden.m_ttl = SpeciesAbilityRules.BoostSeconds;
            // Harden makes blunt, slash and pierce damage slightly resisted.
            Harden.m_mods = new System.Collections.Generic.List<HitData.DamageModPair> {
                new HitData.DamageModPair { m_type = HitData.DamageType.Blunt, m_modifier = HitData.DamageModifier.SlightlyResistant },
                new HitData.DamageModPair { m_type = HitData.DamageType.Slash, m_modifier = HitData.DamageModifier.SlightlyResistant },
                new HitData.DamageModPair { m_type = HitData.DamageType.Pierce, m_modifier = HitData.DamageModifier.SlightlyResistant }
            };
        }

        internal static SpeciesBoost For(SpeciesAbility ability)
        {
            switch (ability)
            {
                case SpeciesAbility.Berserk: return Rage;
                case SpeciesAbility.Venom: return Venom;
                case SpeciesAbility.Harden: return Harden;
                // Howl grants the same boost as Pursuit.
                case SpeciesAbility.Pursuit: case SpeciesAbility.Howl: return Pursuit;
                default: return null;
            }
        }

        public override void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
        {
            // Poison is computed from the hit total after the multiplier.
            base.ModifyAttack(skill, ref hitData); hitData.m_damage.Modify(_damageMultiplier);
            if (_venom) hitData.m_damage.m_poison += SpeciesAbilityRules.VenomPoison(hitData.m_damage.GetTotalDamage());
        }

        internal static void Shutdown()
        { if (Rage != null) UnityEngine.Object.Destroy(Rage); if (Pursuit != null) UnityEngine.Object.Destroy(Pursuit); if (Venom != null) UnityEngine.Object.Destroy(Venom); if (Harden != null) UnityEngine.Object.Destroy(Harden); Rage = Pursuit = Venom = Harden = null; }
    }
}
