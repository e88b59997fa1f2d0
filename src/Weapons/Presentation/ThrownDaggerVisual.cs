/*
 * Draws a client-side dagger that mirrors a KnifeFanFlight. Throw takes a pooled instance, Build
 * copies the item prefab's meshes into a child model turned tip-forward, and Launch places it.
 * Update then copies the flight's position each frame until the flight reports Done. Arrive either
 * drops the dagger under gravity (mode 0) or sticks it at the end point, parented to the target in
 * mode 1. Release or OnDisable puts it back in the Idle phase, which is what Take looks for when
 * reusing pool slots.
 */
using Jotunn.Managers;
using System.Collections.Generic;
using PRIRONOR.Weapons.Knives;
using PRIRONOR.Weapons.Runtime;
using PRIRONOR.Visuals;
using UnityEngine;
using UnityEngine.Rendering;

namespace PRIRONOR.Weapons.Presentation;

/// Cast's Trickster's Volley flies the daggers for real (network owned, KnifeFanProjectile).
/// The world copy shows the actual projectiles; this visual is only for the caster's own
/// client, which no longer spawns that first copy, and ties to the network flight's lifetime.
internal sealed class ThrownDaggerVisual : MonoBehaviour
{
    /// <summary>
    /// Idle marks a free pool slot. Flying mirrors the flight. Stuck and Falling are the two
    /// lingers after arrival, both timed by _age from zero.
    /// </summary>
    private enum Phase { Idle, Flying, Stuck, Falling }

    internal const float Speed = 30f;
    /// <summary>
    /// These are the linger times once the dagger lands. Fade is the final stretch over which scale
    /// shrinks, e.g. Stuck at _age 1.45 gives (1.6 - 1.45) / 0.3 = 0.5.
    /// </summary>
    private const float StickSeconds = 1.6f;
    private const float DropSeconds = 1.1f;
    private const float Fade = 0.3f;
    /// <summary>
    /// Once 64 live instances are all busy, Take returns null and the throw draws nothing.
    /// </summary>
    private const int PoolSize = 64;
    private static readonly List<ThrownDaggerVisual> Pool = new(PoolSize);

    private Transform _model;
    private TrailRenderer _trail;
    /// <summary>
    /// Scratch list shared by all instances. Build clears it afterwards so it does not keep holding
    /// the prefab's components.
    /// </summary>
    private static readonly List<MeshFilter> Filters = new(8);
    private int _itemHash;
    private Phase _phase;
    private Vector3 _tipLocal = Vector3.forward;
    private Vector3 _end;
    private Vector3 _velocity;
    private Vector3 _spinAxis;
    private Character _target;
    /// <summary>
    /// Mode 0 falls away, mode 1 sticks and follows _target, and any other value sticks in place
    /// 0.12 past the end.
    /// </summary>
    private byte _mode;
    private float _age;
    /// <summary>
    /// Until _age reaches this value, the model stays hidden and the flight is not mirrored.
    /// </summary>
    private float _delay;
    private KnifeFanFlight _flight;
    private AirWarp _airBubble;

    // Same clocking as the Shieldman's thrown-blade visual: the caster only
    // renders. The damage and the "thrown" pose are owned by KnifeFanFlight, so
    // a trickster's own client never applies them a second time.
    internal static void Throw(int itemHash, KnifeFanFlight flight)
    {
        if (GUIManager.IsHeadless() || !SwordPresentationConfig.SlashEffects) return;
        ThrownDaggerVisual d = Take();
        // If Build fails, the taken instance stays Idle and inactive, so a later Take can pick it
        // again.
        if (d == null || !d.Build(itemHash)) return;
        d._flight = flight;
        d.Launch(flight.Position, flight.End, flight.Mode, flight.Target, flight.Delay);
        // The bubble follows this transform and is destroyed by ClearAir on arrival, release or
        // disable.
        d._airBubble = AirWarp.Follow(d.transform, 2f + flight.Delay, 0.7f, 0.75f, 0f, true);
    }

    internal static void ClearAll()
    {
        for (int i = Pool.Count - 1; i >= 0; i--)
            if (Pool[i] != null) Destroy(Pool[i].gameObject);
        Pool.Clear();
        KnifeFanThrowRpc.Clear();
    }

    private static ThrownDaggerVisual Take()
    {
        for (int i = Pool.Count - 1; i >= 0; i--)
        {
            // Scanning backwards lets RemoveAt prune destroyed entries without skipping indices
            // that have not been visited yet.
            if (Pool[i] == null) { Pool.RemoveAt(i); continue; }
            if (Pool[i]._phase == Phase.Idle) return Pool[i];
        }
        if (Pool.Count >= PoolSize) return null;
        var go = new GameObject("MT_ThrownDagger");
        var d = go.AddComponent<ThrownDaggerVisual>();
        go.SetActive(false);
        Pool.Add(d);
        return d;
    }

