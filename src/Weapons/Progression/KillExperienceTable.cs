/*
 * Assigns mastery experience to kills. Known creatures get a fixed value from a hand-tuned species
 * list, looked up by exact prefab name through a dictionary built once when the class first loads.
 * Anything else is priced from its maximum health, with separate divisors and clamps for bosses.
 * BowShare then derives the smaller bow award from a melee value.
 */
using System;
using System.Collections.Generic;

namespace PRIRONOR.Weapons.Progression
{
    /// <summary>
    /// Immutable row of the species list: prefab key, localization token, flat experience, region
    /// grouping and a boss flag.
    /// </summary>
    internal sealed class KillSpecies
    {
        internal readonly string Prefab;
        internal readonly string NameToken;
        internal readonly int Experience;
        internal readonly bool Boss;
        internal readonly KillExperienceRegion Region;
        internal KillSpecies(string prefab, string nameToken, int experience, KillExperienceRegion region, bool boss = false)
        {
            Prefab = prefab;
            NameToken = nameToken;
            Experience = experience;
            Region = region;
            Boss = boss;
        }
    }

    internal static class KillExperienceTable
    {
        /// <summary>
        /// Fallback for unlisted creatures: non-bosses earn one point per 20 max health within
        /// 2..150, bosses one per 40 within 60..600. For example, a 500-health creature earns 25
        /// and a 10000-health boss earns 250.
        /// </summary>
        internal const int UnknownMinimum = 2;
        internal const int UnknownMaximum = 150;
        internal const int UnknownHealthPerPoint = 20;
        internal const int UnknownBossMinimum = 60;
        internal const int UnknownBossMaximum = 600;
        internal const int UnknownBossHealthPerPoint = 40;
        /// <summary>
        /// Within this class only Prefab and Experience are read, and only through Build.
        /// </summary>
        internal static readonly KillSpecies[] Species = new KillSpecies[]
        {
            new KillSpecies("Boar","$enemy_boar",3,KillExperienceRegion.Meadows),new KillSpecies("Neck","$enemy_neck",3,KillExperienceRegion.Meadows),new KillSpecies("Deer","$enemy_deer",4,KillExperienceRegion.Meadows),new KillSpecies("Greyling","$enemy_greyling",4,KillExperienceRegion.Meadows),
            new KillSpecies("Greydwarf","$enemy_greydwarf",6,KillExperienceRegion.BlackForest),new KillSpecies("Skeleton","$enemy_skeleton",8,KillExperienceRegion.BlackForest),new KillSpecies("Greydwarf_Shaman","$enemy_greydwarfshaman",8,KillExperienceRegion.BlackForest),new KillSpecies("Greydwarf_Elite","$enemy_greydwarfbrute",12,KillExperienceRegion.BlackForest),new KillSpecies("Troll","$enemy_troll",40,KillExperienceRegion.BlackForest),
            new KillSpecies("Blob","$enemy_blob",12,KillExperienceRegion.Swamp),new KillSpecies("Draugr","$enemy_draugr",15,KillExperienceRegion.Swamp),new KillSpecies("Draugr_Elite","$enemy_draugrelite",25,KillExperienceRegion.Swamp),new KillSpecies("Wraith","$enemy_wraith",25,KillExperienceRegion.Swamp),new KillSpecies("Abomination","$enemy_abomination",50,KillExperienceRegion.Swamp),
            new KillSpecies("Wolf","$enemy_wolf",20,KillExperienceRegion.Mountain),new KillSpecies("Hatchling","$enemy_drake",22,KillExperienceRegion.Mountain),new KillSpecies("Fenring","$enemy_fenring",30,KillExperienceRegion.Mountain),new KillSpecies("StoneGolem","$enemy_stonegolem",60,KillExperienceRegion.Mountain),
            new KillSpecies("Deathsquito","$enemy_deathsquito",15,KillExperienceRegion.Plains),new KillSpecies("Goblin","$enemy_goblin",25,KillExperienceRegion.Plains),new KillSpecies("GoblinShaman","$enemy_goblinshaman",30,KillExperienceRegion.Plains),new KillSpecies("Lox","$enemy_lox",40,KillExperienceRegion.Plains),new KillSpecies("GoblinBrute","$enemy_goblinbrute",45,KillExperienceRegion.Plains),
            new KillSpecies("Tick","$enemy_tick",20,KillExperienceRegion.Mistlands),new KillSpecies("Seeker","$enemy_seeker",45,KillExperienceRegion.Mistlands),new KillSpecies("SeekerBrute","$enemy_seekerbrute",80,KillExperienceRegion.Mistlands),new KillSpecies("Gjall","$enemy_gjall",90,KillExperienceRegion.Mistlands),
            new KillSpecies("Charred_Melee","$enemy_charred_melee",50,KillExperienceRegion.Ashlands),new KillSpecies("FallenValkyrie","$enemy_fallenvalkyrie",100,KillExperienceRegion.Ashlands),new KillSpecies("Morgen","$enemy_morgen",120,KillExperienceRegion.Ashlands),
            new KillSpecies("Eikthyr","$enemy_eikthyr",60,KillExperienceRegion.Bosses,true),new KillSpecies("gd_king","$enemy_gdking",120,KillExperienceRegion.Bosses,true),new KillSpecies("Bonemass","$enemy_bonemass",200,KillExperienceRegion.Bosses,true),new KillSpecies("Dragon","$enemy_dragon",300,KillExperienceRegion.Bosses,true),new KillSpecies("GoblinKing","$enemy_goblinking",400,KillExperienceRegion.Bosses,true),new KillSpecies("SeekerQueen","$enemy_seekerqueen",500,KillExperienceRegion.Bosses,true),new KillSpecies("Fader","$enemy_fader",600,KillExperienceRegion.Bosses,true)
        };
        /// <summary>
        /// Initialized from Species at type load, so Species must stay declared above it: static
        /// field initializers run in textual order, and Build would otherwise read a null array.
        /// </summary>
        private static readonly Dictionary<string, int> ByPrefab = Build();

