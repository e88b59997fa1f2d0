/*
 * Keeps a fixed pool of rock-field objects, built once by Initialize, and lends one out per Show
 * call. Each field animates up to 24 stones that rise from the ground and then move according to
 * the chosen Motion. A static count of active rocks caps the total across all leased fields at the
 * budget. A field is disabled either by Stop or when Update reaches its duration, and OnDisable
 * then releases its lease and its rock count. Cleanup destroys the pool and clears the meshes, so
 * Initialize can build it again.
 */
namespace PRIRONOR.Visuals;

using System.Collections.Generic;
using UnityEngine;

/// <summary>Short-lived field of jagged stones that lift, then pull inward or push outward.</summary>
internal sealed class GravityRockField : MonoBehaviour
{
    internal enum Motion { Pull, Push, Orbit, Down }

    internal const float LiftSeconds = 0.25f;
    internal const float PulseSeconds = 1.05f;

    /// <summary>
    /// Later calls are ignored until Cleanup clears the meshes. The budget is clamped to 24..288,
    /// which is one slot's rocks up to all twelve slots.
    /// </summary>
    internal static void Initialize(Mesh[] meshes, Material stone, int activeBudget = 96)
    {
        if (_meshes != null || meshes == null || stone == null) return;
        _meshes = meshes;
        _stone = stone;
        _activeBudget = Mathf.Clamp(activeBudget, RocksPerSlot, Slots * RocksPerSlot);
        for (int s = 0; s < Slots; s++)
        {
            var owner = new GameObject("MT_GravityRockField");
            DontDestroyOnLoad(owner);
            owner.SetActive(false);
            var field = owner.AddComponent<GravityRockField>();
            for (int i = 0; i < RocksPerSlot; i++)
            {
                var rock = new GameObject("MT_GravityRock");
                rock.transform.SetParent(owner.transform, false);
                // Meshes are assigned round-robin, so any mesh count from one upward fills every
                // rock.
                rock.AddComponent<MeshFilter>().sharedMesh = meshes[i % meshes.Length];
                var renderer = rock.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = stone;
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = false;
                field._rocks[i] = rock.transform;
            }
            Fields.Add(field);
        }
    }

