/*
 * Holds the fixed table of sword techniques as static definitions, plus an ordinal lookup from
 * technique id to definition. Each definition is immutable once built, and its constructor derives
 * localization keys and a default icon id from the id. Ring techniques set width and speed to 0.
 * Postures use damage multiplier and range 0 with a duration, except StillEdge, which is a posture
 * that also carries a multiplier and a range. Static initialization runs in this order: the
 * entries, then All, then the lookup built from All.
 */
using PRIRONOR.Weapons.Progression;

namespace PRIRONOR.Weapons.Techniques.Definitions
{
    internal static class SwordTechniqueCatalog
    {
        /// <summary>
        /// Stamina 16, cooldown 5, multiplier 0.55, range 14, width 1.6 and speed 24 match the
        /// constants in AirSlashRules, which AirSlashRuntime reads, so both must change together to
        /// stay consistent.
        /// </summary>
        public static readonly SwordTechniqueDefinition AirSlash = new SwordTechniqueDefinition(
            id: "air_slash", style: SwordStyle.Sword, requiredRank: 1,
            staminaCost: 16f, cooldownSeconds: 5f, damageMultiplier: 0.55f,
            range: 14f, width: 1.6f, speed: 24f, staggerMultiplier: 1f, pushForce: 10f,
            requiresSwordOnly: true);

        /// <summary>
        /// WindThrust is narrower and faster than AirSlash: width 0.7 against 1.6, and speed 45
        /// against 24.
        /// </summary>
        public static readonly SwordTechniqueDefinition WindThrust = new SwordTechniqueDefinition(
            id: "wind_thrust", style: SwordStyle.Sword, requiredRank: 2,
            staminaCost: 18f, cooldownSeconds: 7f, damageMultiplier: 0.9f,
            range: 10f, width: 0.7f, speed: 45f, staggerMultiplier: 1.2f, pushForce: 12f,
            requiresSwordOnly: true);

        /// <summary>
        /// Ring entries pass width and speed 0; isDome appears only on the North rings NorthWhirl
        /// and SteelStorm.
        /// </summary>
        public static readonly SwordTechniqueDefinition NorthWhirl = new SwordTechniqueDefinition(
            id: "north_whirl", style: SwordStyle.North, requiredRank: 2,
            staminaCost: 22f, cooldownSeconds: 15f, damageMultiplier: 0.8f,
            range: 3.2f, width: 0f, speed: 0f, staggerMultiplier: 2.5f, pushForce: 25f,
            isRing: true, isDome: true, pulses: 1, requiresSwordOnly: true);

        public static readonly SwordTechniqueDefinition Supersonic = new SwordTechniqueDefinition(
            id: "supersonic", style: SwordStyle.Sword, requiredRank: 3,
            staminaCost: 24f, cooldownSeconds: 11f, damageMultiplier: 1.1f,
            range: 22f, width: 1.2f, speed: 55f, staggerMultiplier: 1.5f, pushForce: 15f,
            requiresSwordOnly: true);

        public static readonly SwordTechniqueDefinition SpellCut = new SwordTechniqueDefinition(
            id: "spell_cut", style: SwordStyle.Sword, requiredRank: 3,
            staminaCost: 20f, cooldownSeconds: 24f, damageMultiplier: 0.7f,
            range: 12f, width: 1.4f, speed: 60f, staggerMultiplier: 4f, pushForce: 15f,
            requiresSwordOnly: true);

        /// <summary>
        /// Water-style entries other than StillEdge leave requiresSwordOnly at its default of
        /// false.
        /// </summary>
        public static readonly SwordTechniqueDefinition RiverCut = new SwordTechniqueDefinition(
            id: "river_cut", style: SwordStyle.Water, requiredRank: 3,
            staminaCost: 24f, cooldownSeconds: 14f, damageMultiplier: 0.7f,
            range: 4f, width: 0f, speed: 0f, staggerMultiplier: 2f, pushForce: 40f,
            isRing: true, pulses: 1);

        /// <summary>
        /// CrescentMoon has the widest wave at 4.2 but the slowest travel speed, 18.
        /// </summary>
        public static readonly SwordTechniqueDefinition CrescentMoon = new SwordTechniqueDefinition(
            id: "crescent_moon", style: SwordStyle.Sword, requiredRank: 4,
            staminaCost: 30f, cooldownSeconds: 18f, damageMultiplier: 0.85f,
            range: 10f, width: 4.2f, speed: 18f, staggerMultiplier: 3f, pushForce: 30f,
            requiresSwordOnly: true);

        public static readonly SwordTechniqueDefinition CurrentDance = new SwordTechniqueDefinition(
            id: "current_dance", style: SwordStyle.Water, requiredRank: 4,
            staminaCost: 28f, cooldownSeconds: 16f, damageMultiplier: 0.9f,
            range: 4.5f, width: 0f, speed: 0f, staggerMultiplier: 1.5f, pushForce: 20f,
            isRing: true, pulses: 1);

