/*
 * Draws a short traveling burst of lightning from one point to another. Create either forwards the
 * request through ElementalVfxRpc or builds a root object. That root holds a native chainlightning
 * hit copy as the moving head, plus three branches, each made of a halo line and a core line, all
 * sharing one material. LateUpdate moves the head and a short jittered segment along the path over
 * the first 82% of the lifetime, then thins the lines out. The root is destroyed after the
 * duration, and OnDestroy releases the shared material.
 */
using UnityEngine;

namespace PRIRONOR.Magic.Execution.Vfx
{

    /// <summary>Descarga viajera usando la chispa nativa de chainlightning como cabeza real. Un tramo corto de arcos recorre la línea del origen al blanco y se desvanece al final de su vida.</summary>
    internal sealed class TravelingDischargeVisual : MonoBehaviour
    {

        private const int Branches = 3;
        private const int Points = 9;
        private readonly LineRenderer[] _cores = new LineRenderer[Branches];
        private readonly LineRenderer[] _halos = new LineRenderer[Branches];
        private readonly Vector3[] _points = new Vector3[Points];
        /// <summary>
        /// Random offsets for each branch and each point. They are reused between refreshes so the
        /// arcs don't shimmer on every frame.
        /// </summary>
        private readonly Vector2[,] _noise = new Vector2[Branches, Points];
        private Material _material;
        private Transform _nativeSpark;
        private Vector3 _from, _to, _side, _up;
        /// <summary>
        /// _length is the world length of the visible segment. _distance is the full distance from
        /// origin to target. _nextNoise is the time of the next noise refresh.
        /// </summary>
        private float _born, _duration, _length, _distance, _nextNoise;

        internal static void Create(Vector3 from, Vector3 to, Color color, float duration)
        {
            if (!ElementalVfxRpc.IsPlaying)
            {
                ElementalVfxRpc.Send(ElementalVisual.TravelingDischarge, from, to, duration, 0f, 0f, 0f, color);
                return;
            }
            if (ElementalVfxRpc.Headless || !MagicVfxSettings.CustomEffects) return;
            // Endpoints closer than 0.1 are skipped. This also keeps _distance above zero for the
            // _length/_distance ratio.
            if ((to - from).sqrMagnitude < 0.01f) return;
            GameObject root = new GameObject("MT_DescargaViajera");
            TravelingDischargeVisual visual = root.AddComponent<TravelingDischargeVisual>();
            visual._from = from;
            visual._to = to;
            // The floor of 0.08 s keeps the life ratio in LateUpdate away from division by zero.
            visual._duration = Mathf.Max(0.08f, duration);
            visual._born = Time.time;
            visual._distance = Vector3.Distance(from, to);
            // The segment is 12% of the distance, clamped to between 0.5 and 4. For example, 10 m
            // gives 1.2 m, and 50 m gives 6, which clamps to 4.
            visual._length = Mathf.Clamp(visual._distance * 0.12f, 0.5f, 4f);
            Vector3 axis = (to - from).normalized;
            visual._side = Vector3.Cross(axis, Vector3.up);
            // If the path is nearly vertical, the cross product with up collapses, so the right
            // axis is used instead.
            if (visual._side.sqrMagnitude < 0.01f) visual._side = Vector3.Cross(axis, Vector3.right);
            visual._side.Normalize();
            visual._up = Vector3.Cross(visual._side, axis);
            GameObject spark = MagicFx.LocalCopy(MagicFx.Prefab("fx_chainlightning_hit"), from, Quaternion.identity);
            // Parenting keeps the spark's world position and lets it be destroyed together with
            // the root.
            if (spark != null) spark.transform.SetParent(root.transform, true);
            if (spark != null)
            {
                visual._nativeSpark = spark.transform;
                // Colliders are removed so the decorative spark can't interact physically with
                // anything.
                foreach (Collider collider in spark.GetComponentsInChildren<Collider>(true)) Destroy(collider);
                // la chispa es solo decoración: sus luces no proyectan sombras
                foreach (Light light in spark.GetComponentsInChildren<Light>(true)) light.shadows = LightShadows.None;
            }
            // The material must exist before Line runs, because each line assigns _material.
            visual._material = MagicMaterials.New(MagicMaterials.Tex("heal_streak"), Color.white);
            for (int j = 0; j < Branches; j++)
            {
                visual._halos[j] = visual.Line("Halo", color, 0.1f);
                visual._cores[j] = visual.Line("Nucleo", Color.Lerp(color, Color.white, 0.8f), 0.028f);
            }
            // Runs LateUpdate once right away, so the lines have real positions on their first
            // rendered frame.
            visual.LateUpdate();
            Destroy(root, visual._duration);
        }

        private LineRenderer Line(string name, Color color, float width)
        {
            GameObject child = new GameObject(name);
            child.transform.SetParent(transform, false);
            LineRenderer line = child.AddComponent<LineRenderer>();
            line.sharedMaterial = _material;
            line.useWorldSpace = true;
            line.positionCount = Points;
            // en aditivo y con textura blanca el color del material queda sin efecto: teñido explícito
            line.startColor = line.endColor = color;
            line.startWidth = width;
            // Lines taper to 35% of their width toward the last point.
            line.endWidth = width * 0.35f;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            return line;
        }

        private void LateUpdate()
        {
            // la cabeza recorre el trazo en el 82% de la vida; el resto se desvanece
            const float Travel = 0.82f;
            // Example: duration 0.5 s at 0.2 s gives life 0.4, and travel = 0.4/0.82 ≈ 0.49.
            // Travel reaches 1 at 0.41 s.
            float life = Mathf.Clamp01((Time.time - _born) / _duration);
            float travel = Mathf.Clamp01(life / Travel);
            // la spark nativa recibe la misma fase lineal: aporta la cabeza real sin añadir luces ni materiales
            if (_nativeSpark != null) _nativeSpark.position = Vector3.Lerp(_from, _to, travel);
            if (Time.time >= _nextNoise)
            {
                // Noise is refreshed about every 35 ms, independent of frame rate.
                _nextNoise = Time.time + 0.035f;
                for (int i = 0; i < Branches; i++)
                    for (int j = 0; j < Points; j++) _noise[i, j] = Random.insideUnitCircle;
            }
            for (int i = 0; i < Branches; i++)
            {
                // Each later branch trails by 1.5% of the path. Its start is one segment length
                // behind its end and never goes before the origin.
                float end = Mathf.Clamp01(travel - i * 0.015f), start = Mathf.Max(0f, end - _length / _distance);
                for (int j = 0; j < Points; j++)
                {
                    float along = j / (float)(Points - 1);
                    // The sine makes each segment's ends zero so they stay on the path. Peak
                    // jitter is 0.15, 0.24 and 0.33 for the three branches.
                    float amplitude = Mathf.Sin(along * Mathf.PI) * (0.15f + i * 0.09f);
                    Vector2 noise = _noise[i, j];
                    _points[j] = Vector3.Lerp(_from, _to, Mathf.Lerp(start, end, along)) + (_side * noise.x + _up * noise.y) * amplitude;
                }
                _halos[i].SetPositions(_points);
                _cores[i].SetPositions(_points);
                // Width stays full until life reaches 0.82, then falls linearly to 0 at life 1.
                // Branches after the first are capped at 70%.
                float fade = (1f - Mathf.InverseLerp(Travel, 1f, life)) * (i == 0 ? 1f : 0.7f);
                _halos[i].widthMultiplier = fade;
                _cores[i].widthMultiplier = fade;
            }
        }

        private void OnDestroy() { if (_material != null) Destroy(_material); }
    }
}
