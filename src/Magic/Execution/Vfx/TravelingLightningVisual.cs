/*
 * Animates a lightning bolt that travels from a caster to a target at a fixed speed. Launch either
 * forwards the request through ElementalVfxRpc or builds a root object. The root has a halo, a
 * core and a head line, a moving light, and three sets of spark arcs from ElectricVisualSparks.
 * Every frame, Update rebuilds a jittered trail from the head backward and flashes short-lived
 * sparks at the head. When the head reaches the target, Update calls Arrive once, and the trail
 * then shrinks and fades over FadeDuration. The root destroys itself on a timer computed in
 * Launch.
 */
using UnityEngine;

namespace PRIRONOR.Magic.Execution.Vfx
{

    /// <summary>Proyectil rápido de rayo: el haz viaja del lanzador al blanco, suelta chispas al llegar y se desvanece.</summary>
    internal sealed class TravelingLightningVisual : MonoBehaviour
    {

        // estela: alcance y fundido tras llegar
        private const float TrailLength = 6f;
        private const float FadeDuration = 0.18f;

        private LineRenderer _halo;
        private LineRenderer _core;
        private LineRenderer _head;
        private Light _light;
        private Vector3 _from, _to, _dir;
        private float _speed, _started, _distance;
        private Color _color;
        /// <summary>
        /// A value of -1 means the bolt has not arrived yet. Otherwise it holds the time of
        /// arrival.
        /// </summary>
        private float _arrived = -1f;
        private ElectricArcVisual[] _arrivalBlue;
        private ElectricArcVisual[] _arrivalWhite;
        private ElectricArcVisual[] _headSpark;
        /// <summary>
        /// Time at which each head spark is hidden again, indexed the same way as _headSpark.
        /// </summary>
        private readonly float[] _headSparkUntil = new float[16];
        private int _nextHeadSpark;
        /// <summary>
        /// The trail is drawn with 25 points, from the head (index 0) to the tail.
        /// </summary>
        private readonly Vector3[] _pts = new Vector3[25];

        public static void Launch(Vector3 from, Vector3 to, Color color, float speed)
        {
            if (!ElementalVfxRpc.IsPlaying)
            {
                ElementalVfxRpc.Send(ElementalVisual.TravelingLightning, from, to, speed, 0f, 0f, 0f, color);
                return;
            }
            if (ElementalVfxRpc.Headless || !MagicVfxSettings.CustomEffects
                || (to - from).sqrMagnitude < 0.04f) return;
            GameObject root = new GameObject("MT_RayoViajero");
            TravelingLightningVisual visual = root.AddComponent<TravelingLightningVisual>();
            visual._from = from;
            visual._to = to;
            visual._color = color;
            // Speed is raised to at least 5 units per second.
            visual._speed = Mathf.Max(5f, speed);
            visual._distance = Vector3.Distance(from, to);
            visual._dir = (to - from) / visual._distance;
            visual._started = Time.time;
            // halo coloreado + núcleo y cabeza casi blancos: el tono queda legible sobre el deferred, que
            // quemaba los verdes/cian puros a blanco en el centro y el haz perdía su color
            Color white = Color.Lerp(color, Color.white, 0.85f);
            visual._halo = Line(root.transform, "Halo", new Color(color.r, color.g, color.b, 0.9f), 0.45f);
            visual._core = Line(root.transform, "Nucleo", white, 0.12f);
            visual._head = Line(root.transform, "Cabeza", white, 0.7f);
            // The head line is always a two-point segment around the tip.
            visual._head.positionCount = 2;
            visual._light = new GameObject("Light").AddComponent<Light>();
            visual._light.transform.SetParent(root.transform, false);
            visual._light.color = color;
            visual._light.range = 7f;
            visual._light.intensity = 4f;
            // las descargas son decoración de ráfaga, no necesitan mapa de sombras
            visual._light.shadows = LightShadows.None;
            // These sparks are prepared at the target in advance and revealed by Arrive through
            // ElectricVisualSparks.Show.
            visual._arrivalBlue = ElectricVisualSparks.Prepare(root.transform, to, color, 6, 1.1f);
            visual._arrivalWhite = ElectricVisualSparks.Prepare(root.transform, to, Color.Lerp(color, Color.white, 0.6f), 3, 0.6f);
            visual._headSpark = ElectricVisualSparks.Prepare(root.transform, from, color, 16, 0.6f);
            // Lifetime is travel time plus fade plus 0.5 s. For example, 20 m at speed 40 gives
            // 0.5 + 0.18 + 0.5 = 1.18 s.
            Destroy(root, visual._distance / visual._speed + FadeDuration + 0.5f);
        }

