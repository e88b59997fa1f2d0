/*
 * Makes a character temporarily translucent by forcing each of its mesh renderers off and drawing
 * an unparented duplicate with a shared veil material in its place, and drops fading afterimages
 * behind it as it moves. Attach creates or renews one KnifeVeilBody per character, and the static
 * registries Active, Current and RendererOwners are kept in step by Restore and ReleasePart.
 * GeometryChanged rebuilds the duplicates after equipment swaps. Each LateUpdate counts down the
 * duration, moves copies onto their sources, swaps day and night materials and may ask
 * KnifeVeilGhost for an afterimage. KnifeVeilGhost keeps a static pool of hidden snapshot objects
 * that Prepare sizes for a set of copy renderers and Spawn bakes and fades out.
 */
using System.Collections.Generic;
using HarmonyLib;
using PRIRONOR.Magic;
using UnityEngine;
using UnityEngine.Rendering;

namespace PRIRONOR.Visuals;

/// <summary>
/// Temporary translucent body veil on characters, plus lightweight afterimages. Every live mesh gets
/// a duplicate filter/renderer with the veil material while the source renderer is forced off; copies
/// follow their sources, expire with the veil, and release the exact renderer state on restore.
/// </summary>
internal sealed class KnifeVeilBody : MonoBehaviour
{
    /// <summary>
    /// Copies carry this name so a child scan that meets one skips it instead of copying a copy.
    /// </summary>
    private const string CopyName = "MT_KnifeVeilBody";
    private const string CloakBundle = "mt_veil";
    private const string CloakMaterial = "MT_VeilRefract";
    /// <summary>
    /// Reflective accessor for the character's m_visual object, under which KeepAnimating looks for
    /// the Animator.
    /// </summary>
    private static readonly AccessTools.FieldRef<Character, GameObject> VisualRoot = AccessTools.FieldRefAccess<Character, GameObject>("m_visual");
    /// <summary>
    /// White at 15% alpha, used only to tint the fallback materials.
    /// </summary>
    private static readonly Color Shimmer = new(1f, 1f, 1f, .15f);
    /// <summary>
    /// Every veil not yet restored, so ClearAll can reach each one.
    /// </summary>
    private static readonly List<KnifeVeilBody> Active = new();
    /// <summary>
    /// At most one live veil per character, so a second Attach renews the first instead of stacking
    /// copies.
    /// </summary>
    private static readonly Dictionary<Character, KnifeVeilBody> Current = new();
    /// <summary>
    /// Which veil has forced a source renderer off; only that veil may restore it, and no veil
    /// copies an owned renderer again.
    /// </summary>
    private static readonly Dictionary<Renderer, KnifeVeilBody> RendererOwners = new();
    /// <summary>
    /// When the bundle material loads, _day and _night are the same object; otherwise they are two
    /// separate fallback instances.
    /// </summary>
    private static Material _day;
    private static Material _night;

    /// <summary>
    /// One hidden source renderer, its copy, the mesh seen at copy time (to detect later mesh
    /// swaps), the source's original forceRenderingOff flag, and prebuilt per-submesh arrays for
    /// both lighting states.
    /// </summary>
    private sealed class BodyPart
    {
        internal Renderer Source;
        internal Renderer Copy;
        internal Mesh Mesh;
        internal bool WasForcedOff;
        internal Material[] Day;
        internal Material[] Night;
    }

    /// <summary>
    /// Scratch lists reused on each refresh to avoid allocating.
    /// </summary>
    private readonly List<Renderer> _sources = new(24);
    private readonly List<BodyPart> _parts = new(24);
    private readonly List<Renderer> _ghostCopies = new(24);
    /// <summary>
    /// Afterimages need both at least 0.12 s since the last one and at least 0.8 m of travel,
    /// compared squared as 0.64.
    /// </summary>
    private const float GhostInterval = .12f;
    private const float GhostStep = .8f;
    private Vector3 _lastGhost;
    private float _nextGhost;
    private Character _actor;
    private KnifeVeilGhost.SourceSet _ghostSources;
    private Animator _animator;
    /// <summary>
    /// Original animator culling mode, put back by Restore.
    /// </summary>
    private AnimatorCullingMode _culling;
    private float _remaining;
    /// <summary>
    /// Once set the component is finished for good; Attach replaces it rather than reviving it.
    /// </summary>
    private bool _restored;
    /// <summary>
    /// Lighting state last applied to the copies, so materials are reassigned only when it flips.
    /// </summary>
    private bool _isNight;

