/*
 * Registers the guild building pieces with Jotunn by cloning vanilla prefabs and dressing them
 * with guild models: six furniture pieces, three service stands, the outpost banner and the
 * mailbox. It also registers plain prefabs for retired ids. Bases are tried in listed order and
 * the first one found is cloned, so vanilla prefabs must be loaded before this runs. Each step
 * returns true at once when its id already exists, so a repeated Register adds no duplicates.
 * Register combines the step results, while retired ids only log a warning.
 */
using System;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using PRIRONOR.Guild.Localization;
using PRIRONOR.Guild.Models;

namespace PRIRONOR.Guild.World
{
    public static class GuildServicePrefabRegistrar
    {
        /// <summary>
        /// Bases lists candidate vanilla prefabs in order of preference. Only the brazier asks the
        /// model step to keep the base's effects.
        /// </summary>
        private static readonly Furniture[] FurnitureDefinitions =
        {
            new Furniture { Id = "MT_Gremio_cofre", Model = "gremio_cofre",
                Icon = "mueble_cofre", Key = "guild_furniture_chest",
                Bases = new[] { "piece_chest", "piece_chest_wood" },
                Requirements = new[] { R("FineWood", 10), R("Iron", 2) } },
            new Furniture { Id = "MT_Gremio_armero", Model = "gremio_armero",
                Icon = "mueble_armero", Key = "guild_furniture_rack",
                Bases = new[] { "piece_chest_wood" },
                Requirements = new[] { R("Wood", 10), R("Bronze", 2) } },
            new Furniture { Id = "MT_Gremio_litera", Model = "gremio_litera",
                Icon = "mueble_litera", Key = "guild_furniture_bunk",
                Bases = new[] { "bed", "piece_bed02" },
                Requirements = new[] { R("FineWood", 12), R("DeerHide", 4),
                    R("LeatherScraps", 4) } },
            new Furniture { Id = "MT_Gremio_brasero", Model = "gremio_brasero",
                Icon = "mueble_brasero", Key = "guild_furniture_brazier",
                Bases = new[] { "piece_brazierfloor01", "fire_pit" },
                Requirements = new[] { R("Bronze", 4), R("Coal", 2) },
                PreserveEffects = true },
            new Furniture { Id = "MT_Gremio_barril", Model = "gremio_barril",
                Icon = "mueble_barril", Key = "guild_furniture_barrel",
                Bases = new[] { "piece_chest_barrel", "piece_chest_wood" },
                Requirements = new[] { R("FineWood", 10), R("Bronze", 2) } },
            new Furniture { Id = "MT_Gremio_carpa", Model = "carpa_campamento",
                Icon = "mueble_carpa", Key = "guild_furniture_tent",
                Bases = new[] { "bed", "piece_bench01" },
                Requirements = new[] { R("Wood", 10), R("DeerHide", 6),
                    R("LeatherScraps", 4) } }
        };

        /// <summary>
        /// Each row holds the retired id followed by its candidate bases. These are cloned as plain
        /// prefabs with no piece config, so the id resolves to a prefab but never appears in the
        /// hammer menu.
        /// </summary>
        private static readonly string[][] Retired =
        {
            new[] { "MT_Gremio_mostrador", "piece_table" },
            new[] { "MT_Gremio_mesa", "piece_table_oak", "piece_table" },
            new[] { "MT_Gremio_banco", "piece_bench01", "piece_chair" }
        };

        /// <summary>
        /// Amount per level is 0 and recover is true, so the items are refunded when the piece is
        /// deconstructed.
        /// </summary>
        private static RequirementConfig R(string item, int count)
        {
            return new RequirementConfig(item, count, 0, true);
        }

        public static bool Register(BepInEx.Logging.ManualLogSource logger)
        {
            bool ok = true;
            // Retired ids go first and do not affect the result. The &= form does not
            // short-circuit, so one failed registration still lets every later one run, and the
            // method returns false if any of them failed.
            for (int i = 0; i < Retired.Length; i++) RegisterRetired(Retired[i], logger);
            for (int i = 0; i < FurnitureDefinitions.Length; i++)
                ok &= RegisterFurniture(FurnitureDefinitions[i], logger);
            // The material and armory stands are buildable hammer pieces with recipes.
            ok &= RegisterStand("MT_PuestoMercadoGremio", "puesto_mercado",
                "puesto_mercado", "guild_material_stand_name",
                GuildServiceKind.Material, new[] { R("Wood", 10), R("DeerHide", 4), R("Bronze", 2) },
                true, logger);
            ok &= RegisterStand("MT_TiendaArmasGremio", "tienda_armas",
                "tienda_armas", "guild_armory_stand_name", GuildServiceKind.Armory,
                new[] { R("Wood", 20), R("DeerHide", 6), R("Bronze", 4) }, true, logger);
            // The scroll stand has no cost and is not buildable; it exists only as a spawnable
            // prefab.
            ok &= RegisterStand("MT_PuestoPergaminos", "puesto_mercado",
                "puesto_mercado", "guild_scroll_stand_name", GuildServiceKind.Scroll,
                System.Array.Empty<RequirementConfig>(), false, logger);
            ok &= RegisterBanner(logger);
            ok &= RegisterMailbox(logger);
            return ok;
        }

