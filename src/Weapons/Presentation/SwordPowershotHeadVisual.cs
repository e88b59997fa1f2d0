/*
 * Draws the Powershot spirit eagle as a flat embedded mesh. Preload loads the mesh, the palette
 * texture and one material into static fields shared by every instance, and no head can appear
 * before it runs. Each instance then positions, orients, scales and tints its own object in Show.
 * ReleaseMaterial discards the shared resources.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace PRIRONOR.Weapons.Presentation {
  // Owned embedded two-dimensional two-tail spirit eagle for Powershot.
  internal sealed class SwordPowershotHeadVisual : IDisposable {
    private static Mesh _mesh;
    private static Material _material;
    private readonly GameObject _root;
    private readonly MeshRenderer _renderer;
    private readonly MeshFilter _filter;

    internal static void Preload() {
      if (_material != null || Jotunn.Managers.GUIManager.IsHeadless()) return;
      Assembly assembly = typeof(SwordPowershotHeadVisual).Assembly;
      _mesh = Sword.SwordEmbeddedModel.LoadGeometry(assembly, "powershot_eagle");
      // A missing mesh or shader throws. Initialize calls Preload before it creates the pool root,
      // so no pool is built and a later call retries. A missing texture only falls back to white.
      if (_mesh == null) throw new InvalidOperationException(
        "Missing embedded Powershot eagle mesh.");
      Shader shader = SwordVisualResources.FindShader("Sprites/Default");
      if (shader == null) throw new InvalidOperationException(
        "Powershot requires Sprites/Default after vanilla assets load.");
      _material = SwordVisualResources.Counted(new Material(shader));
      Texture2D texture = Sword.SwordEmbeddedModel.LoadTextureDirect(
        assembly, "powershot_eagle_palette.png");
      _material.SetTexture("_MainTex", texture != null ? texture
                                       : Texture2D.whiteTexture);
      // 3000 is Unity's Transparent queue, so the eagle draws after opaque geometry.
      _material.renderQueue = 3000;
    }

    private readonly MaterialPropertyBlock _tint = new MaterialPropertyBlock();

    internal SwordPowershotHeadVisual(Transform parent) {
      _root = new GameObject("MT_PowershotSpiritEagle");
      _root.transform.SetParent(parent, false);
      _filter = _root.AddComponent<MeshFilter>();
      _filter.sharedMesh = _mesh;
      _renderer = _root.AddComponent<MeshRenderer>();
      _renderer.sharedMaterial = _material;
      _renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
      _renderer.receiveShadows = false;
      Hide();
    }

    internal void Show(Vector3 tip, Vector3 direction, float size, float alpha) {
      if (_mesh == null || _material == null) return;
      // Instances built before Preload, or before a reload after ReleaseMaterial, hold stale
      // references, so Show reassigns them.
      if (_filter.sharedMesh != _mesh) _filter.sharedMesh = _mesh;
      if (_renderer.sharedMaterial != _material) _renderer.sharedMaterial = _material;
      if (!_root.activeSelf) _root.SetActive(true);
      _root.transform.position = tip;
      // LookRotation needs an up vector that is not parallel to the direction, so near-vertical
      // flights use world forward.
      Vector3 up = Mathf.Abs(direction.y) > 0.95f ? Vector3.forward : Vector3.up;
      _root.transform.rotation = Quaternion.LookRotation(direction, up);
      _root.transform.localScale = Vector3.one * size;
      // Alpha is scaled by 0.76 and set per renderer through a property block, so every eagle
      // shares one material. For example, alpha 1 becomes 0.76.
      _tint.SetColor(SwordVisualResources.ColorId,
        new Color(1f, 1f, 1f, alpha * 0.76f));
      _renderer.SetPropertyBlock(_tint);
    }

    internal void Hide() => _root.SetActive(false);
    public void Dispose() { if (_root != null) UnityEngine.Object.Destroy(_root); }
    internal static void ReleaseMaterial() {
      if (_material != null) UnityEngine.Object.Destroy(_material);
      _material = null;
      _mesh = null;
    }
  }
}