        private static LineRenderer Line(Transform parent, string name, Color color, float width)
        {
            GameObject child = new GameObject(name);
            child.transform.SetParent(parent, false);
            LineRenderer line = child.AddComponent<LineRenderer>();
            line.useWorldSpace = true;
            line.sharedMaterial = MagicMaterials.Particles(true, MagicMaterials.Tex("heal_streak"));
            line.startColor = color;
            // Alpha falls to zero toward the last point, which is the tail end of the trail.
            line.endColor = new Color(color.r, color.g, color.b, 0f);
            line.startWidth = width;
            line.endWidth = width * 0.35f;
            line.textureMode = LineTextureMode.Stretch;
            line.numCapVertices = 3;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            return line;
        }

        private void Update()
        {
            // estela: el trazo va de la cabeza hasta TrailLength detrás; al llegar, la cabeza se queda
            // en el blanco y el trazo se desvanece
            float head = Mathf.Min(_distance, (Time.time - _started) * _speed);
            Vector3 tip = _from + _dir * head;
            // The _arrived check makes Arrive run only once.
            if (head >= _distance && _arrived < 0f) Arrive();
            // Fade stays at 1 until arrival, then falls to 0 over FadeDuration (0.18 s).
            float fade = _arrived < 0f ? 1f : Mathf.Clamp01(1f - (Time.time - _arrived) / FadeDuration);
            float flutter = Random.Range(0.75f, 1.2f) * fade;
            // Before arrival the tail is TrailLength behind the head, or at the origin while head
            // < 6. After arrival the trail shortens in step with fade.
            float tail = Mathf.Max(0f, head - TrailLength * (_arrived < 0f ? 1f : fade));
            Vector3 ortho = Vector3.Cross(_dir, Vector3.up);
            if (ortho.sqrMagnitude < 0.01f) ortho = Vector3.Cross(_dir, Vector3.right);
            ortho.Normalize();
            Vector3 ortho2 = Vector3.Cross(ortho, _dir);
            for (int i = 0; i < _pts.Length; i++)
            {
                float along = i / (float)(_pts.Length - 1);
                float dist = Mathf.Lerp(head, tail, along);
                // Sideways jitter peaks at 0.33 in the middle and stays at 0.05 near the ends.
                // Index 0 gets none, so the tip stays exactly on the path.
                float wobble = 0.28f * Mathf.Sin(along * Mathf.PI) + 0.05f;
                _pts[i] = _from + _dir * dist + (ortho * Random.Range(-1f, 1f)
                    + ortho2 * Random.Range(-1f, 1f)) * (i == 0 ? 0f : wobble);
            }
            _halo.positionCount = _pts.Length;
            _halo.SetPositions(_pts);
            _halo.widthMultiplier = flutter;
            _core.positionCount = _pts.Length;
            _core.SetPositions(_pts);
            _core.widthMultiplier = fade;
            // The head extends 0.25 ahead of the tip and 0.6 behind it. After arrival it widens
            // 1.6×.
            _head.SetPosition(0, tip + _dir * 0.25f);
            _head.SetPosition(1, tip - _dir * 0.6f);
            _head.widthMultiplier = flutter * (_arrived < 0f ? 1f : 1.6f);
            _light.transform.position = tip;
            // The light flickers with the flutter factor and doubles at arrival, while fade dims
            // it.
            _light.intensity = 4f * flutter * (_arrived < 0f ? 1f : 2f);
            // A head spark fires with 25% chance per frame, so how often sparks appear depends on
            // the frame rate.
            if (_arrived < 0f && Random.value < 0.25f)
            {
                int spark = _nextHeadSpark;
                // Sparks are reused round-robin over the prepared array.
                _nextHeadSpark = (_nextHeadSpark + 1) % _headSpark.Length;
                if (_headSpark[spark] != null)
                {
                    _headSpark[spark].Retarget(tip, tip + Random.onUnitSphere * 0.6f);
                    _headSpark[spark].gameObject.SetActive(true);
                    _headSparkUntil[spark] = Time.time + 0.2f;
                }
            }
            for (int i = 0; i < _headSpark.Length; i++)
                if (_headSpark[i] != null && Time.time >= _headSparkUntil[i]) _headSpark[i].gameObject.SetActive(false);
            // Arrival sparks are hidden 0.2 s after the impact.
            if (_arrived >= 0f && Time.time - _arrived >= 0.2f)
            {
                for (int i = 0; i < _arrivalBlue.Length; i++) if (_arrivalBlue[i] != null) _arrivalBlue[i].gameObject.SetActive(false);
                for (int i = 0; i < _arrivalWhite.Length; i++) if (_arrivalWhite[i] != null) _arrivalWhite[i].gameObject.SetActive(false);
            }
        }

        private void Arrive()
        {
            _arrived = Time.time;
            ElectricVisualSparks.Show(_arrivalBlue);
            ElectricVisualSparks.Show(_arrivalWhite);
        }
    }
}