        private static bool RegisterFurniture(Furniture definition, BepInEx.Logging.ManualLogSource logger)
        {
            // An existing prefab with this id counts as success, so a repeated call neither
            // duplicates the piece nor fails.
            if (PrefabManager.Instance.GetPrefab(definition.Id) != null) return true;
            var baseObject = FindBase(definition.Bases);
            if (baseObject == null)
            {
                logger?.LogError($"Guild furniture missing vanilla base: {definition.Id}");
                return false;
            }
            try
            {
                // CustomPiece clones the chosen base under the new id and applies the config,
                // including the hammer table and the recipe.
                var piece = new CustomPiece(definition.Id, baseObject.name,
                    Config(definition.Key, definition.Key + "_description",
                        definition.Icon, definition.Requirements));
                // If the prefab is missing or the model cannot be applied, the piece is never
                // added to the piece manager and the step reports failure.
                if (piece.PiecePrefab == null || !GuildPieceModel.Apply(piece.PiecePrefab,
                    definition.Model, false, logger, definition.PreserveEffects)) return false;
                // The icon name passed to GuildIconAssetLifetime is the same one Config used to
                // load the build icon.
                piece.PiecePrefab.AddComponent<GuildIconAssetLifetime>()
                    .Initialize(definition.Icon);
                PieceManager.Instance.AddPiece(piece);
                return true;
            }
            catch (Exception exception)
            {
                logger?.LogError($"Guild furniture registration failed {definition.Id}: {exception}");
                return false;
            }
        }

        private static bool RegisterStand(string id, string model, string icon,
            string key, GuildServiceKind kind,
            RequirementConfig[] requirements, bool buildable,
            BepInEx.Logging.ManualLogSource logger)
        {
            // Every stand clones piece_table, whatever model it ends up with.
            if (PrefabManager.Instance.GetPrefab(id) != null) return true;
            var baseObject = FindBase(new[] { "piece_table" });
            if (baseObject == null)
            {
                logger?.LogError($"Guild stand needs vanilla piece_table: {id}");
                return false;
            }
            try
            {
                // Buildable stands become hammer pieces with a recipe. The other path clones the
                // table into a plain prefab registered through CustomPrefab, which can be spawned
                // but not built.
                if (buildable)
                {
                    var piece = new CustomPiece(id, baseObject.name,
                        Config(key, key + "_description", icon, requirements));
                    if (!ConfigureStand(piece.PiecePrefab, model, icon, key, kind,
                        logger)) return false;
                    PieceManager.Instance.AddPiece(piece);
                    return true;
                }
                var prefab = PrefabManager.Instance.CreateClonedPrefab(id, baseObject);
                if (!ConfigureStand(prefab, model, icon, key, kind, logger)) return false;
                PrefabManager.Instance.AddPrefab(new CustomPrefab(prefab, true));
                return true;
            }
            catch (Exception exception)
            {
                logger?.LogError($"Guild stand registration failed {id}: {exception}");
                return false;
            }
        }

        private static bool ConfigureStand(GameObject prefab, string model,
            string icon, string key, GuildServiceKind kind,
            BepInEx.Logging.ManualLogSource logger)
        {
            if (prefab == null || !GuildPieceModel.Apply(prefab, model,
                kind == GuildServiceKind.Armory, logger, false)) return false;
            var piece = prefab.GetComponent<Piece>();
            // The piece name is set to the localization token so the placed stand shows the
            // translated name instead of the table's.
            if (piece != null) piece.m_name = Tr.Token(key);
            // The kind stored on the prefab's GuildServiceStand decides the hover text and which
            // commerce screen opens.
            prefab.AddComponent<GuildServiceStand>().Configure(kind);
            prefab.AddComponent<GuildIconAssetLifetime>().Initialize(icon);
            return true;
        }

        private static bool RegisterBanner(BepInEx.Logging.ManualLogSource logger)
        {
            if (PrefabManager.Instance.GetPrefab("MT_Guild_Outpost_Banner_v2") != null) return true;
            var baseObject = FindBase(new[] { "piece_banner01" });
            if (baseObject == null) return false;
            try
            {
                var piece = new CustomPiece("MT_Guild_Outpost_Banner_v2",
                    baseObject.name, Config("guild_banner_name",
                        "guild_banner_description", "estandarte_guardia",
                        new[] { R("Wood", 10), R("DeerHide", 4), R("Bronze", 2) }));
                var prefab = piece.PiecePrefab;
                if (prefab == null || !GuildPieceModel.Apply(prefab,
                    "gremio_estandarte", false, logger, false)) return false;
                var definition = prefab.GetComponent<Piece>();
                // Clears the base banner's placement limits so the banner can go on floors, on
                // wood and off the ground, while still refusing tilted surfaces and water.
                definition.m_notOnFloor = false;
                definition.m_inCeilingOnly = false;
                definition.m_groundOnly = false;
                definition.m_notOnWood = false;
                definition.m_clipEverything = false;
                definition.m_notOnTiltingSurface = true;
                definition.m_noInWater = true;
                prefab.AddComponent<GuildOutpostBanner>();
                prefab.AddComponent<GuildIconAssetLifetime>()
                    .Initialize("estandarte_guardia");
                PieceManager.Instance.AddPiece(piece);
                return true;
            }
            catch (Exception exception)
            {
                logger?.LogError($"Guild outpost banner registration failed: {exception}");
                return false;
            }
        }