    internal static void Preload()
    {
        // Headless servers draw nothing, and a non-null _day means materials already exist.
        if (Jotunn.Managers.GUIManager.IsHeadless() || _day != null) return;
        Material shared = SharedVfxBundle.Material(CloakMaterial, CloakBundle);
        if (shared != null) _day = _night = shared;
        else
        {
            // Fallback when the bundle material is unavailable; if neither shader exists _day
            // stays null and Attach does nothing.
            Shader source = Shader.Find("Legacy Shaders/Transparent/Diffuse") ?? Shader.Find("Sprites/Default");
            if (source == null) return;
            _day = new Material(source) { color = Shimmer, hideFlags = HideFlags.DontSave };
            _night = new Material(source) { color = Shimmer, hideFlags = HideFlags.DontSave };
            // A white texture leaves the tint as the only source of colour.
            if (_day.HasProperty("_MainTex")) _day.mainTexture = Texture2D.whiteTexture;
            if (_night.HasProperty("_MainTex")) _night.mainTexture = Texture2D.whiteTexture;
        }
    }

    internal static void ClearMaterials()
    {
        // Only materials built here are destroyed; the bundle material is skipped, and _night is
        // skipped when it is the same object as _day so it is not destroyed twice.
        Material shared = SharedVfxBundle.Material(CloakMaterial, CloakBundle);
        if (_day != null && _day != shared) Destroy(_day);
        if (_night != null && _night != _day && _night != shared) Destroy(_night);
        // Pooled afterimages hold copies of these materials, so the pool is emptied too.
        KnifeVeilGhost.ClearPool();
        _night = _day = null;
    }

    internal static void ClearAll()
    {
        // Each release returns renderer visibility immediately, so the body returns in the current frame.
        for (int i = Active.Count - 1; i >= 0; i--)
        {
            // Walks backwards because Restore removes the veil from Active; the later Destroy runs
            // OnDestroy, whose Restore then returns at once.
            KnifeVeilBody veil = Active[i];
            if (veil != null)
            {
                veil.Restore();
                Destroy(veil);
            }
        }
        // Clearing afterwards also drops entries whose components were already destroyed.
        Active.Clear(); Current.Clear(); RendererOwners.Clear();
        KnifeVeilGhost.ClearPool();
    }

    internal static void Attach(Character actor, float seconds)
    {
        // Null actors, headless runs and non-positive durations are ignored; Preload must yield a
        // material before anything is attached.
        if (actor == null || Jotunn.Managers.GUIManager.IsHeadless() || seconds <= 0f) return;
        Preload();
        if (_day == null) return;
        // A missing, destroyed or restored veil is replaced by a new component on the actor.
        if (!Current.TryGetValue(actor, out KnifeVeilBody veil) || veil == null || veil._restored)
        {
            veil = actor.gameObject.AddComponent<KnifeVeilBody>();
            veil._actor = actor;
            Current[actor] = veil;
            Active.Add(veil);
        }
        // Renewal replaces the remaining time rather than adding: attaching 5 s while 2 s remain
        // leaves 5 s.
        veil._remaining = seconds;
        veil._isNight = EnvMan.instance != null && EnvMan.IsNight();
        // Starting from the current position means the first afterimage waits until the actor has
        // moved 0.8 m.
        veil._lastGhost = actor.transform.position;
        veil.KeepAnimating();
        // On renewal this only adds renderers that no veil owns yet and drops stale parts.
        veil.RefreshMeshes();
    }

