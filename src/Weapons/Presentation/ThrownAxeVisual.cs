using Jotunn.Managers;
using System.Collections.Generic;
using PRIRONOR.Weapons.Runtime;
using PRIRONOR.Visuals;
using UnityEngine;

namespace PRIRONOR.Weapons.Presentation;

/// A vanilla axe, flying away and coming back in a sideways figure eight while
/// spinning — the whirlwind of axes around the body. The model is composited
/// from the vanilla axe prefab's own mesh filters (Build), so it is the real
/// item, not a stand-in; a thick crimson furrow trails it. Nothing is thrown
/// for real, so no axe ever enters the world, no ground is scorched and no
/// animator parameter is pulsed.
internal sealed class ThrownAxeVisual : MonoBehaviour
{
    internal static void Fly(Vector3 start, Vector3 end, Vector3 bow, float life, bool returning)
    {
        if (GUIManager.IsHeadless() || !SwordPresentationConfig.SlashEffects) return;
        ThrownAxeVisual axe = Take(returning, start);
        if (axe == null) return;
        int itemHash = FindNearAxeHash(returning ? end : start);
        if (!axe.Build(itemHash)) return;
        axe.Launch(start, end, bow, life, returning);
    }

    internal static void ClearAll()
    {
        for (int i = Pool.Count - 1; i >= 0; i--)
            if (Pool[i] != null) Destroy(Pool[i].gameObject);
        Pool.Clear();
    }

    private const int PoolSize = 8;
    private static readonly List<ThrownAxeVisual> Pool = new(PoolSize);

    private Transform _model;
    private TrailRenderer _trail;
    private static readonly List<MeshFilter> Filters = new(8);
    private int _itemHash;

    private Vector3 _start;
    private Vector3 _end;
    private Vector3 _bow;
    private Vector3 _spinAxis;
    private float _age;
    private float _life;
    private bool _active;
    private bool _returning;

    private static int FindNearAxeHash(Vector3 origin)
    {
        Player player = Player.m_localPlayer;
        // Within 4 m (16 is the squared distance) of the local player, that player's own weapon is
        // used first, ahead of any other humanoid.
        if (player != null && (player.GetCenterPoint() - origin).sqrMagnitude < 16f)
        {
            string dropName = player.GetCurrentWeapon()?.m_dropPrefab?.name;
            if (!string.IsNullOrEmpty(dropName)) return dropName.GetStableHashCode();
        }
        var others = SwordQuery.All;
        float best = 16f;
        int hash = 0;
        for (int i = 0; i < others.Count; i++)
        {
            if (others[i] is not Humanoid humanoid || humanoid == null) continue;
            float d2 = (humanoid.GetCenterPoint() - origin).sqrMagnitude;
            if (d2 >= best) continue;
            string dropName = humanoid.GetCurrentWeapon()?.m_dropPrefab?.name;
            if (string.IsNullOrEmpty(dropName)) continue;
            best = d2;
            hash = dropName.GetStableHashCode();
        }
        // Zero means no armed humanoid was within 4 m, so the iron axe is drawn instead.
        return hash == 0 ? "AxeIron".GetStableHashCode() : hash;
    }

    /// A horizontal lemniscate that widens as the throw leaves and narrows as
    /// it comes back in.
    internal static Vector3 FigureEightPoint(Vector3 start, Vector3 end, Vector3 bow, float t, bool returning)
    {
        // Eases the 0..1 progress with a half cosine so the axe leaves slowly, peaks mid-flight
        // and settles; t 0.5 gives s 0.5, t 0.25 gives about 0.15.
        float s = 0.5f * (1f - Mathf.Cos(t * Mathf.PI));
        // Returning flips the widening so the loops narrow on the way back in: width runs 0.62 to
        // 1.15 outbound and 1.15 to 0.62 inbound.
        float u = returning ? 1f - s : s;
        float width = Mathf.Lerp(0.62f, 1.15f, u);
        // One full sine period over the flight crosses the line at t 0, 0.5 and 1, tracing both
        // loops of the eight; at t 0.25 the offset is bow times the width.
        float lateral = Mathf.Sin(t * Mathf.PI * 2f) * width;
        return Vector3.LerpUnclamped(start, end, s) + bow * lateral;
    }

    private static ThrownAxeVisual Take(bool returning, Vector3 start)
    {
        if (returning)
        {
            // One flight per throw: reuse the outgoing axe rather than grow the
            // pool, so the flurry is exactly as many axes as were thrown.
            for (int i = Pool.Count - 1; i >= 0; i--)
                if (Pool[i] != null && !Pool[i]._active && (Pool[i]._end - start).sqrMagnitude < 4f)
                    return Pool[i];
        }
        for (int i = Pool.Count - 1; i >= 0; i--)
        {
            // Destroyed pool entries compare equal to null in Unity and are pruned here so they
            // cannot block the size cap.
            if (Pool[i] == null) { Pool.RemoveAt(i); continue; }
            if (!Pool[i]._active) return Pool[i];
        }
        // At eight live axes a new throw is dropped rather than allocating more, and Fly then
        // shows nothing.
        if (Pool.Count >= PoolSize) return null;
        var go = new GameObject("MT_ThrownAxe");
        var axe = go.AddComponent<ThrownAxeVisual>();
        go.SetActive(false);
        Pool.Add(axe);
        return axe;
    }

