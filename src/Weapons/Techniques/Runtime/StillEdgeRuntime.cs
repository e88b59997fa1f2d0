/*
 * Runs a timed counter stance for the local sword player. TryStart starts a coroutine on the
 * plugin host that scans every 0.04 s. While the caster holds still in guard, each scan sweeps
 * nearby hostile characters and strikes those that qualify, until the time or the counter budget
 * runs out. Each sweep drives StillEdgeTargetMarks through BeginScan, Observe, Reply and EndScan,
 * and FadeOut runs when the guard breaks. In LateUpdate the marks release stale slots and draw
 * screen-space arcs over targets, using StillEdgeTargetMarkMesh's Begin, Add and End calls in that
 * order. Ring and counter visuals go out through StillEdgeVfxRpc, and a zero-duration domain
 * broadcast follows a shown ring when the guard breaks or the run ends.
 */
using System.Collections;
using System.Collections.Generic;
using Jotunn.Managers;
using PRIRONOR.Weapons.Techniques.AirSlash;
using PRIRONOR.Weapons.Techniques.Definitions;
using PRIRONOR.Weapons.Techniques.Rules;
using PRIRONOR.Weapons.Talents;
using UnityEngine;

namespace PRIRONOR.Weapons.Techniques.Runtime
{
    /// <summary>
    /// Allows one execution at a time and reuses its collider buffer, dictionaries and HitData
    /// across every sweep of every run; once disposed it refuses to start again.
    /// </summary>
    internal sealed class StillEdgeRuntime : System.IDisposable
    {
        private const int ColliderCapacity = 128;
        /// <summary>
        /// Cached and shared by all instances, so each scan step waits about 0.04 s (roughly 25
        /// scans per second) without allocating.
        /// </summary>
        private static readonly WaitForSeconds Scan = new WaitForSeconds(.04f);
        private static readonly int CharacterMask = LayerMask.GetMask("character", "character_net");
        private readonly Kernel.SwordPlayerSession _session;
        /// <summary>
        /// OverlapSphereNonAlloc writes at most 128 results here, so overlaps beyond that are
        /// dropped for that sweep.
        /// </summary>
        private readonly Collider[] _colliders = new Collider[ColliderCapacity];
        /// <summary>
        /// Per-sweep set of character instance IDs, so a character with several colliders is
        /// handled once.
        /// </summary>
        private readonly HashSet<int> _seen = new HashSet<int>();
        /// <summary>
        /// Instance ID to the time of that target's last counter; StillEdgeRules.Ready compares
        /// against it to enforce a per-target cooldown within one run.
        /// </summary>
        private readonly Dictionary<int, double> _lastCounter = new Dictionary<int, double>(16);
        /// <summary>
        /// Instance ID to the target's position at the previous sweep, used to measure its speed;
        /// it is cleared whenever the ring appears or disappears so no speed is measured across a
        /// gap in sweeping.
        /// </summary>
        private readonly Dictionary<int, Vector3> _lastPosition = new Dictionary<int, Vector3>(16);
        /// <summary>
        /// The single HitData passed to every Strike; its fields are set again before each Damage
        /// call.
        /// </summary>
        private readonly HitData _hit = new HitData();
        private Kernel.MTSwordPlugin _host;
        private Coroutine _execution;
        private StillEdgeTargetMarks _targetMarks;
        private bool _ringShown;
        private bool _disposed;
        /// <summary>
        /// Absolute end time of the current run; Remaining is derived from it.
        /// </summary>
        private double _endAt;
        private float _duration;
        internal StillEdgeRuntime(Kernel.SwordPlayerSession session) => _session = session;
        internal bool Active => _execution != null;
        /// <summary>
        /// Reports 0 while idle and never goes negative after the end time has passed.
        /// </summary>
        internal float Remaining => _execution == null ? 0 : Mathf.Max(0, (float)(_endAt - Time.timeAsDouble));
        internal float Duration => _duration;