    internal static void Release(Character actor)
    {
        if (actor == null || !Current.TryGetValue(actor, out KnifeVeilBody veil) || veil == null) return;
        // OnDestroy calls Restore again later, which returns early because _restored is set.
        veil.Restore(); Destroy(veil);
    }

    internal static void EquipmentChanged(VisEquipment equipment)
    {
        // Resolves the character above the equipment; a null equipment passes null, which
        // GeometryChanged ignores.
        GeometryChanged(equipment != null ? equipment.GetComponentInParent<Character>() : null);
    }

    internal static void GeometryChanged(Character actor)
    {
        // Rebuild copies after gear swaps invalidate the old ones, preserving the remaining duration.
        if (actor != null && Current.TryGetValue(actor, out KnifeVeilBody veil) && veil != null && !veil._restored)
        {
            veil.KeepAnimating();
            veil.RefreshMeshes();
        }
    }

    /// <summary>
    /// First pass drops parts whose source is gone, no longer under this actor, or now shows
    /// another mesh, releasing each so its visibility returns. Second pass copies every remaining
    /// renderer that has a mesh and no owner. The afterimage set is rebuilt only when something
    /// changed.
    /// </summary>
    private void RefreshMeshes()
    {
        if (_actor == null) return;
        _sources.Clear(); _actor.GetComponentsInChildren(true, _sources);
        bool changed = false;
        for (int i = _parts.Count - 1; i >= 0; i--)
        {
            BodyPart part = _parts[i];
            if (part.Source == null || !_sources.Contains(part.Source) || part.Source.GetComponentInParent<Character>() != _actor || SourceMesh(part.Source) != part.Mesh)
            {
                ReleasePart(part); _parts.RemoveAt(i); changed = true;
            }
        }
        for (int i = 0; i < _sources.Count; i++)
        {
            Renderer source = _sources[i];
            // Skips copies, renderers whose nearest Character is another one, and renderers
            // already hidden by any veil, so an original forceRenderingOff is never recorded
            // twice.
            if (source == null || source.name == CopyName || source.GetComponentInParent<Character>() != _actor || RendererOwners.TryGetValue(source, out _)) continue;
            SkinnedMeshRenderer skin = source as SkinnedMeshRenderer;
            // Only skinned renderers and mesh renderers with a filter yield a mesh; other renderer
            // types are left visible.
            MeshFilter filter = source is MeshRenderer ? source.GetComponent<MeshFilter>() : null;
            Mesh shared = skin != null ? skin.sharedMesh : filter != null ? filter.sharedMesh : null;
            if (shared == null) continue;
            // The copy is a root object, so its world pose and lossy scale are copied here and
            // again every LateUpdate.
            GameObject copy = new(CopyName);
            copy.layer = source.gameObject.layer;
            copy.transform.SetPositionAndRotation(source.transform.position, source.transform.rotation);
            copy.transform.localScale = source.transform.lossyScale;
            Renderer copyRenderer;
            if (skin != null)
            {
                SkinnedMeshRenderer duplicate = copy.AddComponent<SkinnedMeshRenderer>();
                // Sharing the source's bones lets the copy deform with the same animation without
                // its own skinning setup.
                duplicate.sharedMesh = shared; duplicate.bones = skin.bones; duplicate.rootBone = skin.rootBone;
                duplicate.localBounds = skin.localBounds; duplicate.quality = skin.quality;
                duplicate.updateWhenOffscreen = true; copyRenderer = duplicate;
            }
            else
            {
                copy.AddComponent<MeshFilter>().sharedMesh = shared; copyRenderer = copy.AddComponent<MeshRenderer>();
            }
            // Shadows are off so the translucent body does not cast a solid shadow.
            copyRenderer.shadowCastingMode = ShadowCastingMode.Off;
            copyRenderer.receiveShadows = false;
            // Recording the original flag lets release restore it exactly; a source that was
            // already forced off keeps its copy hidden.
            BodyPart part = new() { Source = source, Copy = copyRenderer, Mesh = shared, WasForcedOff = source.forceRenderingOff };
            // One material per submesh so every submesh draws with the veil, with both arrays
            // built once so a day/night swap only reassigns.
            part.Day = new Material[shared.subMeshCount]; part.Night = new Material[shared.subMeshCount];
            for (int sub = 0; sub < part.Day.Length; sub++) { part.Day[sub] = _day; part.Night[sub] = _night; }
            copyRenderer.sharedMaterials = _isNight ? part.Night : part.Day;
            copyRenderer.enabled = source.enabled && source.gameObject.activeInHierarchy && !part.WasForcedOff;
            // Ownership is registered before the source is hidden, so ReleasePart can find and
            // undo it.
            RendererOwners[source] = this; source.forceRenderingOff = true; _parts.Add(part); changed = true;
        }
        // Reuse the same compact afterimage source set until the copies change.
        if (!changed && _ghostSources != null) return;
        _ghostCopies.Clear();
        for (int i = 0; i < _parts.Count; i++) _ghostCopies.Add(_parts[i].Copy);
        _ghostSources = KnifeVeilGhost.Prepare(_ghostCopies, _day);
    }