        private static Dictionary<string, int> Build()
        {
            // Ordinal keys make the match case-sensitive, so "troll" would miss "Troll" and fall
            // through to health pricing.
            Dictionary<string, int> values = new Dictionary<string, int>(StringComparer.Ordinal);
            for (int i = 0; i < Species.Length; i++)
            {
                // Indexer assignment rather than Add means a repeated prefab keeps the later row's
                // value instead of throwing.
                values[Species[i].Prefab] = Species[i].Experience;
            }
            return values;
        }

        /// <summary>
        /// A listed prefab returns its table value whatever the boss flag or health. Only unlisted
        /// or null prefabs use the boss flag, to choose between the two health formulas.
        /// </summary>
        internal static int MeleeExperience(string prefab, bool boss, float maxHealth)
        {
            if (prefab != null && ByPrefab.TryGetValue(prefab, out int value))
            {
                return value;
            }
            // NaN, infinite and negative health count as 0, which the clamps lift to the minimum:
            // 2 for creatures, 60 for bosses.
            float health = float.IsNaN(maxHealth) || float.IsInfinity(maxHealth) ? 0f : Math.Max(0f, maxHealth);
            if (!boss)
            {
                // Math.Round uses banker's rounding here: 50 health gives 2.5, rounded to 2, while
                // 70 gives 3.5, rounded to 4.
                return Clamp((int)Math.Round(health / UnknownHealthPerPoint), UnknownMinimum, UnknownMaximum);
            }
            return Clamp((int)Math.Round(health / UnknownBossHealthPerPoint), UnknownBossMinimum, UnknownBossMaximum);
        }

        internal static int BowShare(int melee)
        {
            // Two thirds of the melee value, midpoint away from zero, never below 1 for a positive
            // kill. For example, 3 gives 2, 4 gives 2.67 so 3, and 1 gives 0.67 so 1; zero or
            // negative gives 0.
            return melee <= 0 ? 0 : Math.Max(1, (int)Math.Round(melee * 2.0 / 3.0, MidpointRounding.AwayFromZero));
        }

        private static int Clamp(int value, int min, int max)
        {
            return Math.Max(min, Math.Min(max, value));
        }
    }
}