        /// <summary>
        /// Returns false when disposed, already running, given a null player or with no plugin
        /// host, and true once the coroutine has started. The player's rank in the technique's
        /// style picks the radius, the counter budget and the base duration, which
        /// WeaponTalents.Duration then adjusts.
        /// </summary>
        internal bool TryStart(Player player, SwordTechniqueDefinition def)
        {
            if (_disposed || _execution != null || player == null)
            {
                return false;
            }

            // Kept so Dispose can stop the coroutine on the same MonoBehaviour that started it.
            _host = Kernel.MTSwordPlugin.Current;
            if (_host == null)
            {
                return false;
            }

            // Marks are created once and reused; Create returns null for non-local or headless
            // players, so every use of _targetMarks is null-conditional.
            if (_targetMarks == null)
            {
                _targetMarks = StillEdgeTargetMarks.Create(player);
            }
            int rank = _session.Progress.RankFor(def.Style);
            float radius = StillEdgeRules.Radius(rank);
            float duration = WeaponTalents.Duration(player, StillEdgeRules.Duration(rank));
            _execution = _host.StartCoroutine(Execute(player, def, rank, radius, duration));
            return true;
        }

        private IEnumerator Execute(Player player, SwordTechniqueDefinition def, int rank, float radius, float duration)
        {
            try
            {
                // Clears state from any earlier run before scanning starts.
                _lastCounter.Clear();
                _lastPosition.Clear();
                _ringShown = false;
                Vector3 lastCasterPos = player.transform.position;
                double lastTick = Time.timeAsDouble;
                // Published so Remaining and Duration can be read while the coroutine runs.
                double endAt = lastTick + duration; _endAt = endAt; _duration = duration;
                int counters = StillEdgeRules.MaxCounters(rank);
                // No previous position exists yet, so this first guard check uses only the
                // reported velocity; if it passes, the ring is shown for the full duration at
                // once.
                if (StillEdgeRules.InStaticGuard(player.IsBlocking(), player.InAttack(), HorizontalSpeed(player.GetVelocity())))
                {
                    _ringShown = true;
                    StillEdgeVfxRpc.BroadcastDomain(player, radius, duration);
                }
                // The loop also exits through break when CanContinue fails, and every exit path
                // reaches the finally block.
                while (Time.timeAsDouble < endAt && counters > 0)
                {
                    yield return Scan;
                    if (!CanContinue(player)) break;
                    double now = Time.timeAsDouble;
                    // Floored at 0.01 s so speeds stay finite if two ticks share a timestamp; a
                    // normal tick gives about 0.04.
                    float dt = Mathf.Max(.01f, (float)(now - lastTick));
                    lastTick = now;
                    Vector3 casterNow = player.transform.position;
                    // Measured horizontal speed, for example 0.2 m moved in 0.04 s gives 5 m/s;
                    // taking the larger of this and the reported velocity lets either source break
                    // the guard.
                    float ownSpeed = HorizontalDistance(lastCasterPos, casterNow) / dt;
                    lastCasterPos = casterNow;
                    float casterSpeed = Mathf.Max(ownSpeed, HorizontalSpeed(player.GetVelocity()));
                    if (StillEdgeRules.InStaticGuard(player.IsBlocking(), player.InAttack(), casterSpeed))
                    {
                        // Re-entering guard shows the ring again for the time left, at least 0.2
                        // s.
                        if (!_ringShown)
                        {
                            _ringShown = true;
                            _lastPosition.Clear();
                            StillEdgeVfxRpc.BroadcastDomain(player, radius, Mathf.Max(.2f, (float)(endAt - now)));
                        }
                        // Sweep never strikes more than the remaining budget, so counters cannot
                        // go below zero.
                        counters -= Sweep(player, def, rank, radius, now, dt, counters);
                    }
                    else if (_ringShown)
                    {
                        // Leaving guard fades every mark and sends a zero-duration domain
                        // broadcast; sweeping stops until the guard returns, but the run's timer
                        // keeps running.
                        _targetMarks?.FadeOut();
                        _ringShown = false;
                        _lastPosition.Clear();
                        StillEdgeVfxRpc.BroadcastDomain(player, 8, 0);
                    }
                }
            }
            finally
            {
                // Resets _execution so Active turns false and TryStart can run again. The hide
                // broadcast is skipped when disposed because Dispose sends its own.
                _targetMarks?.FadeOut();
                _execution = null;
                _lastCounter.Clear();
                _lastPosition.Clear();
                _seen.Clear();
                if (_ringShown && !_disposed)
                {
                    StillEdgeVfxRpc.BroadcastDomain(player, 8, 0);
                }
                _ringShown = false;
            }
        }