    private bool Build(int itemHash)
    {
        if (_model != null && _itemHash == itemHash) return true;
        if (_model != null) Destroy(_model.gameObject);
        _model = null;
        _itemHash = itemHash;

        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(itemHash) : null;
        if (prefab == null && ObjectDB.instance != null) prefab = ObjectDB.instance.GetItemPrefab("AxeIron");
        if (prefab == null) return false;

        var root = new GameObject("axe_model").transform;
        root.SetParent(transform, false);
        // The whole held model, not its parts: Mistlands iron axes author their
        // art as M_mistlands_axe_iron_* siblings (the vanilla-looking blade is a
        // separate child), so restricting to the vanilla Axe_iron names dropped
        // most of the head and left a bare shaft. Every mesh in the prefab is
        // the axe.
        prefab.GetComponentsInChildren(true, Filters);

        var bounds = default(Bounds);
        bool any = false;
        foreach (MeshFilter filter in Filters)
        {
            MeshRenderer renderer = filter != null ? filter.GetComponent<MeshRenderer>() : null;
            if (filter == null || filter.sharedMesh == null || renderer == null) continue;
            var part = new GameObject("part").transform;
            part.SetParent(root, false);
            // Each mesh's transform relative to the prefab root, so parts keep their layout
            // whatever the prefab's own world pose is.
            Matrix4x4 relative = prefab.transform.worldToLocalMatrix * filter.transform.localToWorldMatrix;
            part.localPosition = relative.GetColumn(3);
            part.localRotation = Quaternion.LookRotation(relative.GetColumn(2), relative.GetColumn(1));
            part.localScale = filter.transform.lossyScale * 1.25f;
            part.gameObject.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
            Renderer copy = part.gameObject.AddComponent<MeshRenderer>();
            copy.sharedMaterials = renderer.sharedMaterials;
            copy.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            Bounds meshBounds = filter.sharedMesh.bounds;
            Vector3 min = relative.MultiplyPoint3x4(meshBounds.min);
            Vector3 max = relative.MultiplyPoint3x4(meshBounds.max);
            if (!any)
            {
                bounds = new Bounds(min, Vector3.zero);
                any = true;
            }
            else bounds.Encapsulate(min);
            bounds.Encapsulate(max);
        }
        Filters.Clear();
        if (!any) { Destroy(root.gameObject); return false; }
        // Shifts the composite so its bounds centre sits on the pivot, making the spin turn about
        // the middle of the axe rather than the handle end.
        root.localPosition = -bounds.center;
        _model = root;

        if (_trail == null)
        {
            _trail = gameObject.AddComponent<TrailRenderer>();
            _trail.time = 0.42f;
            _trail.minVertexDistance = 0.04f;
            _trail.widthCurve = AnimationCurve.Linear(0f, 0.24f, 1f, 0f);
            _trail.sharedMaterial = SwordVisualResources.Line;
            var gradient = new Gradient();
            gradient.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(AxeArtFx.Crimson, 0.35f), new GradientColorKey(AxeArtFx.DeepRed, 1f) },
                new[] { new GradientAlphaKey(0.95f, 0f), new GradientAlphaKey(0.8f, 0.55f), new GradientAlphaKey(0f, 1f) });
            _trail.colorGradient = gradient;
            _trail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }
        return true;
    }

    private void Launch(Vector3 start, Vector3 end, Vector3 bow, float life, bool returning)
    {
        // Same 2 m test as Take: a returning flight that picks up the outgoing axe keeps its trail
        // so the streak runs on unbroken.
        bool reused = returning && (_end - start).sqrMagnitude < 4f;
        _start = start;
        _end = end;
        _bow = bow;
        // Floor of 0.15 s keeps the progress division and the travel speed passed to AirWarp
        // finite for zero or tiny lives.
        _life = Mathf.Max(0.15f, life);
        _age = 0f;
        _returning = returning;
        _active = true;
        // An axe throws point-first: the blade chops along the throw and the
        // handle trails, so spin about the heading (flat thrown axe) while the
        // eight itself carries it around the body.
        Vector3 forward = (end - start).sqrMagnitude > 0.001f ? (end - start).normalized : Vector3.forward;
        Vector3 right = Vector3.Cross(Vector3.up, forward);
        // A heading straight up or down makes the cross product vanish; any horizontal axis then
        // stands in.
        if (right.sqrMagnitude < 0.001f) right = Vector3.right;
        _spinAxis = (Vector3.up * 0.88f + right.normalized * 0.25f).normalized;
        transform.SetParent(null, false);
        transform.position = start;
        transform.rotation = Quaternion.LookRotation(forward, _spinAxis);
        if (!reused) _trail.Clear();
        _trail.emitting = true;
        gameObject.SetActive(true);
        AirWarp.Travel(start, end - start, (end - start).magnitude, (end - start).magnitude / _life, 0.85f, 0.8f);
    }

    private void Update()
    {
        if (!_active) return;
        float dt = Time.deltaTime;
        _age += dt;
        float t = _age / _life;
        if (t >= 1f)
        {
            transform.position = _end;
            _active = false;
            // Only the return leg clears the trail; an outgoing axe keeps its streak so a
            // returning flight reusing it continues seamlessly.
            if (_returning && _trail != null)
            {
                _trail.emitting = false;
                _trail.Clear();
            }
            gameObject.SetActive(false);
            return;
        }
        Vector3 target = FigureEightPoint(_start, _end, _bow, t, _returning);
        transform.position = target;
        // 2340 degrees a second: the classic whirlwind of axes.
        transform.Rotate(_spinAxis, 2340f * dt, Space.World);
    }

    /// <summary>
    /// Deactivation from outside also frees the slot for Take.
    /// </summary>
    private void OnDisable() { _active = false; }

    /// <summary>
    /// Keeps the static pool from holding destroyed components after scene teardown.
    /// </summary>
    private void OnDestroy() { Pool.Remove(this); }
}
