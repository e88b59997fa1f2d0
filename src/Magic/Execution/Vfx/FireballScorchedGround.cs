using UnityEngine;

namespace PRIRONOR.Magic.Execution.Vfx;

/// <summary>
/// Black char burst with a hot ring and rilles racing outward — the fireball
/// scald. It never writes the terrain: one additive mesh just above the floor
/// carries it. Each vertex is dropped onto the ground below it when the mesh is
/// built, so the mark follows slopes. A budget caps overlapping marks; this is
/// cosmetic only.
/// </summary>
internal sealed class FireballScorchedGround : MonoBehaviour
{
    /// <summary>
    /// The ground probe ignores characters and only hits terrain, static solids and build pieces.
    /// </summary>
    private static readonly int GroundMask = LayerMask.GetMask("terrain", "static_solid", "piece");
    private const int Rings = 7, Segments = 32, Budget = 6;
    private const float Lift = .06f;
    private static int _alive;
    private Mesh _mesh;
    private Color[] _base, _colors;
    private float _born, _life;

    internal static void Show(Vector3 center, float radius, int stage)
    {
        // Marks under half a metre are skipped, and no more than six are alive at once.
        if (ElementalVfxRpc.Headless || radius < .5f || _alive >= Budget) return;
        // Without ground within radius + 1 below the blast, no mark is made.
        if (!Physics.Raycast(center + Vector3.up * .5f, Vector3.down, out var hit, radius + 1f, GroundMask, QueryTriggerInteraction.Ignore)) return;
        new GameObject("MT_FireballScorchedGround") { transform = { position = hit.point } }.AddComponent<FireballScorchedGround>().Build(radius, stage);
    }

    private void Build(float radius, int stage)
    {
        // The count is raised here and lowered in OnDestroy; both must stay paired or the budget
        // leaks.
        _alive++; _born = Time.time;
        // A mark lasts 6 s at stage 0 up to 13.5 s at stage 3 or higher.
        _life = 6f + 2.5f * Mathf.Clamp(stage, 0, 3);
        // One center vertex plus 7 rings of 32 gives 225 vertices.
        int formesmaxs = 1 + Rings * Segments;
        var verts = new Vector3[formesmaxs]; _base = new Color[formesmaxs];
        var origin = transform.position;                  // vertices are local to this point
        verts[0] = Ground(origin, origin);                // tiny hot core at the blast point
        _base[0] = new Color(1f, .78f, .42f, 1f);
        // The seed comes from the position, so the same spot always gets the same wobble on every
        // client.
        int seed = Mathf.RoundToInt(origin.x * 13f + origin.z * 7f);
        for (int ring = 1; ring <= Rings; ring++)
        {
            float t = ring / (float)Rings;                // 0 inside .. 1 outer rim
            for (int seg = 0; seg < Segments; seg++)
            {
                float ang = seg * Mathf.PI * 2f / Segments;
                float wob = 1f + .12f * Mathf.Sin(ang * 3f + seed) * t + .07f * Mathf.Sin(ang * 7f + seed * .5f) * t;
                var flat = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * (radius * t * wob);
                // Ring r, segment s is stored at 1 + (r−1)·32 + s; the triangle code below relies
                // on this layout.
                int vi = 1 + (ring - 1) * Segments + seg;
                verts[vi] = Ground(origin, origin + flat); // follows the ground below
                float ray = .75f + .25f * Mathf.Sin(ang * 5f + ring * 1.7f + seed);
                var tone = Color.Lerp(new Color(1f, .45f, .12f), new Color(.75f, .06f, .02f), t);  // hot orange inside -> red outer
                tone *= ray;                              // radial rilles
                tone.a = (1f - t * t) * .9f;              // bright core fading toward the rim
                _base[vi] = tone;
            }
        }
        // Fan from the center, then ring quads — a terrain disc the size of the blast.
        var tris = new int[Segments * 3 + (Rings - 1) * Segments * 6];
        int n = 0;
        for (int seg = 0; seg < Segments; seg++)
        {
            // Reversing the order of the fan keeps the triangles facing up.
            tris[n++] = 0; tris[n++] = 1 + (seg + 1) % Segments; tris[n++] = 1 + seg;
        }
        for (int ring = 1; ring < Rings; ring++)
            for (int seg = 0; seg < Segments; seg++)
            {
                int a = 1 + (ring - 1) * Segments + seg, b = 1 + (ring - 1) * Segments + (seg + 1) % Segments;
                int pr = a + Segments, pr2 = b + Segments;
                tris[n++] = a; tris[n++] = b; tris[n++] = pr;
                tris[n++] = b; tris[n++] = pr2; tris[n++] = pr;
            }
        // The base colors stay as the reference, and each frame writes a scaled copy.
        _colors = (Color[])_base.Clone();
        _mesh = new Mesh { name = "MT_FireballScorchedGround" };
        _mesh.vertices = verts; _mesh.triangles = tris; _mesh.colors = _colors; _mesh.RecalculateBounds();
        // White tint keeps the per-vertex colors as the whole look (additive light).
        gameObject.AddComponent<MeshFilter>().sharedMesh = _mesh;
        var rend = gameObject.AddComponent<MeshRenderer>();
        rend.sharedMaterial = MagicMaterials.Particles(true, Texture2D.whiteTexture);
        rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        rend.receiveShadows = false;
    }

    /// <summary>Drops a point onto the ground found below it, if any, lifts it
    /// slightly and returns it relative to the origin.</summary>
    private static Vector3 Ground(Vector3 origin, Vector3 p)
    {
        var dir = p - origin;
        // The probe starts 2 above and reaches 5 down, so the ground is found from 2 above to 3
        // below the point.
        if (Physics.Raycast(p + Vector3.up * 2f, Vector3.down, out var h, 5f, GroundMask, QueryTriggerInteraction.Ignore))
            dir.y = h.point.y - origin.y;                 // plain downward terrain lookup
        // The lift keeps the mark just above the ground so it does not flicker with it.
        dir.y += Lift;
        return dir;
    }

    private void Update()
    {
        float t = (Time.time - _born) / _life;
        if (t >= 1f) { Destroy(gameObject); return; }
        float pulse = .9f + .1f * Mathf.Sin(Time.time * 6f);   // slow angry breath
        for (int i = 0; i < _base.Length; i++)
        {
            Color c = _base[i];
            // A low alpha near the rim makes the vertex fade faster: at the rim it cools by t ≈
            // 0.68, at the core by t ≈ 1.
            float keep = Mathf.Clamp01(1f - t * (1.6f - c.a * .6f)); // outer regions cool first
            _colors[i] = new Color(c.r * pulse, c.g * keep * pulse, c.b * keep, c.a * keep);
        }
        _mesh.colors = _colors;
    }

    private void OnDestroy()
    {
        // The floor at 0 guards the budget counter if Build never ran.
        _alive = Mathf.Max(0, _alive - 1);
        if (_mesh != null) Destroy(_mesh);
    }
}
