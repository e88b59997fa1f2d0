using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using PRIRONOR.SevenPowers.Kernel;
using PRIRONOR.SevenPowers.Localization;
using UnityEngine;

namespace PRIRONOR.SevenPowers.Monument
{
    // The powers monument: a stone obelisk built with the hammer and also placed in the world as a
    // location. Its model is one of nine embedded `monolito` variants, rolled once per monument.
    // [E] opens the monument window.
    public sealed class PowersMonument : MonoBehaviour, Interactable, Hoverable
    {
        public const string PrefabName = "MT_MonumentoPotencias";
        public const string WorldPrefabName = "MT_MonumentoPotencias_Mundo";
        public const string LocationName = "MT_LugarMonumentoPotencias";

        // ZDO key storing the crystal variant chosen at construction (1-9). Stored on the monument's
        // ZDO so the roll survives chunk reloads and server restarts like any built object's stats.
        private const string ZdoVariant = "mt_monolito";

        // Monuments currently loaded in the scene.
        public static IReadOnlyList<PowersMonument> Loaded => LoadedList;
        /// <summary>
        /// Backing list for Loaded; entries are added on enable and removed on disable.
        /// </summary>
        private static readonly List<PowersMonument> LoadedList = new List<PowersMonument>();
        /// <summary>
        /// Reflection accessor for WearNTear's private renderer list.
        /// </summary>
        private static readonly AccessTools.FieldRef<WearNTear, List<Renderer>> WearRenderers =
            AccessTools.FieldRefAccess<WearNTear, List<Renderer>>("m_renderers");
        public bool IsWorldMonument;

        private void OnEnable()
        {
            // Guards against a second entry if OnEnable runs twice without OnDisable.
            if (!LoadedList.Contains(this))
            {
                LoadedList.Add(this);
            }
        }

        private void OnDisable()
        {
            LoadedList.Remove(this);
        }
        // One obelisk position, one lapidation - rolled once and saved with the monument.
        private void Awake()
        {
            int variant = 1;
            ZNetView view = GetComponent<ZNetView>();
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            if (zdo != null)
            {
                // A value outside the valid variant range, including the default 0, means no roll
                // was stored yet.
                variant = zdo.GetInt(ZdoVariant, 0);
                if (!MonolithRules.IsValidVariant(variant))
                {
                    // Random.Range with ints excludes the upper bound, giving 1 through 9.
                    variant = UnityEngine.Random.Range(1, 10);
                    // Only the owner writes the roll; another client shows its own roll until the
                    // owner's value arrives.
                    if (view.IsOwner())
                    {
                        zdo.Set(ZdoVariant, variant);
                    }
                }
            }
            SetVariant(gameObject, variant);
        }

        // Attaches the rolled variant's model once and hides the first variant when another is shown,
        // keeping WearNTear's renderer list in step with the visible model.
        private static void SetVariant(GameObject go, int variant)
        {
            // Variant 1 is the model attached at registration, so it is present on every instance.
            Transform original = go.transform.Find(EmbeddedObjModel.ChildName("monolito_1"));
            if (original != null && variant != 1)
            {
                original.gameObject.SetActive(false);
            }
            if (go.transform.Find(EmbeddedObjModel.ChildName("monolito_" + variant)) == null)
            {
                EmbeddedObjModel.PlaceOnPiece(typeof(PowersMonument).Assembly, go,
                    "monolito_" + variant);
            }
            // WearNTear shows and hides the renderers it lists; drop the hidden model and add the new one.
            WearNTear wear = go.GetComponent<WearNTear>();
            List<Renderer> modelSet = wear != null ? WearRenderers(wear) : null;
            if (modelSet == null)
            {
                return;
            }
            // Iterates backwards so removals do not shift unvisited entries.
            for (int i = modelSet.Count - 1; i >= 0; i--)
            {
                if (modelSet[i] == null ||
                    original != null && variant != 1 && modelSet[i].transform.IsChildOf(original))
                {
                    modelSet.RemoveAt(i);
                }
            }
            // Includes inactive children so renderers of disabled objects are still listed.
            foreach (Renderer renderer in go.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer != null && !(original != null && variant != 1 &&
                    renderer.transform.IsChildOf(original)) && !modelSet.Contains(renderer))
                {
                    modelSet.Add(renderer);
                }
            }
        }

        // Interactable
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Holding the key and non-player users do nothing.
            if (hold || !(user is Player player))
            {
                return false;
            }

