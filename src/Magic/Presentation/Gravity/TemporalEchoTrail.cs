/*
 * Draws a Chronosphere afterimage trail for one actor by periodically baking its skinned meshes
 * into a ring of static mesh copies that fade out. Create applies the budgets (at most 12 live
 * trails across all instances, within 50 units of the main camera when one exists, and up to four
 * drawable skinned renderers) and calls Build, which preallocates five echo copies of each chosen
 * renderer, all starting hidden. Step must then be called each frame with a freeze value: below 1
 * it bakes the next echo in the ring on a schedule, and on every call it fades all echoes by age.
 * OnDestroy frees the trail's slot in the shared budget and destroys the meshes and material it
 * created.
 */
using UnityEngine;
using PRIRONOR.Magic.Execution.Vfx;
using PRIRONOR.Visuals;
namespace PRIRONOR.Magic.Presentation.Gravity {
/// <summary>Bounded time-sheared actor afterimages for Chronosphere.</summary>
internal sealed class TemporalEchoTrail : MonoBehaviour {
    private const int TargetBudget = 12;
    private const int Copies = 5;
    private const int PartBudget = 4;
    private const float FastInterval = .12f;
    private const float SlowInterval = .45f;
    private const float Life = 1.4f, Opacity = .8f;
    private static readonly int ColorId = Shader.PropertyToID("_Color"), TintId = Shader.PropertyToID("_TintColor");
    /// <summary>
    /// Live trail count shared by all instances; Create increments it, and OnDestroy decrements it
    /// once for each counted trail.
    /// </summary>
    private static int _targets;
    private SkinnedMeshRenderer[] _sources;
    private Echo[] _echoes;
    private Material _material;
    private float _due;
    private int _next;
    private bool _counted;

    private sealed class Echo {
        internal Mesh[] Meshes;
        internal MeshRenderer[] Renderers;
        internal MaterialPropertyBlock Tint = new MaterialPropertyBlock();
        /// <summary>
        /// Starting far in the past makes an unused echo fully faded, so Step keeps it hidden.
        /// </summary>
        internal float Born = -100f;
    }
    private Color _tint = new Color(.65f, .42f, 1f, .25f);

    internal static TemporalEchoTrail Create(Character actor) {
        if (ElementalVfxRpc.Headless
            || actor == null
            || _targets >= TargetBudget) return null;
        Camera camera = Camera.main;
        // 2500 is a squared distance, so trails beyond 50 units from the camera are refused.
        if (camera != null && (camera.transform.position - actor.transform.position).sqrMagnitude > 2500f) return null;
        GameObject visual = actor.GetVisual();
        if (visual == null) return null;
        SkinnedMeshRenderer[] renderers = visual.GetComponentsInChildren<SkinnedMeshRenderer>();
        int drawable = 0;
        for (int i = 0; i < renderers.Length; i++) {
            if (renderers[i].sharedMesh != null
                && renderers[i].enabled
                && renderers[i].gameObject.activeInHierarchy) drawable++;
        }
        if (drawable == 0) return null;
        Material material = MagicMaterials.Counted(PRIRONOR.Visuals.GhostMaterials.Create(new Color(.65f, .42f, 1f, Opacity)));
        if (material == null) return null;
        GameObject root = new GameObject("MT_TemporalEchoTrail");
        TemporalEchoTrail trail = root.AddComponent<TemporalEchoTrail>();
        trail._material = material;
        trail._counted = true;
        // The first bake is staggered by 0 to 0.28 seconds using the low three bits of the
        // instance id, so trails created together do not all bake on the same frame.
        trail._due = Time.time + (actor.GetInstanceID() & 7) * .04f;
        _targets++;
        trail.Build(renderers, Mathf.Min(drawable, PartBudget));
        return trail;
    }

