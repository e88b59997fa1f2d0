/*
 * Places blueprint pieces into the world on the server, spreading the spawning over several
 * frames. TryPreparePlacement checks the inputs and prefabs and turns the blueprint into a
 * ConstructionPlan. TryQueuePlacement then matches the plan against pieces an earlier run of the
 * same operation id already tagged, validates the site and starts the Place coroutine for whatever
 * is still missing. Receipts (ZDOs carrying the operation id, index, count and fingerprint) let a
 * repeated request skip finished pieces or finish at once. The _calculated and _nearby buffers are
 * refilled by each call that uses them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using HarmonyLib;
using PRIRONOR.Foundation.Public.Construction;
using Splatform;
using UnityEngine;

namespace PRIRONOR.Blueprints.Placement
{
    internal sealed class BlueprintConstructionProvider : MonoBehaviour, IWorldConstructionProvider
    {
        /// <summary>
        /// These keys are written on every spawned piece's ZDO. ReadyKey is written last, after
        /// setup, so CollectReceipts only accepts pieces whose setup got that far.
        /// </summary>
        private const string CountKey = "mt_blueprint_count_v2";
        private const string FingerprintKey = "mt_blueprint_fingerprint_v2";
        private const string ReadyKey = "mt_blueprint_ready_v2";
        /// <summary>
        /// The capacity matches the 4000-piece limit TryPreparePlacement enforces on the planner's
        /// output.
        /// </summary>
        private readonly List<ConstructionPiecePlacement> _calculated = new List<ConstructionPiecePlacement>(4000);
        /// <summary>
        /// Running placement coroutines, keyed by operation id with ordinal comparison.
        /// TryQueuePlacement allows at most four at once and refuses an id that is already running.
        /// </summary>
        private readonly Dictionary<string, IEnumerator> _activeOperations = new Dictionary<string, IEnumerator>(StringComparer.Ordinal);
        /// <summary>
        /// Filled by ScanNearby with ZDOs from the sectors around the origin. AlignWithSavedFloor
        /// and ValidateSite read it.
        /// </summary>
        private readonly List<ZDO> _nearby = new List<ZDO>(2048);
        /// <summary>
        /// Gives access to ZDOMan's private table of every known ZDO, so CollectReceipts can search
        /// all of them rather than only nearby sectors.
        /// </summary>
        private static readonly AccessTools.FieldRef<ZDOMan, Dictionary<ZDOID, ZDO>> WorldObjects = AccessTools.FieldRefAccess<ZDOMan, Dictionary<ZDOID, ZDO>>("m_objectsByID");
        /// <summary>
        /// Looked up by reflection. The null-conditional call in TrySpawn skips the sign text when
        /// the method is not found.
        /// </summary>
        private static readonly MethodInfo SetSignText = AccessTools.Method(typeof(Sign), "SetText", new[] { typeof(string) });
        private bool _stopping;

        /// <summary>
        /// Builds the plan without touching world objects. On failure, reason carries a short code
        /// for the caller.
        /// </summary>
        public bool TryPreparePlacement(BlueprintDefinition blueprint, Vector3 origin, float yaw,
            ConstructionPlacementOptions options, out ConstructionPlan plan, out string reason)
        {
            plan = null;
            reason = "blueprint_invalid";
            // HeightOffset must be finite and lie in the range -15 to 50.
            if (!ConstructionValidationRules.Validate(blueprint, out reason) || options == null
                || !Finite(origin) || !ConstructionValidationRules.IsFinite(yaw)
                || !ConstructionValidationRules.IsFinite(options.HeightOffset)
                || options.HeightOffset < -15f || options.HeightOffset > 50f || ZNetScene.instance == null) return false;
            for (int i = 0; i < blueprint.Pieces.Count; i++)
            {
                var prefab = ZNetScene.instance.GetPrefab(blueprint.Pieces[i].PrefabId);
                // Each prefab must exist and carry a ZNetView. It must also be a Piece, a
                // Character when AllowCharacters is set, or a TreeBase or TreeLog when AllowTrees
                // is set.
                if (prefab == null || prefab.GetComponent<ZNetView>() == null
                    || (prefab.GetComponent<Piece>() == null && (!options.AllowCharacters || prefab.GetComponent<Character>() == null)
                    && (!options.AllowTrees || prefab.GetComponent<TreeBase>() == null && prefab.GetComponent<TreeLog>() == null)))
                { reason = "blueprint_prefab_missing:" + blueprint.Pieces[i].PrefabId; return false; }
            }
            try
            {
                // Calculate fills the shared _calculated buffer and reports through unavailable
                // how many pieces it could not resolve.
                int count = BlueprintPlanner.Calculate(blueprint.Pieces, origin, yaw, options.AutoFoundation,
                    options.HeightOffset, _calculated, out int unavailable, options.PreserveRelativeHeight, options.FillTerrain);
                if (unavailable > 0 || count == 0 || count > 4000) { reason = "blueprint_too_large"; return false; }
                // Copies into new objects so the plan stays independent of _calculated, which the
                // next call overwrites. AlignWithSavedFloor later moves these copies in place.
                var planned = new ConstructionPiecePlacement[count];
                for (int i = 0; i < count; i++)
                {
                    var p = _calculated[i];
                    planned[i] = new ConstructionPiecePlacement { Prefab = p.Prefab, Position = p.Position, Rotation = p.Rotation, Scale = p.Scale, Info = p.Info, AddedSupport = p.AddedSupport, IsBaseFloor = p.IsBaseFloor };
                }
                if (options.OpenEntrances) planned = GeneratedOpenEntrances.Prepare(planned, origin, yaw);
                plan = new ConstructionPlan(Array.AsReadOnly(planned));
                reason = string.Empty;
                return true;
            }
            catch (BlueprintTerrainException error) { reason = error.Reason; return false; }
            catch (Exception error) { Debug.LogWarning("PRIRONOR Blueprints: preparation failed: " + error.Message); reason = "blueprint_invalid"; return false; }
        }

        /// <summary>
        /// Server only. Returns true both when every piece already exists, after invoking completed
        /// synchronously, and when the Place coroutine has been started.
        /// </summary>
        public bool TryQueuePlacement(BlueprintDefinition blueprint, Vector3 origin, float yaw,
            ConstructionPlacementOptions options, Action<ConstructionPlacementResult> completed, out string reason)
        {
            reason = "blueprint_server_required";
            if (_stopping || ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null) return false;
            if (options == null || !ConstructionValidationRules.ValidOperationId(options.OperationId)) { reason = "blueprint_operation_invalid"; return false; }
            if (_activeOperations.ContainsKey(options.OperationId) || _activeOperations.Count >= 4) { reason = "blueprint_busy"; return false; }
            Func<bool> canContinue = options.CanContinue;
            if (!CanContinue(canContinue)) { reason = "blueprint_cancelled"; return false; }
            if (!TryPreparePlacement(blueprint, origin, yaw, options, out var plan, out reason)) return false;
            var receipts = new Dictionary<int, ZDO>();
            ScanNearby(plan, origin);
            // Runs before the fingerprint is computed, so plan heights shifted onto the saved
            // floor can reproduce the positions and fingerprint recorded by the earlier run.
            AlignWithSavedFloor(plan, options.OperationId);
            string fingerprint = Fingerprint(plan, options.CreatorId);
            // A single tagged piece that fails the receipt rules rejects the whole request.
            if (!CollectReceipts(plan, fingerprint, options.OperationId, receipts, out reason)) return false;
            // Every index already has a receipt, so the request completes without a coroutine and
            // reports the existing objects in index order.
            if (receipts.Count == plan.Pieces.Count)
            {
                Notify(completed, new ConstructionPlacementResult(true, string.Empty, options.OperationId,
                    ExistingInstances(plan.Pieces.Count, receipts).AsReadOnly(), -1));
                reason = string.Empty;
                return true;
            }
            // The site is checked once here, and Place checks it again every 12 pieces.
            if (!ValidateSite(plan, origin, options.OperationId, options.CreatorId, options.AllowCreatorStructures,
                out reason)) return false;
            var routine = Place(plan, origin, yaw, options.OperationId, options.CreatorId, options.AllowCreatorStructures,
                fingerprint, receipts, options.CanContinue, options.FillTerrain, options.BedrockPlatform, completed);
            // Registered before StartCoroutine because Unity runs the first step at once. If the
            // routine finished in that step, its finally would remove the entry before it was
            // added, and the entry would stay behind.
            _activeOperations[options.OperationId] = routine;
            StartCoroutine(routine);
            reason = string.Empty;
            return true;
        }

        /// <summary>
        /// Spawns the pieces in index order, reusing receipted objects so that spawned lines up
        /// with plan indices.
        /// </summary>
        private IEnumerator Place(ConstructionPlan plan, Vector3 origin, float yaw, string operationId, long creator, bool allowCreatorStructures,
            string fingerprint, Dictionary<int, ZDO> receipts, Func<bool> canContinue, bool fillTerrain, bool makePlatform, Action<ConstructionPlacementResult> completed)
        {
            var spawned = new List<GameObject>(plan.Pieces.Count);
            string reason = "blueprint_partial";
            bool success = false;
            try
            {
                // Terrain is raised once, before any piece is spawned.
                if (fillTerrain && !BlueprintTerrainFill.Raise(plan, makePlatform))
                { reason = "blueprint_ground_missing"; yield break; }
                for (int i = 0; i < plan.Pieces.Count; i++)
                {
                    if (_stopping || ZNet.instance == null || !ZNet.instance.IsServer() || !CanContinue(canContinue))
                    { reason = "blueprint_cancelled"; yield break; }
                    // Runs at i = 0, 12, 24 and so on, each time right after a one-frame pause, so
                    // structures built during the pause are noticed. A passing check sets reason
                    // to empty.
                    if (i % 12 == 0 && !ValidateSite(plan, origin, operationId, creator, allowCreatorStructures, out reason))
                        yield break;
                    if (receipts.TryGetValue(i, out var existing)) { spawned.Add(ZNetScene.instance.FindInstance(existing.m_uid)); continue; }
                    if (!TrySpawn(plan.Pieces[i], origin, yaw, operationId, i, plan.Pieces.Count, fingerprint, creator, out var piece))
                    { reason = "blueprint_spawn_failed"; yield break; }
                    spawned.Add(piece);
                    // Pauses one frame after every 12th piece, that is after indices 11, 23 and so
                    // on.
                    if ((i + 1) % 12 == 0) yield return null;
                }
                success = true;
                reason = string.Empty;
            }
            finally
            {
                // Runs when the loop ends, on yield break, on an exception, or when OnDisable
                // disposes the routine. The result lists the objects gathered so far, and pieces
                // already spawned stay in the world.
                _activeOperations.Remove(operationId);
                Notify(completed, new ConstructionPlacementResult(success, reason, operationId, spawned.AsReadOnly(), -1));
            }
        }

        /// <summary>
        /// Only the first nearby ZDO tagged with this operation is used. If its index is in range
        /// and its x and z sit within 0.01 of the planned piece, every piece is shifted vertically
        /// by the difference. For example, a saved y of 31.5 against a planned 30.0 raises all
        /// pieces by 1.5.
        /// </summary>
        private void AlignWithSavedFloor(ConstructionPlan plan, string operationId)
        {
            for (int i = 0; i < _nearby.Count; i++)
            {
                var zdo = _nearby[i];
                if (zdo.GetString("mt_blueprint_operation_v2", "") != operationId) continue;
                int index = zdo.GetInt("mt_blueprint_index_v2", -1);
                if (index < 0 || index >= plan.Pieces.Count) return;
                Vector3 existing = zdo.GetPosition();
                Vector3 expected = plan.Pieces[index].Position;
                if (Mathf.Abs(existing.x - expected.x) > 0.01f || Mathf.Abs(existing.z - expected.z) > 0.01f) return;
                float correction = existing.y - expected.y;
                for (int p = 0; p < plan.Pieces.Count; p++)
                    plan.Pieces[p].Position += Vector3.up * correction;
                return;
            }
        }

        /// <summary>
        /// The tags are written before OnPlaced runs and ReadyKey is written last, so a failure
        /// partway leaves a piece that CollectReceipts will not accept.
        /// </summary>
        private static bool TrySpawn(ConstructionPiecePlacement p, Vector3 origin, float yaw, string operationId, int index,
            int count, string fingerprint, long creator, out GameObject piece)
        {
            piece = null;
            try
            {
                piece = UnityEngine.Object.Instantiate(p.Prefab, p.Position, p.Rotation);
                var view = piece != null ? piece.GetComponent<ZNetView>() : null;
                if (view == null || !view.IsValid() || !view.IsOwner()) return false;
                var zdo = view.GetZDO();
                zdo.Set("mt_blueprint_operation_v2", operationId);
                zdo.Set("mt_blueprint_index_v2", index);
                zdo.Set("mt_blueprint_origin_v2", origin);
                zdo.Set("mt_blueprint_yaw_v2", yaw);
                zdo.Set(CountKey, count);
                zdo.Set(FingerprintKey, fingerprint);
                piece.transform.localScale = p.Scale;
                // The stored scale is what CollectReceipts compares against the expected scale.
                zdo.Set("scale", p.Scale);
                var net = piece.GetComponent<Piece>();
                if (net != null)
                {
                    // A creator of zero leaves the piece unowned, and ValidateSite's base check
                    // skips unowned objects.
                    if (creator != 0L) net.SetCreator(creator, default(PlatformUserID));
                    // Sign text is skipped when Info is empty or is just a pair of quote
                    // characters.
                    if (!string.IsNullOrEmpty(p.Info) && p.Info != "\"\"")
                    {
                        var sign = piece.GetComponent<Sign>();
                        if (sign != null) SetSignText?.Invoke(sign, new object[] { p.Info });
                    }
                    net.OnPlaced();
                    var wear = piece.GetComponent<WearNTear>();
                    if (wear != null) wear.OnPlaced();
                }
                zdo.Set(ReadyKey, true);
                return true;
            }
            catch (Exception error)
            {
                Debug.LogWarning("PRIRONOR Blueprints: piece placement failed; durable pieces were preserved: " + error.Message);
                return false;
            }
        }

        /// <summary>
        /// Converts the plan radius into a sector ring around the origin zone, dividing by 64. A
        /// radius of 70 gives ceil(70 / 64) + 1 = 3.
        /// </summary>
        private void ScanNearby(ConstructionPlan plan, Vector3 origin)
        {
            _nearby.Clear();
            if (ZDOMan.instance == null) return;
            float range = Radius(plan, origin);
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(origin),
                new SimulationDistance(Mathf.CeilToInt(range / 64f) + 1, 0, true), _nearby, null);
        }

        /// <summary>
        /// First checks every piece position: finite, in a loaded zone, over ground at least 0.3
        /// above water level, and within 120 vertically of that ground. Then any creator-owned
        /// object inside the horizontal radius blocks the site.
        /// </summary>
        private bool ValidateSite(ConstructionPlan plan, Vector3 origin, string operationId,
            long creator, bool allowCreatorStructures, out string reason)
        {
            reason = "blueprint_site_unsafe";
            if (ZoneSystem.instance == null || ZDOMan.instance == null || WorldGenerator.instance == null) return false;
            float radius = Radius(plan, origin);
            for (int i = 0; i < plan.Pieces.Count; i++)
            {
                Vector3 p = plan.Pieces[i].Position;
                if (!Finite(p) || !ZoneSystem.instance.IsZoneLoaded(ZoneSystem.GetZone(p))
                    || !BlueprintPlanner.TryGround(p, out float ground)
                    || ground < ZoneSystem.instance.m_waterLevel + 0.3f
                    || Mathf.Abs(p.y - ground) > 120f) return false;
            }
            // Rescans because the world can change between batches. This overwrites the _nearby
            // buffer.
            ScanNearby(plan, origin);
            float radiusSquared = radius * radius;
            for (int i = 0; i < _nearby.Count; i++)
            {
                var z = _nearby[i];
                // The operation's own pieces never block it.
                if (z is null || z.GetString("mt_blueprint_operation_v2", string.Empty) == operationId) continue;
                long owner = z.GetLong(ZDOVars.s_creator, 0L);
                if (owner == 0L) continue;
                if (allowCreatorStructures && creator != 0L && owner == creator) continue;
                Vector3 d = z.GetPosition() - origin;
                // Only horizontal distance counts, so owned objects far above or below the site
                // still block it.
                if (d.x * d.x + d.z * d.z <= radiusSquared) { reason = "blueprint_player_base"; return false; }
            }
            reason = string.Empty;
            return true;
        }

        /// <summary>
        /// Scans every ZDO. A tagged piece matches only if its prefab hash equals the expected one,
        /// it lies within 0.2 units (0.04 squared), its rotation is within 1 degree and its scale
        /// is within 0.01. Any tagged piece that is not ready or that the rules refuse fails the
        /// whole collection.
        /// </summary>
        private bool CollectReceipts(ConstructionPlan plan, string fingerprint, string operationId, Dictionary<int, ZDO> receipts, out string reason)
        {
            reason = "blueprint_receipt_mismatch";
            var rules = new ConstructionReceiptRules(plan.Pieces.Count, fingerprint);
            foreach (var item in WorldObjects(ZDOMan.instance).Values)
            {
                if (item is null || item.GetString("mt_blueprint_operation_v2", string.Empty) != operationId) continue;
                int index = item.GetInt("mt_blueprint_index_v2", -1);
                bool match = false;
                if (index >= 0 && index < plan.Pieces.Count)
                {
                    var expected = plan.Pieces[index];
                    match = item.GetPrefab() == expected.Prefab.name.GetStableHashCode()
                        && (item.GetPosition() - expected.Position).sqrMagnitude <= 0.04f
                        && Quaternion.Angle(item.GetRotation(), expected.Rotation) <= 1f
                        && (item.GetVec3("scale", Vector3.one) - expected.Scale).sqrMagnitude < 0.0001f;
                    // For characters only the prefab is compared, overriding the position,
                    // rotation and scale checks.
                    if (expected.Prefab.GetComponent<Character>() != null)
                        match = item.GetPrefab() == expected.Prefab.name.GetStableHashCode();
                }
                if (!item.GetBool(ReadyKey, false) || !rules.TryAccept(index, item.GetInt(CountKey, 0),
                    item.GetString(FingerprintKey, string.Empty), match)) return false;
                receipts.Add(index, item);
            }
            reason = string.Empty;
            return true;
        }

        /// <summary>
        /// Largest horizontal distance of any piece from the origin plus a 2-unit margin, never
        /// below 2. A piece at x + 3, z + 4 from the origin gives 5 + 2 = 7.
        /// </summary>
        private static float Radius(ConstructionPlan plan, Vector3 origin)
        {
            float radius = 2f;
            for (int i = 0; i < plan.Pieces.Count; i++)
            {
                Vector3 p = plan.Pieces[i].Position;
                radius = Mathf.Max(radius, new Vector2(p.x - origin.x, p.z - origin.z).magnitude + 2f);
            }
            return radius;
        }

        /// <summary>
        /// Hashes the creator and, per piece in order, the prefab name, info, position, rotation
        /// and scale into a Base64 SHA-256 string. Any change in order or value changes the result.
        /// </summary>
        private static string Fingerprint(ConstructionPlan plan, long creator)
        {
            var text = new StringBuilder();
            text.Append(creator.ToString(CultureInfo.InvariantCulture)).Append('|');
            for (int i = 0; i < plan.Pieces.Count; i++)
            {
                var p = plan.Pieces[i];
                text.Append(p.Prefab.name).Append('|').Append(p.Info).Append('|');
                Append(text, p.Position.x); Append(text, p.Position.y); Append(text, p.Position.z);
                Append(text, p.Rotation.x); Append(text, p.Rotation.y); Append(text, p.Rotation.z); Append(text, p.Rotation.w);
                Append(text, p.Scale.x); Append(text, p.Scale.y); Append(text, p.Scale.z);
            }
            using (var sha = SHA256.Create()) return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(text.ToString())));
        }

        /// <summary>
        /// The round-trip "R" format with invariant culture gives the same text for the same float
        /// on any locale, which keeps the fingerprint reproducible.
        /// </summary>
        private static void Append(StringBuilder text, float value)
        {
            text.Append(value.ToString("R", CultureInfo.InvariantCulture)).Append('|');
        }

        /// <summary>
        /// Called only once every index from 0 to count - 1 has a receipt, so the lookup cannot
        /// miss a key.
        /// </summary>
        private static List<GameObject> ExistingInstances(int count, Dictionary<int, ZDO> receipts)
        {
            var pieces = new List<GameObject>(count);
            for (int i = 0; i < count; i++) pieces.Add(ZNetScene.instance.FindInstance(receipts[i].m_uid));
            return pieces;
        }

        /// <summary>
        /// A null check means the operation cannot be cancelled. A check that throws counts as a
        /// cancellation.
        /// </summary>
        private static bool CanContinue(Func<bool> check)
        {
            try { return check == null || check(); }
            catch (Exception error) { Debug.LogWarning("PRIRONOR Blueprints cancellation check: " + error.Message); return false; }
        }

        /// <summary>
        /// Exceptions from the callback are logged so they cannot escape Place's finally block or
        /// TryQueuePlacement.
        /// </summary>
        private static void Notify(Action<ConstructionPlacementResult> callback, ConstructionPlacementResult result)
        {
            try { if (callback != null) callback(result); }
            catch (Exception error) { Debug.LogWarning("PRIRONOR Blueprints completion callback: " + error.Message); }
        }

        private static bool Finite(Vector3 v) => ConstructionValidationRules.IsFinite(v.x) && ConstructionValidationRules.IsFinite(v.y) && ConstructionValidationRules.IsFinite(v.z);

        /// <summary>
        /// Setting _stopping makes queue requests fail while the component is disabled. Stopped
        /// coroutines are disposed here so their finally blocks run, and the set is cleared anyway.
        /// </summary>
        private void OnDisable()
        {
            _stopping = true;
            StopAllCoroutines();
            // Disposing runs each routine's finally, which removes its entry from
            // _activeOperations, so the values are copied before the loop goes through them.
            foreach (var routine in new List<IEnumerator>(_activeOperations.Values)) (routine as IDisposable)?.Dispose();
            _activeOperations.Clear();
        }

        /// <summary>
        /// Re-enabling allows new placements to be queued again.
        /// </summary>
        private void OnEnable() { _stopping = false; }
    }
}