            MonumentWindow window = MonumentWindow.Instance;
            // Opening is skipped when the window is already open, but the interaction still counts
            // as handled.
            if (window != null && !window.IsOpen)
            {
                window.Open(transform);
            }
            SevenPowersChronicle.RecordOnce(player, "monument.seen", "chronicle_monument");
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }

        // Hoverable
        public string GetHoverText()
        {
            return Tr.Get("monument_name") + "\n[<color=yellow><b>" + Tr.UseKey() + "</b></color>] " +
                Tr.Get("monument_inspect");
        }

        public string GetHoverName()
        {
            return Tr.Get("monument_name");
        }

        public float GetHoverOffset()
        {
            return 1.5f;
        }

        // Registers the build piece and world prefab, embeds the model on each, and adds the world
        // monument as a custom location once vanilla locations are available.
        public static void Register()
        {
            // Stone wall as the vanilla piece template: always loaded, mesh replaced below.
            GameObject template = PrefabManager.Instance.GetPrefab("stone_wall_2x1") ??
                PrefabManager.Instance.GetPrefab("piece_stonecutter") ??
                PrefabManager.Instance.GetPrefab("sign");
            if (template == null)
            {
                return;
            }

            var piece = new PieceConfig
            {
                Name = Tr.Token("monument_name"),
                Description = Tr.Token("monument_desc"),
                Icon = Kernel.SevenPowersIcons.Get("monumento_potencias"),
                PieceTable = "_HammerPieceTable",
                Category = Piece.PieceCategory.Misc.ToString()
            };
            // Resources are recoverable when the piece is removed.
            piece.AddRequirement(new RequirementConfig("Stone", 10, 0, true));
            piece.AddRequirement(new RequirementConfig("FineWood", 5, 0, true));

            var custom = new CustomPiece(PrefabName, template.name, piece);
            if (custom.PiecePrefab == null)
            {
                return;
            }

            if (custom.PiecePrefab.GetComponent<PowersMonument>() == null)
            {
                custom.PiecePrefab.AddComponent<PowersMonument>();
            }

            // Bakes variant 1 into the prefab so the world clone below inherits the model.
            SetVariant(custom.PiecePrefab, 1);
            PieceManager.Instance.AddPiece(custom);

            // Cloned after the piece setup so the world prefab carries the monument component and
            // model.
            GameObject world = PrefabManager.Instance.CreateClonedPrefab(WorldPrefabName, custom.PiecePrefab);
            if (world == null)
            {
                return;
            }
            PowersMonument marker = world.GetComponent<PowersMonument>();
            if (marker != null)
            {
                marker.IsWorldMonument = true;
            }

            Piece worldPiece = world.GetComponent<Piece>();
            if (worldPiece != null)
            {
                // The world copy cannot be removed with the hammer.
                worldPiece.m_canBeRemoved = false;
            }
            // World monuments are sturdy and never wear from missing roof or support.
            WearNTear wear = world.GetComponent<WearNTear>();
            if (wear != null)
            {
                // Set so high that ordinary damage does not practically destroy it.
                wear.m_health = 10000000f;
                wear.m_noRoofWear = true;
                wear.m_noSupportWear = true;
            }
            PrefabManager.Instance.AddPrefab(new CustomPrefab(world, true));

            // Locations can be added only after the vanilla ones exist; RegisterLocation does
            // that.
            ZoneManager.OnVanillaLocationsAvailable += RegisterLocation;
        }

        internal static void Unregister()
        {
            ZoneManager.OnVanillaLocationsAvailable -= RegisterLocation;
        }

        private static void RegisterLocation()
        {
            // Jotunn keeps this event after it runs. Detach it so server restarts never spawn twins.
            ZoneManager.OnVanillaLocationsAvailable -= RegisterLocation;
            GameObject prefab = PrefabManager.Instance.GetPrefab(WorldPrefabName);
            if (prefab == null)
            {
                return;
            }

            // Every land biome except the Deep North hosts the monument.
            GameObject holder = ZoneManager.Instance.CreateLocationContainer(LocationName);
            // The marker sits at the container's origin, which is the placement point of the
            // location.
            GameObject marker = Object.Instantiate(prefab, holder.transform);
            marker.transform.localPosition = Vector3.zero;
            ZoneManager.Instance.AddCustomLocation(new CustomLocation(holder, false,
                new LocationConfig
                {
                    Biome = Heightmap.Biome.Meadows | Heightmap.Biome.Swamp | Heightmap.Biome.Mountain |
                        Heightmap.Biome.BlackForest | Heightmap.Biome.Plains | Heightmap.Biome.AshLands |
                        Heightmap.Biome.Mistlands,
                    Quantity = 30,
                    Priotized = true,
                    ExteriorRadius = 4f,
                    ClearArea = true,
                    RandomRotation = true,
                    MinAltitude = 1.5f,
                    MaxTerrainDelta = 2f,
                    MinDistanceFromSimilar = 720f
                }));
        }
    }
}