        /// <summary>
        /// Returns the number of targets struck in this sweep, at most budget; 0 when no weapon
        /// data is available.
        /// </summary>
        private int Sweep(Player player, SwordTechniqueDefinition def, int rank, float radius, double now, float dt, int budget)
        {
            var item = player.GetCurrentWeapon();
            if (item?.m_shared == null)
            {
                return 0;
            }
            Vector3 center = player.transform.position;
            float skill = player.GetSkillFactor(item.m_shared.m_skillType);
            // The query sphere is 2 m wider than the radius, and StillEdgeRules.Inside makes the
            // final in-range decision using the target's own radius.
            int found = Physics.OverlapSphereNonAlloc(center, radius + 2f, _colliders, CharacterMask, QueryTriggerInteraction.Ignore);
            _seen.Clear();
            int struck = 0;
            _targetMarks?.BeginScan();
            for (int i = 0; i < found; i++)
            {
                Collider collider = _colliders[i];
                // Each slot is nulled as it is read, and the loop keeps running after the budget
                // is spent, so no slot keeps a collider reference.
                _colliders[i] = null;
                if (struck >= budget || collider == null)
                {
                    continue;
                }
                Character target = collider.GetComponentInParent<Character>();
                // Skips characters already handled this sweep through _seen, and those that
                // SwordTechniqueManager.Hostile rejects.
                if (target == null || !_seen.Add(target.GetInstanceID()) || !SwordTechniqueManager.Hostile(player, target))
                {
                    continue;
                }
                Vector3 delta = target.transform.position - center;
                if (!StillEdgeRules.Inside(delta.x, delta.y, delta.z, radius, target.GetRadius()))
                {
                    continue;
                }
                // Marking happens before the trigger and cooldown checks, so every hostile target
                // in range gets a mark even when it is not countered.
                _targetMarks?.Observe(target);
                int key = target.GetInstanceID();
                float speed = target.GetVelocity().sqrMagnitude;
                // Uses the full 3D velocity magnitude; anything at or below 0.35 m/s (squared
                // 0.1225) counts as 0.
                float planarSpeed = speed <= .35f * .35f ? 0 : Mathf.Sqrt(speed);
                Vector3 targetNow = target.transform.position;
                // Measured 3D speed since the last sweep, for example 0.3 m over 0.04 s gives 7.5
                // m/s; a target seen for the first time since the last clear measures 0.
                float moved = _lastPosition.TryGetValue(key, out Vector3 last) ? Vector3.Distance(last, targetNow) / dt : 0;
                _lastPosition[key] = targetNow;
                float targetSpeed = Mathf.Max(moved, planarSpeed);
                bool rising = StillEdgeRules.Triggers(target.InAttack(), targetSpeed);
                // A counter needs the trigger from StillEdgeRules.Triggers, and for a repeat
                // target it also needs Ready to accept the time since its last counter.
                if (!rising || (_lastCounter.TryGetValue(key, out double previous) && !StillEdgeRules.Ready(now, previous)))
                {
                    continue;
                }
                // The mark's reply, the cooldown timestamp, the strike and the counter broadcast
                // at the target's centre happen together for each counter.
                _targetMarks?.Reply(target);
                _lastCounter[key] = now;
                Strike(player, target, item, rank, skill, def);
                StillEdgeVfxRpc.BroadcastCounter(player, target.GetCenterPoint());
                struck++;
            }
            _targetMarks?.EndScan();
            return struck;
        }