        public static readonly SwordTechniqueDefinition SteelStorm = new SwordTechniqueDefinition(
            id: "steel_storm", style: SwordStyle.North, requiredRank: 5,
            staminaCost: 34f, cooldownSeconds: 22f, damageMultiplier: 1.0f,
            range: 5f, width: 0f, speed: 0f, staggerMultiplier: 2.5f, pushForce: 30f,
            isRing: true, isDome: true, pulses: 1);

        /// <summary>
        /// LongSwordLight carries the largest damage multiplier (2.4) and the highest speed (160)
        /// in the table.
        /// </summary>
        public static readonly SwordTechniqueDefinition LongSwordLight = new SwordTechniqueDefinition(
            id: "long_sword_light", style: SwordStyle.Sword, requiredRank: 6,
            staminaCost: 38f, cooldownSeconds: 45f, damageMultiplier: 2.4f,
            range: 22f, width: 1f, speed: 160f, staggerMultiplier: 4f, pushForce: 20f,
            requiresSwordOnly: true);

        /// <summary>
        /// Passing iconAssetId replaces the icon id that the constructor would otherwise build from
        /// the id.
        /// </summary>
        public static readonly SwordTechniqueDefinition SwampFist = new SwordTechniqueDefinition(
            id: "swamp_fist", style: SwordStyle.North, requiredRank: 3,
            staminaCost: 24f, cooldownSeconds: 14f, damageMultiplier: 0.7f,
            range: 3f, width: 0f, speed: 0f, staggerMultiplier: 2f, pushForce: 20f,
            isRing: true, pulses: 1, requiresSwordOnly: false,
            iconAssetId: "tecnica_puno_cienaga");

        /// <summary>
        /// ThunderJudgment does not pass requiresSwordOnly, so unlike the other Sword-style waves
        /// it keeps the default of false.
        /// </summary>
        public static readonly SwordTechniqueDefinition ThunderJudgment = new SwordTechniqueDefinition(
            id: "thunder_judgment", style: SwordStyle.Sword, requiredRank: 6,
            staminaCost: 36f, cooldownSeconds: 30f, damageMultiplier: 1.4f,
            range: 16f, width: 1.6f, speed: 50f, staggerMultiplier: 3f, pushForce: 15f,
            iconAssetId: "tecnica_juicio_trueno");

        public static readonly SwordTechniqueDefinition FrozenTide = new SwordTechniqueDefinition(
            id: "frozen_tide", style: SwordStyle.Water, requiredRank: 6,
            staminaCost: 34f, cooldownSeconds: 28f, damageMultiplier: 1.0f,
            range: 5f, width: 0f, speed: 0f, staggerMultiplier: 2.5f, pushForce: 25f,
            isRing: true, pulses: 1, iconAssetId: "tecnica_marea_helada");

        public static readonly SwordTechniqueDefinition NorthWrath = new SwordTechniqueDefinition(
            id: "north_wrath", style: SwordStyle.North, requiredRank: 6,
            staminaCost: 38f, cooldownSeconds: 30f, damageMultiplier: 1.3f,
            range: 5.5f, width: 0f, speed: 0f, staggerMultiplier: 4f, pushForce: 35f,
            isRing: true, pulses: 1, iconAssetId: "tecnica_ira_norte");

        /// <summary>
        /// Posture entries set isPosture with a 30 second duration and zero damage and range;
        /// width, speed, stagger and push fall back to the constructor defaults.
        /// </summary>
        public static readonly SwordTechniqueDefinition BleedingEdge = new SwordTechniqueDefinition(
            id: "bleeding_edge", style: SwordStyle.North, requiredRank: 3,
            staminaCost: 12f, cooldownSeconds: 40f, damageMultiplier: 0f, range: 0f, durationSeconds: 30f, isPosture: true);

        public static readonly SwordTechniqueDefinition Flow = new SwordTechniqueDefinition(
            id: "flow", style: SwordStyle.Water, requiredRank: 3,
            staminaCost: 12f, cooldownSeconds: 40f, damageMultiplier: 0f, range: 0f, durationSeconds: 30f, isPosture: true);

        public static readonly SwordTechniqueDefinition LastStand = new SwordTechniqueDefinition(
            id: "last_stand", style: SwordStyle.North, requiredRank: 2,
            staminaCost: 10f, cooldownSeconds: 60f, damageMultiplier: 0f, range: 0f, durationSeconds: 30f, isPosture: true);

        public static readonly SwordTechniqueDefinition TrueStrike = new SwordTechniqueDefinition(
            id: "true_strike", style: SwordStyle.Sword, requiredRank: 2,
            staminaCost: 10f, cooldownSeconds: 35f, damageMultiplier: 0f, range: 0f, durationSeconds: 30f, isPosture: true);