    /// <summary>
    /// Same mesh selection rule as copying, so the comparison in RefreshMeshes matches what was
    /// copied.
    /// </summary>
    private static Mesh SourceMesh(Renderer source)
    {
        if (source is SkinnedMeshRenderer skin) return skin.sharedMesh;
        MeshFilter filter = source is MeshRenderer ? source.GetComponent<MeshFilter>() : null;
        return filter != null ? filter.sharedMesh : null;
    }

    /// <summary>
    /// Sets the animator to AlwaysAnimate because the sources are forced off and culling could stop
    /// posing the bones the copies share. Returns early once an animator is stored, so a second
    /// call does not record AlwaysAnimate as the original mode.
    /// </summary>
    private void KeepAnimating()
    {
        if (_animator != null) return;
        GameObject visual = _actor != null ? VisualRoot(_actor) : null;
        _animator = visual != null ? visual.GetComponentInChildren<Animator>() : null;
        if (_animator == null) return;
        _culling = _animator.cullingMode;
        _animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
    }

    /// <summary>
    /// The veil ends when the actor is destroyed or dead or the time runs out: 3 s at 60 fps lasts
    /// about 180 frames.
    /// </summary>
    private void LateUpdate()
    {
        if (_restored) return;
        _remaining -= Time.deltaTime;
        if (_actor == null || _actor.IsDead() || _remaining <= 0f)
        {
            Restore(); Destroy(this); return;
        }
        bool night = EnvMan.instance != null && EnvMan.IsNight();
        for (int i = 0; i < _parts.Count; i++)
        {
            BodyPart part = _parts[i];
            // A copy destroyed elsewhere is skipped, and a copy whose source is gone is hidden.
            if (part.Copy == null) continue;
            if (part.Source == null) { part.Copy.enabled = false; continue; }
            part.Copy.enabled = part.Source.enabled && part.Source.gameObject.activeInHierarchy && !part.WasForcedOff;
            part.Copy.transform.SetPositionAndRotation(part.Source.transform.position, part.Source.transform.rotation);
            part.Copy.transform.localScale = part.Source.transform.lossyScale;
            // Compares against the state from before this frame, so materials are reassigned only
            // on the frame lighting flips.
            if (night != _isNight) part.Copy.sharedMaterials = night ? part.Night : part.Day;
        }
        _isNight = night;
        LeaveGhost();
    }

    private void LeaveGhost()
    {
        Vector3 position = _actor.transform.position;
        // Moving 0.5 m gives 0.25 < 0.64 and no afterimage; moving 1 m gives 1 ≥ 0.64, and the
        // next one cannot come within 0.12 s.
        if (Time.time < _nextGhost || (position - _lastGhost).sqrMagnitude < GhostStep * GhostStep) return;
        _nextGhost = Time.time + GhostInterval; _lastGhost = position;
        // The set may be null when the actor has no copies; Spawn then does nothing.
        KnifeVeilGhost.Spawn(_ghostSources);
    }