    private void Build(SkinnedMeshRenderer[] sources, int count) {
        _sources = new SkinnedMeshRenderer[count];
        // Applies the same drawable test as Create in the same order, filling at most count slots.
        for (int i = 0, j = 0; j < sources.Length && i < count; j++) {
            if (sources[j].sharedMesh == null
                || !sources[j].enabled
                || !sources[j].gameObject.activeInHierarchy) continue;
            _sources[i++] = sources[j];
        }
        _echoes = new Echo[Copies];
        for (int i = 0; i < Copies; i++) {
            Echo echo = new Echo { Meshes = new Mesh[count], Renderers = new MeshRenderer[count] };
            _echoes[i] = echo;
            for (int j = 0; j < count; j++) {
                GameObject part = new GameObject("MT_TemporalPose");
                part.transform.SetParent(transform, false);
                Mesh mesh = new Mesh { name = "MT_TemporalPoseMesh" };
                mesh.MarkDynamic();
                part.AddComponent<MeshFilter>().sharedMesh = mesh;
                MeshRenderer renderer = part.AddComponent<MeshRenderer>();
                // One material slot for each submesh, with at least one, so every submesh draws
                // with the ghost material.
                Material[] materials = new Material[Mathf.Max(
                    1, _sources[j].sharedMesh.subMeshCount)];
                for (int k = 0; k < materials.Length; k++) materials[k] = _material;
                renderer.sharedMaterials = materials;
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = false;
                renderer.enabled = false;
                echo.Meshes[j] = mesh;
                echo.Renderers[j] = renderer;
            }
        }
    }

    internal void Step(float freeze) {
        if (_echoes == null) return;
        float now = Time.time;
        if (freeze < 1f && now >= _due) {
            // Higher freeze spaces bakes further apart: a freeze of 0.5 gives an interval of about
            // 0.285 seconds, between 0.12 and 0.45.
            _due = now + Mathf.Lerp(FastInterval, SlowInterval, Mathf.Clamp01(freeze));
            Echo echo = _echoes[_next];
            _next = (_next + 1) % Copies;
            echo.Born = now;
            for (int i = 0; i < _sources.Length; i++) {
                SkinnedMeshRenderer source = _sources[i];
                if (source == null || !source.enabled || !source.gameObject.activeInHierarchy) {
                    echo.Renderers[i].enabled = false;
                    continue;
                }
                // BakeMesh with scale enabled already includes the source's scale, so the copy is
                // placed at the source's own transform with unit scale.
                source.BakeMesh(echo.Meshes[i], true);
                echo.Meshes[i].RecalculateBounds();
                Transform part = echo.Renderers[i].transform;
                part.SetPositionAndRotation(source.transform.position, source.transform.rotation);
                part.localScale = Vector3.one;
                echo.Renderers[i].enabled = true;
            }
        }
        for (int i = 0; i < _echoes.Length; i++) {
            Echo echo = _echoes[i];
            float age = (now - echo.Born) / Life;
            // Alpha falls linearly over Life: 0.7 seconds after baking, an echo is at half of
            // Opacity, which is 0.4.
            float alpha = Mathf.Clamp01(1f - age) * Opacity;
            _tint.a = alpha;
            echo.Tint.SetColor(ColorId, _tint);
            echo.Tint.SetColor(TintId, _tint);
            for (int j = 0; j < echo.Renderers.Length; j++) {
                // Faded echoes are hidden here and are shown again only when they are rebaked.
                if (alpha <= 0f) echo.Renderers[j].enabled = false;
                else echo.Renderers[j].SetPropertyBlock(echo.Tint);
            }
        }
    }

    private void OnDestroy() {
        if (_counted) {
            _targets = Mathf.Max(0, _targets - 1);
            _counted = false;
        }
        if (_echoes != null) {
            for (int i = 0; i < _echoes.Length; i++) {
                if (_echoes[i] == null) continue;
                for (int j = 0; j < _echoes[i].Meshes.Length; j++) {
                    if (_echoes[i].Meshes[j] != null) Object.Destroy(_echoes[i].Meshes[j]);
                }
            }
        }
        if (_material != null) Object.Destroy(_material);
    }
}
}
