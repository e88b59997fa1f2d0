/*
 * Holds a fixed table of armor sets, each tied to a weight class, an inclusive world-stage range
 * and three item ids, and picks one for a companion. Pick clamps the stage and walks down from it.
 * At the first stage with any matching set, it returns one of those sets at random. Available
 * drops sets whose pieces the optional Exists hook rejects. Candidates is a shared scratch list
 * that every Pick call reuses.
 */
namespace PRIRONOR.Companions.Backpack
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Immutable record of one armor set; MinStage and MaxStage are both inclusive, so a set with 4
    /// and 4 matches only stage 4.
    /// </summary>
    internal sealed class ArmorSet
    {
        internal ArmorSet(string name, ArmorWeight weight, int minStage, int maxStage, string helmet, string chest, string legs)
        {
            Name = name;
            Weight = weight;
            MinStage = minStage;
            MaxStage = maxStage;
            Helmet = helmet;
            Chest = chest;
            Legs = legs;
        }

        internal string Name { get; }

        internal ArmorWeight Weight { get; }

        internal int MinStage { get; }

        internal int MaxStage { get; }

        internal string Helmet { get; }

        internal string Chest { get; }

        internal string Legs { get; }
    }

    internal static class AdventurerArmorSets
    {
        /// <summary>
        /// Optional check for whether an item id exists; while it is null, every set counts as
        /// available and no piece is looked up.
        /// </summary>
        internal static System.Func<string, bool> Exists;

        /// <summary>
        /// Several sets can cover the same weight and stage; Pick chooses among all of them at
        /// random, not by their order here.
        /// </summary>
        internal static readonly ArmorSet[] All = new ArmorSet[]
        {
            new ArmorSet("Bronze", ArmorWeight.Heavy, 0, 1, "HelmetBronze", "ArmorBronzeChest", "ArmorBronzeLegs"),
            new ArmorSet("Iron", ArmorWeight.Heavy, 2, 3, "HelmetIron", "ArmorIronChest", "ArmorIronLegs"),
            new ArmorSet("Wolf", ArmorWeight.Heavy, 4, 4, "HelmetDrake", "ArmorWolfChest", "ArmorWolfLegs"),
            new ArmorSet("Padded", ArmorWeight.Heavy, 5, 5, "HelmetPadded", "ArmorPaddedCuirass", "ArmorPaddedGreaves"),
            new ArmorSet("Carapace", ArmorWeight.Heavy, 6, 6, "HelmetCarapace", "ArmorCarapaceChest", "ArmorCarapaceLegs"),
            new ArmorSet("Flametal", ArmorWeight.Heavy, 7, 7, "HelmetFlametal", "ArmorFlametalChest", "ArmorFlametalLegs"),
            new ArmorSet("Protector", ArmorWeight.Heavy, 7, 7, "HelmetDNHeavy", "ArmorDeepNorthHeavyChest", "ArmorDeepNorthHeavylegs"),
            new ArmorSet("Protector", ArmorWeight.Heavy, 7, 7, "HelmetDNHeavy", "ArmorDeepNorthHeavyChest", "ArmorDeepNorthHeavyLegs"),

            new ArmorSet("TrollLeather", ArmorWeight.Medium, 0, 1, "HelmetTrollLeather", "ArmorTrollLeatherChest", "ArmorTrollLeatherLegs"),
            new ArmorSet("Root", ArmorWeight.Medium, 2, 3, "HelmetRoot", "ArmorRootChest", "ArmorRootLegs"),
            new ArmorSet("Fenris", ArmorWeight.Medium, 4, 6, "HelmetFenring", "ArmorFenringChest", "ArmorFenringLegs"),
            new ArmorSet("Vilebone", ArmorWeight.Medium, 5, 6, "HelmetBerserkerUndead", "ArmorBerserkerUndeadChest", "ArmorBerserkerUndeadLegs"),
            new ArmorSet("LoxFur", ArmorWeight.Medium, 5, 6, "HelmetLox", "ArmorLoxChest", "ArmorLoxLegs"),
            new ArmorSet("Ask", ArmorWeight.Medium, 7, 7, "HelmetAshlandsMediumHood", "ArmorAshlandsMediumChest", "ArmorAshlandsMediumlegs"),
            new ArmorSet("Vanguard", ArmorWeight.Medium, 7, 7, "HelmetDNMediumHood", "ArmorDeepNorthMediumChest", "ArmorDeepNorthMediumlegs"),
            new ArmorSet("Vanguard", ArmorWeight.Medium, 7, 7, "HelmetDNMediumHood", "ArmorDeepNorthMediumChest", "ArmorDeepNorthMediumLegs"),

            new ArmorSet("TrollLeatherMage", ArmorWeight.Mage, 0, 1, "HelmetTrollLeather", "ArmorTrollLeatherChest", "ArmorTrollLeatherLegs"),
            new ArmorSet("RootMage", ArmorWeight.Mage, 2, 3, "HelmetRoot", "ArmorRootChest", "ArmorRootLegs"),
            new ArmorSet("FenrisMage", ArmorWeight.Mage, 4, 4, "HelmetFenring", "ArmorFenringChest", "ArmorFenringLegs"),
            new ArmorSet("EitrWeave", ArmorWeight.Mage, 5, 6, "HelmetMage", "ArmorMageChest", "ArmorMageLegs"),
            new ArmorSet("Embla", ArmorWeight.Mage, 7, 7, "HelmetMage_Ashlands", "ArmorMageChest_Ashlands", "ArmorMageLegs_Ashlands"),
            new ArmorSet("Caller", ArmorWeight.Mage, 7, 7, "HelmetDNMage", "ArmorDeepNorthMageChest", "ArmorDeepNorthMagelegs"),
            new ArmorSet("Caller", ArmorWeight.Mage, 7, 7, "HelmetDNMage", "ArmorDeepNorthMageChest", "ArmorDeepNorthMageLegs"),
        };

        /// <summary>
        /// Cleared at the start of each stage pass, so it holds only the matches for the stage
        /// being tried; its contents mean nothing between calls.
        /// </summary>
        private static readonly System.Collections.Generic.List<ArmorSet> Candidates = new System.Collections.Generic.List<ArmorSet>(4);

        /// <summary>
        /// Returns null when no set of the weight is available at or below the stage. Example for
        /// Medium at stage 5: Fenris (4-6), Vilebone (5-6) and LoxFur (5-6) all match, so each has
        /// a one-in-three chance. A stage of 9 is clamped to 7 and -2 to 0.
        /// </summary>
        internal static ArmorSet Pick(ArmorWeight weight, int stage, System.Random rng)
        {
            for (int s = System.Math.Max(0, System.Math.Min(7, stage)); s >= 0; s--)
            {
                Candidates.Clear();

                for (int i = 0; i < All.Length; i++)
                {
                    var set = All[i];

                    if (set.Weight == weight && s >= set.MinStage && s <= set.MaxStage && Available(set))
                    {
                        Candidates.Add(set);
                    }
                }

                // Lower stages are tried only when nothing at this stage passes Available, so an
                // unavailable piece downgrades the choice instead of failing it.
                if (Candidates.Count > 0)
                {
                    return Candidates[rng.Next(Candidates.Count)];
                }
            }

            return null;
        }

        private static bool Available(ArmorSet set)
        {
            // Read once into a local so the null check and the three calls use the same delegate;
            // the && chain stops at the first piece that is rejected.
            System.Func<string, bool> exists = Exists;
            return exists == null || (exists(set.Helmet) && exists(set.Chest) && exists(set.Legs));
        }
    }
}
