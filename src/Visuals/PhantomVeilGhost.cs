/*
 * Keeps a static pool of up to MaxActive hidden objects, each of which can show a translucent copy
 * of a set of renderers and fade it out. Prepare turns renderers into a SourceSet, drops destroyed
 * pool entries, tops the pool up, and has every ghost reserve one child part per source index plus
 * material arrays per submesh count. Spawn passes that set to the first ghost that is not live,
 * which bakes skinned meshes, copies transforms and enables its parts. Update then lowers the
 * alpha until the ghost deactivates itself, and OnDisable hides the parts and frees the slot. Each
 * ghost owns its material copy and baked meshes and destroys them in OnDestroy.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace PRIRONOR.Visuals
{
  // Pooled translucent copies of a player model, faded out over FadeSeconds.
  internal sealed class PhantomVeilGhost : MonoBehaviour
  {
    /// <summary>
    /// Holds the renderers captured by Prepare and the material that every ghost copies; Parts
    /// keeps the renderers' indices, so a null renderer leaves a null slot.
    /// </summary>
    internal sealed class SourceSet
    {
      internal readonly SourcePart[] Parts;

      internal readonly Material Material;

      internal SourceSet(SourcePart[] parts, Material material)
      {
        Parts = parts;
        Material = material;
      }
    }

    internal sealed class SourcePart
    {
      internal Renderer Renderer;

      internal SkinnedMeshRenderer Skin;

      /// <summary>
      /// This is the skinned renderer's shared mesh, or the mesh of the MeshFilter next to a plain
      /// renderer; a part whose mesh is null is never drawn.
      /// </summary>
      internal Mesh Mesh;
    }

    // Collect the meshes of the given renderers and make sure the pool can show them.
    internal static SourceSet Prepare(IList<Renderer> copies, Material material)
    {
      if (material == null || copies == null || copies.Count == 0)
        return null;
      // Index i here matches index i of copies and of every ghost's _parts list, so Snapshot can
      // pair them directly.
      SourcePart[] parts = new SourcePart[copies.Count];
      for (int i = 0; i < copies.Count; ++i)
      {
        Renderer renderer = copies[i];
        if (renderer == null)
          continue;
        SourcePart part = new SourcePart();
        part.Renderer = renderer;
        part.Skin = renderer as SkinnedMeshRenderer;
        MeshFilter filter = part.Skin == null ? renderer.GetComponent<MeshFilter>() : null;
        part.Mesh = part.Skin != null ? part.Skin.sharedMesh : filter != null ? filter.sharedMesh : null;
        parts[i] = part;
      }
      SourceSet sources = new SourceSet(parts, material);
      // Drop pool entries whose objects Unity has already destroyed.
      for (int i = Pool.Count - 1; i >= 0; --i)
      {
        if (Pool[i] == null)
          Pool.RemoveAt(i);
      }
      // Fill the pool up to MaxActive; a no-op once it is full.
      for (int i = Pool.Count; i < MaxActive; ++i)
      {
        GameObject go = new GameObject("MT_PhantomVeilGhost");
        PhantomVeilGhost ghost = go.AddComponent<PhantomVeilGhost>();
        // Added while active: Unity runs OnDestroy only for a component that has been awake, so a
        // ghost that never plays still frees its copies.
        go.SetActive(false);
        // Each ghost fades its own copy, so changing its alpha never touches the source material
        // or another ghost.
        ghost._material = new Material(material);
        ghost._material.hideFlags = HideFlags.HideAndDontSave;
        ghost._sourceMaterial = material;
        ghost._color = material.HasProperty("_Color") ? material.color : Color.white;
        ghost._hasAlpha = material.HasProperty(AlphaId);
        Pool.Add(ghost);
      }
      for (int i = 0; i < Pool.Count; ++i)
        Pool[i].Reserve(sources);
      return sources;
    }

    private void Reserve(SourceSet sources)
    {
      // The child list grows to the largest set seen; children are reused and never removed here.
      for (int i = _parts.Count; i < sources.Parts.Length; ++i)
      {
        GameObject part = new GameObject("part");
        part.transform.SetParent(transform, false);
        MeshFilter filter = part.AddComponent<MeshFilter>();
        MeshRenderer renderer = part.AddComponent<MeshRenderer>();
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        renderer.enabled = false;
        _parts.Add(new Part { Object = part, Filter = filter, Renderer = renderer, Baked = new Mesh() });
      }
      for (int i = 0; i < sources.Parts.Length; ++i)
      {
        SourcePart sourcePart = sources.Parts[i];
        if (sourcePart == null || sourcePart.Mesh == null)
          continue;
        Part part = _parts[i];
        int count = sourcePart.Mesh.subMeshCount;
        // There is one array per submesh count, and every slot holds the ghost's faded material,
        // so Snapshot assigns it without allocating.
        if (!part.Materials.ContainsKey(count))
        {
          Material[] materials = new Material[count];
          for (int m = 0; m < materials.Length; ++m)
            materials[m] = _material;
          part.Materials[count] = materials;
        }
        // A skinned mesh is baked once ahead so Baked already holds this many vertices; this is
        // skipped while the ghost is live, since Baked is being shown.
        if (!_live && sourcePart.Skin != null && sourcePart.Mesh.vertexCount > part.ReservedVertices)
        {
          sourcePart.Skin.BakeMesh(part.Baked);
          part.ReservedVertices = sourcePart.Mesh.vertexCount;
        }
      }
    }

    // Snapshot the enabled parts of the source renderers; a part with no mesh is skipped.
    internal static void Spawn(IList<Renderer> copies, Material material)
    {
      Spawn(copies, material, Vector3.zero);
    }

    internal static void Spawn(IList<Renderer> copies, Material material, Vector3 offset)
    {
      Spawn(Prepare(copies, material), offset);
    }

    internal static void Spawn(SourceSet sources)
    {
      Spawn(sources, Vector3.zero);
    }

    private static void Spawn(SourceSet sources, Vector3 offset)
    {
      if (sources == null)
        return;
      for (int p = 0; p < Pool.Count; ++p)
      {
        PhantomVeilGhost ghost = Pool[p];
        // The first idle slot wins; a null entry is passed over.
        if (ghost == null || ghost._live)
          continue;
        ghost.Snapshot(sources, offset);
        return;
      }
      // Every slot is playing: the effect is dropped.
    }

    private void Snapshot(SourceSet sources, Vector3 offset)
    {
      // The private copy is re-pointed to the set's shader and properties only when its material
      // differs by reference.
      if (_sourceMaterial != sources.Material)
      {
        _sourceMaterial = sources.Material;
        _material.shader = _sourceMaterial.shader;
        _material.CopyPropertiesFromMaterial(_sourceMaterial);
        _color = _sourceMaterial.HasProperty("_Color") ? _sourceMaterial.color : Color.white;
        _hasAlpha = _sourceMaterial.HasProperty(AlphaId);
      }
      // Set to the full length so OnDisable hides every index that may have been enabled.
      _visible = sources.Parts.Length;
      bool snapshotted = false;
      for (int i = 0; i < sources.Parts.Length; ++i)
      {
        SourcePart sourcePart = sources.Parts[i];
        if (sourcePart == null || sourcePart.Renderer == null || !sourcePart.Renderer.enabled || sourcePart.Mesh == null)
          continue;
        Part part = _parts[i];
        Mesh mesh = sourcePart.Mesh;
        if (sourcePart.Skin != null)
        {
          sourcePart.Skin.BakeMesh(part.Baked);
          mesh = part.Baked;
        }
        Material[] materials;
        // A mesh whose submesh count has no prepared array is skipped rather than drawn.
        if (part.Materials.TryGetValue(mesh.subMeshCount, out materials))
        {
          part.Filter.sharedMesh = mesh;
          part.Object.layer = sourcePart.Renderer.gameObject.layer;
          part.Object.transform.SetPositionAndRotation(sourcePart.Renderer.transform.position + offset, sourcePart.Renderer.transform.rotation);
          // A world mesh already contains its body scale.
          part.Object.transform.localScale = sourcePart.Skin != null ? Vector3.one : sourcePart.Renderer.transform.lossyScale;
          part.Renderer.sharedMaterials = materials;
          part.Renderer.enabled = true;
          snapshotted = true;
        }
      }
      // Nothing was drawable, so the slot stays idle and inactive.
      if (!snapshotted)
      {
        _visible = 0;
        return;
      }
      _age = 0f;
      _live = true;
      ApplyFade(1f);
      // Fade is set to full before activation, which starts Update.
      gameObject.SetActive(true);
    }

    private void ApplyFade(float fade)
    {
      if (_hasAlpha)
        _material.SetFloat(AlphaId, fade);
      else
      {
        // Without _Alpha the captured base colour is scaled: an alpha of 0.8 at fade 0.5 becomes
        // 0.4.
        Color color = _color;
        color.a *= fade;
        _material.color = color;
      }
    }

    private void Update()
    {
      _age += Time.deltaTime;
      // With FadeSeconds 0.7, an _age of 0.35 gives a fade of 1 - 0.5 = 0.5; at 0.7 deactivation
      // runs OnDisable, which returns the slot.
      if (_age >= FadeSeconds)
        gameObject.SetActive(false);
      else
        ApplyFade(1f - _age / FadeSeconds);
    }

    // Hide the snapshot parts when the ghost leaves play.
    private void OnDisable()
    {
      _live = false;
      for (int i = 0; i < _visible; ++i)
        _parts[i].Renderer.enabled = false;
      _visible = 0;
    }

    // Destroy the pool objects and drop the references to them.
    internal static void ClearPool()
    {
      for (int i = 0; i < Pool.Count; ++i)
      {
        if (Pool[i] != null)
        {
          // Deactivating runs OnDisable at once, while Destroy only takes effect at the end of the
          // frame.
          Pool[i].gameObject.SetActive(false);
          Destroy(Pool[i].gameObject);
        }
      }
      Pool.Clear();
    }

    private void OnDestroy()
    {
      // Removes the entry even when a ghost is destroyed outside ClearPool.
      Pool.Remove(this);
      if (_material != null)
        Destroy(_material);
      for (int i = 0; i < _parts.Count; ++i)
      {
        // Only baked meshes are owned here; source shared meshes are left alone.
        if (_parts[i].Baked != null)
          Destroy(_parts[i].Baked);
      }
      _parts.Clear();
    }

    internal const float FadeSeconds = 0.7f;

    private const int MaxActive = 12;

    /// <summary>
    /// Property ID looked up once and used by Prepare, Snapshot and ApplyFade.
    /// </summary>
    private static readonly int AlphaId = Shader.PropertyToID("_Alpha");

    /// <summary>
    /// Shared by every ghost: Prepare prunes and refills it, and OnDestroy and ClearPool remove
    /// entries.
    /// </summary>
    private static readonly List<PhantomVeilGhost> Pool = new List<PhantomVeilGhost>(MaxActive);

    /// <summary>
    /// Child parts by source index; the list only grows until OnDestroy.
    /// </summary>
    private readonly List<Part> _parts = new List<Part>(24);

    private Material _material;
    /// <summary>
    /// The material the private copy was last taken from.
    /// </summary>
    private Material _sourceMaterial;

    /// <summary>
    /// Base colour of the source, faded when the material has no _Alpha.
    /// </summary>
    private Color _color;

    private float _age;

    /// <summary>
    /// Number of leading parts OnDisable must hide.
    /// </summary>
    private int _visible;

    /// <summary>
    /// True from a successful Snapshot until OnDisable; a live ghost is neither picked by Spawn nor
    /// rebaked by Reserve.
    /// </summary>
    private bool _live;
    private bool _hasAlpha;

    private sealed class Part
    {
      internal GameObject Object;
      internal MeshFilter Filter;
      internal MeshRenderer Renderer;
      internal Mesh Baked;
      /// <summary>
      /// Largest vertex count baked ahead into Baked by Reserve.
      /// </summary>
      internal int ReservedVertices;
      internal readonly Dictionary<int, Material[]> Materials = new Dictionary<int, Material[]>();
    }
  }
}
