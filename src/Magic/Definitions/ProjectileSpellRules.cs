/*
 * Maps projectile spell ids to factory functions that build per-cast stats from the definition,
 * the caster's rank and the charge. Get throws for ids with no factory, so callers should check
 * Contains first. Ids exposes the registered ids in sorted order. SpellAreaPayload is a separate
 * value type whose Total sums its damage fields.
 */
using System;
using System.Collections.Generic;
namespace PRIRONOR.Magic.Definitions
{
    public struct ProjectileSpellStats
    {
        public readonly float Blunt, Slash, Pierce, Fire, Frost, Poison, Speed, Push, Stagger, Area, PowerFactor;
        public readonly int Count; public readonly float Spread, Range; public readonly bool Native, ExactArea;
        /// <summary>
        /// Most factories call this positionally, so argument order matters: blunt, slash, pierce,
        /// fire, frost, poison, speed, push, stagger, area, powerFactor, count, spread, range,
        /// native, exactArea.
        /// </summary>
        public ProjectileSpellStats(float blunt = 0f, float slash = 0f, float pierce = 0f, float fire = 0f, float frost = 0f,
            float poison = 0f, float speed = 0f, float push = 0f, float stagger = 1f, float area = 0f,
            float powerFactor = 1f, int count = 1, float spread = 0f, float range = 0f, bool native = true, bool exactArea = false)
        { Blunt = blunt; Slash = slash; Pierce = pierce; Fire = fire; Frost = frost; Poison = poison; Speed = speed;
          Push = push; Stagger = stagger; Area = area; PowerFactor = powerFactor; Count = count; Spread = spread; Range = range; Native = native; ExactArea = exactArea; }
    }
    public struct SpellAreaPayload
    {
        public readonly float Blunt, Slash, Frost, Lightning, Push, Stagger, Pierce, Poison;
        public SpellAreaPayload(float blunt = 0f, float slash = 0f, float frost = 0f, float lightning = 0f, float push = 0f, float stagger = 1f, float pierce = 0f, float poison = 0f)
        { Blunt = blunt; Slash = slash; Frost = frost; Lightning = lightning; Push = push; Stagger = stagger; Pierce = pierce; Poison = poison; }
        /// <summary>
        /// Push and Stagger are left out of the total.
        /// </summary>
        public float Total { get { return Blunt + Slash + Frost + Lightning + Pierce + Poison; } }
    }
    public static class ProjectileSpellRules
    {
        public const float CrescentRange = 50f, CrescentSpeed = 40f, CrescentRetention = .7f;
        public const int CrescentMaxCuts = 4;
        public const float MeteorRainInterval = .25f, MeteorRainSeconds = 4f, MeteorRainRadius = 12f, ExodusSelfFire = 2f;
        /// <summary>
        /// Static initializers run in textual order, so Factories must stay above SpellIds, because
        /// CreateIds reads Factories.
        /// </summary>
        private static readonly Dictionary<string, Func<MagicSpellDefinition, int, float, ProjectileSpellStats>> Factories = CreateFactories();
        private static readonly IReadOnlyCollection<string> SpellIds = CreateIds();
        public static IReadOnlyCollection<string> Ids { get { return SpellIds; } }
        public static bool Contains(string spellId) { return spellId != null && Factories.ContainsKey(spellId); }
        public static ProjectileSpellStats Get(MagicSpellDefinition spell, int rank, float charge)
        {
            if (spell == null) throw new ArgumentNullException("spell");
            Func<MagicSpellDefinition, int, float, ProjectileSpellStats> f;
            // An unregistered id throws ArgumentException instead of returning default stats.
            if (!Factories.TryGetValue(spell.Id, out f)) throw new ArgumentException("No projectile rules registered for spell " + spell.Id + ".", "spell");
            return f(spell, rank, charge);
        }
        public static float AreaScale(float charge) { return MagicChargeRules.AreaScale(charge); }
        public static float MinimumImpactArea(ProjectileSpellStats stats, float charge)
        {
            // Exact-area stats keep their area unchanged. Fire projectiles otherwise get at least
            // the fire charge area.
            if (stats.ExactArea) return stats.Area;
            return stats.Fire > 0f ? Math.Max(stats.Area, MagicChargeRules.FireChargeAoe(charge)) : stats.Area;
        }
        private static Dictionary<string, Func<MagicSpellDefinition, int, float, ProjectileSpellStats>> CreateFactories()
        {
            // Dictionary.Add throws on a duplicate id, which would make type initialization fail.
            var f = new Dictionary<string, Func<MagicSpellDefinition, int, float, ProjectileSpellStats>>(StringComparer.Ordinal);
            f.Add("bala_piedra", StoneBullet); f.Add("canon_piedra", StoneCannon); f.Add("lanzas_tierra", EarthSpears);
            f.Add("bala_agua", WaterBullet); f.Add("lanza_hielo", IceSpear); f.Add("metralla_hielo", IceShrapnel);
            f.Add("lluvia_brasas", EmberRain); f.Add("siembra_putrida", RottenSeed); f.Add("bilis_corrosiva", CorrosiveBile);
            f.Add("sol_negro", BlackSun); f.Add("impacto_astral", AstralImpact); f.Add("hoja_viento", WindBlade);
            return f;
        }
        private static IReadOnlyCollection<string> CreateIds()
        {
            // Sorting with an ordinal comparison gives Ids a fixed order whatever the dictionary's
            // internal order.
            string[] ids = new string[Factories.Count]; Factories.Keys.CopyTo(ids, 0); Array.Sort(ids, StringComparer.Ordinal);
            return new System.Collections.ObjectModel.ReadOnlyCollection<string>(ids);
        }
        /// <summary>
        /// Push is 30 × charge, raised by half at rank 2 or above. At rank 2 with charge 2, that
        /// gives 90. Rank 2 also raises the power factor to 1.3, and rank 4 raises stagger to 10.
        /// </summary>
        private static ProjectileSpellStats StoneBullet(MagicSpellDefinition spell, int rank, float charge) { return new ProjectileSpellStats(MagicPowerRules.Base(0), 0f, MagicPowerRules.Base(0) * .5f, 0, 0, 0, 35, 30f * charge * (rank >= 2 ? 1.5f : 1f), rank >= 4 ? 10 : 1, 0, rank >= 2 ? 1.3f : 1, 1, 0f, 0, true, false); }
        private static ProjectileSpellStats StoneCannon(MagicSpellDefinition spell, int rank, float charge) { return new ProjectileSpellStats(MagicPowerRules.Base(4) * 1.2f, 0, MagicPowerRules.Base(4) * .3f, 0, 0, 0, 45, 70, 10, 3.5f, 1f, 1, 0f, 0, true, false); }
        private static ProjectileSpellStats EarthSpears(MagicSpellDefinition spell, int rank, float charge) { return new ProjectileSpellStats(0, 0, MagicPowerRules.Base(3) * .6f, 0, 0, 0, 30, 20, 2, 0, 1, 3, 10, 0, true, false); }
        /// <summary>
        /// At rank 3 or above, three projectiles are fired across a spread of 6.
        /// </summary>
        private static ProjectileSpellStats WaterBullet(MagicSpellDefinition spell, int rank, float charge) { return new ProjectileSpellStats(MagicPowerRules.Base(0) * .85f, 0, 0, 0, 0, 0, 28, 25, 1, 2.5f, 1f, rank >= 3 ? 3 : 1, 6, 0, true, false); }
        /// <summary>
        /// Pierce and frost are fixed values. The area comes from IceLanceRules and is marked
        /// exact, so the fire minimum never widens it.
        /// </summary>
        private static ProjectileSpellStats IceSpear(MagicSpellDefinition spell, int rank, float charge) { return new ProjectileSpellStats(0, 0, 22.5f, 0, 45f, 0, 35, 0, 1, IceLanceRules.Radius(rank, charge), 1f, 1, 0f, 0, true, true); }
        /// <summary>
        /// Damage and push come from the definition, split into 7 fragments with a spread of 4.
        /// </summary>
        private static ProjectileSpellStats IceShrapnel(MagicSpellDefinition spell, int rank, float charge) { return new ProjectileSpellStats(0, 0, spell.Pierce, 0, spell.Frost, 0, 38, spell.PushForce, 1, 0, 1, 7, 4f, 0, true, false); }
        private static ProjectileSpellStats EmberRain(MagicSpellDefinition spell, int rank, float charge) { return new ProjectileSpellStats(5f, 0, 0, MagicPowerRules.Base(2) * 1.6f, 0, 0, 26, 0, 1, 3.5f, 1, 1, 0, 0, true, false); }
        private static ProjectileSpellStats RottenSeed(MagicSpellDefinition spell, int rank, float charge) { return new ProjectileSpellStats(0, 0, 0, 0, 0, MagicPowerRules.Base(3) * .6f, 20, 10, 1, 4, 1, 1, 0, 0, true, true); }
        private static ProjectileSpellStats CorrosiveBile(MagicSpellDefinition spell, int rank, float charge) { return new ProjectileSpellStats(0, 0, 0, 0, 0, MagicPowerRules.Base(4) * .5f, 25, 10, 1, 1.5f, 1, 1, 0, 0, true, true); }
        /// <summary>
        /// Sixteen projectiles use the meteor-rain radius of 12 as their range.
        /// </summary>
        private static ProjectileSpellStats BlackSun(MagicSpellDefinition spell, int rank, float charge) { return new ProjectileSpellStats(MagicPowerRules.Base(6) * .08f, 0, 0, MagicPowerRules.Base(6) * .2f, 0, 0, 35, 60, 2, 3, 1, 16, 0, ProjectileSpellRules.MeteorRainRadius, true, false); }
        /// <summary>
        /// Blunt, fire, push and stagger come from the definition, and the definition's radius is
        /// scaled by the charge area factor.
        /// </summary>
        private static ProjectileSpellStats AstralImpact(MagicSpellDefinition spell, int rank, float charge) { return new ProjectileSpellStats(spell.Blunt, 0, 0, spell.Fire, 0, 0, 32, spell.PushForce, spell.StaggerMultiplier, spell.Radius * AreaScale(charge), 1, 1, 0, 0, true, false); }
        /// <summary>
        /// This is the only factory that marks its projectile as non-native. It uses the crescent
        /// speed of 40 and range of 50.
        /// </summary>
        private static ProjectileSpellStats WindBlade(MagicSpellDefinition spell, int rank, float charge) { return new ProjectileSpellStats(0, MagicPowerRules.Base(1), 0, 0, 0, 0, ProjectileSpellRules.CrescentSpeed, 15, 1, 0, 1, 1, 0, ProjectileSpellRules.CrescentRange, false, false); }
    }
}
