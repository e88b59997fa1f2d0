/*
 * Each enabled hearth sits in the static Loaded list, which Nearest searches for a hearth within
 * 40 m of a position. On Start, each peer that loads it configures trade and ground keeping. The
 * owning server alone then sets the site's cell as a global key, which VillageDiscoveryService
 * later turns into minimap pins, and applies the generated-site upgrade. Once the ZDO flag allows,
 * it also spawns one villager per role at that role's gathering spot, with the hearth as home.
 */
using System.Collections.Generic;
using PRIRONOR.Villages.Public;
using PRIRONOR.Villages.Villagers;
using UnityEngine;

namespace PRIRONOR.Villages.World
{
    // The persistent anchor of a founded village. On the owning server it records the site's global key,
    // upgrades the generated site and creates the villagers once.
    internal sealed class VillageHearth : MonoBehaviour
    {
        private const float MarketRange = 40f;

        // The villagers are created once per hearth and are never counted or filled back in.
        internal const string PopulationCreatedKey = "mt_village_population_v1";
        internal const string HomeKey = "mt_village_home";
        internal const string HomeYawKey = "mt_village_home_yaw";

        /// <summary>
        /// Shared by all hearths in the process; entries are added in OnEnable and removed in
        /// OnDisable, so it holds only enabled hearths.
        /// </summary>
        internal static readonly List<VillageHearth> Loaded = new List<VillageHearth>(4);

        private void OnEnable()
        {
            // Keeps at most one entry per hearth.
            if (!Loaded.Contains(this))
            {
                Loaded.Add(this);
            }
        }

        private void OnDisable()
        {
            Loaded.Remove(this);
        }

        internal void ConfigureTrade()
        {
            // Skipped without a registered trade bridge or a valid network view; nothing here
            // retries it later.
            IVillageTradeBridge bridge = VillagesApi.Trade;
            ZNetView view = GetComponent<ZNetView>();
            if (bridge != null && view != null && view.IsValid())
            {
                bridge.Configure(gameObject);
            }
        }

        // The nearest loaded hearth within 40 m, or null.
        internal static GameObject Nearest(Vector3 position)
        {
            GameObject nearest = null;
            // 40 m squared, so only hearths this close qualify; with <=, the later of two equally
            // distant hearths wins.
            float best = 1600f;
            for (int i = 0; i < Loaded.Count; i++)
            {
                // Destroyed hearths compare equal to null in Unity and are skipped.
                if (Loaded[i] == null)
                {
                    continue;
                }

                float distance = (Loaded[i].transform.position - position).sqrMagnitude;
                if (distance <= best)
                {
                    best = distance;
                    nearest = Loaded[i].gameObject;
                }
            }

            return nearest;
        }

        private void Start()
        {
            ConfigureTrade();
            // Runs on every peer, before the owner and server checks below.
            PRIRONOR.Foundation.Public.World.NaturalGroundKeeper.Keep(gameObject, 32f);
            ZNetView view = GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || !view.IsOwner())
            {
                return;
            }

            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZNetScene.instance == null || ZoneSystem.instance == null)
            {
                return;
            }

            int cellX = VillageCellRules.Cell(VillageCellRules.Zone(transform.position.x));
            int cellZ = VillageCellRules.Cell(VillageCellRules.Zone(transform.position.z));
            // Set on every owned start; the key is built from the cell alone, so hearths in the
            // same cell share one key.
            ZoneSystem.instance.SetGlobalKey(VillageCellRules.GlobalKey(cellX, cellZ));

            ZDO hearthZdo = view.GetZDO();
            // Runs on each owned start, before and regardless of the population flag; the
            // predicate picks doors, and any stake_wall whose local x and z pass
            // SiteEntranceRules.AtCircularOpening.
            PRIRONOR.Foundation.Public.World.GeneratedSiteUpgrade.Apply(
                view,
                transform.position,
                transform.rotation,
                30f,
                (piece, local) => piece.GetComponent<Door>() != null
                    || (Utils.GetPrefabName(piece) == "stake_wall"
                        && PRIRONOR.Foundation.Public.World.SiteEntranceRules.AtCircularOpening(local.x, local.z, 28f, 2f)),
                true,
                true);
            if (hearthZdo.GetBool(PopulationCreatedKey, false))
            {
                return;
            }

            // Create the population only once every role's prefab is registered, so the flag is not
            // burnt while a prefab is still missing.
            for (int i = 0; i < 4; i++)
            {
                if (ZNetScene.instance.GetPrefab(VillagerRoutineRules.PrefabFor((VillagerRole)i)) == null)
                {
                    return;
                }
            }

            // Set before the spawns, so a villager whose spawn fails is not created again on a
            // later start.
            hearthZdo.Set(PopulationCreatedKey, true);
            float camp = transform.eulerAngles.y;
            Quaternion rotation = Quaternion.Euler(0f, camp, 0f);
            // Roles are the enum values 0 to 3, the same range the prefab check above covers.
            for (int i = 0; i < 4; i++)
            {
                VillagerRole role = (VillagerRole)i;
                // Each body starts at its role's gathering spot around the hearth.
                float x;
                float z;
                VillagerRoutineRules.Spot(role, VillagerActivity.Gather, out x, out z);
                // The gathering offset is turned by the hearth's yaw only, matching the camp
                // layout.
                Vector3 position = transform.position + (rotation * new Vector3(x, 0f, z));
                float ground;
                if (ZoneSystem.instance.GetGroundHeight(position, out ground))
                {
                    position.y = ground;
                }

                // The prefab exists here, since the check above would have returned otherwise.
                GameObject villager = Instantiate(ZNetScene.instance.GetPrefab(VillagerRoutineRules.PrefabFor(role)), position, rotation);
                ZNetView villagerView = villager != null ? villager.GetComponent<ZNetView>() : null;
                if (villagerView == null || !villagerView.IsValid())
                {
                    continue;
                }

                // Home is the hearth they are created beside.
                villagerView.GetZDO().Set(HomeKey, transform.position);
                // Yaw is stored in degrees, as eulerAngles gives it.
                villagerView.GetZDO().Set(HomeYawKey, camp);
            }
        }
    }
}
