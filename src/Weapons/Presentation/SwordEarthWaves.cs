/*
 * Spawns earth spikes that rise out of the ground, hold, then sink, and elemental shards that fly
 * while scaling in and out. The spike class keeps static, shared resources: a rock material taken
 * from vanilla rock prefabs, a cracked overlay cloned from a scorch template, and one pyramid
 * mesh. Each spike moves itself in Update. Spikes using the cracked material also write a cooling
 * heat value through their own property block. Each shard owns a mesh that is destroyed with it.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace PRIRONOR.Weapons.Presentation;

// Pillars built from vanilla rock materials, overlaid with the cracked-stone
// shader when it is available (red-orange heat, or green when verdant).
internal sealed class SwordEarthSpikeVisual : MonoBehaviour
{
  /// <summary>
  /// _searched records that a prefab search has run, so a failed search is not repeated.
  /// </summary>
  private static Material _rock; private static bool _searched;
  private static Mesh _mesh;
  // Cracked-stone overlay material: one mutated instance of the cached
  // scorch template with the rock texture substituted and tuned for
  // red-orange magma — made on demand, shared by every spike.
  private static Material _cracked; private static bool _crackedTried;
  /// <summary>
  /// _heat is set only for cracked spikes, and Update uses it as that flag.
  /// </summary>
  private MaterialPropertyBlock _heat; private MeshRenderer _renderer;
  private float _age, _lifetime, _length, _ground;
  /// <summary>
  /// Prefabs are tried in order, and the first renderer with a textured material wins.
  /// </summary>
  private static readonly string[] RockPrefabs = { "Rock_3", "Rock_4", "rock1_mountain", "rock2_heath", "Rock_7", "rock4_coast" };
  private static readonly int HeatId = Shader.PropertyToID("_Heat");
  /// <summary>
  /// Rise is the climb time and Sink the final descent time, both in seconds.
  /// </summary>
  private const float Rise = .15f, Sink = .55f;

  internal static void Create(Vector3 point, float width, float length, float lifetime, float tilt, bool cracked = true, bool verdant = false)
  {
    // A cracked spike falls back to plain rock when the overlay cannot be built; with neither
    // material, no spike appears.
    var material = cracked ? CrackedMaterial() ?? RockMaterial() : RockMaterial();
    if (material == null) return;
    // The spike starts fully buried, with its apex at ground level, because the mesh apex is at
    // local y 1 scaled by length.
    float ground = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(point) : point.y;
    var go = new GameObject("MT_EarthSpike")
    {
      transform =
      {
        position = new(point.x, ground - length, point.z),
        rotation = Quaternion.Euler(
          Random.Range(-tilt, tilt),
          Random.value * 360,
          Random.Range(-tilt, tilt)),
        localScale = new(width, length, width),
      },
    };
    go.AddComponent<MeshFilter>().sharedMesh = SharedMesh();
    var renderer = go.AddComponent<MeshRenderer>();
    renderer.sharedMaterial = material;
    renderer.shadowCastingMode = ShadowCastingMode.On;
    var visual = go.AddComponent<SwordEarthSpikeVisual>();
    // A lifetime of at least .85 s leaves room for the .15 s rise and the .55 s sink.
    visual._lifetime = Mathf.Max(.85f, lifetime);
    visual._length = length; visual._ground = ground;
    // Verdant spikes only override the hot and cool colours in their own block, so the shared
    // material stays unchanged.
    if (material == _cracked && _cracked != null)
    {
      visual._heat = new(); visual._renderer = renderer;
      if (verdant)
      {
        visual._heat.SetColor("_HotColor", new(.45f, 1, .2f));
        visual._heat.SetColor("_CoolColor", new(.06f, .23f, .02f));
      }
      visual.Heat();
    }
  }

  private static Material CrackedMaterial()
  {
    if (_crackedTried) return _cracked;
    var rock = RockMaterial(); var template = ClubScorch.Template("MT_CrackedStone");
    // Failure is cached only when the template is missing after the scene exists. A missing rock
    // material, or a call made before the scene loads, is retried on the next call.
    if (template == null || rock == null) { _crackedTried = template == null && ZNetScene.instance != null; return null; }
    _crackedTried = true;
    _cracked = SwordVisualResources.Counted(new(template) { hideFlags = HideFlags.DontUnloadUnusedAsset });
    _cracked.SetTexture("_MainTex", rock.mainTexture); _cracked.SetFloat("_CrackScale", 1.65f);
    _cracked.SetFloat("_CrackWidth", .055f); _cracked.SetFloat("_Glow", 6.8f);
    _cracked.SetColor("_HotColor", new(1, .62f, .12f)); _cracked.SetColor("_CoolColor", new(.55f, .1f, .02f));
    return _cracked;
  }

  private static Material RockMaterial()
  {
    // Without a scene, null is returned without setting _searched, so a later call searches again.
    if (_rock != null || _searched) return _rock;
    if (ZNetScene.instance == null) return null;
    _searched = true;
    for (int i = 0; i < RockPrefabs.Length && _rock == null; i++)
    {
      var prefab = ZNetScene.instance.GetPrefab(RockPrefabs[i]);
      if (prefab == null) continue;
      foreach (var renderer in prefab.GetComponentsInChildren<MeshRenderer>(true))
        if (renderer.sharedMaterial != null && renderer.sharedMaterial.mainTexture != null)
        { _rock = renderer.sharedMaterial; return _rock; }
    }
    if (_rock == null)
      Debug.LogWarning("[PRIRONOR.Sword] North Wrath: no vanilla rock material found; spikes skipped.");
    return _rock;
  }

  // Four-sided pyramid with a closed base, shared by every spike.
  private static Mesh SharedMesh()
  {
    if (_mesh != null) return _mesh;
    var a = new Vector3(-1, 0, -1); var b = new Vector3(1, 0, -1);
    var c = new Vector3(1, 0, 1); var d = new Vector3(-1, 0, 1);
    var t = Vector3.up;
    // Each side face is its own triangle, and the base uses two triangles. No vertices are shared,
    // so RecalculateNormals gives flat faces.
    var vertices = new[] { a, t, b, b, t, c, c, t, d, d, t, a, a, b, c, a, c, d };
    var uvs = new Vector2[vertices.Length];
    for (int i = 0; i < 4; i++) { uvs[i * 3] = new(0, 0); uvs[i * 3 + 1] = new(.5f, 1.5f); uvs[i * 3 + 2] = new(1, 0); }
    // Base UVs map x and z from −1..1 into 0..1.
    for (int i = 12; i < 18; i++) uvs[i] = new(vertices[i].x * .5f + .5f, vertices[i].z * .5f + .5f);
    var triangles = new int[vertices.Length];
    for (int i = 0; i < triangles.Length; i++) triangles[i] = i;
    _mesh = new() { name = "MT_EarthSpike", vertices = vertices, uv = uvs, triangles = triangles, hideFlags = HideFlags.DontUnloadUnusedAsset };
    _mesh.RecalculateNormals(); _mesh.RecalculateBounds();
    return _mesh;
  }

  private void Update()
  {
    _age += Time.deltaTime;
    if (_age >= _lifetime) { Destroy(gameObject); return; }
    float ascend = Mathf.Clamp01(_age / Rise);
    float descend = Mathf.Clamp01((_age - (_lifetime - Sink)) / Sink);
    // The rise eases out to drop .78, which puts the apex at 78% of length above ground. The final
    // sink eases down to −.45, which puts the apex 45% of length below ground before the object is
    // destroyed.
    float drop = Mathf.Lerp(.78f * (1 - (1 - ascend) * (1 - ascend)), -.45f, descend * descend);
    var position = transform.position; position.y = _ground - _length + _length * drop;
    transform.position = position;
    if (_heat != null) Heat();
  }

  private void Heat()
  {
    // The heat cools linearly from 1 to .35 over the hold window after Rise. Example: lifetime 2
    // gives hold 1.3, so heat reaches .35 at age 1.45.
    float hold = Mathf.Max(.2f, _lifetime - Sink - Rise);
    float cool = 1 - .65f * Mathf.Clamp01((_age - Rise) / hold);
    _heat.SetFloat(HeatId, cool);
    _renderer.SetPropertyBlock(_heat);
  }
}

internal sealed class SwordElementalShardVisual : MonoBehaviour
{
  private Mesh _mesh;
  private float _lifetime, _age, _speed;
  private Vector3 _direction;

  internal static void Create(Vector3 position, Vector3 direction, Color color, float width, float length, float lifetime, float velocidad)
  {
    var go = new GameObject("MT_EsquirlaElemental");
    // The mesh's +y axis, where the apex sits, is turned to face the flight direction.
    go.transform.position = position; go.transform.rotation = Quaternion.FromToRotation(Vector3.up, direction);
    var visual = go.AddComponent<SwordElementalShardVisual>();
    visual._lifetime = lifetime; visual._direction = direction; visual._speed = velocidad;
    visual._mesh = new();
    visual._mesh.vertices = new[]
    {
      new Vector3(-width, 0, -width), new Vector3(width, 0, -width), new Vector3(width, 0, width),
      new Vector3(-width, 0, width), Vector3.up * length,
    };
    visual._mesh.triangles = new[]
    {
      0, 4, 1, 1, 4, 2, 2, 4, 3, 3, 4, 0, // apex
      0, 1, 2, 0, 2, 3,                   // base
    };
    // The apex vertex is lightened halfway to white.
    visual._mesh.colors = new[] { color, color, color, color, Color.Lerp(color, Color.white, .5f) };
    visual._mesh.RecalculateNormals();
    go.AddComponent<MeshFilter>().sharedMesh = visual._mesh;
    var renderer = go.AddComponent<MeshRenderer>();
    renderer.sharedMaterial = SwordVisualResources.Water; renderer.shadowCastingMode = ShadowCastingMode.Off; renderer.receiveShadows = false;
    Destroy(go, lifetime);
  }

  private void Update()
  {
    _age += Time.deltaTime;
    // Direction is not normalized here, so its length also scales the speed.
    transform.position += _direction * (_speed * Time.deltaTime);
    float fadeIn = Mathf.Clamp01(_age / .12f), fadeOut = Mathf.Clamp01((_lifetime - _age) / .25f);
    // Scale follows the smaller of a .12 s fade-in and a fade-out over the final .25 s before the
    // scheduled Destroy.
    transform.localScale = Vector3.one * Mathf.Min(fadeIn, fadeOut);
  }

  /// <summary>
  /// Each shard builds its own mesh, so it is destroyed along with the shard.
  /// </summary>
  private void OnDestroy() { if (_mesh != null) Destroy(_mesh); }
}
