/*
 * Draws a jittering electric arc between two world points as two line renderers that share one set
 * of vertices: a wide tinted halo and a thinner core pushed toward white, plus a point light.
 * Spawn forwards the arc through ElementalVfxRpc and returns null when the caller is not playing;
 * otherwise SpawnLocal builds the objects and calls Shape once, so the first frame already has a
 * path. Update then calls Shape every frame, which re-rolls every vertex offset and the flicker.
 * Retarget only stores new ends, which the next Shape picks up. The root object is destroyed after
 * the given duration, and OnDestroy frees both line materials.
 */
using UnityEngine;

namespace PRIRONOR.Magic.Execution.Vfx
{
    /// <summary>
    /// A flickering electric arc: two jagged lines that live for a given
    /// duration. A thick line glows while a thin, brighter core carries the
    /// path. It forwards to the wire when the caller is not a playing client.
    /// </summary>
    internal sealed class ElectricArcVisual : MonoBehaviour
    {
        /// <summary>
        /// Sized for the most vertices Shape can write: segments are clamped to 60, and the loop
        /// writes segments + 1 points.
        /// </summary>
        private readonly Vector3[] _points = new Vector3[61];

        private LineRenderer _core;
        private LineRenderer _glow;
        private Light _light;
        private Material _coreMaterial;
        private Material _glowMaterial;
        private Vector3 _from;
        private Vector3 _to;
        private float _width;
        private float _grow;
        /// <summary>
        /// Spawn time, read by Shape when _grow is positive to sweep the far end outward from
        /// _from.
        /// </summary>
        private float _born;

        /// <summary>
        /// Publishes an arch between two points. The returned visual can be
        /// redirected each frame for fast spinning beams.
        /// </summary>
        public static ElectricArcVisual Spawn(Vector3 from, Vector3 to, Color color,
            float width = 0.3f, float duration = .3f, float grow = 0f)
        {
            // Off the playing path, nothing is drawn here, so callers must accept a null result.
            if (!ElementalVfxRpc.IsPlaying)
            {
                ElementalVfxRpc.Send(ElementalVisual.ElectricArc, from, to,
                    width, duration, grow, 0f, color);
                return null;
            }
            return SpawnLocal(from, to, color, width, duration, grow);
        }

        /// <summary>
        /// Creates the arch locally, without forwarding it to the wire.
        /// </summary>
        internal static ElectricArcVisual SpawnLocal(Vector3 from, Vector3 to,
            Color color, float width, float duration, float grow = 0f)
        {
            // Ends closer than 0.1 apart (squared distance below 0.01) produce no arc, and neither
            // do headless runs or disabled custom effects.
            if (ElementalVfxRpc.Headless || !MagicVfxSettings.CustomEffects ||
                (to - from).sqrMagnitude < 0.01f) return null;

            GameObject go = new GameObject("MT_ArcoElectrico");
            ElectricArcVisual arch = go.AddComponent<ElectricArcVisual>();
            arch._from = from;
            arch._to = to;
            arch._width = width;
            arch._grow = grow;
            arch._born = Time.time;
            arch._glow = Line(go.transform, "Halo", color, width);
            arch._core = Line(go.transform, "Nucleo",
                Color.Lerp(color, Color.white, 0.8f), width * 0.3f);
            // These materials are destroyed in OnDestroy, because destroying the GameObject does
            // not free materials.
            arch._glowMaterial = arch._glow.sharedMaterial;
            arch._coreMaterial = arch._core.sharedMaterial;

            arch._light = new GameObject("Light").AddComponent<Light>();
            arch._light.transform.SetParent(go.transform, false);
            arch._light.transform.position = to;
            arch._light.color = color;
            arch._light.range = 6f;
            arch._light.intensity = 2.5f;
            arch._light.shadows = LightShadows.None;
            arch.Shape();

            // The arc's lifetime is set only here. The prepared sparks pass 300 seconds to keep it
            // alive until they are shown.
            Destroy(go, duration);
            return arch;
        }

        /// <summary>Redirects the ends of the arch.</summary>
        public void Retarget(Vector3 from, Vector3 to)
        {
            // Shape uses these ends on the next Update. Only the light is moved at once.
            _from = from;
            _to = to;
            if (_light != null) _light.transform.position = to;
        }

        private static LineRenderer Line(Transform parent, string name, Color color, float width)
        {
            GameObject host = new GameObject(name);
            host.transform.SetParent(parent, false);
            LineRenderer lr = host.AddComponent<LineRenderer>();
            lr.useWorldSpace = true; // the vertices are already arranged in the world
            lr.sharedMaterial = MagicMaterials.New(MagicMaterials.Tex("heal_streak"), color);
            lr.startColor = lr.endColor = color;
            lr.startWidth = width;
            // The width tapers to 60% at the far end. A glow of width 0.3 therefore ends at 0.18,
            // and its core (0.09) ends at 0.054.
            lr.endWidth = width * 0.6f;
            lr.textureMode = LineTextureMode.Stretch;
            lr.numCapVertices = 2;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;
            return lr;
        }

        private void OnDestroy()
        {
            if (_glowMaterial != null) Destroy(_glowMaterial);
            if (_coreMaterial != null) Destroy(_coreMaterial);
        }

        private void Update()
        {
            Shape();
        }

        private void Shape()
        {
            // With _grow 0.2, an arc 0.1 s old ends halfway between _from and _to. After 0.2 s it
            // reaches _to.
            Vector3 grown = _grow > 0f
                ? Vector3.Lerp(_from, _to, Mathf.Clamp01((Time.time - _born) / _grow))
                : _to;
            if (_light != null) _light.transform.position = grown;

            float length = Vector3.Distance(_from, grown);
            // Roughly one segment per half unit. Length 10 gives 20 segments, length 1 is raised
            // to 4, and length 40 is capped at 60.
            int segments = Mathf.Clamp(Mathf.CeilToInt(length / 0.5f), 4, 60);

            Vector3 dir = (grown - _from).normalized;
            Vector3 side = Vector3.Cross(dir, Vector3.up);
            // Near-vertical arcs would make the cross product with up nearly zero, so the code
            // uses the world right axis instead. At zero length both crosses are zero, so every
            // jitter is zero and all points sit at _from.
            if (side.sqrMagnitude < 0.01f) side = Vector3.Cross(dir, Vector3.right);
            side.Normalize();
            Vector3 lift = Vector3.Cross(side, dir);
            // The jitter is 3% of the length, kept between 0.08 and 0.5. For example, length 10
            // gives 0.3 and length 1 gives 0.08.
            float amplitude = Mathf.Clamp(length * 0.03f, 0.08f, 0.5f);

            Vector3[] pts = _points;
            for (int i = 0; i <= segments; i++)
            {
                float t = (float)i / segments;
                float envelope = Mathf.Sin(t * Mathf.PI); // fierce at the centre, anchored by both ends
                Vector3 jitter = (side * Random.Range(-1f, 1f) + lift * Random.Range(-1f, 1f)) * amplitude * envelope;
                pts[i] = Vector3.Lerp(_from, grown, t) + jitter;
            }
            _glow.positionCount = segments + 1;
            _core.positionCount = segments + 1;
            for (int i = 0; i <= segments; i++)
            {
                _glow.SetPosition(i, pts[i]);
                _core.SetPosition(i, pts[i]);
            }

            // A fast flicker - the electricity does not burn steadily.
            float flicker = Random.Range(0.7f, 1.2f);
            _glow.widthMultiplier = flicker;
            if (_light != null) _light.intensity = 2.5f * flicker;
        }
    }
}
