using UnityEngine;

namespace PRIRONOR.Magic.Execution.Vfx;

// Ice Lance — an icicle spike that grows at your hand while channelling, then rides
// along with the projectile once it is launched.
internal sealed class IceLanceVisual : MonoBehaviour {
    public float Heat;
    internal Color? ResolvedColor;

    private Transform _body;
    private Material _mat;
    private ParticleSystem _frost;

    private static Mesh _mesh;

    // The spike shown at the hand while the spell is charging.
    internal static IceLanceVisual CreateCharging() {
        var go = new GameObject("MT_IceLanceCharge");
        var spike = go.AddComponent<IceLanceVisual>();
        spike.Build(go.transform, frost: true);
        return spike;
    }

    internal static void OnProjectile(GameObject projectile, Color? pigment = null) {
        if (projectile == null) return;
        // Hide the projectile's own mesh renderers; the spike replaces them.
        foreach (var r in projectile.GetComponentsInChildren<MeshRenderer>(true)) r.enabled = false;

        var go = new GameObject("MT_IceLance");
        go.transform.SetParent(projectile.transform, false);
        // Read the lossy scale (actual size) and invert it explicitly, so the
        // child ends up at a clean 1.0 scale regardless of the projectile's scale.
        Vector3 scale = projectile.transform.lossyScale;
        go.transform.localScale = new Vector3(1f / Mathf.Max(scale.x, 0.01f), 1f / Mathf.Max(scale.y, 0.01f), 1f / Mathf.Max(scale.z, 0.01f));
        var spike = go.AddComponent<IceLanceVisual>();
        spike.Build(go.transform, frost: false);
        // A launched spike is shown fully charged at once.
        spike.Heat = 1f;
        spike.ResolvedColor = pigment;
    }

    private void Build(Transform parent, bool frost) {
        var body = new GameObject("Body");
        body.transform.SetParent(parent, false);
        // The icicle mesh is built once and shared by every spike, and it is never destroyed.
        body.AddComponent<MeshFilter>().sharedMesh = _mesh ?? (_mesh = Icicle());
        var renderer = body.AddComponent<MeshRenderer>();
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        _mat = MagicMaterials.Counted(new Material(MagicMaterials.FindShader("Legacy Shaders/Particles/Alpha Blended") ?? MagicMaterials.FindShader("Sprites/Default")) {
            mainTexture = Texture2D.whiteTexture, renderQueue = 3100,
        });
        renderer.sharedMaterial = _mat;
        _body = body.transform;

        if (frost) _frost = Frost(parent);
    }

    private void OnDestroy() {
        if (_mat != null) Destroy(_mat);
    }

    private void Update() {
        if (_body == null) return;
        // Heat rises as the spell charges: the spike lengthens, spins faster and colours
        // up from blue ice to a near-white core.
        _body.localScale = new Vector3(1f, 1f, Mathf.Lerp(0.35f, 1f, Heat));
        _body.Rotate(0f, 0f, Mathf.Lerp(40f, 220f, Heat) * Time.deltaTime, Space.Self);
        // A resolved pigment goes from 65% brightness to full, and the alpha scales as well.
        _mat.color = ResolvedColor.HasValue
            ? Color.Lerp(ResolvedColor.Value * 0.65f, ResolvedColor.Value, Heat)
            : Color.Lerp(new Color(0.45f, 0.75f, 1f, 0.75f), new Color(0.92f, 0.97f, 1f, 0.92f), Heat);
        if (_frost != null) {
            // Frost emission grows with Heat.
            var emit = _frost.emission;
            emit.rateOverTime = Mathf.Lerp(15f, 70f, Heat);
        }
    }

    private static Mesh Icicle() {
        // A hexagonal bipyramid: long thin body, sharp tip.
        var vertices = new Vector3[8];
        vertices[0] = new Vector3(0f, 0f, 1.05f);   // tip
        vertices[1] = new Vector3(0f, 0f, -0.55f);  // tail
        for (int i = 0; i < 6; i++) {
            float angle = i * Mathf.PI * 2f / 6f;
            vertices[2 + i] = new Vector3(Mathf.Cos(angle) * 0.09f, Mathf.Sin(angle) * 0.09f, 0f);
        }
        var triangles = new int[36];
        for (int i = 0; i < 6; i++) {
            int a = 2 + i, b = 2 + (i + 1) % 6;
            // Side i's tip triangle and tail triangle are wound in opposite directions so both
            // face outward.
            triangles[i * 6] = 0; triangles[i * 6 + 1] = b; triangles[i * 6 + 2] = a;
            triangles[i * 6 + 3] = 1; triangles[i * 6 + 4] = a; triangles[i * 6 + 5] = b;
        }
        var mesh = new Mesh { name = "MT_Icicle", vertices = vertices, triangles = triangles };
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }

    private static ParticleSystem Frost(Transform parent) {
        var go = new GameObject("Frost");
        go.transform.SetParent(parent, false);
        var system = go.AddComponent<ParticleSystem>();
        // The system is stopped before it is configured; some main-module settings cannot be
        // changed while it plays.
        system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var main = system.main;
        main.loop = true;
        main.startLifetime = new ParticleSystem.MinMaxCurve(0.4f, 0.8f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(0.05f, 0.25f);
        main.startSize = new ParticleSystem.MinMaxCurve(0.03f, 0.08f);
        main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.85f, 0.95f, 1f, 0.9f), new Color(0.6f, 0.85f, 1f, 0.6f));
        // World simulation space leaves frost trailing behind as the hand moves.
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.maxParticles = 200;
        var shape = system.shape;
        shape.shapeType = ParticleSystemShapeType.Box;
        shape.scale = new Vector3(0.25f, 0.25f, 1.4f);
        go.GetComponent<ParticleSystemRenderer>().sharedMaterial = MagicMaterials.Particles(true, MagicMaterials.Dot());
        system.Play();
        return system;
    }
}
