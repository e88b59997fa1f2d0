/*
 * Veils a character by hiding each of its mesh renderers with forceRenderingOff and drawing an
 * unparented copy that shares the source mesh (and bones, when skinned) but wears the veil
 * material. Attach creates or refreshes one component per character, tracked in Current and
 * Active. RefreshMeshes builds the copies and records each source in RendererOwners. LateUpdate
 * keeps copies aligned with their sources, swaps day and night materials, and spawns ghosts from
 * the copies while the actor moves, until time runs out or the actor dies. Restore, reached from
 * expiry, Release, ClearAll, OnDisable or OnDestroy, puts the sources and the animator back
 * exactly once.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PRIRONOR.Visuals;

/// <summary>
/// Shimmering veil over a character: each body renderer is hidden and replaced by a
/// copy that shares its mesh and wears the veil material, and ghosts are left behind
/// while the character moves.
/// </summary>
internal sealed class PhantomVeilVisual : MonoBehaviour
{
    private const string CopyName = "MT_KnifeVeilBody";
    private const string CloakBundle = "mt_veil";
    private const string CloakMaterial = "MT_VeilRefract";
    /// <summary>
    /// Reads the Character's private m_visual field, which is used to find the Animator under the
    /// visual root.
    /// </summary>
    private static readonly AccessTools.FieldRef<Character, GameObject> VisualRoot = AccessTools.FieldRefAccess<Character, GameObject>("m_visual");
    private static readonly Color Shimmer = new(1f, 1f, 1f, .15f);
    private static readonly List<PhantomVeilVisual> Active = new();
    /// <summary>
    /// Holds at most one live visual per character, and Attach reuses it.
    /// </summary>
    private static readonly Dictionary<Character, PhantomVeilVisual> Current = new();
    /// <summary>
    /// Maps each hidden source renderer to the visual that hid it, so no renderer is cloned by two
    /// visuals and only its owner restores it.
    /// </summary>
    private static readonly Dictionary<Renderer, PhantomVeilVisual> RendererOwners = new();
    private static Material _day, _night;

    internal static void Preload()
    {
        if (Jotunn.Managers.GUIManager.IsHeadless() || _day != null) return;
        Material real = SharedVfxBundle.Material(CloakMaterial, CloakBundle);
        // A bundle material serves as both the day and the night material.
        if (real != null) { _day = _night = real; return; }
        // Fallback: two separate translucent white materials (alpha 0.15), given a white main
        // texture so the tint alone shows.
        Shader shader = Shader.Find("Legacy Shaders/Transparent/Diffuse") ?? Shader.Find("Sprites/Default");
        if (shader == null) return;
        _day = new Material(shader) { color = Shimmer, hideFlags = HideFlags.HideAndDontSave };
        _night = new Material(shader) { color = Shimmer, hideFlags = HideFlags.HideAndDontSave };
        if (_day.HasProperty("_MainTex")) _day.mainTexture = Texture2D.whiteTexture;
        if (_night.HasProperty("_MainTex")) _night.mainTexture = Texture2D.whiteTexture;
    }
    internal static void ClearMaterials()
    {
        Material real = SharedVfxBundle.Material(CloakMaterial, CloakBundle);
        // Destroys only the fallback materials made in Preload, leaving the bundle material alone;
        // the night check avoids destroying one object twice.
        if (_day != null && _day != real) Destroy(_day);
        if (_night != null && _night != _day && _night != real) Destroy(_night);
        PhantomVeilGhost.ClearPool(); _night = null; _day = null;
    }

    internal static void ClearAll()
    {
        // Walks backwards because Restore removes each visual from Active during the loop.
        for (int i = Active.Count - 1; i >= 0; i--)
        {
            PhantomVeilVisual visual = Active[i];
            if (visual != null) { visual.Restore(); Destroy(visual); }
        }
        Active.Clear(); Current.Clear(); RendererOwners.Clear();
        PhantomVeilGhost.ClearPool();
    }

    internal static void Attach(Character actor, float seconds)
    {
        if (actor == null || Jotunn.Managers.GUIManager.IsHeadless() || seconds <= 0f) return;
        Preload(); if (_day == null) return;
        // A restored visual is not revived; a new component is added instead, because its parts
        // and animator state were already released.
        if (!Current.TryGetValue(actor, out PhantomVeilVisual visual) || visual == null || visual._restored)
        {
            visual = actor.gameObject.AddComponent<PhantomVeilVisual>();
            visual._actor = actor; Current[actor] = visual; Active.Add(visual);
        }
        // Each call replaces the remaining time rather than adding to it, so attaching for 2 s to
        // an actor with 5 s left leaves 2 s.
        visual._remaining = seconds; visual._isNight = EnvMan.instance != null && EnvMan.IsNight();
        // Ghost tracking starts from the current position, so the first ghost waits for real
        // movement.
        visual._lastGhost = actor.transform.position; visual.KeepAnimating(); visual.RefreshMeshes();
    }

    internal static void Release(Character actor)
    {
        if (actor == null || !Current.TryGetValue(actor, out PhantomVeilVisual visual) || visual == null) return;
        visual.Restore(); Destroy(visual);
    }

    internal static void EquipmentChanged(VisEquipment equipment) =>
        GeometryChanged(equipment != null ? equipment.GetComponentInParent<Character>() : null);

    /// <summary>
    /// Rescans renderers after gear or geometry changes, so new meshes get veiled and removed ones
    /// are released.
    /// </summary>
    internal static void GeometryChanged(Character actor)
    {
        if (actor != null && Current.TryGetValue(actor, out PhantomVeilVisual visual)
            && visual != null && !visual._restored) { visual.KeepAnimating(); visual.RefreshMeshes(); }
    }

    /// <summary>
    /// Track every current renderer recursively. Sources keep their meshes/materials;
    /// the shimmer clone shares mesh data and is keyed back to its source renderer.
    /// </summary>
    private readonly List<Renderer> _sources = new(24);
    private readonly List<BodyPart> _parts = new(24);
    private readonly List<Renderer> _ghostCopies = new(24);
    private PhantomVeilGhost.SourceSet _ghostSources;
    private sealed class BodyPart
    {
        internal Renderer Source;
        internal Renderer Copy;
        internal Mesh Mesh;
        internal bool WasForcedOff;
        internal Material[] Day, Night;
    }
    private Character _actor;
    private Animator _animator;
    private AnimatorCullingMode _culling;
    private float _remaining;
    private bool _restored;
    private bool _isNight;

    private void RefreshMeshes()
    {
        if (_actor == null) return;
        _sources.Clear(); _actor.GetComponentsInChildren(true, _sources);
        bool changed = false;
        // Drops parts whose source is gone, has left this actor's hierarchy, now sits under a
        // nested Character, or shows a different mesh; a swapped mesh gets a fresh copy in the
        // next loop because its source was freed from RendererOwners.
        for (int i = _parts.Count - 1; i >= 0; i--)
        {
            BodyPart part = _parts[i];
            if (part.Source == null || !_sources.Contains(part.Source)
                || part.Source.GetComponentInParent<Character>() != _actor
                || SourceMesh(part.Source) != part.Mesh)
            {
                ReleasePart(part); _parts.RemoveAt(i); changed = true;
            }
        }
        for (int i = 0; i < _sources.Count; ++i)
        {
            Renderer source = _sources[i];
            // Skips veil copies, renderers of a nested Character, and any renderer already hidden
            // by this or another visual.
            if (source == null || source.name == CopyName || source.GetComponentInParent<Character>() != _actor
                || RendererOwners.TryGetValue(source, out _)) continue;
            SkinnedMeshRenderer skinned = source as SkinnedMeshRenderer;
            MeshFilter filter = source is MeshRenderer ? source.GetComponent<MeshFilter>() : null;
            // Only skinned renderers and MeshRenderers with a MeshFilter yield a mesh; any other
            // renderer type stays visible unchanged.
            Mesh mesh = skinned != null ? skinned.sharedMesh : filter != null ? filter.sharedMesh : null;
            if (mesh == null) continue;
            // The copy has no parent, so LateUpdate copies world position, rotation and lossy
            // scale from the source each frame.
            GameObject copy = new GameObject(CopyName) { layer = source.gameObject.layer };
            copy.transform.SetPositionAndRotation(source.transform.position, source.transform.rotation);
            copy.transform.localScale = source.transform.lossyScale;
            Renderer renderer;
            if (skinned != null)
            {
                // Sharing bones and root bone makes the copy deform with the same skeleton as the
                // source; updateWhenOffscreen stops culling on stale bounds.
                SkinnedMeshRenderer cloned = copy.AddComponent<SkinnedMeshRenderer>(); cloned.sharedMesh = mesh; cloned.bones = skinned.bones; cloned.rootBone = skinned.rootBone;
                cloned.localBounds = skinned.localBounds; cloned.quality = skinned.quality; cloned.updateWhenOffscreen = true; renderer = cloned;
            }
            else { copy.AddComponent<MeshFilter>().sharedMesh = mesh; renderer = copy.AddComponent<MeshRenderer>(); }
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; renderer.receiveShadows = false;
            BodyPart part = new BodyPart { Source = source, Copy = renderer, Mesh = mesh, WasForcedOff = source.forceRenderingOff,
                Day = new Material[mesh.subMeshCount], Night = new Material[mesh.subMeshCount] };
            // One material slot per submesh, all holding the veil material.
            for (int j = 0; j < part.Day.Length; ++j) { part.Day[j] = _day; part.Night[j] = _night; }
            renderer.sharedMaterials = _isNight ? part.Night : part.Day;
            // The copy mirrors the source's visibility, including a source that was already
            // force-hidden before veiling.
            renderer.enabled = source.enabled && source.gameObject.activeInHierarchy && !part.WasForcedOff;
            // WasForcedOff keeps the source's earlier value so ReleasePart can put it back.
            RendererOwners[source] = this; source.forceRenderingOff = true;
            _parts.Add(part); changed = true;
        }
        // The ghost source set is rebuilt only when parts were added or removed, or on the first
        // refresh.
        if (!changed && _ghostSources != null) return;
        _ghostCopies.Clear();
        for (int i = 0; i < _parts.Count; ++i) _ghostCopies.Add(_parts[i].Copy);
        _ghostSources = PhantomVeilGhost.Prepare(_ghostCopies, _day);
    }

    private static Mesh SourceMesh(Renderer source)
    {
        if (source is SkinnedMeshRenderer skinned) return skinned.sharedMesh;
        MeshFilter filter = source is MeshRenderer ? source.GetComponent<MeshFilter>() : null;
        return filter != null ? filter.sharedMesh : null;
    }

    private const float GhostInterval = .12f, GhostStep = .8f;
    private Vector3 _lastGhost; private float _nextGhost;

    private void KeepAnimating()
    {
        // Runs once per visual, and the original culling mode is saved for Restore.
        if (_animator != null) return;
        var visualRoot = _actor != null ? VisualRoot(_actor) : null; _animator = visualRoot != null ? visualRoot.GetComponentInChildren<Animator>() : null;
        if (_animator == null) return;
        _culling = _animator.cullingMode;
        // With its renderers force-hidden, a visibility-based culling mode could stop the animator
        // and freeze the bones the copies share.
        _animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
    }

    private void LateUpdate()
    {
        if (_restored) return;
        _remaining -= Time.deltaTime;
        if (_actor == null || _actor.IsDead() || _remaining <= 0f) { Restore(); Destroy(this); return; }
        bool night = EnvMan.instance != null && EnvMan.IsNight();
        for (int i = 0; i < _parts.Count; ++i)
        {
            BodyPart part = _parts[i]; if (part.Copy == null) continue;
            if (part.Source == null) { part.Copy.enabled = false; continue; }
            part.Copy.enabled = part.Source.enabled && part.Source.gameObject.activeInHierarchy && !part.WasForcedOff;
            part.Copy.transform.SetPositionAndRotation(part.Source.transform.position, part.Source.transform.rotation);
            part.Copy.transform.localScale = part.Source.transform.lossyScale;
            // Materials are swapped only when day or night changes, not every frame.
            if (night != _isNight) part.Copy.sharedMaterials = night ? part.Night : part.Day;
        }
        _isNight = night;
        LeaveGhost();
    }

    /// <summary>Leaves a ghost once the actor has moved far enough and the interval has passed.</summary>
    private void LeaveGhost()
    {
        Vector3 position = _actor.transform.position;
        // Both conditions must hold: at least 0.12 s since the last ghost and at least 0.8 m moved
        // (compared squared, 0.64). At 10 m/s the distance is covered in 0.08 s, so the interval
        // limits ghosts to about one every 0.12 s.
        if (Time.time < _nextGhost || (position - _lastGhost).sqrMagnitude < GhostStep * GhostStep) return;
        _nextGhost = Time.time + GhostInterval;
        _lastGhost = position;
        PhantomVeilGhost.Spawn(_ghostSources);
    }

    private void RestoreParts()
    {
        _ghostSources = null; _ghostCopies.Clear();
        for (int i = 0; i < _parts.Count; ++i) ReleasePart(_parts[i]);
        _parts.Clear();
    }

    private void ReleasePart(BodyPart part)
    {
        // The object cast tests the C# reference, so a destroyed source still loses its
        // RendererOwners entry; forceRenderingOff is restored only while the source exists and
        // only by its owner.
        if ((object)part.Source != null && RendererOwners.TryGetValue(part.Source, out PhantomVeilVisual owner) && owner == this)
        { if (part.Source != null) part.Source.forceRenderingOff = part.WasForcedOff; RendererOwners.Remove(part.Source); }
        if (part.Copy != null) { part.Copy.enabled = false; Destroy(part.Copy.gameObject); }
    }

    private void Restore()
    {
        if (_restored) return;
        _restored = true; Active.Remove(this);
        // Current is cleared only if it still points at this visual, since a newer one may already
        // have replaced it.
        if ((object)_actor != null && Current.TryGetValue(_actor, out PhantomVeilVisual owner) && owner == this)
            Current.Remove(_actor);
        if (_animator != null) { _animator.cullingMode = _culling; _animator = null; }
        RestoreParts();
    }

    /// <summary>
    /// Disabling the component also unveils the body, and afterwards Attach adds a new component
    /// rather than reusing this one.
    /// </summary>
    private void OnDisable() => Restore();
    private void OnDestroy() => Restore();
}
