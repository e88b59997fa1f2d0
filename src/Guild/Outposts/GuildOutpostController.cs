/*
 * Runs a guild outpost on the server: after a staggered first delay it ticks every ten seconds,
 * loads a ledger string from the outpost's ZDO (creating one on first use), retries queued rent
 * credits, accrues income and rent, keeps guards topped up, paves the ground once and, when cash
 * covers the next cost, plans and queues a blueprint placement. Before queueing, the build's cost,
 * blueprint and site are reserved in the ledger so later ticks retry the same build, and
 * completion is applied only if stage and upgrades still match the values captured at queue time.
 * A static entry point posts travel fees straight to a destination ZDO when no live controller is
 * used. GuildOutpostGround paves a circle with a copied paved_road terrain operation and removes
 * wild vegetation inside it.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using PRIRONOR.Foundation.Kernel;
using PRIRONOR.Foundation.Public.Construction;
using PRIRONOR.Foundation.Public.World;
using PRIRONOR.Guild.World;
using UnityEngine;

namespace PRIRONOR.Guild.Outposts
{
    public sealed class GuildOutpostController : MonoBehaviour
    {
        /// <summary>
        /// ZDO string key for the serialized ledger; the instance path and the static PostTravelFee
        /// read and write this same record.
        /// </summary>
        public const string LedgerKey = "mt_guild_outpost_ledger_v2";
        private const float SimulationInterval = 10f;
        /// <summary>
        /// ZDO long key for the guard respawn deadline in network seconds; 0 means no respawn timer
        /// is running.
        /// </summary>
        private const string GuardDueKey = "mt_guild_outpost_guard_due_v1";

        private ZNetView _view;
        private IGuildOutpostCircle _circle;
        /// <summary>
        /// Scratch lists reused to avoid allocation; _nearby is shared by KeepGuards and
        /// HasStructureClearance, so each clears it before filling.
        /// </summary>
        private readonly List<Player> _players = new List<Player>();
        private readonly List<ZDO> _nearby = new List<ZDO>();
        private static readonly int InfantryHash = "MT_Guild_Guard_Infantry".GetStableHashCode();
        private static readonly int ArcherHash = "MT_Guild_Guard_Archer".GetStableHashCode();
        /// <summary>
        /// Angle offsets tried in order around the start angle, alternating sides until the
        /// opposite direction is reached.
        /// </summary>
        private static readonly float[] UpgradeAngleOffsets = { 0f, 45f, -45f, 90f, -90f, 135f, -135f, 180f };
        /// <summary>
        /// True while a placement is queued; Simulate builds nothing new until the callback or a
        /// rejection clears it.
        /// </summary>
        private bool _building;
        private float _nextSimulation;
        /// <summary>
        /// Last failure reason from whichever step stopped; a finished placement overwrites it with
        /// the result's reason or an empty string.
        /// </summary>
        private string _statusReason = string.Empty;

        public string StatusReason { get { return _statusReason; } }

        private void Awake()
        {
            _view = GetComponent<ZNetView>();
        }

        internal void Bind(IGuildOutpostCircle circle)
        {
            _circle = circle;
            // Staggers the first tick by 1 + |hash % 9| seconds, so 1 to 9 seconds; a hash of -13
            // gives -13 % 9 = -4, so the first tick comes 5 seconds after binding. Before Bind the
            // value is 0, but Simulate then stops at HasAuthority because _circle is null.
            _nextSimulation = Time.time + 1f + Mathf.Abs(GuildOutpostRules.CircleHash(transform.position.x, transform.position.z) % 9);
        }

        private void Update()
        {
            if (Time.time < _nextSimulation) return;
            // The next tick is scheduled from now, so a long stall yields one tick rather than a
            // burst of catch-up ticks.
            _nextSimulation = Time.time + SimulationInterval;
            Simulate();
        }

        /// <summary>
        /// Only a Posted result writes the fee; any other result leaves the stored ledger as it
        /// was, though TryLoad still saves a newly created ledger.
        /// </summary>
        public GuildOutpostFeeResult TryPostTravelFee(string receiptId, long issuedDay, int amount)
        {
            if (!HasAuthority() || !_circle.IsGuildOwned) return GuildOutpostFeeResult.Unavailable;
            GuildOutpostLedger ledger;
            if (!TryLoad(out ledger)) return GuildOutpostFeeResult.CorruptState;
            GuildOutpostFeeResult result = ledger.PostFee(receiptId, issuedDay, amount, Today());
            if (result == GuildOutpostFeeResult.Posted) Save(ledger);
            return result;
        }

        /// <summary>
        /// Server-only variant that needs no live controller or ZNetView ownership; a missing
        /// ledger is built in memory with the same defaults as TryLoad and is stored only if the
        /// fee posts.
        /// </summary>
        public static GuildOutpostFeeResult PostTravelFee(ZDO destination, IGuildOutpostCircle circle,
            string receiptId, long issuedDay, int amount)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || destination == null ||
                circle == null || !circle.IsGuildOwned) return GuildOutpostFeeResult.Unavailable;
            string raw = destination.GetString(LedgerKey, string.Empty);
            GuildOutpostLedger ledger;
            if (raw.Length == 0)
            {
                Vector3 p = destination.GetPosition();
                // Only circles with no seller can roll as established; established ledgers start
                // with 5 free stages, others with 1.
                bool established = circle.SellerId == 0L && GuildOutpostRules.IsEstablished(
                    ZNet.instance.GetWorldUID(), p.x, p.z, GuildOutpostSettings.EstablishedOutOfTen);
                // Weeks are whole days divided by 7, so day 20 gives rent week 2.
                ledger = new GuildOutpostLedger { LastIncomeDay = Today(), LastRentWeek = Today() / 7L,
                    FreeStages = established ? 5 : 1, RentSellerId = circle.SellerId };
            }
            else if (!GuildOutpostLedger.TryRead(raw, out ledger))
            {
                return GuildOutpostFeeResult.CorruptState;
            }
            GuildOutpostFeeResult result = ledger.PostFee(receiptId, issuedDay, amount, Today());
            if (result == GuildOutpostFeeResult.Posted) destination.Set(LedgerKey, ledger.Serialize());
            return result;
        }

        private bool HasAuthority()
        {
            // Every instance-side ledger write goes through this: the component must be active,
            // bound to a world circle, running on the server and owning the outpost's ZNetView.
            return isActiveAndEnabled && _circle != null && _circle.IsWorldCircle && ZNet.instance != null &&
                ZNet.instance.IsServer() && _view != null && _view.IsValid() && _view.IsOwner();
        }

        private void Simulate()
        {
            if (!HasAuthority()) return;
            GuildOutpostLedger ledger;
            if (!TryLoad(out ledger)) return;
            // Rents are flushed before the ownership check, so queued payouts are still retried
            // and saved after the circle stops being guild-owned.
            FlushRents(ledger);
            if (!_circle.IsGuildOwned)
            {
                Save(ledger);
                return;
            }
            ledger.AccrueIncome(Today(), GuildOutpostSettings.IncomePerDay,
                GuildOutpostSettings.MaximumIncomeDays);
            AccrueRent(ledger);
            Save(ledger);
            // While a placement is queued, guards, ground and new builds wait; income and rent
            // have already been saved above.
            if (_building) return;
            KeepGuards(ledger);
            PrepareGround();
            // A reserved build keeps its recorded cost instead of a recomputed one; a negative
            // cost or one above the ledger's cash ends the tick.
            int cost = ledger.PendingBuild != null ? ledger.PendingBuild.Cost :
                GuildOutpostRules.NextCost(ledger.Stage, ledger.Upgrades, ledger.FreeStages,
                    GuildOutpostSettings.StageCosts, GuildOutpostSettings.UpgradeCost, GuildOutpostSettings.MaximumUpgrades);
            if (cost < 0 || cost > ledger.Cash) return;
            IWorldConstructionService construction;
            if (!MTFoundationPlugin.TryGetWorldConstruction(out construction) || !construction.IsAvailable)
            {
                _statusReason = "construction_provider_unavailable";
                return;
            }
            int expectedStage = ledger.Stage, expectedUpgrades = ledger.Upgrades;
            string circleId = _circle.CircleId;
            // The id depends only on circle, stage and upgrades, so retries of one step share it;
            // stage 5 with 2 upgrades ends in ":5:2". HasStructureClearance ignores pieces tagged
            // with this id.
            string operationId = "guild-outpost:" + circleId + ":" + expectedStage + ":" + expectedUpgrades;
            // Stages 0 to 4 are ground stages built at the centre; from stage 5 on, builds are
            // upgrade buildings with automatic foundations and a check against existing
            // structures.
            bool isUpgradeBuilding = expectedStage >= 5;
            BlueprintDefinition blueprint;
            Vector3 origin;
            float yaw;
            if (!TryPlan(construction, ledger, operationId, out blueprint, out origin, out yaw)) return;
            float radius = BlueprintRadius(blueprint);
            if (!SafeToBuild(origin, radius + 2f, isUpgradeBuilding, operationId)) return;
            // The reservation is saved before queueing so later ticks reuse the same blueprint,
            // site, yaw and cost instead of planning anew.
            if (ledger.PendingBuild == null)
            {
                ledger.PendingBuild = new GuildOutpostBuildReservation(
                    cost, blueprint.Id, origin.x, origin.y, origin.z, yaw);
                Save(ledger);
            }
            // CanContinue rechecks authority, the same circle id, guild ownership and site safety
            // while the placement runs; characters are allowed only for stages 0 and 4.
            ConstructionPlacementOptions options = new ConstructionPlacementOptions {
                OperationId = operationId, CreatorId = 0L, AutoFoundation = isUpgradeBuilding,
                OpenEntrances = true, AllowCharacters = expectedStage == 0 || expectedStage == 4,
                CanContinue = delegate { return HasAuthority() && _circle.CircleId == circleId &&
                    _circle.IsGuildOwned && SafeToBuild(origin, radius + 2f, isUpgradeBuilding, operationId); } };
            // The flag is set before queueing so that a callback run during TryQueuePlacement
            // clears it, not the other way round.
            _building = true;
            string rejected;
            if (!construction.TryQueuePlacement(blueprint, origin, yaw, options,
                delegate(ConstructionPlacementResult result) {
                    _building = false;
                    _statusReason = result.Reason ?? string.Empty;
                    GuildOutpostLedger current;
                    // The callback reloads the ledger from the ZDO instead of using the captured
                    // copy, because ticks may have saved newer state since queueing.
                    if (!result.Success || !HasAuthority() || _circle.CircleId != circleId ||
                        !TryLoad(out current)) return;
                    // CompleteConstruction gets the stage, upgrades and cost captured at queue
                    // time and is saved only when it reports that it applied.
                    if (current.CompleteConstruction(expectedStage, expectedUpgrades, cost)) Save(current);
                }, out rejected))
            {
                // A rejection clears the flag, so the next tick tries again; the saved reservation
                // stays in place.
                _building = false;
                _statusReason = rejected;
            }
        }

        private void KeepGuards(GuildOutpostLedger ledger)
        {
            // From stage 1 on one infantry guard is wanted, and from stage 5 on one archer too;
            // each matching guard ZDO within 40 m horizontally of the centre lowers the shortfall.
            if (ledger.Stage < 1 || ZDOMan.instance == null || ZNetScene.instance == null) return;
            int infantry = 1, archers = ledger.Stage >= 5 ? 1 : 0;
            Vector3 center = transform.position;
            float nearbyLimit = 40f * 40f;
            _nearby.Clear();
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(center),
                new SimulationDistance(1, 0, true), _nearby, null);
            for (int i = 0; i < _nearby.Count; i++)
            {
                ZDO zdo = _nearby[i];
                if (zdo == null || !zdo.IsValid()) continue;
                Vector3 d = zdo.GetPosition() - center;
                if (d.x * d.x + d.z * d.z > nearbyLimit) continue;
                int prefab = zdo.GetPrefab();
                if (prefab == InfantryHash) infantry--;
                else if (prefab == ArcherHash) archers--;
            }
            ZDO main = _view.GetZDO();
            double time = ZNet.instance.GetTimeSeconds();
            // With no shortfall any pending respawn timer is cleared.
            if (infantry <= 0 && archers <= 0)
            {
                main.Set(GuardDueKey, 0L);
                return;
            }
            long due = main.GetLong(GuardDueKey, 0L);
            // A new shortfall starts a 600-second timer; if infantry is missing at network time
            // 1000, due becomes 1600, and the first tick at or after 1600 spawns one guard and
            // resets the timer to 0. A remaining shortfall then starts another 600 seconds.
            if (due == 0L)
            {
                main.Set(GuardDueKey, (long)(time + 600.0));
                return;
            }
            if (time < due) return;
            main.Set(GuardDueKey, 0L);
            // One guard per expiry, infantry first: infantry stands 270 degrees and archers 120
            // degrees from the outpost's facing.
            if (infantry > 0) SpawnGuard("MT_Guild_Guard_Infantry", 270f);
            else SpawnGuard("MT_Guild_Guard_Archer", 120f);
        }

        private void PrepareGround()
        {
            ZDO main = _view.GetZDO();
            // Runs once per outpost; DoneKey is set only when Prepare succeeds, so a failed paving
            // is retried on later ticks.
            if (main.GetBool(GuildOutpostGround.DoneKey, false)) return;
            if (GuildOutpostGround.Prepare(transform.position, 18f)) main.Set(GuildOutpostGround.DoneKey, true);
        }

        private void SpawnGuard(string prefabName, float angle)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(prefabName);
            if (prefab == null) { _statusReason = "guard_prefab_missing:" + prefabName; return; }
            float distance = 9f;
            // Nine metres out from the centre along the given angle, measured from the outpost's
            // own rotation.
            Vector3 position = transform.position + transform.rotation * (Quaternion.Euler(0f, angle, 0f) *
                Vector3.forward) * distance;
            float height;
            // Uses the solid height within 10 units when available, otherwise the outpost's
            // height, raised 0.3 in both cases.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(position, out height, 10))
                position.y = height + 0.3f;
            else position.y = transform.position.y + 0.3f;
            // LookRotation toward the centre, then turned 180 degrees, leaves the guard facing
            // away from the outpost.
            Instantiate(prefab, position, Quaternion.LookRotation(transform.position - position, Vector3.up) *
                Quaternion.Euler(0f, 180f, 0f));
        }

        private bool TryLoad(out GuildOutpostLedger ledger)
        {
            string raw = _view.GetZDO().GetString(LedgerKey, string.Empty);
            // An unreadable ledger is left untouched and the tick stops, so nothing overwrites
            // state this code cannot parse.
            if (raw.Length != 0)
            {
                if (GuildOutpostLedger.TryRead(raw, out ledger)) return true;
                _statusReason = "outpost_ledger_corrupt_or_newer_version";
                return false;
            }
            Vector3 p = transform.position;
            bool established = _circle.SellerId == 0L && GuildOutpostRules.IsEstablished(
                ZNet.instance.GetWorldUID(), p.x, p.z, GuildOutpostSettings.EstablishedOutOfTen);
            // A missing ledger is created with today's day and week and saved at once, so later
            // ticks read the same starting values.
            ledger = new GuildOutpostLedger { LastIncomeDay = Today(), LastRentWeek = Today() / 7L,
                FreeStages = established ? 5 : 1, RentSellerId = _circle.SellerId };
            Save(ledger);
            return true;
        }

        private void Save(GuildOutpostLedger ledger)
        {
            _view.GetZDO().Set(LedgerKey, ledger.Serialize());
        }

        private static long Today()
        {
            IWorldCalendarService calendar;
            // Without a calendar service the day is 0, so income and rent all fall on day 0 and
            // week 0.
            return MTFoundationPlugin.TryGetWorldCalendar(out calendar) ? calendar.CurrentDate.Day : 0L;
        }

        private void FlushRents(GuildOutpostLedger ledger)
        {
            IGuildOutpostRentSink sink = GuildOutpostAttachment.RentSink;
            if (sink == null) return;
            // At most four payments per tick, oldest first; the first refusal or exception stops
            // the loop so queue order is kept.
            for (int attempts = 4; attempts > 0 && ledger.PendingRents.Count > 0; attempts--)
            {
                GuildOutpostRentPayment p = ledger.PendingRents[0];
                bool accepted;
                try { accepted = sink.TryCredit(p.SellerId, p.ReceiptId, p.Amount); }
                catch (Exception error) { _statusReason = "rent_credit_failed:" + error.GetType().Name; break; }
                if (!accepted) break;
                ledger.PendingRents.RemoveAt(0);
                // Each accepted payment is removed and saved at once, so a later failure in the
                // same tick cannot credit it twice.
                Save(ledger);
            }
        }

        private void AccrueRent(GuildOutpostLedger ledger)
        {
            Vector3 p = transform.position;
            // The ledger gets the current rent week, the circle's id and position hash, the seller
            // and eligibility, and the configured caps, fare and percentage.
            ledger.AccrueRent(ZNet.instance.GetWorldUID(), Today() / 7L, _circle.CircleId,
                GuildOutpostRules.CircleHash(p.x, p.z), _circle.SellerId, _circle.SellerRentEligible,
                GuildOutpostSettings.MaximumRentWeeks, GuildOutpostSettings.Fare,
                GuildOutpostSettings.RentPercent);
        }

        private bool TryPlan(IWorldConstructionService construction, GuildOutpostLedger ledger,
            string operationId, out BlueprintDefinition blueprint, out Vector3 origin, out float yaw)
        {
            Vector3 center = transform.position;
            float anchorYaw = transform.eulerAngles.y;
            origin = center; yaw = anchorYaw;
            // A reservation fixes origin and yaw; ground stages rebuild their blueprint from the
            // stage, upgrades load the stored blueprint id.
            if (ledger.PendingBuild != null)
            {
                GuildOutpostBuildReservation build = ledger.PendingBuild;
                origin = new Vector3(build.X, build.Y, build.Z);
                yaw = build.Yaw;
                if (ledger.Stage < 5)
                {
                    blueprint = GuildOutpostBlueprints.GroundStage(ledger.Stage + 1);
                    return true;
                }
                return construction.TryLoadBlueprint("mt.guild.outposts",
                    build.BlueprintId, out blueprint, out _statusReason);
            }
            // Ground stages go at the outpost centre with the anchor's yaw.
            if (ledger.Stage < 5)
            {
                blueprint = GuildOutpostBlueprints.GroundStage(ledger.Stage + 1);
                return true;
            }
            IReadOnlyList<BlueprintDescriptor> descriptors =
                construction.GetBlueprints("mt.guild.outposts");
            List<string> names = new List<string>(descriptors.Count);
            List<BlueprintDescriptor> sorted = new List<BlueprintDescriptor>(descriptors.Count);
            for (int i = 0; i < descriptors.Count; i++) sorted.Add(descriptors[i]);
            // Sorting by ordinal name makes the selected index independent of the order the
            // catalog returns.
            sorted.Sort(delegate(BlueprintDescriptor a, BlueprintDescriptor b) {
                return StringComparer.Ordinal.Compare(a.Name, b.Name); });
            for (int i = 0; i < sorted.Count; i++) names.Add(sorted[i].Name);
            // A negative index means the catalog gave nothing to choose from.
            int selected = GuildOutpostRules.SelectBlueprint(names,
                ZNet.instance.GetWorldUID(), center.x, center.z, ledger.Upgrades);
            blueprint = null;
            if (selected < 0) { _statusReason = "outpost_blueprint_catalog_empty"; return false; }
            if (!construction.TryLoadBlueprint("mt.guild.outposts",
                sorted[selected].Id, out blueprint, out _statusReason)) return false;
            if (ZoneSystem.instance == null)
            {
                _statusReason = "outpost_terrain_not_loaded";
                return false;
            }
            float start = GuildOutpostRules.UpgradeAngle(anchorYaw, ledger.Upgrades);
            float radius = BlueprintRadius(blueprint);
            // Two rings are tried, 18 m and then 26 m beyond the blueprint radius, each at eight
            // angles, so at most sixteen sites. With start 30 and radius 10 the first site is 28 m
            // out at 30 degrees, then 75, then -15.
            for (int distanceIndex = 0; distanceIndex < 2; distanceIndex++)
            {
                float distance = (distanceIndex == 0 ? 18f : 26f) + radius;
                for (int angleIndex = 0; angleIndex < UpgradeAngleOffsets.Length; angleIndex++)
                {
                    float candidateAngle = start + UpgradeAngleOffsets[angleIndex];
                    Vector3 candidate = center + Quaternion.Euler(0f, candidateAngle, 0f) *
                        Vector3.forward * distance;
                    float height;
                    if (!ZoneSystem.instance.GetGroundHeight(candidate, out height)) continue;
                    // Sites without ground height, less than 1.5 above water level, in no-build
                    // locations or with structures within radius + 3 are skipped.
                    if (height < ZoneSystem.instance.m_waterLevel + 1.5f) continue;
                    candidate.y = height;
                    if (Location.IsInsideNoBuildLocation(candidate)) continue;
                    if (!HasStructureClearance(candidate, radius + 3f, operationId)) continue;
                    // Adding 180 degrees turns the building to face back toward the outpost
                    // centre.
                    origin = candidate; yaw = candidateAngle + 180f;
                    return true;
                }
            }
            _statusReason = "outpost_no_free_upgrade_site";
            return false;
        }

        private bool SafeToBuild(Vector3 origin, float radius, bool checkStructures, string operationId)
        {
            _players.Clear();
            float playerRadius = GuildOutpostSettings.NoPlayerRadius + radius;
            // Players are checked both through the local Player list and through each peer's
            // reference position, with the same radius.
            Player.GetPlayersInRange(origin, playerRadius, _players);
            if (_players.Count > 0) { _statusReason = "outpost_players_nearby"; return false; }
            List<ZNetPeer> peers = ZNet.instance.GetPeers();
            for (int i = 0; i < peers.Count; i++)
                if (peers[i] != null && (peers[i].m_refPos - origin).sqrMagnitude < playerRadius * playerRadius)
                { _statusReason = "outpost_players_nearby"; return false; }
            if (ZDOMan.instance == null) { _statusReason = "outpost_world_not_loaded"; return false; }
            // Only upgrade buildings pass the operation id; ground stages pass null and so are
            // blocked only by player-built objects.
            if (!HasStructureClearance(origin, radius, checkStructures ? operationId : null))
            { _statusReason = "outpost_player_base_nearby"; return false; }
            return true;
        }

        private bool HasStructureClearance(Vector3 origin, float radius, string checkAllStructuresExceptOperation)
        {
            if (ZDOMan.instance == null) return false;
            _nearby.Clear();
            // The sector search widens with radius: radius 30 gives span ceil(30/64) + 1 = 2.
            int span = Mathf.CeilToInt(radius / 64f) + 1;
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(origin),
                new SimulationDistance(span, 0, true), _nearby, null);
            ZNetScene scene = ZNetScene.instance;
            float squared = radius * radius;
            for (int i = 0; i < _nearby.Count; i++)
            {
                ZDO zdo = _nearby[i];
                if (zdo == null || !zdo.IsValid()) continue;
                Vector3 d = zdo.GetPosition() - origin;
                if (d.x * d.x + d.z * d.z >= squared) continue;
                // Any object with a nonzero creator inside the horizontal radius blocks the site.
                if (zdo.GetLong(ZDOVars.s_creator, 0L) != 0L) return false;
                // With an operation id, existing-structure prefabs not tagged with that id also
                // block, so a building's own pieces never block its retry.
                if (checkAllStructuresExceptOperation != null && scene != null &&
                    zdo.GetString("mt_blueprint_operation_v2", string.Empty) !=
                        checkAllStructuresExceptOperation &&
                    GuildCampCellSpawner.IsExistingStructurePrefab(scene.GetPrefab(zdo.GetPrefab())))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Largest horizontal distance of any piece from the blueprint origin; a piece at (3, 4)
        /// gives 5, and a blueprint without pieces gives 0.
        /// </summary>
        private static float BlueprintRadius(BlueprintDefinition blueprint)
        {
            float max = 0f;
            for (int i = 0; i < blueprint.Pieces.Count; i++)
            {
                BlueprintPiece p = blueprint.Pieces[i];
                max = Mathf.Max(max, p.Px * p.Px + p.Pz * p.Pz);
            }
            return Mathf.Sqrt(max);
        }
    }

    internal static class GuildOutpostGround
    {
        internal const string DoneKey = "mt_guild_outpost_ground_v1";
        /// <summary>
        /// Settings taken from the paved_road prefab the first time paving works, then reused.
        /// </summary>
        private static TerrainOp.Settings _paveTemplate;
        private static readonly List<ZDO> Nearby = new List<ZDO>();
        /// <summary>
        /// Reflection handle to MemberwiseClone, used to copy the template so changes never touch
        /// the prefab's own settings.
        /// </summary>
        private static readonly MethodInfo CloneMethod = typeof(object).GetMethod("MemberwiseClone",
            BindingFlags.Instance | BindingFlags.NonPublic);

        internal static bool Prepare(Vector3 center, float radius)
        {
            if (ZNetScene.instance == null || ZDOMan.instance == null) return false;
            // Vegetation is cleared only after paving succeeds, and a false result lets the caller
            // retry later.
            if (!Pave(center, radius)) return false;
            ClearVegetation(center, radius);
            return true;
        }

        private static bool Pave(Vector3 center, float radius)
        {
            if (_paveTemplate == null)
            {
                GameObject source = ZNetScene.instance.GetPrefab("paved_road");
                TerrainOp op = source != null ? source.GetComponent<TerrainOp>() : null;
                if (op == null) return false;
                _paveTemplate = op.m_settings;
            }
            TerrainOp.Settings settings = (TerrainOp.Settings)CloneMethod.Invoke(_paveTemplate, null);
            // Levelling, raising and smoothing are turned off so only the paved paint is applied,
            // within the given radius.
            settings.m_level = settings.m_raise = settings.m_smooth = false;
            settings.m_paintCleared = true;
            settings.m_paintHeightCheck = false;
            settings.m_paintType = TerrainModifier.PaintType.Paved;
            settings.m_paintRadius = radius;
            GameObject go = new GameObject("MT_GuildOutpostPaving");
            // The object stays inactive while the component is added, so the settings are already
            // set when activation runs its Awake; the object is destroyed right after.
            go.SetActive(false);
            go.transform.position = center;
            go.AddComponent<TerrainOp>().m_settings = settings;
            go.SetActive(true);
            if (go != null) UnityEngine.Object.Destroy(go);
            return true;
        }

        private static void ClearVegetation(Vector3 center, float radius)
        {
            Nearby.Clear();
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(center),
                new SimulationDistance(1, 0, true), Nearby, null);
            float squared = radius * radius;
            for (int i = 0; i < Nearby.Count; i++)
            {
                ZDO zdo = Nearby[i];
                if (zdo == null || !zdo.IsValid()) continue;
                Vector3 d = zdo.GetPosition() - center;
                if (d.x * d.x + d.z * d.z > squared ||
                    !IsWildVegetation(ZNetScene.instance.GetPrefab(zdo.GetPrefab()))) continue;
                // Only vegetation with a loaded instance and a valid ZNetView is removed; other
                // ZDOs in range are skipped.
                GameObject instance = ZNetScene.instance.FindInstance(zdo.m_uid);
                ZNetView view = instance != null ? instance.GetComponent<ZNetView>() : null;
                if (view == null || !view.IsValid()) continue;
                // Ownership is claimed first so this peer is the one destroying the networked
                // object.
                view.ClaimOwnership();
                ZNetScene.instance.Destroy(instance);
            }
        }

        private static bool IsWildVegetation(GameObject prefab)
        {
            // Pieces and characters never count; trees and logs always do.
            if (prefab == null || prefab.GetComponent<Piece>() != null ||
                prefab.GetComponent<Character>() != null) return false;
            if (prefab.GetComponent<TreeBase>() != null || prefab.GetComponent<TreeLog>() != null) return true;
            string name = prefab.name;
            // Other objects count only if destructible or pickable and their prefab name contains
            // one of these words, ignoring case.
            return (prefab.GetComponent<Destructible>() != null || prefab.GetComponent<Pickable>() != null) &&
                (name.IndexOf("bush", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    name.IndexOf("shrub", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    name.IndexOf("stubbe", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    name.IndexOf("stump", StringComparison.OrdinalIgnoreCase) >= 0);
        }
    }
}
