/*
 * Turns a projectile into a wobbling water globe. OnProjectile hides the projectile's meshes and
 * clears its particles. It then adds a child that cancels the projectile's scale, builds a sphere
 * body under that child, and attaches a droplet trail. Update squashes the body every frame. When
 * the globe is destroyed, its material is freed and a splash burst is spawned at its position.
 */
using UnityEngine;

namespace PRIRONOR.Magic.Execution.Vfx
{
    /// <summary>
    /// The globe of water that carries a Water Ball projectile. Replaces the
    /// bundle's stone boulder with a faintly pulsating globe.
    /// </summary>
    internal sealed class WaterBallVisual : MonoBehaviour
    {
        private static readonly Color Water = new Color(0.35f, 0.65f, 1f, 0.8f);
        private static readonly Color ClearWater = new Color(0.7f, 0.88f, 1f, 1f);

        private static Mesh _sphere;
        private Material _mat;
        private Transform _body;
        private float _t;

        internal static void OnProjectile(GameObject projectile)
        {
            if (projectile == null) return;
            // The true argument includes inactive children, so meshes or particles that activate
            // later stay hidden or cleared too.
            foreach (MeshRenderer mr in projectile.GetComponentsInChildren<MeshRenderer>(true))
                mr.enabled = false;
            foreach (ParticleSystem ps in projectile.GetComponentsInChildren<ParticleSystem>(true))
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            GameObject inner = new GameObject("MT_WaterBall");
            inner.transform.SetParent(projectile.transform, false);
            Vector3 ls = projectile.transform.lossyScale;
            // Inverting the lossy scale keeps the globe's world size fixed. A projectile scaled 2
            // gives a child scale of 0.5. The 0.01 floor prevents division by zero for a flattened
            // axis.
            inner.transform.localScale = new Vector3(
                1f / Mathf.Max(ls.x, 0.01f),
                1f / Mathf.Max(ls.y, 0.01f),
                1f / Mathf.Max(ls.z, 0.01f));
            WaterBallVisual wb = inner.AddComponent<WaterBallVisual>();
            wb.Build(inner.transform);

            // A loose trail of droplets follows the globe.
            MagicParticles.Spawn(projectile.transform.position, new MagicParticles.Config
            {
                ColorA = Water,
                ColorB = new Color(0.8f, 0.92f, 1f, 0.7f),
                LifeMin = 0.3f, LifeMax = 0.6f, SpeedMin = 0f, SpeedMax = 0.6f,
                SizeMin = 0.04f, SizeMax = 0.09f, Gravity = 1f,
                Radius = 0.15f, Rate = 60f, Duration = 3f, Additive = false
            }, projectile.transform);
        }

        internal static void Splash(Vector3 pos, float radius, int count)
        {
            MagicParticles.Spawn(pos + Vector3.up * 0.1f, new MagicParticles.Config
            {
                ColorA = new Color(ClearWater.r, ClearWater.g, ClearWater.b, 0.9f),
                ColorB = new Color(Water.r, Water.g, Water.b, 0.7f),
                LifeMin = 0.4f, LifeMax = 0.8f, SpeedMin = 2f, SpeedMax = 4.5f,
                SizeMin = 0.06f, SizeMax = 0.16f, Gravity = 1.5f,
                Radius = radius, Hemisphere = true, Burst = count,
                FadeIn = 0.02f, Max = 1000
            }, null);
        }

        private void Build(Transform parent)
        {
            // The sphere mesh is taken once from a temporary primitive and cached for all globes.
            // The primitive is destroyed right away.
            if (_sphere == null)
            {
                GameObject tmp = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                _sphere = tmp.GetComponent<MeshFilter>().sharedMesh;
                Destroy(tmp);
            }
            GameObject go = new GameObject("Body");
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = _sphere;
            MeshRenderer mr = go.AddComponent<MeshRenderer>();
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // Falls back to a second shader when the first is not found. Queue 3100 places the
            // globe in the transparent range.
            _mat = MagicMaterials.Counted(new Material(
                MagicMaterials.FindShader("Legacy Shaders/Particles/Alpha Blended") ??
                MagicMaterials.FindShader("Sprites/Default"))
            { mainTexture = Texture2D.whiteTexture, color = Water, renderQueue = 3100 });
            mr.sharedMaterial = _mat;
            _body = go.transform;
            _body.localScale = Vector3.one * 0.45f;
        }

        private void Update()
        {
            _t += Time.deltaTime;
            // Two sines (18 and 23 rad/s, amplitude 0.06) shift size between the axes. X runs from
            // 0.39 to 0.51, Y from 0.33 to 0.57 and Z from 0.44 to 0.56.
            float a = Mathf.Sin(_t * 18f) * 0.06f;
            float b = Mathf.Sin(_t * 23f + 1f) * 0.06f;
            _body.localScale = new Vector3(0.45f + a, 0.45f - a + b, 0.5f - b);
        }

        private void OnDestroy()
        {
            if (_mat != null) Destroy(_mat);
            // The splash needs a built body and a playing application, so no particles are created
            // outside play mode.
            if (_body != null && Application.isPlaying)
                Splash(transform.position, 1.5f, 40);
        }
    }
}