        /// <summary>
        /// Builds a hit from the weapon's damage scaled by CounterDamageFactor(rank, skill) and
        /// aims it horizontally from the caster to the target. It then sets push 8 and stagger 3.5
        /// and applies style effects and talents before calling Damage.
        /// </summary>
        private void Strike(Player player, Character target, ItemDrop.ItemData weapon, int rank, float skill, SwordTechniqueDefinition def)
        {
            var damage = weapon.GetDamage();
            damage.Modify(StillEdgeRules.CounterDamageFactor(rank, skill));
            Vector3 attackDirection = target.GetCenterPoint() - player.GetCenterPoint();
            attackDirection.y = 0;
            AirSlashHitWriter.Fill(_hit, player, damage, (short)weapon.m_shared.m_toolTier, target.GetCenterPoint(),
                attackDirection.sqrMagnitude > .01f ? attackDirection.normalized : player.transform.forward);
            _hit.m_skill = weapon.m_shared.m_skillType;
            _hit.m_statusEffectHash = SwordWaveRuntime.HitMarker;
            _hit.m_pushForce = 8;
            _hit.m_staggerMultiplier = 3.5f;
            SwordStyleEffects.Apply(_hit, player, target, def.Style);
            WeaponTalents.Hit(player, target, _hit, false);
            target.Damage(_hit);
        }

        /// <summary>
        /// Ignores height, so only ground-plane movement counts toward speed.
        /// </summary>
        private static float HorizontalDistance(Vector3 a, Vector3 b) { float x = a.x - b.x, z = a.z - b.z; return Mathf.Sqrt(x * x + z * z); }
        private static float HorizontalSpeed(Vector3 v) => Mathf.Sqrt(v.x * v.x + v.z * v.z);

        /// <summary>
        /// The run continues only while the player is still the local, owned, living player, is not
        /// teleporting and wields a weapon of the Swords skill type.
        /// </summary>
        private static bool CanContinue(Player player) =>
            player != null && player == Player.m_localPlayer && player.IsOwner() && !player.IsDead() &&
            !player.IsTeleporting() && player.GetCurrentWeapon()?.m_shared?.m_skillType == Skills.SkillType.Swords;