        /// <summary>
        /// StillEdge is the only posture with a damage multiplier, a range and sword-only use, and
        /// at rank 7 it has the highest rank requirement in the table.
        /// </summary>
        public static readonly SwordTechniqueDefinition StillEdge = new SwordTechniqueDefinition(
            id: "still_edge", style: SwordStyle.Water, requiredRank: 7,
            staminaCost: 50f, cooldownSeconds: 150f, damageMultiplier: 0.55f,
            range: 8f, durationSeconds: 20f, requiresSwordOnly: true, isPosture: true);

        /// <summary>
        /// All lists the 19 definitions in an order that differs from the field order, with
        /// CrescentMoon last; any entry left out here cannot be found through TryGet.
        /// </summary>
        public static readonly SwordTechniqueDefinition[] All =
        {
            AirSlash, WindThrust, NorthWhirl, Supersonic, SpellCut,
            RiverCut, CurrentDance, SteelStorm, LongSwordLight,
            SwampFist, ThunderJudgment, FrozenTide, NorthWrath, BleedingEdge, Flow, LastStand, TrueStrike, StillEdge, CrescentMoon
        };

        private static System.Collections.Generic.Dictionary<string, SwordTechniqueDefinition> InitLookup()
        {
            System.Collections.Generic.Dictionary<string, SwordTechniqueDefinition> map =
                new System.Collections.Generic.Dictionary<string, SwordTechniqueDefinition>(System.StringComparer.Ordinal);
            for (int i = 0; i < All.Length; i++)
            {
                // Ids are keyed with ordinal comparison, so lookups are case-sensitive; a repeated
                // id would keep the later entry.
                map[All[i].Id] = All[i];
            }

            return map;
        }

        public static bool TryGet(string id, out SwordTechniqueDefinition definition)
        {
            // Null or empty ids fail without touching the dictionary, whose TryGetValue would
            // throw on a null key.
            if (string.IsNullOrEmpty(id))
            {
                definition = null;
                return false;
            }

            return s_byId.TryGetValue(id, out definition);
        }

        // Initialized after All to preserve the field-initializer order above.
        private static readonly System.Collections.Generic.Dictionary<string, SwordTechniqueDefinition> s_byId = InitLookup();
    }

    /// <summary>
    /// Read-only description of one technique; every value is fixed at construction.
    /// </summary>
    internal sealed class SwordTechniqueDefinition
    {
        public string Id { get; }
        public SwordStyle Style { get; }
        public int RequiredRank { get; }
        public float StaminaCost { get; }
        public float CooldownSeconds { get; }
        public float DamageMultiplier { get; }
        public float Range { get; }
        public float Width { get; }
        public float Speed { get; }
        public float StaggerMultiplier { get; }
        public float PushForce { get; }
        public bool IsRing { get; }
        public bool IsDome { get; }
        /// <summary>
        /// Pulses defaults to 1, and every catalog entry that passes it also uses 1.
        /// </summary>
        public int Pulses { get; }
        public bool IsPosture { get; }
        public float DurationSeconds { get; }
        public bool RequiresSwordOnly { get; }
        public string DisplayNameKey { get; }
        public string DescriptionKey { get; }
        public string IconAssetId { get; }

        /// <summary>
        /// Optional parameters cover the projectile and ring fields, so posture entries can omit
        /// them; the defaults are width 1, speed 25, stagger 1, push 10 and one pulse.
        /// </summary>
        public SwordTechniqueDefinition(string id, SwordStyle style, int requiredRank,
            float staminaCost, float cooldownSeconds, float damageMultiplier,
            float range, float width = 1f, float speed = 25f,
            float staggerMultiplier = 1f, float pushForce = 10f,
            bool isRing = false, bool isDome = false, int pulses = 1,
            bool isPosture = false, float durationSeconds = 0f,
            bool requiresSwordOnly = false,
            string iconAssetId = null)
        {
            Id = id;
            Style = style;
            RequiredRank = requiredRank;
            StaminaCost = staminaCost;
            CooldownSeconds = cooldownSeconds;
            DamageMultiplier = damageMultiplier;
            Range = range;
            Width = width;
            Speed = speed;
            StaggerMultiplier = staggerMultiplier;
            PushForce = pushForce;
            IsRing = isRing;
            IsDome = isDome;
            Pulses = pulses;
            IsPosture = isPosture;
            DurationSeconds = durationSeconds;
            RequiresSwordOnly = requiresSwordOnly;
            // Both localization keys add the same prefix to the id, with an _d suffix for the
            // description: air_slash gives espada_tech_air_slash and espada_tech_air_slash_d.
            DisplayNameKey = "espada_tech_" + id;
            DescriptionKey = "espada_tech_" + id + "_d";
            // A null iconAssetId yields tecnica_ plus the id, so AirSlash uses tecnica_air_slash.
            IconAssetId = iconAssetId ?? "tecnica_" + id;
        }
    }
}
