/*
 * Spawns a brief ground burst of pyramid-shaped spikes around a point. In ice mode, 18 tall
 * crystals stand in an even ring; otherwise, 9 low shards are scattered. Build creates a
 * per-instance mesh with each spike snapped to the ground. Paint then grows it upward over 0.22 s
 * and sets the alpha from SwordSilhouetteRules. Update removes it at 1.72 s, with a 1.9 s Destroy
 * as backup. A static count limits live bursts to 12.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace PRIRONOR.Weapons.Presentation;

internal sealed class SwordGroundBurstVisual : MonoBehaviour
{
  private static readonly int Tint = Shader.PropertyToID("_TintColor");
  private static readonly int ColorId = Shader.PropertyToID("_Color");
  private static int _active;
  private Mesh? _mesh;
  private MeshRenderer? _renderer;
  private MaterialPropertyBlock? _properties;
  private float _age;
  private bool _ice;

  internal static void Show(Vector3 center, float radius, bool ice)
  {
    // Skipped on headless servers and once 12 bursts are alive.
    if (!SwordPresentationConfig.SlashEffects || Jotunn.Managers.GUIManager.IsHeadless() || _active >= 12)
      return;
    GameObject g = new GameObject(ice ? "MT_FrostCrown" : "MT_SwampImpact")
    {
      transform = { position = center }
    };
    SwordGroundBurstVisual s = g.AddComponent<SwordGroundBurstVisual>();
    ++_active;
    s._ice = ice;
    s.Build(center, radius);
    s.Paint();
    Destroy(g, 1.9f);
  }

  private void Build(Vector3 center, float radius)
  {
    // Each piece is five vertices (four base corners plus an apex) and 18 indices: four side faces
    // and two base triangles.
    int count = _ice ? 18 : 9;
    Vector3[] vertices = new Vector3[count * 5];
    Color[] colors = new Color[vertices.Length];
    int[] triangles = new int[count * 18];
    Color low = _ice ? new Color(0.12f, 0.48f, 0.78f) : new Color(0.2f, 0.16f, 0.08f);
    Color high = _ice ? new Color(0.68f, 0.94f, 1f) : new Color(0.38f, 0.48f, 0.12f);
    for (int piece = 0; piece < count; ++piece)
    {
      float angle = _ice ? piece * Mathf.PI * 2f / count : piece * 2.399963f;
      Vector3 outward = new Vector3(Mathf.Cos(angle), 0.0f, Mathf.Sin(angle));
      Vector3 tangent = new Vector3(-outward.z, 0f, outward.x);
      // Ice pieces cycle through 0.82, 0.88 and 0.94 of the radius. Swamp pieces use a wrapped
      // 0.618 step; piece 1 sits at radius·(0.15+0.65·0.618) ≈ 0.55·radius.
      float distance = _ice ? radius * (0.82f + 0.12f * (piece % 3) / 2f) : radius * (0.15f + 0.65f * Mathf.Repeat(piece * 0.618f, 1f));
      Vector3 p = center + outward * distance;
      // Drops each spike onto the surface below from 2 units up, searching 6 down. On a miss it
      // stays at the center's height.
      if (Physics.Raycast(p + Vector3.up * 2f, Vector3.down, out RaycastHit hitInfo, 6f, SwordVisualResources.Obstacles, QueryTriggerInteraction.Ignore))
        p = hitInfo.point;
      // Vertices are local to the object, which was placed at the center.
      Vector3 local = p - center;
      // For ice with radius 4, the base is 0.48, clamped to 0.25–0.7.
      float baseSize = _ice ? Mathf.Clamp(radius * 0.12f, 0.25f, 0.7f) : 0.25f;
      // Ice heights cycle 1.25, 1.6 and 1.95; swamp heights cycle 0.3, 0.5 and 0.7.
      float height = _ice ? 1.25f + 0.7f * (piece % 3) / 2f : 0.3f + 0.4f * (piece % 3) / 2f;
      int vertex = piece * 5;
      int triangle = piece * 18;
      vertices[vertex] = local - tangent * baseSize - outward * baseSize * 0.5f;
      vertices[vertex + 1] = local + tangent * baseSize - outward * baseSize * 0.5f;
      vertices[vertex + 2] = local + tangent * baseSize + outward * baseSize * 0.5f;
      vertices[vertex + 3] = local - tangent * baseSize + outward * baseSize * 0.5f;
      vertices[vertex + 4] = local + Vector3.up * height + outward * (_ice ? 0.3f : 0.45f);
      colors[vertex] = low;
      colors[vertex + 1] = high;
      colors[vertex + 2] = low;
      colors[vertex + 3] = high;
      colors[vertex + 4] = _ice ? new Color(0.95f, 1f, 1f) : high;
      triangles[triangle] = vertex;
      triangles[triangle + 1] = vertex + 4;
      triangles[triangle + 2] = vertex + 1;
      triangles[triangle + 3] = vertex + 1;
      triangles[triangle + 4] = vertex + 4;
      triangles[triangle + 5] = vertex + 2;
      triangles[triangle + 6] = vertex + 2;
      triangles[triangle + 7] = vertex + 4;
      triangles[triangle + 8] = vertex + 3;
      triangles[triangle + 9] = vertex + 3;
      triangles[triangle + 10] = vertex + 4;
      triangles[triangle + 11] = vertex;
      triangles[triangle + 12] = vertex;
      triangles[triangle + 13] = vertex + 1;
      triangles[triangle + 14] = vertex + 2;
      triangles[triangle + 15] = vertex;
      triangles[triangle + 16] = vertex + 2;
      triangles[triangle + 17] = vertex + 3;
    }
    _mesh = new Mesh
    {
      name = _ice ? "MT_IceCrystalCrown" : "MT_BrokenSwampGround"
    };
    _mesh.vertices = vertices;
    _mesh.triangles = triangles;
    _mesh.colors = colors;
    _mesh.RecalculateNormals();
    _mesh.RecalculateBounds();
    gameObject.AddComponent<MeshFilter>().sharedMesh = _mesh;
    _renderer = gameObject.AddComponent<MeshRenderer>();
    _renderer.sharedMaterial = SwordVisualResources.Water;
    _renderer.shadowCastingMode = ShadowCastingMode.Off;
    _renderer.receiveShadows = false;
    _properties = new MaterialPropertyBlock();
  }

  /// <summary>
  /// Depends on Build having created _renderer and _properties.
  /// </summary>
  private void Paint()
  {
    float grow = Mathf.Clamp01(_age / 0.22f);
    // Ease-out vertical growth: at age 0.11, grow is 0.5 and the height is 0.75. The 0.01 floor
    // keeps the scale from being zero.
    transform.localScale = new Vector3(1f, Mathf.Max(0.01f, 1f - (1f - grow) * (1f - grow)), 1f);
    // Alpha is sampled on a clock that starts after the 0.22 s growth.
    float alpha = SwordSilhouetteRules.Alpha(_age - 0.22f);
    _properties!.SetColor(Tint, new Color(0.5f, 0.5f, 0.5f, alpha * 0.5f));
    _properties.SetColor(ColorId, new Color(1f, 1f, 1f, alpha));
    _renderer!.SetPropertyBlock(_properties);
  }

  private void Update()
  {
    _age += Time.deltaTime;
    // Also removes live bursts if slash effects are switched off.
    if (!SwordPresentationConfig.SlashEffects || _age >= 1.72f)
      Destroy(gameObject);
    else
      Paint();
  }

  /// <summary>
  /// Frees the slot counted in Show, and destroys the mesh made in Build, which is owned by this
  /// instance alone.
  /// </summary>
  private void OnDestroy()
  {
    --_active;
    if (_mesh != null)
      Destroy(_mesh);
  }
}