        /// <summary>
        /// A second call does nothing. It stops the coroutine, hides a shown ring and destroys the
        /// marks object, whose OnDestroy then disposes the mesh.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            if (_execution != null && _host != null) _host.StopCoroutine(_execution);
            if (_ringShown) StillEdgeVfxRpc.BroadcastDomain(_session.Player, 8, 0);
            if (_targetMarks != null) UnityEngine.Object.Destroy(_targetMarks.gameObject);
            _targetMarks = null; _ringShown = false; _execution = null;
            _lastCounter.Clear(); _lastPosition.Clear(); _seen.Clear();
        }
    }

    /// <summary>
    /// A single dynamic mesh holds up to Capacity marks. Each mark has four arc strips: a shadow
    /// layer and an edge layer, each with a left and a right side. Vertices are placed facing the
    /// camera in world space and converted to the host's local space every frame.
    /// </summary>
    internal sealed class StillEdgeTargetMarkMesh : System.IDisposable
    {
        private const int Segments = 16;
        private const int Points = Segments + 1;
        /// <summary>
        /// 4 arcs × 17 points × 2 vertices (inner and outer) = 136 vertices per mark.
        /// </summary>
        private const int VerticesPerMark = 4 * Points * 2;
        private readonly Transform _root;
        private readonly Mesh _mesh;
        private readonly MeshRenderer _renderer;
        private readonly Material _material;
        private readonly Vector3[] _vertices = new Vector3[StillEdgeTargetMarks.Capacity * VerticesPerMark];
        private readonly Color[] _colors = new Color[StillEdgeTargetMarks.Capacity * VerticesPerMark];
        /// <summary>
        /// Unit directions per side: idle arcs span 110° and closed arcs span 160°, centred on 180°
        /// for the left side and 0° for the right.
        /// </summary>
        private readonly Vector2[] _idle = new Vector2[2 * Points];
        private readonly Vector2[] _closed = new Vector2[2 * Points];
        private readonly Vector2[] _screenCenters = new Vector2[StillEdgeTargetMarks.Capacity];
        /// <summary>
        /// 16 segments × 4 arcs × 6 indices = 384 indices per mark, which is Segments × 24.
        /// </summary>
        private readonly int[] _triangles = new int[StillEdgeTargetMarks.Capacity * Segments * 24];
        private Camera _camera;
        private Matrix4x4 _inverse;
        private Vector3 _right, _up;
        private float _scale;
        private int _count, _previousCount;

        internal StillEdgeTargetMarkMesh(GameObject host)
        {
            _root = host.transform;
            _mesh = new Mesh { name = "MT_StillEdgeVigilanceArcs" };
            _mesh.MarkDynamic();
            int index = 0;
            for (int mark = 0; mark < StillEdgeTargetMarks.Capacity; mark++)
            {
                for (int arc = 0; arc < 4; arc++)
                {
                    for (int step = 0; step < Segments; step++)
                    {
                        // Base vertex of this strip quad; for example mark 1, arc 2, step 3 gives
                        // 136 + 68 + 6 = 210. The two triangles join the inner and outer vertices
                        // of this point and the next one.
                        int quad = mark * VerticesPerMark + arc * Points * 2 + step * 2;
                        _triangles[index++] = quad; _triangles[index++] = quad + 1; _triangles[index++] = quad + 2;
                        _triangles[index++] = quad + 1; _triangles[index++] = quad + 3; _triangles[index++] = quad + 2;
                    }
                }
            }
            for (int side = 0; side < 2; side++)
            {
                for (int step = 0; step < Points; step++)
                {
                    float sideAngle = side == 0 ? 180.0f : 0f;
                    // t runs from -0.5 to 0.5; on the right side the idle angle goes from -55° at
                    // step 0 to +55° at step 16.
                    float t = step / (float)Segments - .5f;
                    float idleAngle = (sideAngle + t * 110f) * Mathf.Deg2Rad;
                    float closedAngle = (sideAngle + t * 160f) * Mathf.Deg2Rad;
                    _idle[side * Points + step] = new Vector2(Mathf.Cos(idleAngle), Mathf.Sin(idleAngle));
                    _closed[side * Points + step] = new Vector2(Mathf.Cos(closedAngle), Mathf.Sin(closedAngle));
                }
            }
            // Assigns the zeroed arrays at once so the index buffer is valid before the first End.
            _mesh.vertices = _vertices;
            _mesh.colors = _colors;
            _mesh.triangles = _triangles;
            host.AddComponent<MeshFilter>().sharedMesh = _mesh;
            _renderer = host.AddComponent<MeshRenderer>();
            // Without this shader the material stays null and End never enables the renderer.
            var shader = Presentation.SwordVisualResources.FindShader("Sprites/Default");
            if (shader != null)
            {
                _material = Presentation.SwordVisualResources.Counted(new Material(shader));
                _material.hideFlags = HideFlags.HideAndDontSave;
                // Queue 3050 draws after Unity's standard transparent queue (3000).
                _material.renderQueue = 3050;
                _renderer.sharedMaterial = _material;
            }
            _renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _renderer.receiveShadows = false;
            _renderer.enabled = false;
        }

        /// <summary>
        /// Must run each frame before Add: it captures the camera basis and the world-to-local
        /// matrix and resets the mark count. The scale is pixelHeight / 1080 clamped to 0.65–2, so
        /// a 2160-pixel-high view gives 2.
        /// </summary>
        internal void Begin(Camera camera)
        {
            _camera = camera;
            _inverse = _root.worldToLocalMatrix;
            _right = camera.transform.right;
            _up = camera.transform.up;
            _scale = Mathf.Clamp(camera.pixelHeight / 1080f, .65f, 2f);
            _count = 0;
        }

        /// <summary>
        /// Skips the mark when at capacity or nearly transparent. The top point is lifted 40 scaled
        /// pixels, and points behind the near plane or within 18 scaled pixels of the view edge are
        /// rejected. A mark within 28 scaled pixels of one already placed this frame is also
        /// dropped, so earlier calls win overlaps.
        /// </summary>
        internal void Add(Vector3 top, float alpha, float reply)
        {
            if (_count >= StillEdgeTargetMarks.Capacity || alpha <= .001f) return;
            Vector3 screen = _camera.WorldToScreenPoint(top);
            screen.y += 40f * _scale;
            Rect viewport = _camera.pixelRect;
            if (screen.z <= _camera.nearClipPlane || screen.x < viewport.xMin + 18f * _scale || screen.x > viewport.xMax - 18f * _scale ||
                screen.y < viewport.yMin + 18f * _scale || screen.y > viewport.yMax - 18f * _scale)
            {
                return;
            }
            Vector2 center = new Vector2(screen.x, screen.y);
            for (int i = 0; i < _count; i++)
            {
                if ((_screenCenters[i] - center).sqrMagnitude < 28f * 28f * _scale * _scale)
                {
                    return;
                }
            }
            _screenCenters[_count] = center;
            Vector3 world = _camera.ScreenToWorldPoint(screen);
            // World size of one pixel at this depth, times the scale, so arc sizes are given in
            // pixels; the radius shrinks from 12 to 9 pixels as reply goes from 0 to 1.
            float pixel = (_camera.ScreenToWorldPoint(screen + Vector3.right) - world).magnitude * _scale;
            float radius = Mathf.Lerp(12f, 9f, reply);
            var shadow = new Color(.06f, .1f, .12f, alpha * .8f);
            var edge = Color.Lerp(new Color(.37f, .69f, .79f, .85f), new Color(.9f, .96f, 1, 1), reply);
            edge.a *= alpha;
            for (int layer = 0; layer < 2; layer++)
            {
                for (int side = 0; side < 2; side++)
                {
                    for (int step = 0; step < Points; step++)
                    {
                        int j = side * Points + step;
                        // Each arc point blends from the idle shape to the closed shape by reply
                        // and is renormalized to unit length.
                        Vector2 normalized = Vector2.Lerp(_idle[j], _closed[j], reply).normalized;
                        Vector3 direction = _right * normalized.x + _up * normalized.y;
                        // The shadow band is 3.6 pixels wide and the edge band 1.6, both before
                        // scaling.
                        float half = layer == 0 ? 1.8f : .8f;
                        // The strip index layer * 2 + side matches the arc order used for the
                        // triangles in the constructor.
                        int v = _count * VerticesPerMark + (layer * 2 + side) * Points * 2 + step * 2;
                        _vertices[v] = _inverse.MultiplyPoint3x4(world + direction * ((radius - half) * pixel));
                        _vertices[v + 1] = _inverse.MultiplyPoint3x4(world + direction * ((radius + half) * pixel));
                        Color color = layer == 0 ? shadow : edge;
                        // The two end points of each arc keep 20% of the alpha, so the arc tapers.
                        color.a *= step == 0 || step == Segments ? .2f : 1f;
                        _colors[v] = _colors[v + 1] = color;
                    }
                }
            }
            _count++;
        }

        /// <summary>
        /// Zeroes the vertices of slots used last frame but not this one, then uploads the data and
        /// trims the index count to the active marks. With no marks it only disables the renderer.
        /// </summary>
        internal void End()
        {
            for (int i = _count * VerticesPerMark; i < _previousCount * VerticesPerMark; i++)
            {
                _vertices[i] = Vector3.zero;
                _colors[i] = Color.clear;
            }
            _previousCount = _count;
            _renderer.enabled = _material != null && _count > 0;
            if (_count == 0) return;
            _mesh.vertices = _vertices;
            _mesh.colors = _colors;
            // Bounds are not computed inside SetTriangles; RecalculateBounds runs afterwards
            // instead.
            _mesh.SetTriangles(_triangles, 0, _count * Segments * 24, 0, false, 0);
            _mesh.RecalculateBounds();
        }

        internal void Hide() => _renderer.enabled = false;

        /// <summary>
        /// Destroys the mesh and material this instance created; StillEdgeTargetMarks calls it from
        /// OnDestroy.
        /// </summary>
        public void Dispose() { UnityEngine.Object.Destroy(_mesh); if (_material != null) UnityEngine.Object.Destroy(_material); }
    }

    /// <summary>
    /// Runs LateUpdate after scripts with the default execution order. Target marks are pooled in
    /// fixed slots keyed by instance ID; the runtime updates them per sweep and this component
    /// fades, releases and draws them per frame.
    /// </summary>
    [DefaultExecutionOrder(1000)]
    internal sealed class StillEdgeTargetMarks : UnityEngine.MonoBehaviour
    {
        internal const int Capacity = 128;
        /// <summary>
        /// Maps a target's instance ID to its slot; _free is a stack of unused slot indices with
        /// _freeCount entries.
        /// </summary>
        private readonly Dictionary<int, int> _indices = new Dictionary<int, int>(Capacity);
        private readonly Mark[] _marks = new Mark[Capacity];
        private readonly int[] _free = new int[Capacity];
        /// <summary>
        /// Layers that block the line of sight from the camera to a target.
        /// </summary>
        private static readonly int Occluders = LayerMask.GetMask("terrain", "piece", "static_solid", "Default");
        private Player _owner;
        private StillEdgeTargetMarkMesh _geometry;
        /// <summary>
        /// _scan increases once per sweep; a mark whose Scan differs from it was not seen in the
        /// current sweep.
        /// </summary>
        private int _freeCount, _scan, _visibilityCursor;

        private sealed class Mark
        {
            internal Character Target;
            internal int Key, Scan;
            internal StillEdgeMarkTiming Timing;
            internal bool Visible;
        }

        /// <summary>
        /// Returns null for a non-local player or a headless client. The host is parented to the
        /// player. The free stack is filled in descending order, so slot 0 is popped first.
        /// </summary>
        internal static StillEdgeTargetMarks Create(Player player)
        {
            if (player != Player.m_localPlayer || GUIManager.IsHeadless())
            {
                return null;
            }
            var host = new GameObject("MT_StillEdgeTargetMarks");
            host.transform.SetParent(player.transform, false);
            var marks = host.AddComponent<StillEdgeTargetMarks>();
            marks._owner = player;
            for (int i = 0; i < Capacity; i++)
            {
                marks._marks[i] = new Mark();
                marks._free[i] = Capacity - i - 1;
            }
            marks._freeCount = Capacity;
            marks._geometry = new StillEdgeTargetMarkMesh(host);
            return marks;
        }

        internal void BeginScan() => _scan++;

        /// <summary>
        /// A new target takes a free slot with reset timing and starts invisible until the
        /// visibility pass reaches it; with all 128 slots in use, new targets are ignored.
        /// </summary>
        internal void Observe(Character target)
        {
            int key = target.GetInstanceID();
            if (!_indices.TryGetValue(key, out int index))
            {
                if (_freeCount == 0) return;
                index = _free[--_freeCount];
                _indices.Add(key, index);
                var fresh = _marks[index];
                fresh.Target = target;
                fresh.Key = key;
                fresh.Timing.Reset(Time.time);
                fresh.Visible = false;
            }
            var mark = _marks[index];
            mark.Scan = _scan;
            mark.Timing.Observe(Time.time);
        }

        /// <summary>
        /// Only targets that already hold a slot are affected.
        /// </summary>
        internal void Reply(Character target)
        {
            if (_indices.TryGetValue(target.GetInstanceID(), out int index))
            {
                _marks[index].Timing.Reply(Time.time);
            }
        }

        /// <summary>
        /// Marks not observed in this sweep begin to leave.
        /// </summary>
        internal void EndScan()
        {
            float now = Time.time;
            for (int i = 0; i < Capacity; i++)
            {
                var mark = _marks[i];
                if (mark.Target != null && mark.Scan != _scan)
                {
                    mark.Timing.Leave(now);
                }
            }
        }

        internal void FadeOut()
        {
            float now = Time.time;
            for (int i = 0; i < Capacity; i++)
            {
                if (_marks[i].Target != null)
                {
                    _marks[i].Timing.Leave(now);
                }
            }
        }

        /// <summary>
        /// Does nothing while no marks exist. An invalid owner releases all marks; a missing camera
        /// or hidden HUD only hides the mesh and keeps the marks. Destroyed, dead or expired marks
        /// are released before drawing.
        /// </summary>
        private void LateUpdate()
        {
            if (_indices.Count == 0)
            {
                return;
            }

            if (_owner == null || _owner != Player.m_localPlayer || _owner.IsDead() || _owner.IsTeleporting())
            {
                Clear();
                return;
            }
            var camera = Utils.GetMainCamera();
            if (camera == null || (global::Hud.instance != null && !global::Hud.instance.IsVisible()))
            {
                _geometry.Hide(); return;
            }
            UpdateVisibility(camera.transform.position);
            _geometry.Begin(camera);
            float now = Time.time;
            for (int i = 0; i < Capacity; i++)
            {
                var mark = _marks[i];
                if (mark.Target == null || mark.Target.IsDead() || mark.Timing.Expired(now))
                {
                    // Stops an already released slot from being pushed onto the free stack twice.
                    if (_indices.ContainsKey(mark.Key))
                    {
                        Release(i);
                    }
                }
            }

            // Pass 0 adds replying marks and pass 1 the others, so replying marks win the overlap
            // culling in Add.
            for (int layer = 0; layer < 2; layer++)
            {
                for (int i = 0; i < Capacity; i++)
                {
                    var mark = _marks[i];
                    if (mark.Target == null || !mark.Visible) continue;
                    float reply = mark.Timing.Response(now);
                    if ((reply > 0f) != (layer == 0)) continue;
                    _geometry.Add(mark.Target.GetTopPoint(), mark.Timing.Opacity(now), reply);
                }
            }
            _geometry.End();
        }

        private void UpdateVisibility(Vector3 eye)
        {
            // Round-robin over the slots with at most 4 linecasts per frame; other marks keep
            // their last Visible value. With 20 marks, each is rechecked about every 5 frames.
            for (int visited = 0, processed = 0; visited < Capacity && processed < 4; visited++)
            {
                var mark = _marks[_visibilityCursor];
                _visibilityCursor = (_visibilityCursor + 1) % Capacity;
                if (mark.Target == null) continue;
                mark.Visible = !Physics.Linecast(eye, mark.Target.GetCenterPoint(), Occluders, QueryTriggerInteraction.Ignore);
                processed++;
            }
        }

        /// <summary>
        /// Returns the slot to the free stack; its timing is reset when Observe reuses the slot.
        /// </summary>
        private void Release(int index)
        {
            var mark = _marks[index];
            _indices.Remove(mark.Key);
            mark.Target = null;
            mark.Key = 0;
            mark.Visible = false;
            _free[_freeCount++] = index;
        }

        /// <summary>
        /// Releases every slot still holding a key and hides the mesh.
        /// </summary>
        private void Clear()
        {
            if (_geometry == null) return;
            for (int i = 0; i < Capacity; i++)
            {
                if (_marks[i] != null && _marks[i].Key != 0) Release(i);
            }
            _geometry.Hide();
        }

        private void OnDisable() => Clear();
        private void OnDestroy() => _geometry?.Dispose();
    }
}