    // Returning renderer state immediately prevents a stuck transparent body.
    private void RestoreParts()
    {
        // Dropping the set forces a fresh one the next time copies are built.
        _ghostSources = null;
        _ghostCopies.Clear();
        for (int i = 0; i < _parts.Count; i++) ReleasePart(_parts[i]);
        _parts.Clear();
    }

    private void ReleasePart(BodyPart part)
    {
        // ReferenceEquals lets a destroyed source still be removed from RendererOwners; its flag
        // is restored only while the object exists, and only by the owning veil.
        if (!ReferenceEquals(part.Source, null) && RendererOwners.TryGetValue(part.Source, out KnifeVeilBody owner) && owner == this)
        {
            if (part.Source != null) part.Source.forceRenderingOff = part.WasForcedOff;
            RendererOwners.Remove(part.Source);
        }
        // Destroy is deferred to the end of the frame, so disabling hides the copy right away.
        if (part.Copy != null) { part.Copy.enabled = false; Destroy(part.Copy.gameObject); }
    }

    private void Restore()
    {
        // Idempotent: ClearAll, Release, LateUpdate, OnDisable and OnDestroy may all reach it.
        if (_restored) return;
        _restored = true; Active.Remove(this);
        // The Current entry is removed only while it still points here, so a newer veil for the
        // same actor stays registered.
        if (!ReferenceEquals(_actor, null) && Current.TryGetValue(_actor, out KnifeVeilBody owner) && owner == this) Current.Remove(_actor);
        if (_animator != null) { _animator.cullingMode = _culling; _animator = null; }
        RestoreParts();
    }

    /// <summary>
    /// Disabling ends the veil for good; enabling the component again does not bring the copies
    /// back.
    /// </summary>
    private void OnDisable() { Restore(); }
    private void OnDestroy() { Restore(); }
}

// Afterimages deliberately omit animation/cloth. Each snapshot bakes its skinned source once, reuses
// a fixed pool, and returns to the pool in 0.7s.
internal sealed class KnifeVeilGhost : MonoBehaviour
{
    internal const float FadeSeconds = .7f;
    /// <summary>
    /// At most twelve afterimages play at once; a Spawn with every entry live is dropped.
    /// </summary>
    private const int MaxActive = 12;
    /// <summary>
    /// A copy renderer, its skinned form if any, and the mesh it showed when the set was prepared.
    /// </summary>
    internal sealed class SourcePart { internal Renderer Renderer; internal SkinnedMeshRenderer Skin; internal Mesh Mesh; }
    internal sealed class SourceSet
    {
        internal readonly SourcePart[] Parts;
        internal readonly Material Material;
        internal SourceSet(SourcePart[] parts, Material material) { Parts = parts; Material = material; }
    }
    /// <summary>
    /// One child object drawing a single afterimage piece; Baked is a reusable bake target,
    /// ReservedVertices the largest vertex count baked in advance, and Materials caches arrays by
    /// submesh count.
    /// </summary>
    private sealed class Part
    {
        internal GameObject Object;
        internal MeshFilter Filter;
        internal MeshRenderer Renderer;
        internal Mesh Baked;
        internal int ReservedVertices;
        internal readonly Dictionary<int, Material[]> Materials = new();
    }
    private readonly List<Part> _parts = new(24);
    private Material _material;
    private Material _sourceMaterial;
    private Color _color;
    private float _age;
    /// <summary>
    /// Number of parts the last snapshot enabled, which OnDisable turns back off.
    /// </summary>
    private int _visible;
    /// <summary>
    /// True while fading; Spawn passes over live entries.
    /// </summary>
    private bool _live;
    private bool _hasAlpha;
    private static readonly int AlphaId = Shader.PropertyToID("_Alpha");
    private static readonly List<KnifeVeilGhost> Pool = new(MaxActive);