    /// The vanilla dagger is held sideways along its long axis, but a thrown blade must point at
    /// the target instead of copying the equipped grip.
    private bool Build(int itemHash)
    {
        // The same item hash reuses the existing model; only a change of item rebuilds it.
        if (_model != null && _itemHash == itemHash) return true;
        if (_model != null) Destroy(_model.gameObject);
        _model = null;
        _itemHash = itemHash;

        // With no ObjectDB, both lookups are skipped, prefab stays null and Build fails.
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(itemHash) : null;
        // The pooled model follows the thrower's equipped weapon (Cast's Trickster's
        // Volley reads the same head's art as KnifeFanProjectile), falling back to the
        // common knife only while ObjectDB still lacks the prefab.
        if (prefab == null && ObjectDB.instance != null) prefab = ObjectDB.instance.GetItemPrefab("KnifeFlint");
        if (prefab == null) return false;

        var root = new GameObject("dagger_model").transform;
        root.SetParent(transform, false);
        // The whole held dagger: a long M_mistlands_dagger_iron_* head plus a
        // separate DaggerIron hilt, as on mounted axes.
        prefab.GetComponentsInChildren(true, Filters);

        var bounds = default(Bounds);
        bool any = false;
        foreach (MeshFilter filter in Filters)
        {
            MeshRenderer renderer = filter != null ? filter.GetComponent<MeshRenderer>() : null;
            if (filter.sharedMesh == null || renderer == null) continue;
            var part = new GameObject("part").transform;
            part.SetParent(root, false);
            // Maps the mesh's space into the prefab root's space, so each copy keeps its place
            // within the item wherever the prefab itself sits. Column 3 is the position, columns 2
            // and 1 give forward and up for the rotation.
            Matrix4x4 relative = prefab.transform.worldToLocalMatrix * filter.transform.localToWorldMatrix;
            part.localPosition = relative.GetColumn(3);
            part.localRotation = Quaternion.LookRotation(relative.GetColumn(2), relative.GetColumn(1));
            part.localScale = filter.transform.lossyScale;
            part.gameObject.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
            Renderer copy = part.gameObject.AddComponent<MeshRenderer>();
            copy.sharedMaterials = renderer.sharedMaterials;
            copy.shadowCastingMode = ShadowCastingMode.Off;
            Bounds meshBounds = filter.sharedMesh.bounds;
            Vector3 min = relative.MultiplyPoint3x4(meshBounds.min);
            Vector3 max = relative.MultiplyPoint3x4(meshBounds.max);
            // The first corner seeds the bounds instead of default(Bounds), so the origin is not
            // wrongly enclosed.
            if (!any) { bounds = new Bounds(min, Vector3.zero); any = true; }
            else bounds.Encapsulate(min);
            bounds.Encapsulate(max);
        }
        Filters.Clear();
        if (!any) { Destroy(root.gameObject); return false; }

        // Point the long axis (the blade, then the hilt as fallback) along +forward.
        Vector3 size = bounds.size, center = bounds.center;
        // The longest bounds axis is taken as the blade, and the sign of the center on that axis
        // picks the tip end. For example, size (0.1, 0.6, 0.05) with center (0, 0.2, 0) gives (0,
        // 1, 0); a zero center counts as positive.
        _tipLocal = size.x >= size.y && size.x >= size.z ? new Vector3(Mathf.Sign(center.x), 0f, 0f)
                  : size.y >= size.z ? new Vector3(0f, Mathf.Sign(center.y), 0f)
                  : new Vector3(0f, 0f, Mathf.Sign(center.z));
        // The tip axis is turned onto +Z. Offsetting by the rotated center then puts the middle of
        // the bounds at the visual's origin.
        root.localRotation = Quaternion.FromToRotation(_tipLocal, Vector3.forward);
        root.localPosition = -(root.localRotation * center);
        _model = root;

        // The trail is created once per instance and kept across model rebuilds.
        if (_trail == null)
        {
            _trail = gameObject.AddComponent<TrailRenderer>();
            _trail.time = 0.14f;
            _trail.minVertexDistance = 0.05f;
            _trail.widthCurve = AnimationCurve.Linear(0f, 0.07f, 1f, 0f);
            _trail.sharedMaterial = SwordVisualResources.Line;
            _trail.colorGradient = Gradient(WeaponArtLooks.Violet);
            _trail.shadowCastingMode = ShadowCastingMode.Off;
        }
        return true;
    }

    private static Gradient Gradient(Color color)
    {
        var gradient = new Gradient();
        gradient.SetKeys(
            new[] { new GradientColorKey(color, 0f), new GradientColorKey(WeaponArtLooks.Lilac, 1f) },
            new[] { new GradientAlphaKey(0.85f, 0f), new GradientAlphaKey(0f, 1f) });
        return gradient;
    }

