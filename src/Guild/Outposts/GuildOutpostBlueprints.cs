/*
 * Defines the outpost construction catalog and the ground blueprint for each stage.
 * RegisterCatalog hands the service a catalog built from this assembly, a PlanosPuestos/ prefix
 * and a folder under the BepInEx config path, with MapPrefab as its id remapper. GroundStage
 * places pieces on rings around the centre for stages 1 to 5. Any other stage number yields a
 * blueprint with no pieces but the same id pattern.
 */
using System.Collections.Generic;
using System.IO;
using BepInEx;
using PRIRONOR.Foundation.Public.Construction;
namespace PRIRONOR.Guild.Outposts
{
    public static class GuildOutpostBlueprints
    {
        public const string CatalogId = "mt.guild.outposts";

        /// <summary>
        /// Lookup is ordinal, so ids must match case exactly, and ids absent from this table pass
        /// through MapPrefab unchanged.
        /// </summary>
        private static readonly Dictionary<string, string> PrefabIds =
            new Dictionary<string, string>(System.StringComparer.Ordinal)
        {
            { "MT_EstandarteGuardia", "MT_Guild_Outpost_Banner_v2" },
            { "MT_TablonGremio", "MT_Guild_Mission_Board_v2" },
            { "MT_PuestoMercadoGremio", "MT_PuestoMercadoGremio" },
            { "MT_TiendaArmasGremio", "MT_TiendaArmasGremio" },
            { "MT_PuestoPergaminos", "MT_PuestoPergaminos" },
            { "MT_Banco", "MT_Banco" },
            { "MT_BuzonGremio", "MT_BuzonGremio" },
            { "MT_Gremio_barril", "MT_Gremio_barril" }
        };

        public static System.IDisposable RegisterCatalog(
            IWorldConstructionService service)
        {
            return service.RegisterCatalog(new ConstructionCatalog(
                CatalogId,
                typeof(GuildOutpostBlueprints).Assembly,
                "PlanosPuestos/",
                Path.Combine(Paths.ConfigPath, "PRIRONOR", "planos", "puestos"),
                MapPrefab));
        }

        /// <summary>
        /// An id in the table returns its replacement, e.g. MT_EstandarteGuardia becomes
        /// MT_Guild_Outpost_Banner_v2, and any other id is returned as given.
        /// </summary>
        public static string MapPrefab(string originalId)
        {
            return PrefabIds.TryGetValue(originalId, out string replacement)
                ? replacement : originalId;
        }

        internal static BlueprintDefinition GroundStage(int stage)
        {
            List<BlueprintPiece> pieces = new List<BlueprintPiece>();
            if (stage == 1)
            {
                Add(pieces, "MT_EstandarteGuardia", 90f, 4.5f, true);
                pieces.Add(Guard("MT_Guild_Guard_Infantry", 270f));
            }
            else if (stage == 2)
            {
                Add(pieces, "fire_pit", 180f, 7f, false);
                Add(pieces, "piece_bench01", 155f, 9.5f, true);
                Add(pieces, "piece_bench01", 205f, 9.5f, true);
            }
            else if (stage == 3)
            {
                Add(pieces, "piece_groundtorch_wood", 45f, 6f, false);
                Add(pieces, "piece_groundtorch_wood", 135f, 6f, false);
                Add(pieces, "piece_groundtorch_wood", 225f, 6f, false);
                Add(pieces, "piece_groundtorch_wood", 315f, 6f, false);
                Add(pieces, "MT_Gremio_barril", 100f, 7f, true);
            }
            else if (stage == 4)
            {
                Add(pieces, "MT_PuestoPergaminos", 270f, 6.5f, true);
                Add(pieces, "MT_Banco", 310f, 7f, true);
                Add(pieces, "MT_BuzonGremio", 345f, 6.5f, true);
            }
            else if (stage == 5)
            {
                pieces.Add(Guard("MT_Guild_Guard_Archer", 120f));
            }
            // The id is built from the stage number alone, e.g. guild-ground-3 for stage 3.
            return new BlueprintDefinition(
                "guild-ground-" + stage.ToString(),
                "Guild outpost stage " + stage.ToString(),
                pieces);
        }

        /// <summary>
        /// Guards skip MapPrefab and the 6-unit radius offset. They sit directly at radius 9, not
        /// facing inward, and are raised 0.3 on Py.
        /// </summary>
        private static BlueprintPiece Guard(string prefab, float angle)
        {
            BlueprintPiece guard = BlueprintRules.OnRing(prefab, angle, 9f, false);
            guard.Py = 0.3f;
            return guard;
        }
        private static void Add(List<BlueprintPiece> pieces, string prefab,
            float angle, float radius, bool inward)
        {
            // Every piece added here is remapped and pushed 6 units outward, so a stated radius of
            // 4.5 ends up at 10.5 and 9.5 at 15.5.
            pieces.Add(BlueprintRules.OnRing(MapPrefab(prefab), angle, radius + 6f, inward));
        }
    }
}