    /// <summary>
    /// Returns null when the pool is not initialised, the budget is used up, or every slot is
    /// leased. Count is clamped to 1..24 and to the remaining budget. Example: with a budget of 96,
    /// 90 rocks active and count 16, only 6 rocks show.
    /// </summary>
    internal static GravityRockField? Show(Vector3 center, float radius, float duration,
        Motion motion, Transform? follow = null, int count = 16, float hold = 0f)
    {
        if (_meshes == null || _stone == null || _activeRocks >= _activeBudget) return null;
        for (int s = 0; s < Fields.Count; s++)
        {
            var field = Fields[s];
            if (field == null || field._leased) continue;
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
                var flat = Random.insideUnitCircle * radius;
                var origin = center + new Vector3(flat.x, 0f, flat.y);
                // Stones start 0.15 below the ground so they appear to emerge from it.
                origin.y = GroundY(origin) - 0.15f;
                var outward = new Vector3(flat.x, 0f, flat.y).normalized;
                // Pull aims every stone at the center. Every other motion aims it outward to the
                // rim, at its starting height.
                var end = motion == Motion.Pull ? center : center + outward * radius;
                end.y = origin.y;
                // Offsets are stored relative to the center, so Update can move the whole field
                // when it follows a transform.
                field._origins[i] = origin - center;
                field._destinations[i] = end - center;
                field._rotations[i] = Random.onUnitSphere * Random.Range(35f, 100f);
                field._scales[i] = Random.Range(0.24f, 0.58f);
                field._rocks[i].SetPositionAndRotation(origin, Random.rotation);
                field._rocks[i].localScale = Vector3.one * field._scales[i];
            }
            field.gameObject.SetActive(true);
            return field;
        }
        return null;
    }

    /// <summary>
    /// Radius of the expanding or collapsing front: no progress until LiftSeconds, full progress at
    /// PulseSeconds. Example: age 0.65 with radius 4 gives 2, whether outward or inward.
    /// </summary>
    internal static float PulseRadius(float age, float radius, bool inward)
    {
        const float end = PulseSeconds;
        float progress = Mathf.Clamp01((age - LiftSeconds) / (end - LiftSeconds));
        return radius * (inward ? 1f - progress : progress);
    }

    internal static float GroundY(Vector3 point)
    {
        // Casts from 2.5 above the point down 7 units, reaching 4.5 below it. Without a hit it
        // uses ZoneSystem's ground height, or the point's own height when there is no ZoneSystem
        // instance.
        if (Physics.Raycast(point + Vector3.up * 2.5f, Vector3.down, out var hit, 7f, GroundMask, QueryTriggerInteraction.Ignore))
            return hit.point.y;
        return ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(point) : point.y;
    }

    private void Update()
    {
        _age += Time.deltaTime;
        if (_age >= _duration) { Stop(); return; }
        if (_follow != null) _center = _follow.position;
        float lift = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(_age / LiftSeconds));
        // Without a hold, movement runs from 0.25 s to 1.05 s. With a hold, it starts at the hold
        // time and ends 0.12 s before the duration. The 0.1 floor keeps the divisor positive when
        // that window is short.
        float moveStart = _hold > 0f ? _hold : LiftSeconds;
        float moveEnd = _hold > 0f ? _duration - 0.12f : PulseSeconds;
        float moveT = Mathf.Clamp01((_age - moveStart) / Mathf.Max(0.1f, moveEnd - moveStart));
        // Scales the stones down to zero over the final 0.16 s.
        float sinkFade = 1f - Mathf.Clamp01((_age - (_duration - 0.16f)) / 0.16f);
        for (int i = 0; i < _count; i++)
        {
            var t = _rocks[i];
            var position = Vector3.Lerp(_origins[i], _destinations[i], moveT);
            // An unheld Push follows the front from PulseRadius, but never draws in a stone that
            // started beyond the front.
            if (_motion == Motion.Push && _hold <= 0f)
            {
                var outward = Vector3.ProjectOnPlane(_origins[i], Vector3.up);
                position = (outward.sqrMagnitude > 0.001f ? outward.normalized : Vector3.forward)
                    * Mathf.Max(outward.magnitude, PulseRadius(_age, _radius, false));
                position.y = _origins[i].y;
            }
            float levitation = lift * (1.4f + _scales[i]) + Mathf.Sin(_age * 2f + _origins[i].x + _center.x) * 0.08f;
            // Down lowers the lift back to zero between 0.35 s and 0.85 s.
            if (_motion == Motion.Down) levitation *= 1f - Mathf.Clamp01((_age - 0.35f) / 0.5f);
            if (_motion == Motion.Orbit)
            {
                // Stones are spaced evenly on a circle of the field radius and orbit at 2.8
                // radians per second.
                float angle = i * Mathf.PI * 2f / _count + _age * 2.8f;
                position = new Vector3(Mathf.Cos(angle) * _radius,
                    _follow != null ? 0.35f : _origins[i].y, Mathf.Sin(angle) * _radius);
            }
            position.y += levitation;
            t.position = _center + position;
            // Rotation accumulates every frame at the stored degrees per second on each axis.
            t.Rotate(_rotations[i] * Time.deltaTime, Space.Self);
            t.localScale = Vector3.one * (_scales[i] * sinkFade);
        }
    }

    /// <summary>
    /// Disabling the object, rather than destroying it, returns the slot to the pool through
    /// OnDisable.
    /// </summary>
    internal void Stop() { if (_leased) gameObject.SetActive(false); }

    private void OnDisable()
    {
        // This check stops a field that was never leased, or was already released, from
        // subtracting from the shared count.
        if (!_leased) return;
        _leased = false;
        _activeRocks = Mathf.Max(0, _activeRocks - _count);
        _follow = null;
        _count = 0;
        transform.SetParent(null, true);
    }

    internal static void Cleanup()
    {
        for (int i = 0; i < Fields.Count; i++) if (Fields[i] != null) Destroy(Fields[i].gameObject);
        Fields.Clear();
        _activeRocks = 0;
        _meshes = null; _stone = null;
    }

    private const int Slots = 12, RocksPerSlot = 24;
    private static readonly List<GravityRockField> Fields = new(Slots);
    private static Mesh[]? _meshes;
    private static Material? _stone;
    private static readonly int GroundMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
    private static int _activeRocks, _activeBudget = 96;
    private readonly Transform[] _rocks = new Transform[RocksPerSlot];
    private readonly Vector3[] _origins = new Vector3[RocksPerSlot], _destinations = new Vector3[RocksPerSlot], _rotations = new Vector3[RocksPerSlot];
    private readonly float[] _scales = new float[RocksPerSlot];
    private Transform? _follow;
    private Vector3 _center;
    private float _age, _duration, _radius, _hold;
    private int _count;
    private Motion _motion;
    private bool _leased;
}
