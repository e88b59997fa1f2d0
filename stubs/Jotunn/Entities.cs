// Stand-in for Jotunn's custom entities (Jotunn.Entities): cloned prefabs with their config applied, as handed to the managers, and the ConsoleCommand base class.
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Entities
{
    public partial class CustomPrefab
    {
        public GameObject Prefab { get; }

        /// <summary>
        /// The fixReference argument is ignored here: no mock references in the prefab are replaced
        /// by the game's real prefabs, which Jotunn does when it is true.
        /// </summary>
        public CustomPrefab(GameObject prefab, bool fixReference) { Prefab = prefab; }
    }

    public partial class CustomRecipe
    {
        public Recipe Recipe { get; }
        internal string CraftingStation, RepairStation;
        internal RequirementConfig[] Requirements;

        internal CustomRecipe(Recipe recipe) { Recipe = recipe; }

        /// <summary>Resolves the stations and resources by prefab name, once every item of the batch exists.</summary>
        internal void Resolve()
        {
            if (CraftingStation != null) Recipe.m_craftingStation = PrefabLookup.Find(CraftingStation)?.GetComponent<CraftingStation>();
            if (RepairStation != null) Recipe.m_repairStation = PrefabLookup.Find(RepairStation)?.GetComponent<CraftingStation>();
            if (Requirements != null) Recipe.m_resources = RequirementConfig.GetRequirements(Requirements);
        }
    }

    public partial class CustomItem
    {
        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        public CustomRecipe Recipe { get; }

        /// <summary>
        /// fixReference is ignored here as well, while Jotunn resolves mock references in the
        /// prefab when it is true.
        /// </summary>
        public CustomItem(GameObject itemPrefab, bool fixReference)
        {
            ItemPrefab = itemPrefab;
            ItemDrop = itemPrefab != null ? itemPrefab.GetComponent<ItemDrop>() : null;
        }

        public CustomItem(string name, string basePrefabName, ItemConfig itemConfig)
        {
            ItemPrefab = PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName);
            if (ItemPrefab == null) return;
            ItemDrop = ItemPrefab.GetComponent<ItemDrop>();
            if (ItemDrop == null || itemConfig == null) return;
            var shared = ItemDrop.m_itemData.m_shared;
            if (!string.IsNullOrEmpty(itemConfig.Name)) shared.m_name = itemConfig.Name;
            if (!string.IsNullOrEmpty(itemConfig.Description)) shared.m_description = itemConfig.Description;
            if (itemConfig.Icon != null) shared.m_icons = new[] { itemConfig.Icon };
            // An item without requirements gets no recipe: it can't be crafted.
            if (itemConfig.Requirements == null || itemConfig.Requirements.Length == 0) return;
            Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = "Recipe_" + name;
            recipe.m_item = ItemDrop;
            recipe.m_amount = itemConfig.Amount;
            recipe.m_enabled = true;
            recipe.m_minStationLevel = itemConfig.MinStationLevel;
            Recipe = new CustomRecipe(recipe)
            {
                CraftingStation = itemConfig.CraftingStation, RepairStation = itemConfig.RepairStation,
                Requirements = itemConfig.Requirements
            };
        }
    }

    public partial class CustomPiece
    {
        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        internal string PieceTable, Category;
        internal RequirementConfig[] Requirements;

        public CustomPiece(string name, string baseName, PieceConfig pieceConfig)
        {
            PiecePrefab = PrefabManager.Instance.CreateClonedPrefab(name, baseName);
            if (PiecePrefab == null) return;
            Piece = PiecePrefab.GetComponent<Piece>();
            if (Piece == null || pieceConfig == null) return;
            if (!string.IsNullOrEmpty(pieceConfig.Name)) Piece.m_name = pieceConfig.Name;
            if (!string.IsNullOrEmpty(pieceConfig.Description)) Piece.m_description = pieceConfig.Description;
            if (pieceConfig.Icon != null) Piece.m_icon = pieceConfig.Icon;
            PieceTable = pieceConfig.PieceTable;
            Category = pieceConfig.Category;
            Requirements = pieceConfig.Requirements;
        }
    }

    public partial class CustomCreature
    {
        public GameObject Prefab { get; }

        public CustomCreature(string creatureName, string basePrefabName, CreatureConfig creatureConfig)
            : this(PrefabManager.Instance.CreateClonedPrefab(creatureName, basePrefabName), creatureConfig) { }

        public CustomCreature(string creatureName, GameObject basePrefab, CreatureConfig creatureConfig)
            : this(PrefabManager.Instance.CreateClonedPrefab(creatureName, basePrefab), creatureConfig) { }

        private CustomCreature(GameObject prefab, CreatureConfig config)
        {
            Prefab = prefab;
            Character character = prefab != null ? prefab.GetComponent<Character>() : null;
            if (character == null || config == null) return;
            if (!string.IsNullOrEmpty(config.Name)) character.m_name = config.Name;
            if (config.Faction.HasValue) character.m_faction = config.Faction.Value;
            if (!string.IsNullOrEmpty(config.Group)) character.m_group = config.Group;
        }
    }

    public partial class CustomStatusEffect
    {
        public StatusEffect StatusEffect { get; }

        /// <summary>
        /// fixReference is ignored here, unlike Jotunn, which fixes mock references when it is
        /// true.
        /// </summary>
        public CustomStatusEffect(StatusEffect statusEffect, bool fixReference = false) { StatusEffect = statusEffect; }
    }

    public partial class CustomLocation
    {
        public GameObject Prefab { get; }
        public LocationConfig Config { get; }

        /// <summary>
        /// fixReference is ignored here, while Jotunn resolves mock references in the exterior
        /// prefab when it is true.
        /// </summary>
        public CustomLocation(GameObject exteriorPrefab, bool fixReference, LocationConfig locationConfig)
        {
            Prefab = exteriorPrefab; Config = locationConfig ?? new LocationConfig();
        }
    }

    public partial class CustomItemConversion
    {
        public FermenterConversionConfig Config { get; }
        public CustomItemConversion(FermenterConversionConfig config) { Config = config; }
    }

    /// <summary>A console command: typed as "Name arg1 arg2 ...", Run gets the arguments after the name.</summary>
    public abstract partial class ConsoleCommand
    {
        public abstract string Name { get; }
        public abstract string Help { get; }
        public virtual bool IsCheat => false;
        public abstract void Run(string[] args);
    }
}