    internal static SourceSet Prepare(IList<Renderer> copies, Material material)
    {
        // Null entries among the copies stay null in Parts and are skipped later.
        if (material == null || copies == null || copies.Count == 0) return null;
        SourcePart[] parts = new SourcePart[copies.Count];
        for (int i = 0; i < copies.Count; i++)
        {
            Renderer source = copies[i]; if (source == null) continue;
            SourcePart part = new() { Renderer = source, Skin = source as SkinnedMeshRenderer };
            MeshFilter filter = part.Skin == null ? source.GetComponent<MeshFilter>() : null;
            part.Mesh = part.Skin != null ? part.Skin.sharedMesh : filter != null ? filter.sharedMesh : null;
            parts[i] = part;
        }
        SourceSet set = new(parts, material);
        // Prunes destroyed entries, then tops the pool up to twelve inactive objects.
        for (int i = Pool.Count - 1; i >= 0; i--) if (Pool[i] == null) Pool.RemoveAt(i);
        for (int i = Pool.Count; i < MaxActive; i++)
        {
            GameObject obj = new("MT_PhantomVeilGhost");
            KnifeVeilGhost snapshot = obj.AddComponent<KnifeVeilGhost>();
            // Added while active, so OnDestroy frees the copies of a snapshot that never plays.
            obj.SetActive(false);
            // Each snapshot fades its own material copy, leaving the shared veil material
            // unchanged.
            snapshot._material = new Material(material) { hideFlags = HideFlags.DontSave };
            snapshot._sourceMaterial = material;
            snapshot._color = material.HasProperty("_Color") ? material.color : Color.white;
            snapshot._hasAlpha = material.HasProperty(AlphaId);
            Pool.Add(snapshot);
        }
        // Every entry, live or idle, is sized for the new set.
        for (int i = 0; i < Pool.Count; i++) Pool[i].Reserve(set);
        return set;
    }

    private void Reserve(SourceSet sources)
    {
        // Child parts only grow to the largest set seen; extra parts simply stay disabled.
        for (int i = _parts.Count; i < sources.Parts.Length; i++)
        {
            GameObject obj = new("part"); obj.transform.SetParent(transform, false);
            MeshFilter filter = obj.AddComponent<MeshFilter>(); MeshRenderer renderer = obj.AddComponent<MeshRenderer>();
            renderer.shadowCastingMode = ShadowCastingMode.Off; renderer.receiveShadows = false; renderer.enabled = false;
            _parts.Add(new Part { Object = obj, Filter = filter, Renderer = renderer, Baked = new Mesh() });
        }
        for (int i = 0; i < sources.Parts.Length; i++)
        {
            SourcePart source = sources.Parts[i]; if (source == null || source.Mesh == null) continue;
            Part part = _parts[i]; int size = source.Mesh.subMeshCount;
            if (!part.Materials.ContainsKey(size))
            {
                Material[] materials = new Material[size];
                for (int sub = 0; sub < materials.Length; sub++) materials[sub] = _material;
                part.Materials[size] = materials;
            }
            // Reserve just enough baked-vertex capacity that the first real afterimage does not grow
            // the buffer.
            if (!_live && source.Skin != null && source.Mesh.vertexCount > part.ReservedVertices)
            {
                // Skipped while live because this entry's Baked mesh is on screen, and baking into
                // it now would change the visible afterimage.
                source.Skin.BakeMesh(part.Baked);
                part.ReservedVertices = source.Mesh.vertexCount;
            }
        }
    }

    /// <summary>
    /// The list forms call Prepare and rebuild a set on every call; the set form reuses one.
    /// </summary>
    internal static void Spawn(IList<Renderer> copies, Material material) { Spawn(copies, material, Vector3.zero); }
    internal static void Spawn(IList<Renderer> copies, Material material, Vector3 offset) { Spawn(Prepare(copies, material), offset); }
    internal static void Spawn(SourceSet sources) { Spawn(sources, Vector3.zero); }

