/*
 * Converts a saved blueprint's piece list into world-space placements around a chosen centre and
 * yaw. In smart mode it fits the build to sampled terrain and adds pillar columns and entrance
 * stairs. Calculate resolves prefabs and picks a root height, either from FitGround's footprint
 * samples or from one ground ray. It writes into a reusable output list, and the smart pass builds
 * supports from samples FitGround leaves in static scratch lists, so one Calculate must finish
 * before another starts. Terrain failures throw BlueprintTerrainException with a reason string.
 * Helper classes cache structural bounds, open fence entrances and settle terrain under
 * footprints.
 */
using PRIRONOR.Foundation.Public.Construction;
using PRIRONOR.Foundation.Public.World;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PRIRONOR.Blueprints.Placement {
    public static class BlueprintPlanner {
        /// <summary>
        /// All values are in prefab-local space. RiseDirection is the horizontal axis along which
        /// the mesh climbs from its low end to its high end, and it keeps back when Measure finds
        /// no clear slope.
        /// </summary>
        private class PrefabMeasure {
            public float MinY;
            public float MaxY;
            public float Depth;
            public Vector3 RiseDirection = Vector3.back;
        }
        /// <summary>
        /// Keyed by prefab name, so prefabs that share a name share one measurement.
        /// </summary>
        private static readonly Dictionary<string, PrefabMeasure> Measures = new Dictionary<string, PrefabMeasure>();
        /// <summary>
        /// Column positions already accepted in the current pillar pass, used to keep new columns
        /// at least 1.4 m apart horizontally.
        /// </summary>
        private static readonly List<Vector3> Columns = new List<Vector3>();
        private struct StructuralFoot { public Bounds Local; public Matrix4x4 Transform; public float MinimumY; }
        private static readonly List<StructuralFoot> StructuralFeet = new List<StructuralFoot>();
        /// <summary>
        /// Ground-contact points relative to the centre, with yaw applied but no height offset.
        /// FitGround fills them and Calculate's pillar pass reads them in the same call.
        /// </summary>
        private static readonly List<Vector3> GroundSamples = new List<Vector3>();
        private static int _mascara = -1;
        /// <summary>
        /// -1 marks the mask as unresolved, so the layer lookup runs once.
        /// </summary>
        private static int GroundMask { get { if (_mascara < 0) { _mascara = LayerMask.GetMask(new[] { "terrain", "static_solid" }); } return _mascara; } }
        /// <summary>
        /// The ray starts 40 m above p and reaches 120 m down, so it finds ground between p.y+40
        /// and p.y-80. On a miss y keeps p.y and the method returns false.
        /// </summary>
        public static bool TryGround(Vector3 p, out float y) {
            if (Physics.Raycast(new Vector3(p.x, p.y + 40f, p.z), Vector3.down, out RaycastHit h, 120f, GroundMask)) { y = h.point.y; return true; }
            y = p.y; return false;
        }
        /// <summary>
        /// These shorter overloads default the raise to 0 and turn off relative-height preservation
        /// and terrain fill.
        /// </summary>
        public static int Calculate(IReadOnlyList<BlueprintPiece> plano, Vector3 centro, float girarY, bool inteligente, List<ConstructionPiecePlacement> salida, out int desconocidas) { return Calculate(plano, centro, girarY, inteligente, 0f, salida, out desconocidas); }
        public static int Calculate(IReadOnlyList<BlueprintPiece> plano, Vector3 centro, float girarY, bool inteligente, float subir, List<ConstructionPiecePlacement> salida, out int desconocidas) { return Calculate(plano, centro, girarY, inteligente, subir, salida, out desconocidas, false); }
        public static int Calculate(IReadOnlyList<BlueprintPiece> plano, Vector3 centro, float girarY, bool inteligente, float subir, List<ConstructionPiecePlacement> salida, out int desconocidas, bool preserveRelativeHeight) { return Calculate(plano, centro, girarY, inteligente, subir, salida, out desconocidas, preserveRelativeHeight, false); }
        /// <summary>
        /// Returns n, the count of placements written to the front of salida; entries after n are
        /// stale reused objects. desconocidas counts pieces whose prefab is missing or has neither
        /// Piece nor ZNetView.
        /// </summary>
        public static int Calculate(IReadOnlyList<BlueprintPiece> plano, Vector3 centro, float girarY, bool inteligente, float subir, List<ConstructionPiecePlacement> salida, out int desconocidas, bool preserveRelativeHeight, bool fillTerrain) {
            desconocidas = 0; int n = 0; if (plano == null || ZNetScene.instance == null) { return 0; }
            Quaternion giro = Quaternion.Euler(0f, girarY, 0f);
            float cimiento = BlueprintRules.DetectGroundFloorY(plano);
            // Without smart fitting, one ray at the centre sets the root so the detected ground
            // floor lands on terrain. With ground at 30 and a floor at 0.5, the root is 29.5. If
            // the ray misses, centro.y is kept.
            float y = centro.y; if (inteligente) { y = FitGround(plano, centro, giro, subir); } else if (TryGround(centro, out float suelo)) { float pie = cimiento > float.MinValue ? cimiento : 0f; y = suelo - pie; }
            // The raise is added only here for non-smart mode, because Fit already includes it.
            Vector3 raiz = new Vector3(centro.x, y + (inteligente ? 0f : subir), centro.z);
            for (int i = 0; i < plano.Count; i++) {
                BlueprintPiece p = plano[i]; GameObject prefab = ZNetScene.instance.GetPrefab(p.PrefabId);
                // Pieces are kept if they have either component, because && binds tighter than ||.
                if (prefab == null || prefab.GetComponent<Piece>() == null && prefab.GetComponent<ZNetView>() == null) { desconocidas++; continue; }
                // Entries are reused, so every field is overwritten, including AddedSupport and
                // IsBaseFloor.
                ConstructionPiecePlacement pieza = NextPlacement(salida, ref n); pieza.Prefab = prefab; pieza.AddedSupport = false; pieza.Info = p.Info; pieza.IsBaseFloor = BlueprintRules.IsBaseFloorPiece(p, cimiento, 0.5f);
                pieza.Position = raiz + (giro * new Vector3(p.Px, p.Py, p.Pz)); pieza.Rotation = giro * new Quaternion(p.Rx, p.Ry, p.Rz, p.Rw); pieza.Scale = new Vector3(p.Sx, p.Sy, p.Sz);
                // In a plain unraised placement, pieces stored within 0.05 of blueprint height
                // zero each drop to the ground directly under them and follow uneven terrain.
                if (!preserveRelativeHeight && !inteligente && Mathf.Approximately(subir, 0f) && Mathf.Abs(p.Py) < 0.05f && TryGround(pieza.Position, out float suelo)) { pieza.Position = new Vector3(pieza.Position.x, suelo, pieza.Position.z); }
            }
            // Non-smart plans and terrain-fill plans get no pillars or stairs.
            if (!inteligente || fillTerrain) { return n; }
            // Stone or wood supports are chosen from the blueprint, and each list gives the first
            // candidate prefab found in the scene.
            bool piedra = BlueprintRules.IsStone(plano); GameObject pilar = Prefab(piedra ? BlueprintRules.StonePillars : BlueprintRules.WoodPillars), escalera = Prefab(piedra ? BlueprintRules.StoneStairs : BlueprintRules.WoodStairs);
            PrefabMeasure pilarMedida = pilar != null ? Measure(pilar) : null;
            if (pilarMedida != null) {
                Columns.Clear();
                // Greedy thinning: with samples 1 m apart in a row, the sample at 1 m falls within
                // 1.4 m and is skipped, while the one at 2 m starts a new column.
                float radiusSquared = 1.4f * 1.4f;
                for (int i = 0; i < GroundSamples.Count; i++) {
                    Vector3 point = GroundSamples[i] + raiz;
                    bool covered = false;
                    for (int j = 0; j < Columns.Count && !covered; j++) {
                        float dx = Columns[j].x - point.x, dz = Columns[j].z - point.z;
                        covered = dx * dx + dz * dz < radiusSquared;
                    }
                    if (covered) { continue; }
                    Columns.Add(point);
                    n = AddPillar(salida, n, pilar, pilarMedida, point, giro);
                }
            } else if (GroundSamples.Count > 0) {
                // Ground samples with no pillar prefab available cannot be supported.
                throw new BlueprintTerrainException("blueprint_support_missing");
            }
            if (escalera != null) {
                // Stair rise per step is the stair prefab's height, at least 0.2. Its run is the
                // measured depth, at least 0.5.
                PrefabMeasure escalonMedido = Measure(escalera); float step = Mathf.Max(0.2f, escalonMedido.MaxY - escalonMedido.MinY), run = Mathf.Max(0.5f, escalonMedido.Depth);
                // baseCount freezes the scan to blueprint pieces and pillars, so stairs appended
                // below are never treated as doors or floors.
                int baseCount = n; float doorFloor = float.PositiveInfinity;
                for (int i = 0; i < baseCount; i++) {
                    ConstructionPiecePlacement p = salida[i];
                    // doorFloor is the lowest door height. Only doors within 1.25 m of it receive
                    // stairs.
                    if (!p.AddedSupport && p.Prefab.GetComponent<Door>() != null) { doorFloor = Mathf.Min(doorFloor, p.Position.y); }
                }
                for (int pieceIndex = 0; pieceIndex < baseCount; pieceIndex++) {
                    ConstructionPiecePlacement piece = salida[pieceIndex];
                    if (piece.AddedSupport || piece.Prefab.GetComponent<Door>() == null || piece.Position.y > doorFloor + 1.25f) { continue; }
                    // A door facing almost straight up or down has no usable outward direction and
                    // is skipped.
                    Vector3 outward = piece.Rotation * Vector3.forward; outward.y = 0f; if (outward.sqrMagnitude < 0.01f) { continue; } outward.Normalize();
                    // The facing is flipped when needed so it points away from the root, out of
                    // the building.
                    Vector3 toward = piece.Position - raiz; toward.y = 0f; if (Vector3.Dot(outward, toward) < 0f) { outward = -outward; }
                    Vector3 lateral = new Vector3(-outward.z, 0f, outward.x);
                    float floorRequired = 0f;
                    for (int floorIndex = 0; floorIndex < baseCount; floorIndex++) {
                        ConstructionPiecePlacement floor = salida[floorIndex]; if (floor.AddedSupport || !floor.IsBaseFloor) { continue; }
                        Vector3 between = floor.Position - piece.Position; if (Mathf.Abs(Vector3.Dot(between, lateral)) > 1.35f) { continue; }
                        // Base-floor pieces within 1.35 m sideways and up to 4.5 m in front of the
                        // door push the stairs beyond them. A floor 2 m out needs 3 m of
                        // clearance.
                        float depth = Vector3.Dot(between, outward); if (depth > 0f && depth <= 4.5f) { floorRequired = Mathf.Max(floorRequired, depth + 1f); }
                    }
                    // The rotation turns the stair's measured rise direction to face back toward
                    // the door, so its high end meets the door.
                    Quaternion up = Quaternion.LookRotation(-outward) * Quaternion.Inverse(Quaternion.LookRotation(escalonMedido.RiseDirection));
                    Bounds localBounds = BlueprintStructuralBounds.Local(piece.Prefab), worldBounds = BlueprintStructuralBounds.Transform(localBounds, Matrix4x4.TRS(piece.Position, piece.Rotation, piece.Scale));
                    // Stairs start at the door's lowest edge. With a required clearance of 3 and a
                    // run of 2, the first anchor is 3.1 + 1 = 4.1 m out.
                    float topY = worldBounds.min.y; float distance = Mathf.Max(0.35f, floorRequired + 0.1f) + run * 0.5f; Vector3 anchor = piece.Position + outward * distance;
                    if (!TryGround(anchor, out float ground)) { throw new BlueprintTerrainException("blueprint_ground_missing"); }
                    // A door less than 0.5 m above ground needs no stairs.
                    if (topY - ground < 0.5f) { continue; }
                    const int maxSteps = 20; bool connected = false;
                    // Each step's top sits at topY, and the next step is one rise lower and one
                    // run further out. With topY 2, flat ground at 0 and a rise of 0.8, steps top
                    // out at 2, 1.2 and 0.4, and the third connects because -0.4 is at most 0.15
                    // above ground. Pillars hold up the first two.
                    for (int s = 0; s < maxSteps; s++) {
                        if (!TryGround(anchor, out ground)) { throw new BlueprintTerrainException("blueprint_ground_missing"); }
                        // A gap of more than 4 m between step top and ground fails, like the
                        // pillar limit.
                        if (topY - ground > 4f) { throw new BlueprintTerrainException("blueprint_ground_steep"); }
                        // Subtracting MaxY puts the stair's top surface at topY.
                        ConstructionPiecePlacement escalon = NextPlacement(salida, ref n); escalon.Prefab = escalera; escalon.AddedSupport = true; escalon.Info = ""; escalon.Position = new Vector3(anchor.x, topY - escalonMedido.MaxY, anchor.z); escalon.Rotation = up; escalon.Scale = Vector3.one;
                        float next = topY - step;
                        if (next <= ground + 0.15f) { connected = true; break; }
                        if (pilarMedida != null) { n = AddPillar(salida, n, pilar, pilarMedida, new Vector3(anchor.x, next, anchor.z), giro); }
                        topY = next; anchor += outward * run;
                    }
                    // Twenty steps that still fail to reach ground abort the whole plan.
                    if (!connected) { throw new BlueprintTerrainException("blueprint_entrance_unsupported"); }
                }
            }
            return n;
        }
        /// <summary>
        /// Returns the root height. Each ground sample records ground minus sample height, which is
        /// the root y that would set that point on terrain. The spread of those values goes to
        /// BlueprintTerrainRules.Fit.
        /// </summary>
        private static float FitGround(IReadOnlyList<BlueprintPiece> pieces, Vector3 center, Quaternion yaw, float offset) {
            StructuralFeet.Clear(); GroundSamples.Clear(); float lowest = float.PositiveInfinity;
            for (int i = 0; i < pieces.Count; i++) {
                BlueprintPiece piece = pieces[i]; GameObject prefab = ZNetScene.instance.GetPrefab(piece.PrefabId);
                // Only pieces with both Piece and WearNTear count as structure for fitting.
                if (prefab == null || prefab.GetComponent<Piece>() == null || prefab.GetComponent<WearNTear>() == null) { continue; }
                Quaternion rotation = yaw * new Quaternion(piece.Rx, piece.Ry, piece.Rz, piece.Rw);
                Vector3 position = yaw * new Vector3(piece.Px, piece.Py, piece.Pz); Bounds local = BlueprintStructuralBounds.Local(prefab);
                // The transform carries yaw, local offset and scale but not the centre, so bounds
                // and samples stay relative to the centre.
                Matrix4x4 transform = Matrix4x4.TRS(position, rotation, new Vector3(piece.Sx, piece.Sy, piece.Sz)); Bounds bounds = BlueprintStructuralBounds.Transform(local, transform);
                StructuralFeet.Add(new StructuralFoot { Local = local, Transform = transform, MinimumY = bounds.min.y });
                lowest = Mathf.Min(lowest, bounds.min.y);
            }
            if (StructuralFeet.Count == 0) { throw new BlueprintTerrainException("blueprint_ground_geometry"); }
            float minimum = float.PositiveInfinity, maximum = float.NegativeInfinity;
            for (int pieceIndex = 0; pieceIndex < StructuralFeet.Count; pieceIndex++) {
                StructuralFoot foot = StructuralFeet[pieceIndex];
                Bounds local = foot.Local;
                // Only pieces whose bottom lies within 0.6 m of the lowest one are sampled as
                // feet.
                if (foot.MinimumY > lowest + 0.6f) { continue; }
                // Sample intervals are at most 1.5 m in world scale. A 4 m wide floor gives
                // ceil(2.67) = 3 intervals, so 4 sample columns about 1.33 m apart.
                int xCount = Mathf.Max(1, Mathf.CeilToInt(foot.Transform.MultiplyVector(Vector3.right * local.size.x).magnitude / 1.5f));
                int zCount = Mathf.Max(1, Mathf.CeilToInt(foot.Transform.MultiplyVector(Vector3.forward * local.size.z).magnitude / 1.5f));
                // The running sample total is capped at 16000, with long arithmetic so the product
                // cannot overflow.
                if ((long)(xCount + 1) * (zCount + 1) + GroundSamples.Count > 16000) { throw new BlueprintTerrainException("blueprint_ground_geometry"); }
                for (int x = 0; x <= xCount; x++) {
                    for (int z = 0; z <= zCount; z++) {
                        // Samples lie on the bottom face of the local bounds, and the grid
                        // includes both edges.
                        Vector3 sample = new Vector3(Mathf.Lerp(local.min.x, local.max.x, (float)x / xCount), local.min.y, Mathf.Lerp(local.min.z, local.max.z, (float)z / zCount));
                        sample = foot.Transform.MultiplyPoint3x4(sample);
                        // Rays start from the centre's height, not the sample's, so every column
                        // is probed over the same vertical window.
                        if (!TryGround(new Vector3(center.x + sample.x, center.y, center.z + sample.z), out float ground)) { throw new BlueprintTerrainException("blueprint_ground_missing"); }
                        float difference = ground - sample.y;
                        minimum = Mathf.Min(minimum, difference); maximum = Mathf.Max(maximum, difference); GroundSamples.Add(sample);
                    }
                }
            }
            return BlueprintTerrainRules.Fit(minimum, maximum, offset);
        }
        /// <summary>
        /// pie is the top of the column. Ground must be at most 4 m below it, and PillarCount
        /// decides how many segments of one pillar height to stack.
        /// </summary>
        private static int AddPillar(List<ConstructionPiecePlacement> salida, int n, GameObject pilar, PrefabMeasure m, Vector3 pie, Quaternion giro) {
            if (!TryGround(pie, out float suelo)) { throw new BlueprintTerrainException("blueprint_ground_missing"); }
            if (pie.y - suelo > 4f) { throw new BlueprintTerrainException("blueprint_ground_steep"); }
            float step = Mathf.Max(0.2f, m.MaxY - m.MinY);
            // Segment i has its top at pie.y - i·step, because MaxY is subtracted from the
            // placement origin.
            for (int c = BlueprintRules.PillarCount(pie.y - suelo, step), i = 0; i < c; i++) { ConstructionPiecePlacement p = NextPlacement(salida, ref n); p.Prefab = pilar; p.AddedSupport = true; p.Info = ""; p.Position = new Vector3(pie.x, pie.y - i * step - m.MaxY, pie.z); p.Rotation = giro; p.Scale = Vector3.one; }
            return n;
        }
        /// <summary>
        /// Appends a new object only when every existing entry is in use. The 4000 cap covers all
        /// placements, blueprint pieces included.
        /// </summary>
        private static ConstructionPiecePlacement NextPlacement(List<ConstructionPiecePlacement> l, ref int n) { if (n >= 4000) { throw new InvalidOperationException("Blueprint support budget exceeded."); } if (n == l.Count) { l.Add(new ConstructionPiecePlacement()); } return l[n++]; }
        private static GameObject Prefab(string[] nombres) { for (int i = 0; i < nombres.Length; i++) { GameObject p = ZNetScene.instance.GetPrefab(nombres[i]); if (p != null) { return p; } } return null; }
        /// <summary>
        /// The bottom and top fifths of the mesh vertices are averaged, and their horizontal
        /// difference gives the rise axis, snapped to ±x or ±z. A low centroid at z -1 and a high
        /// one at z +1 give forward, with Depth set to size.z. Differences under 0.2 m, or meshes
        /// that are unreadable, keep back and size.z.
        /// </summary>
        private static PrefabMeasure Measure(GameObject prefab) {
            if (Measures.TryGetValue(prefab.name, out PrefabMeasure cached)) { return cached; }
            Bounds bounds = BlueprintStructuralBounds.Local(prefab);
            PrefabMeasure result = new PrefabMeasure { MinY = bounds.min.y, MaxY = bounds.max.y, Depth = bounds.size.z };
            MeshFilter[] filters = prefab.GetComponentsInChildren<MeshFilter>(true);
            Vector3 lowSum = Vector3.zero, highSum = Vector3.zero; int low = 0, high = 0;
            for (int i = 0; i < filters.Length; i++) {
                Mesh mesh = filters[i].sharedMesh;
                if (mesh == null || !mesh.isReadable) { continue; }
                Matrix4x4 local = prefab.transform.worldToLocalMatrix * filters[i].transform.localToWorldMatrix;
                Vector3[] vertices = mesh.vertices;
                for (int v = 0; v < vertices.Length; v++) {
                    Vector3 point = local.MultiplyPoint3x4(vertices[v]);
                    if (point.y <= bounds.min.y + bounds.size.y * 0.2f) { lowSum += point; low++; }
                    if (point.y >= bounds.max.y - bounds.size.y * 0.2f) { highSum += point; high++; }
                }
            }
            if (low > 0 && high > 0) {
                Vector3 rise = highSum / high - lowSum / low; rise.y = 0f;
                if (rise.sqrMagnitude > 0.04f) {
                    result.RiseDirection = Mathf.Abs(rise.x) > Mathf.Abs(rise.z) ? Vector3.right * Mathf.Sign(rise.x) : Vector3.forward * Mathf.Sign(rise.z);
                    result.Depth = Mathf.Abs(result.RiseDirection.x) > 0.5f ? bounds.size.x : bounds.size.z;
                }
            }
            Measures[prefab.name] = result; return result;
        }
    }
    internal static class BlueprintStructuralBounds {
        private static readonly Dictionary<GameObject, Bounds> Cache = new Dictionary<GameObject, Bounds>();
        /// <summary>
        /// Cached per prefab object. This is the union of every child mesh's bounds, including
        /// inactive children, in the prefab root's local space. A prefab with no meshes throws.
        /// </summary>
        internal static Bounds Local(GameObject prefab) {
            if (Cache.TryGetValue(prefab, out Bounds cached)) { return cached; }
            bool found = false; Bounds result = new Bounds();
            foreach (MeshFilter filter in prefab.GetComponentsInChildren<MeshFilter>(true)) {
                if (filter.sharedMesh == null) { continue; }
                Matrix4x4 matrix = prefab.transform.worldToLocalMatrix * filter.transform.localToWorldMatrix;
                Bounds child = Transform(filter.sharedMesh.bounds, matrix);
                if (!found) { result = child; found = true; } else { result.Encapsulate(child); }
            }
            if (!found) { throw new BlueprintTerrainException("blueprint_ground_geometry"); }
            Cache[prefab] = result; return result;
        }
        /// <summary>
        /// Transforms all eight corners and boxes them axis-aligned, so a rotated box gets larger,
        /// never smaller.
        /// </summary>
        internal static Bounds Transform(Bounds local, Matrix4x4 matrix) {
            Vector3 minimum = local.min, maximum = local.max; Bounds result = new Bounds(matrix.MultiplyPoint3x4(minimum), Vector3.zero);
            // Bits 0, 1 and 2 of the corner index choose max over min for x, y and z, and corner 0
            // seeds the box.
            for (int corner = 1; corner < 8; corner++) { result.Encapsulate(matrix.MultiplyPoint3x4(new Vector3((corner & 1) == 0 ? minimum.x : maximum.x, (corner & 2) == 0 ? minimum.y : maximum.y, (corner & 4) == 0 ? minimum.z : maximum.z))); }
            return result;
        }
    }
    internal static class GeneratedOpenEntrances {
        /// <summary>
        /// Works in the frame given by origin and yaw. All doors are dropped. Fence pieces are
        /// dropped at perimeter openings, but only when the fence positions span at least 8 m on
        /// both axes; with no fences the span is negative, so nothing else is removed.
        /// </summary>
        internal static ConstructionPiecePlacement[] Prepare(ConstructionPiecePlacement[] pieces, Vector3 origin, float yaw) {
            Quaternion inverse = Quaternion.Inverse(Quaternion.Euler(0f, yaw, 0f));
            float minX = float.MaxValue, maxX = float.MinValue, minZ = float.MaxValue, maxZ = float.MinValue;
            for (int i = 0; i < pieces.Length; i++) {
                if (!IsFence(pieces[i].Prefab.name)) { continue; }
                Vector3 local = inverse * (pieces[i].Position - origin);
                minX = Mathf.Min(minX, local.x); maxX = Mathf.Max(maxX, local.x); minZ = Mathf.Min(minZ, local.z); maxZ = Mathf.Max(maxZ, local.z);
            }
            var kept = new List<ConstructionPiecePlacement>(pieces.Length);
            for (int i = 0; i < pieces.Length; i++) {
                ConstructionPiecePlacement piece = pieces[i]; if (piece.Prefab.GetComponent<Door>() != null) { continue; }
                Vector3 local = inverse * (piece.Position - origin);
                if (IsFence(piece.Prefab.name) && maxX - minX >= 8f && maxZ - minZ >= 8f && SiteEntranceRules.AtPerimeterOpening(local.x, local.z, minX, maxX, minZ, maxZ)) { continue; }
                kept.Add(piece);
            }
            return kept.ToArray();
        }
        private static bool IsFence(string id) { return id == "stake_wall" || id == "wood_fence"; }
    }
    internal static class BlueprintTerrainFill {
        /// <summary>
        /// Returns true when there is nothing to do. If any blueprint piece is a base floor of a
        /// floor prefab, only those pieces define footprints; otherwise all structural pieces
        /// within 0.8 m of the lowest do.
        /// </summary>
        internal static bool Raise(ConstructionPlan plan, bool makePlatform = false) {
            if (plan == null || plan.Pieces.Count == 0) { return true; }
            List<Bounds> feet = new List<Bounds>(); float lowest = float.PositiveInfinity; bool hasBaseFloor = false;
            for (int i = 0; i < plan.Pieces.Count; i++) { ConstructionPiecePlacement piece = plan.Pieces[i]; if (!piece.AddedSupport && piece.IsBaseFloor && BlueprintRules.IsFloorPrefab(piece.Prefab?.name)) { hasBaseFloor = true; } }
            for (int i = 0; i < plan.Pieces.Count; i++) {
                ConstructionPiecePlacement piece = plan.Pieces[i];
                if (piece.AddedSupport || piece.Prefab == null || piece.Prefab.GetComponent<WearNTear>() == null) { continue; }
                if (hasBaseFloor && (!piece.IsBaseFloor || !BlueprintRules.IsFloorPrefab(piece.Prefab.name))) { continue; }
                // Pieces whose bounds cannot be measured are left out instead of failing the fill.
                Bounds bounds; try { bounds = BlueprintStructuralBounds.Transform(BlueprintStructuralBounds.Local(piece.Prefab), Matrix4x4.TRS(piece.Position, piece.Rotation, piece.Scale)); } catch (BlueprintTerrainException) { continue; }
                feet.Add(bounds); lowest = Mathf.Min(lowest, bounds.min.y);
            }
            List<Bounds> footprints = new List<Bounds>();
            for (int i = 0; i < feet.Count; i++) { Bounds b = feet[i]; if (hasBaseFloor || b.min.y <= lowest + 0.8f) { TerrainFootprintGroups.Add(footprints, b, 0.8f); } }
            for (int i = 0; i < footprints.Count; i++) {
                // Platforms use a 1.5 margin around each footprint and plain fills use 0.75.
                // Settling aims 0.15 above the footprint bottom, and the first failure returns
                // false.
                Bounds b = footprints[i]; float radius = TerrainFoundationRules.CoverRadius(b.extents.x, b.extents.z, makePlatform ? 1.5f : 0.75f);
                if (!TerrainSettle.TrySettle(new Vector3(b.center.x, b.min.y + 0.15f, b.center.z), radius, makePlatform, 4f)) { return false; }
            }
            return true;
        }
    }
    /// <summary>
    /// Reason holds the same string as Message, so callers can branch on it directly.
    /// </summary>
    public sealed class BlueprintTerrainException : InvalidOperationException { public BlueprintTerrainException(string reason) : base(reason) { Reason = reason; } public string Reason { get; } }
    internal static class BlueprintTerrainRules {
        internal const float MaximumSupportHeight = 4f;
        internal const float GroundInset = 0.05f;
        /// <summary>
        /// The inputs are the lowest and highest ground-minus-sample values. Non-finite inputs or
        /// an inverted range count as missing ground.
        /// </summary>
        internal static float Fit(float minimumRequired, float maximumRequired, float offset) {
            if (!Finite(minimumRequired) || !Finite(maximumRequired) || !Finite(offset) || minimumRequired > maximumRequired) { throw new BlueprintTerrainException("blueprint_ground_missing"); }
            // Sit slightly under terrain so curved surfaces cannot open gaps between discrete samples.
            float yaw = maximumRequired - GroundInset + offset;
            // An offset below -0.1 sinks the build deeper than the inset allows.
            if (yaw < maximumRequired - 0.15f) { throw new BlueprintTerrainException("blueprint_ground_buried"); }
            // With a minimum of 10.2, a maximum of 11 and no offset, the root is 10.95, and the
            // highest foot sits 0.75 m above ground, which stays within the 4 m limit.
            if (yaw - minimumRequired > MaximumSupportHeight) { throw new BlueprintTerrainException("blueprint_ground_steep"); }
            return yaw;
        }
        private static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
    }
}
