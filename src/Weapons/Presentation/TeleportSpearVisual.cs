/*
 * Replaces a flagged projectile's own renderers with a spear built in code and a trailing smoke
 * emitter. Tag stores a boolean marker in the projectile's ZDO and then calls Observe, which
 * attaches this component once, and only when that marker reads true. Awake builds the meshes and
 * materials, adds the child parts and starts the smoke. Impact or disabling stops smoke emission,
 * and OnDestroy frees what Awake created.
 */
using Jotunn.Managers;
using UnityEngine;

namespace PRIRONOR.Weapons.Presentation
{
    internal sealed class TeleportSpearVisual : MonoBehaviour
    {
        private const string Marker = "mt_teleport_spear_visual";

        private Mesh _shaft;
        private Mesh _head;
        private Material _dark;
        private Material _bronze;
        private Material _steel;
        private ParticleSystem _smoke;

        internal static void Tag(Projectile projectile)
        {
            projectile.GetComponent<ZNetView>()?.GetZDO()?.Set(Marker, true);
            Observe(projectile);
        }

        internal static void Observe(Projectile projectile)
        {
            // Skips headless instances, disabled effects, null projectiles, projectiles that
            // already carry the visual, and any whose marker is missing or false.
            if (GUIManager.IsHeadless() || !SwordPresentationConfig.SlashEffects || projectile == null ||
                projectile.GetComponent<TeleportSpearVisual>() != null ||
                projectile.GetComponent<ZNetView>()?.GetZDO()?.GetBool(Marker, false) != true) return;
            projectile.gameObject.AddComponent<TeleportSpearVisual>();
        }

        private void Awake()
        {
            var shader = SwordVisualResources.FindShader("Standard");
            // Without the Standard shader nothing is built and the projectile's own renderers stay
            // visible.
            if (shader == null) return;
            _dark = Metal(shader, new Color(.12f, .1f, .09f, 1f), .3f);
            _bronze = Metal(shader, new Color(.62f, .39f, .13f, 1f), .75f);
            _steel = Metal(shader, new Color(.8f, .91f, .96f, 1f), .65f);
            // Existing renderers are hidden first, so the parts created afterwards stay enabled.
            foreach (var renderer in GetComponentsInChildren<Renderer>()) renderer.enabled = false;
            _shaft = Shaft();
            _head = Head();

            // The unit shaft, scaled to radius 0.028 and length 1.5, spans z -0.75 to 0.75. The
            // four bronze bands sit at z 0.38 to 0.59, and the head placed at 0.67 puts its tip at
            // z 1.39.
            Part(_shaft, _dark, Vector3.zero, new Vector3(.028f, .028f, 1.5f));
            for (int i = 0; i < 4; i++) Part(_shaft, _bronze, new Vector3(0f, 0f, .38f + i * .07f), new Vector3(.045f, .045f, .035f));
            Part(_head, _steel, new Vector3(0f, 0f, .67f), Vector3.one);

            _smoke = SwordVisualResources.Particles(transform, new Color(.12f, .11f, .12f, .38f), .55f, .18f, 48, -.08f);
            var main = _smoke.main;
            main.loop = true;
            // World space leaves particles behind as the projectile moves, forming a trail.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            var emission = _smoke.emission;
            emission.enabled = true;
            emission.rateOverTime = 24f;
            _smoke.Play();
        }

        private static Material Metal(Shader shader, Color color, float metallic)
        {
            var material = SwordVisualResources.Counted(new Material(shader));
            material.color = color;
            material.SetFloat("_Metallic", metallic);
            material.SetFloat("_Glossiness", .6f);
            return material;
        }

        private void Part(Mesh mesh, Material material, Vector3 position, Vector3 scale)
        {
            var part = new GameObject("MT_TeleportSpearPart");
            part.transform.SetParent(transform, false);
            part.transform.localPosition = position;
            part.transform.localScale = scale;
            part.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = part.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
        }

        private static Mesh Shaft()
        {
            // An open 12-sided tube of radius 1 and length 1 centred on the origin, with no end
            // caps; the last side wraps back to vertex pair 0.
            const int sides = 12;
            var d = new Vector3[sides * 2];
            var t = new int[sides * 6];
            for (int i = 0; i < sides; i++)
            {
                float a = i * Mathf.PI * 2f / sides;
                d[i * 2] = new Vector3(Mathf.Cos(a), Mathf.Sin(a), -.5f);
                d[i * 2 + 1] = new Vector3(Mathf.Cos(a), Mathf.Sin(a), .5f);
                int n = (i + 1) % sides, j = i * 6;
                t[j] = i * 2; t[j + 1] = n * 2; t[j + 2] = i * 2 + 1;
                t[j + 3] = i * 2 + 1; t[j + 4] = n * 2; t[j + 5] = n * 2 + 1;
            }
            var mesh = new Mesh { name = "MT_TeleportSpearShaft", vertices = d, triangles = t };
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        private static Mesh Head()
        {
            var mesh = new Mesh { name = "MT_TeleportSpearDiamond" };
            // A flat diamond with its base at the origin, side points at x ±0.14 and the tip at z
            // 0.72; top and bottom points ±0.045 high give it thickness.
            mesh.vertices = new[] { Vector3.zero, new Vector3(-.14f, 0f, .24f), new Vector3(0f, 0f, .72f), new Vector3(.14f, 0f, .24f), new Vector3(0f, .045f, .26f), new Vector3(0f, -.045f, .26f) };
            // Eight triangles: four fan around the top point (index 4), and four, wound in
            // reverse, around the bottom point (index 5).
            mesh.triangles = new[] { 0, 1, 4, 1, 2, 4, 2, 3, 4, 3, 0, 4, 1, 0, 5, 2, 1, 5, 3, 2, 5, 0, 3, 5 };
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        internal void Impact()
        {
            // Stops new particles but lets existing smoke finish.
            if (_smoke != null) _smoke.Stop(true, ParticleSystemStopBehavior.StopEmitting);
        }

        private void OnDisable()
        {
            Impact();
        }

        private void OnDestroy()
        {
            // The meshes and materials were made with new in Awake, so they are freed here.
            Destroy(_shaft); Destroy(_head); Destroy(_dark); Destroy(_bronze); Destroy(_steel);
        }
    }
}
