// Stand-in for Jotunn's configuration types (Jotunn.Configs): what custom items, pieces, creatures, skills, locations, buttons and conversions are made with; the crafting stations' prefab names.
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Configs
{
    /// <summary>One resource of a recipe or a piece: the item's prefab name, how many, how many more per level.</summary>
    public partial class RequirementConfig
    {
        public string Item;
        public int Amount;
        public int AmountPerLevel;
        public bool Recover;

        public RequirementConfig() { }
        public RequirementConfig(string item, int amount, int amountPerLevel = 0, bool recover = false)
        {
            Item = item; Amount = amount; AmountPerLevel = amountPerLevel; Recover = recover;
        }

        internal Piece.Requirement GetRequirement()
        {
            GameObject prefab = PrefabLookup.Find(Item);
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            // An item whose prefab is not found is left out of the recipe in this stub, with a
            // warning. Jotunn instead puts in a mock item that it resolves once the game's prefabs
            // exist.
            if (drop == null) { Logger.LogWarning("Requirement item not found: " + Item); return null; }
            return new Piece.Requirement { m_resItem = drop, m_amount = Amount, m_amountPerLevel = AmountPerLevel, m_recover = Recover };
        }

        internal static Piece.Requirement[] GetRequirements(IEnumerable<RequirementConfig> configs)
        {
            var list = new List<Piece.Requirement>();
            if (configs != null)
                foreach (var c in configs) { var r = c?.GetRequirement(); if (r != null) list.Add(r); }
            return list.ToArray();
        }
    }

    public partial class ItemConfig
    {
        public string Name;
        public string Description;
        public Sprite Icon;
        public int Amount = 1;
        public string CraftingStation;
        public string RepairStation;
        public int MinStationLevel = 1;
        public RequirementConfig[] Requirements = new RequirementConfig[0];
    }

    public partial class PieceConfig
    {
        public string Name;
        public string Description;
        public Sprite Icon;
        public string PieceTable;
        public string Category;
        public RequirementConfig[] Requirements = new RequirementConfig[0];

        public void AddRequirement(RequirementConfig requirementConfig)
        {
            if (requirementConfig == null) return;
            var list = new List<RequirementConfig>(Requirements ?? new RequirementConfig[0]) { requirementConfig };
            Requirements = list.ToArray();
        }
    }

    public partial class CreatureConfig
    {
        public string Name;
        public Character.Faction? Faction;
        public string Group;
    }

    public partial class SkillConfig
    {
        public string Identifier;
        public string Name;
        public string Description;
        public Sprite Icon;
        public float IncreaseStep = 1f;
    }

    public partial class LocationConfig
    {
        public Heightmap.Biome Biome;
        public Heightmap.BiomeArea BiomeArea = Heightmap.BiomeArea.Everything;
        public int Quantity;
        public bool Priotized;
        public float ExteriorRadius;
        public bool ClearArea;
        public bool RandomRotation;
        public bool SlopeRotation;
        public float MinAltitude = -1000f;
        public float MaxAltitude = 1000f;
        public float MaxTerrainDelta = 2f;
        public float MinDistanceFromSimilar;
        public bool InForest;
    }

    /// <summary>A key that the game's input reads under Name (ZInput.GetButtonDown(Name)).</summary>
    public partial class ButtonConfig
    {
        public string Name;
        public KeyCode Key;
    }

    /// <summary>One item turned into another by the fermenter.</summary>
    public partial class FermenterConversionConfig
    {
        public string Station = "fermenter";
        public string FromItem;
        public string ToItem;
        public int ProducedItems = 6;
    }

    /// <summary>Prefab names of the game's crafting stations.</summary>
    public static partial class CraftingStations
    {
        public const string Workbench = "piece_workbench";
        public const string Forge = "forge";
        public const string Cauldron = "piece_cauldron";
        public const string GaldrTable = "piece_magetable";
    }
}