        private static bool RegisterMailbox(BepInEx.Logging.ManualLogSource logger)
        {
            if (PrefabManager.Instance.GetPrefab("MT_BuzonGremio") != null) return true;
            // The mailbox prefers the vanilla sign as its base and falls back to piece_table.
            var baseObject = FindBase(new[] { "sign", "piece_table" });
            if (baseObject == null)
            {
                logger?.LogError("Guild mailbox missing vanilla base: MT_BuzonGremio");
                return false;
            }
            try
            {
                // Besides Wood and Bronze, the recipe needs one MT_GuildCourierCore, which is a
                // guild item id rather than a vanilla one.
                var requirements = new[] { R("Wood", 8), R("Bronze", 1), R("MT_GuildCourierCore", 1) };
                var config = Config("guild_mailbox_name", "guild_mailbox_desc", "buzon_gremio",
                    requirements);
                var piece = new CustomPiece("MT_BuzonGremio", baseObject.name, config);
                if (piece.PiecePrefab == null || !GuildPieceModel.Apply(piece.PiecePrefab,
                    "guild_mailbox_socket", false, logger, false)) return false;
                piece.PiecePrefab.AddComponent<GuildIconAssetLifetime>()
                    .Initialize("buzon_gremio");
                piece.PiecePrefab.AddComponent<PRIRONOR.Guild.Mail.GuildMailbox>();
                var sign = piece.PiecePrefab.GetComponent<Sign>();
                // A sign base brings its own Sign component. It is removed with DestroyImmediate
                // because Destroy is deferred, and the component would otherwise still be on the
                // prefab when the piece is added next to GuildMailbox.
                if (sign != null) UnityEngine.Object.DestroyImmediate(sign);
                var pieceDefinition = piece.PiecePrefab.GetComponent<Piece>();
                // Renames the piece from the base's name to the mailbox token.
                if (pieceDefinition != null)
                    pieceDefinition.m_name = Tr.Token("guild_mailbox_name");
                PieceManager.Instance.AddPiece(piece);
                return true;
            }
            catch (Exception exception)
            {
                logger?.LogError($"Guild mailbox registration failed: {exception}");
                return false;
            }
        }

        private static void RegisterRetired(string[] retired,
            BepInEx.Logging.ManualLogSource logger)
        {
            // Element 0 is the retired id; the remaining elements are candidate bases, and the
            // loop stops at the first one that resolves.
            if (PrefabManager.Instance.GetPrefab(retired[0]) != null) return;
            GameObject baseObject = null;
            for (int i = 1; i < retired.Length && baseObject == null; i++)
                baseObject = PrefabManager.Instance.GetPrefab(retired[i]);
            // A missing base only logs a warning, and the result of Register is not affected.
            if (baseObject == null)
            {
                logger?.LogWarning($"Retired Guild furniture has no vanilla base: {retired[0]}");
                return;
            }
            // The clone keeps the base's components and only gains the retired id.
            var prefab = PrefabManager.Instance.CreateClonedPrefab(retired[0], baseObject);
            if (prefab != null) PrefabManager.Instance.AddPrefab(new CustomPrefab(prefab, true));
        }

        private static GameObject FindBase(string[] names)
        {
            // Returns the first name that resolves, or null when none do or the array is empty.
            for (int i = 0; i < names.Length; i++)
            {
                var value = PrefabManager.Instance.GetPrefab(names[i]);
                if (value != null) return value;
            }
            return null;
        }

        private static PieceConfig Config(string name, string description, string icon,
            RequirementConfig[] requirements)
        {
            // Every guild piece goes into the hammer's table under the Guild category. The name
            // and description are localization tokens for the given keys, and requirements are
            // added in array order.
            var configuration = new PieceConfig
            {
                Name = Tr.Token(name),
                Description = Tr.Token(description),
                Icon = GuildPieceIcons.Load(icon),
                PieceTable = "_HammerPieceTable",
                Category = "Guild"
            };
            for (int i = 0; i < requirements.Length; i++) configuration.AddRequirement(requirements[i]);
            return configuration;
        }

        /// <summary>
        /// Plain data for one furniture row. Key is the localization key for the name, and Key plus
        /// _description is used as the description.
        /// </summary>
        private sealed class Furniture
        {
            internal string Id, Model, Icon, Key;
            internal string[] Bases;
            internal RequirementConfig[] Requirements;
            internal bool PreserveEffects;
        }
    }
}
