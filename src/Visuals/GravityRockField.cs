/*
 * Pools twelve fields of 24 rocks each and animates leased fields as rocks rising from the ground
 * in one of four motions. Initialize builds the inactive pool once. Show leases the first free
 * field, seeds each rock's start, end, spin and scale around the center, and activates the field.
 * Update animates until the duration ends, then calls Stop. Deactivation releases the lease in
 * OnDisable and returns the field's rocks to a shared budget of active rocks. Cleanup destroys the
 * pool so Initialize can run again.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PRIRONOR.Visuals
{
    /// <summary>Twelve warm slots of pooled floating rocks.</summary>
    internal sealed class GravityRockField : MonoBehaviour
    {
        internal const float LiftSeconds = 0.25f;
        internal const float PulseSeconds = 1.05f;

        internal enum Motion { Pull, Push, Orbit, Down }
        internal static void Initialize(Mesh[] meshes, Material stone, int activeBudget = 96)
        {
            // Runs once until Cleanup clears _meshes. The budget is clamped between one field's
            // worth (24) and the whole pool (12 × 24 = 288).
            if (_meshes != null || meshes == null || stone == null) return;
            _meshes = meshes;
            _stone = stone;
            _activeBudget = Mathf.Clamp(activeBudget, RocksPerSlot, 288);
            for (int i = 0; i < Slots; i++)
            {
                GameObject group = new GameObject("MT_GravityRockField");
                DontDestroyOnLoad(group);
                group.SetActive(false);
                var field = group.AddComponent<GravityRockField>();
                for (int r = 0; r < RocksPerSlot; r++)
                {
                    GameObject rock = new GameObject("MT_GravityRock");
                    rock.transform.SetParent(group.transform, false);
                    // Meshes are cycled by index, so rock r in every field uses the same mesh.
                    rock.AddComponent<MeshFilter>().sharedMesh = meshes[r % meshes.Length];
                    Renderer renderer = rock.AddComponent<MeshRenderer>();
                    renderer.sharedMaterial = stone;
                    renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    renderer.receiveShadows = false;
                    field._rocks[r] = rock.transform;
                }
                Fields.Add(field);
            }
        }

        internal static GravityRockField Show(Vector3 center, float radius, float duration, Motion motion, Transform follow = null, int count = 16, float hold = 0f)
        {
            // Returns null when uninitialized, when the budget is spent, or when every field is
            // leased.
            if (_meshes == null || _stone == null || _activeRocks >= _activeBudget) return null;
            foreach (GravityRockField field in Fields)
            {
                if (field == null || field._leased) continue;
                // The count is capped by both the field size and the remaining budget. For
                // example, budget 96 with 80 active and count 24 leases only 16 rocks.
                field._count = Mathf.Min(Mathf.Clamp(count, 1, RocksPerSlot), _activeBudget - _activeRocks);
                field._leased = true;
                _activeRocks += field._count;
                field._center = center;
                field._radius = radius;
                field._duration = duration;
                field._motion = motion;
                field._age = 0f;
                field._hold = hold;
                field._follow = follow;
                field.transform.SetParent(null, false);
                field.transform.position = center;
                for (int i = 0; i < RocksPerSlot; i++)
                {
                    field._rocks[i].gameObject.SetActive(i < field._count);
                    if (i >= field._count) continue;
                    Vector2 flat = Random.insideUnitCircle * radius;
                    Vector3 start = center + new Vector3(flat.x, 0, flat.y);
                    // Rocks start 0.15 below the ground so they appear to rise out of it.
                    start.y = GroundY(start) - 0.15f;
                    Vector3 direction = new Vector3(flat.x, 0, flat.y).normalized;
                    // Pull rocks head to the center; the others head to the rim along their own
                    // bearing. The end keeps the start height.
                    Vector3 end = motion == Motion.Pull ? center : center + direction * radius;
                    end.y = start.y;
                    // Offsets are stored relative to the center, so when a follow target moves
                    // _center the whole field moves with it.
                    field._origins[i] = start - center;
                    field._destinations[i] = end - center;
                    field._rotations[i] = Random.onUnitSphere * Random.Range(35f, 100f);
                    field._scales[i] = Random.Range(0.24f, 0.58f);
                    field._rocks[i].SetPositionAndRotation(start, Random.rotation);
                    field._rocks[i].localScale = Vector3.one * field._scales[i];
                }
                field.gameObject.SetActive(true);
                return field;
            }
            return null;
        }

        internal static float PulseRadius(float age, float radius, bool inward)
        {
            // Age 0.65 gives (0.65 − 0.25) / 0.8 = 0.5, which is half the radius in either
            // direction. Before LiftSeconds the value is 0, and after PulseSeconds it is complete.
            float outward = Mathf.Clamp01((age - LiftSeconds) / (PulseSeconds - LiftSeconds));
            return radius * (inward ? 1f - outward : outward);
        }

        internal static float GroundY(Vector3 point)
        {
            if (Physics.Raycast(point + Vector3.up * 2.5f, Vector3.down, out RaycastHit hit,
                7f, GroundMask, QueryTriggerInteraction.Ignore)) return hit.point.y;
            return ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(point) : point.y;
        }

        private void Update()
        {
            _age += Time.deltaTime;
            if (_age >= _duration) { Stop(); return; }
            if (_follow != null) _center = _follow.position;
            float lift = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(_age / LiftSeconds));
            // With a hold, rocks wait until _hold and finish 0.12 s before the end. Without one,
            // they move between 0.25 and 1.05 s. The 0.1 floor keeps the divisor positive when the
            // window is short or negative.
            float begin = _hold > 0f ? _hold : LiftSeconds;
            float end = _hold > 0f ? _duration - 0.12f : PulseSeconds;
            float pulse = Mathf.Clamp01((_age - begin) / Mathf.Max(0.1f, end - begin));
            // Scale drops to zero over the final 0.16 s.
            float fade = 1f - Mathf.Clamp01((_age - (_duration - 0.16f)) / 0.16f);
            for (int i = 0; i < _count; i++)
            {
                Vector3 offset = Vector3.Lerp(_origins[i], _destinations[i], pulse);
                if (_motion == Motion.Push && _hold <= 0f)
                {
                    Vector3 flat = Vector3.ProjectOnPlane(_origins[i], Vector3.up);
                    // Push without a hold moves each rock outward along its own bearing to the
                    // expanding PulseRadius ring, but never inside its starting distance.
                    offset = (flat.sqrMagnitude > 0.001f ? flat.normalized : Vector3.forward) *
                        Mathf.Max(flat.magnitude, PulseRadius(_age, _radius, false));
                    offset.y = _origins[i].y;
                }
                // Height grows with rock scale and bobs by ±0.08, with a phase taken from position
                // so rocks don't move in step.
                float height = lift * (1.4f + _scales[i]) + Mathf.Sin(_age * 2f + _origins[i].x + _center.x) * 0.08f;
                // Down rocks sink back to ground level between 0.35 and 0.85 s.
                if (_motion == Motion.Down) height *= 1f - Mathf.Clamp01((_age - 0.35f) / 0.5f);
                if (_motion == Motion.Orbit)
                {
                    // Orbit ignores origins and destinations. Rocks are spaced evenly on a circle
                    // of _radius turning at 2.8 rad/s, 0.35 above a followed center.
                    float angle = i * Mathf.PI * 2f / _count + _age * 2.8f;
                    offset = new Vector3(Mathf.Cos(angle) * _radius,
                        _follow != null ? 0.35f : _origins[i].y, Mathf.Sin(angle) * _radius);
                }
                offset.y += height;
                _rocks[i].position = _center + offset;
                // Spin vectors are in degrees per second, 35 to 100 about a random axis.
                _rocks[i].Rotate(_rotations[i] * Time.deltaTime, Space.Self);
                _rocks[i].localScale = Vector3.one * (_scales[i] * fade);
            }
        }

        /// <summary>
        /// Only deactivates; OnDisable does the release, so disabling the object any other way also
        /// returns its rocks.
        /// </summary>
        internal void Stop() { if (_leased) gameObject.SetActive(false); }

        private void OnDisable()
        {
            if (!_leased) return;
            _leased = false;
            // Floored at 0 so the shared counter never goes negative.
            _activeRocks = Mathf.Max(0, _activeRocks - _count);
            _follow = null;
            _count = 0;
            transform.SetParent(null, true);
        }

        internal static void Cleanup()
        {
            for (int i = 0; i < Fields.Count; i++)
                if (Fields[i] != null) Destroy(Fields[i].gameObject);
            Fields.Clear();
            _activeRocks = 0;
            // Clearing the meshes and the material lets a later Initialize build a fresh pool.
            _meshes = null;
            _stone = null;
        }

        private const int Slots = 12;
        private const int RocksPerSlot = 24;
        private static Mesh[] _meshes;
        private static Material _stone;
        private static int _activeBudget = 96;
        private static int _activeRocks;
        private static readonly List<GravityRockField> Fields = new(Slots);
        /// <summary>
        /// Layers the ground raycast can hit.
        /// </summary>
        private static readonly int GroundMask = LayerMask.GetMask("Default", "static_solid",
            "Default_small", "piece", "terrain", "vehicle");
        private readonly Transform[] _rocks = new Transform[RocksPerSlot];
        private readonly Vector3[] _origins = new Vector3[RocksPerSlot];
        private readonly Vector3[] _destinations = new Vector3[RocksPerSlot];
        private readonly Vector3[] _rotations = new Vector3[RocksPerSlot];
        private readonly float[] _scales = new float[RocksPerSlot];
        private Transform _follow;
        private Vector3 _center;
        private float _age, _duration, _radius, _hold;
        private int _count;
        private Motion _motion;
        private bool _leased;
    }
}