    private static void Spawn(SourceSet sources, Vector3 offset)
    {
        if (sources == null) return;
        for (int i = 0; i < Pool.Count; i++)
        {
            KnifeVeilGhost snapshot = Pool[i];
            if (snapshot == null || snapshot._live) continue;
            // Uses the first idle entry only.
            snapshot.Snapshot(sources, offset); return;
        }
    }

    private void Snapshot(SourceSet sources, Vector3 offset)
    {
        // Switches the material copy to another source material only when the set's material
        // differs from the last one used.
        if (_sourceMaterial != sources.Material)
        {
            _sourceMaterial = sources.Material; _material.shader = _sourceMaterial.shader;
            _material.CopyPropertiesFromMaterial(_sourceMaterial);
            _color = _sourceMaterial.HasProperty("_Color") ? _sourceMaterial.color : Color.white;
            _hasAlpha = _sourceMaterial.HasProperty(AlphaId);
        }
        _visible = sources.Parts.Length;
        bool live = false;
        for (int i = 0; i < sources.Parts.Length; i++)
        {
            SourcePart source = sources.Parts[i];
            // Hidden copies, for example of disabled sources, leave no afterimage piece.
            if (source == null || source.Renderer == null || !source.Renderer.enabled || source.Mesh == null) continue;
            Part part = _parts[i];
            Mesh mesh = source.Mesh;
            if (source.Skin != null)
            {
                source.Skin.BakeMesh(part.Baked); mesh = part.Baked;
            }
            // A baked mesh whose submesh count has no cached array is skipped rather than drawn
            // with mismatched materials.
            if (!part.Materials.TryGetValue(mesh.subMeshCount, out Material[] materials)) continue;
            part.Filter.sharedMesh = mesh; part.Object.layer = source.Renderer.gameObject.layer;
            part.Object.transform.SetPositionAndRotation(source.Renderer.transform.position + offset, source.Renderer.transform.rotation);
            part.Object.transform.localScale = source.Skin != null ? Vector3.one : source.Renderer.transform.lossyScale;
            part.Renderer.sharedMaterials = materials; part.Renderer.enabled = true; live = true;
        }
        // With nothing drawable the entry stays idle in the pool.
        if (!live) { _visible = 0; return; }
        _age = 0f; _live = true; ApplyFade(1f); gameObject.SetActive(true);
    }

    private void ApplyFade(float fade)
    {
        // Uses the _Alpha property when present; otherwise it scales the copied colour's alpha, so
        // a fade of 0.5 on alpha 0.15 gives 0.075.
        if (_hasAlpha) _material.SetFloat(AlphaId, fade);
        else { Color color = _color; color.a *= fade; _material.color = color; }
    }

    private void Update()
    {
        _age += Time.deltaTime;
        if (_age >= FadeSeconds) { gameObject.SetActive(false); return; }
        // At 0.35 s the fade is 1 − 0.35/0.7 = 0.5; at 0.7 s the object deactivates, and OnDisable
        // returns it to the pool.
        ApplyFade(1f - _age / FadeSeconds);
    }

    private void OnDisable()
    {
        _live = false;
        // Turns off only the parts that the last snapshot could have enabled, then marks the entry
        // idle.
        for (int i = 0; i < _visible; i++) _parts[i].Renderer.enabled = false;
        _visible = 0;
    }

    internal static void ClearPool()
    {
        // Deactivating first hides the parts at once, since Destroy is deferred.
        for (int i = 0; i < Pool.Count; i++) if (Pool[i] != null) { Pool[i].gameObject.SetActive(false); Destroy(Pool[i].gameObject); }
        Pool.Clear();
    }

    private void OnDestroy()
    {
        // Frees this entry's material copy and baked meshes; its child objects are destroyed along
        // with it.
        Pool.Remove(this);
        if (_material != null) Destroy(_material);
        for (int i = 0; i < _parts.Count; i++) if (_parts[i].Baked != null) Destroy(_parts[i].Baked);
        _parts.Clear();
    }
}