    private void Launch(Vector3 origin, Vector3 end, byte mode, Character target, float delay)
    {
        transform.SetParent(null, false);
        transform.position = origin;
        Vector3 heading = end - origin;
        // A near-zero heading falls back to Vector3.forward, so LookRotation never gets a zero
        // vector.
        transform.rotation = Quaternion.LookRotation(heading.sqrMagnitude > 0.0001f ? heading : Vector3.forward);
        transform.localScale = Vector3.one;
        _end = end;
        _mode = mode;
        // Only mode 1 parents to the target, so other modes drop the reference.
        _target = mode == 1 ? target : null;
        _age = 0f;
        _delay = delay;
        _phase = Phase.Flying;
        // Clearing stops a reused instance from drawing a streak from its old spot. The trail and
        // model stay off until the delay has passed.
        _trail.Clear();
        _trail.emitting = false;
        _model.gameObject.SetActive(delay <= 0f);
        gameObject.SetActive(true);
    }

    private void Update()
    {
        float dt = Time.deltaTime;
        _age += dt;
        if (_phase == Phase.Flying)
        {
            // A lost or cancelled flight releases the dagger at once, even while it is still
            // waiting out its delay.
            if (_flight == null || _flight.Cancelled) { Release(); return; }
            if (_age < _delay) return;
            _model.gameObject.SetActive(true);
            _trail.emitting = true;
            // These are read again each frame, so Arrive uses the flight's latest target, mode and
            // end rather than the values passed to Launch.
            _target = _flight.Target;
            _mode = _flight.Mode;
            _end = _flight.End;
            transform.position = _flight.Position;
            if (_flight.Direction.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(_flight.Direction);
            if (_flight.Done) Arrive();
            return;
        }
        if (_phase == Phase.Falling)
        {
            // Only Falling moves on its own. A Stuck dagger moves only through its parent.
            _velocity += Physics.gravity * dt;
            transform.position += _velocity * dt;
            transform.Rotate(_spinAxis, 720f * dt, Space.World);
        }
        float linger = _phase == Phase.Stuck ? StickSeconds : DropSeconds;
        if (_phase == Phase.Stuck && _mode == 1)
        {
            // Followers die with their target; never leave a blade pinned in the air.
            if (_target == null || transform.parent == null) { Release(); return; }
        }
        if (_age >= linger) { Release(); return; }
        // Scale shrinks linearly to zero over the last Fade seconds, clamped at 0.01.
        if (_age > linger - Fade) transform.localScale = Vector3.one * Mathf.Max(0.01f, (linger - _age) / Fade);
    }

    private void Arrive()
    {
        ClearAir();
        // The heading is captured before the snap to _end. It sets the drop velocity and the stick
        // offset.
        Vector3 orientation = transform.forward;
        transform.position = _end;
        _trail.emitting = false;
        _age = 0f;
        if (SwordPresentationConfig.AbilitySounds)
            SwordVanillaFx.SpawnFirst(_end, null,
                _mode == 0 ? "sfx_arrow_whoosh" : "sfx_arrow_hit", "sfx_sword_hit");
        if (_mode == 0)
        {
            _phase = Phase.Falling;
            // The drop starts at 4 along the heading plus 1.5 upward. It spins about the axis
            // perpendicular to the heading and up, falling back to Vector3.right when the heading
            // is nearly vertical.
            _velocity = orientation * 4f + Vector3.up * 1.5f;
            _spinAxis = Vector3.Cross(orientation, Vector3.up).sqrMagnitude > 0.01f ? Vector3.Cross(orientation, Vector3.up).normalized : Vector3.right;
            return;
        }
        // A follower sits 0.05 past the end and other modes sit 0.12 past it, which leaves the
        // blade slightly embedded.
        transform.position = _end + orientation * (_mode == 1 ? 0.05f : 0.12f);
        _phase = Phase.Stuck;
        // worldPositionStays keeps the current world pose while the dagger then moves with the
        // target.
        if (_mode == 1 && _target != null) transform.SetParent(_target.transform, true);
    }

    private void Release()
    {
        ClearAir();
        _phase = Phase.Idle;
        _target = null;
        _flight = null;
        if (_trail != null) { _trail.emitting = false; _trail.Clear(); }
        // Unparenting stops an idle dagger from riding along with, or being destroyed with, the
        // character it was stuck in.
        transform.SetParent(null, false);
        transform.localScale = Vector3.one;
        gameObject.SetActive(false);
    }

    private void ClearAir()
    {
        if (_airBubble != null) Destroy(_airBubble.gameObject);
        _airBubble = null;
    }

    /// <summary>
    /// This runs on every deactivation, including ones Unity causes from outside such as a parent
    /// target being disabled, so the slot always returns to Idle.
    /// </summary>
    private void OnDisable() { ClearAir(); _phase = Phase.Idle; _target = null; _flight = null; }
    private void OnDestroy() { Pool.Remove(this); }
}
