/*
 * Short-lived procedural sword effects: line-drawn wind fans, wind curls and steel rings, plus a
 * spinning water wave mesh. Each component's Init builds its child LineRenderers or mesh and
 * schedules its own destruction, so Init must run right after the component is added, before its
 * first Update reads the arrays. Every Update adds frame time to _age, derives life from 0 to 1
 * over Lifetime and fades width and alpha by one minus life while recomputing points. Materials
 * and the steel spark colour come from SwordTechniqueVfx.
 */
using UnityEngine;

namespace PRIRONOR.Weapons.Techniques.Runtime
{
    /// <summary>
    ///     Procedural line wind: a fan of lifting streams spreading along the swing's direction.
    /// </summary>
    internal sealed class ProceduralWindFan : MonoBehaviour
    {
        private LineRenderer[] _streams;
        private Vector3 _origin, _dir;
        private Color _color;
        private float _range;
        private float _age;
        private const int PointsPerStream = 20;
        /// <summary>
        /// Fade reaches zero at Lifetime; the object is destroyed 0.1 seconds later, so the last
        /// frames draw fully faded lines.
        /// </summary>
        private const float Lifetime = 0.45f;

        internal void Init(Vector3 origin, Vector3 dir, float range, int count, Color color)
        {
            _origin = origin;
            _dir = dir.normalized;
            _range = range;
            _color = color;
            _streams = new LineRenderer[count];
            Material lines = SwordTechniqueVfx.GetLineMaterial();
            for (var i = 0; i < count; i++)
            {
                var go = new GameObject("WindStream_" + i);
                // Streams are children, so destroying the root removes them; they draw in world
                // space, so the parent's transform does not move their points.
                go.transform.SetParent(transform, false);
                LineRenderer line = go.AddComponent<LineRenderer>();
                line.sharedMaterial = lines;
                line.useWorldSpace = true;
                line.positionCount = PointsPerStream;
                line.startWidth = line.endWidth = 0.08f;
                _streams[i] = line;
            }

            Destroy(gameObject, Lifetime + 0.1f);
        }

        private void Update()
        {
            _age += Time.deltaTime;
            float life = Mathf.Clamp01(_age / Lifetime);
            float fade = 1f - life;
            // Horizontal perpendicular to the swing; a straight up or down direction makes the
            // cross product zero, so world right is used instead.
            Vector3 side = Vector3.Cross(Vector3.up, _dir).normalized;
            if (side.sqrMagnitude < 0.001f)
            {
                side = Vector3.right;
            }

            for (var s = 0; s < _streams.Length; s++)
            {
                LineRenderer line = _streams[s];
                if (line == null)
                {
                    continue;
                }

                line.startWidth = line.endWidth = 0.08f * fade;
                line.startColor = line.endColor = new Color(_color.r, _color.g, _color.b, fade * 0.7f);
                // Spreads streams evenly across -1 to 1, so 5 streams get -1, -0.5, 0, 0.5 and 1,
                // and a single stream sits at the centre.
                float t = _streams.Length <= 1
                              ? 0f
                              : Mathf.Lerp(-1f, 1f, s / (float)(_streams.Length - 1));
                // Length grows from 30% to 100% of range over life, and edge streams run up to 20%
                // longer: range 10 at full life gives 10 for t = ±1 and 8 for t = 0.
                float reach = _range * (0.8f + 0.2f * Mathf.Abs(t)) * (0.3f + 0.7f * life);
                for (var i = 0; i < PointsPerStream; i++)
                {
                    float along = i / (PointsPerStream - 1f);
                    // Side and lift offsets grow with the square of the distance along the stream,
                    // so all streams leave the origin together and bend outward, ending up to 1.5
                    // units sideways and 0.2 up.
                    line.SetPosition(i, _origin + _dir * (reach * along)
                                        + side * (t * along * along * 1.5f)
                                        + Vector3.up * (0.2f * along * along));
                }
            }
        }
    }

    /// <summary>
    /// Spiral curls of wind lines fanned evenly around a centre, each sweeping outward in the
    /// horizontal plane and drifting slightly along the swing direction; built and faded like the
    /// fan, over a shorter lifetime.
    /// </summary>
    internal sealed class ProceduralWindCurls : MonoBehaviour
    {
        private LineRenderer[] _curls;
        private Vector3 _center, _dir;
        private Color _color;
        private float _reach;
        private float _age;
        private const int PointsPerCurl = 18;
        private const float Lifetime = 0.35f;

        internal void Init(Vector3 center, Vector3 dir, int count, Color color, float reach)
        {
            _center = center;
            _dir = dir.normalized;
            _color = color;
            _reach = reach;
            _curls = new LineRenderer[count];
            Material lines = SwordTechniqueVfx.GetLineMaterial();
            for (var c = 0; c < count; c++)
            {
                var go = new GameObject("WindCurl_" + c);
                go.transform.SetParent(transform, false);
                LineRenderer line = go.AddComponent<LineRenderer>();
                line.sharedMaterial = lines;
                line.useWorldSpace = true;
                line.positionCount = PointsPerCurl;
                line.startWidth = line.endWidth = 0.07f;
                _curls[c] = line;
            }

            Destroy(gameObject, Lifetime + 0.1f);
        }

        private void Update()
        {
            _age += Time.deltaTime;
            float life = Mathf.Clamp01(_age / Lifetime);
            float fade = 1f - life;
            for (var c = 0; c < _curls.Length; c++)
            {
                LineRenderer line = _curls[c];
                if (line == null)
                {
                    continue;
                }

                line.startWidth = line.endWidth = 0.07f * fade;
                line.startColor = line.endColor = new Color(_color.r, _color.g, _color.b, fade * 0.8f);
                // Curls start at evenly spaced angles, so with 4 curls the phases are 0, π/2, π
                // and 3π/2.
                float phase = c * Mathf.PI * 2f / _curls.Length;
                for (var i = 0; i < PointsPerCurl; i++)
                {
                    float t = i / (PointsPerCurl - 1f);
                    // Radius grows along each curl from the centre outward, and the whole curl
                    // widens from 60% to 100% of _reach over life.
                    float reach = _reach * t * (0.6f + 0.4f * life);
                    // Each curl turns through 1.5π, three quarters of a circle, from its phase.
                    float theta = phase + t * Mathf.PI * 1.5f;
                    // The spiral lies in world XZ around the centre whatever the direction; the
                    // direction only adds a 0.3 unit drift, with a 0.1 rise at the tip.
                    line.SetPosition(i, _center + _dir * (0.3f * t)
                                            + new Vector3(Mathf.Cos(theta) * reach, 0.1f * t,
                                                          Mathf.Sin(theta) * reach));
                }
            }
        }
    }

    /// <summary>
    ///     Three widening rings of steel, alternating direction and colour, spinning around the
    ///     center as they fade.
    /// </summary>
    internal sealed class ProceduralSteelStorm : MonoBehaviour
    {
        private LineRenderer[] _lines;
        private Vector3 _center;
        private Color _color;
        private float _radius;
        private float _age;
        private const int Rings = 3;
        private const int PointsPerRing = 28;
        private const float Lifetime = 0.65f;

        internal void Init(Vector3 center, Color color, float radius)
        {
            _center = center;
            _color = color;
            _radius = radius;
            _lines = new LineRenderer[Rings];
            Material lines = SwordTechniqueVfx.GetLineMaterial();
            for (var r = 0; r < Rings; r++)
            {
                var go = new GameObject("SteelRing_" + r);
                go.transform.SetParent(transform, false);
                LineRenderer line = go.AddComponent<LineRenderer>();
                line.sharedMaterial = lines;
                line.useWorldSpace = true;
                line.positionCount = PointsPerRing;
                line.startWidth = line.endWidth = 0.15f;
                // Rings are fixed at three, so _lines is sized by Rings rather than by an
                // argument.
                _lines[r] = line;
            }

            Destroy(gameObject, Lifetime + 0.1f);
        }

        private void Update()
        {
            _age += Time.deltaTime;
            float life = Mathf.Clamp01(_age / Lifetime);
            float fade = 1f - life;
            for (var r = 0; r < Rings; r++)
            {
                LineRenderer line = _lines[r];
                if (line == null)
                {
                    continue;
                }

                line.startWidth = line.endWidth = 0.15f * fade;
                // Even rings use the given colour and odd rings the steel spark colour.
                Color c = r % 2 == 0 ? _color : SwordTechniqueVfx.SteelSpark;
                line.startColor = line.endColor = new Color(c.r, c.g, c.b, fade);
                // Ring radii start at 0.5, 0.75 and 1.0 of the radius scaled by 0.9 and widen 10%
                // over life: radius 4 begins at 1.8, 2.7 and 3.6.
                float ring = _radius * (0.5f + 0.25f * r) * (0.9f + 0.1f * life);
                // Rings alternate spin direction at 6 radians per second, each offset 1.2 radians
                // so they do not line up.
                float rot = ((r % 2 == 0 ? 1f : -1f) * _age * 6f) + r * 1.2f;
                // Heights are -0.2, 0.1 and 0.4, stacking the rings upward.
                float lift = 0.3f * r - 0.2f;
                for (var i = 0; i < PointsPerRing; i++)
                {
                    // Each ring spans 1.8π, leaving an open gap of 0.2π rather than a closed loop.
                    float theta = rot + i / (PointsPerRing - 1f) * Mathf.PI * 1.8f;
                    line.SetPosition(i, _center + new Vector3(Mathf.Cos(theta) * ring, lift,
                                                              Mathf.Sin(theta) * ring));
                }
            }
        }
    }

    /// <summary>
    ///     The water wave is seawater upon the earth: a crest that rises, surges and gives way,
    ///     abyss-blue below, Great-Sea breaking above.
    /// </summary>
    internal sealed class ProceduralWaterWave : MonoBehaviour
    {
        private Mesh _mesh;
        private Vector3[] _vertices;
        private float[] _cos, _sin;
        private float _radius;
        private float _age;
        private const int Segments = 48;
        private const float Lifetime = 0.75f;

        internal void Init(Vector3 center, float radius)
        {
            _radius = radius;
            _mesh = new Mesh();
            // Two vertices per segment: even indices are the inner foot at the wave's base and odd
            // indices the outer crest.
            _vertices = new Vector3[Segments * 2];
            _cos = new float[Segments];
            _sin = new float[Segments];
            var triangles = new int[Segments * 6];
            var colors = new Color[Segments * 2];
            for (var i = 0; i < Segments; i++)
            {
                float theta = i * Mathf.PI * 2f / Segments;
                _cos[i] = Mathf.Cos(theta);
                _sin[i] = Mathf.Sin(theta);
                // b wraps the last segment back to index 0, so the band closes into a full ring.
                int a = i * 2, b = ((i + 1) % Segments) * 2;
                int t = i * 6;
                triangles[t] = a;
                triangles[t + 1] = b;
                triangles[t + 2] = a + 1;
                triangles[t + 3] = a + 1;
                triangles[t + 4] = b;
                triangles[t + 5] = b + 1;
                // abyss-blue foot, Great-Sea crest
                colors[a] = new Color(0.02f, 0.24f, 0.95f, 0.9f);
                colors[a + 1] = new Color(0.12f, 0.75f, 1f, 0.85f);
            }

            // Vertices are filled before triangles are assigned, since Unity rejects triangle
            // indices beyond the current vertex count.
            UpdateGeometry();
            _mesh.triangles = triangles;
            _mesh.colors = colors;
            gameObject.AddComponent<MeshFilter>().sharedMesh = _mesh;
            MeshRenderer mr = gameObject.AddComponent<MeshRenderer>();
            mr.sharedMaterial = SwordTechniqueVfx.GetMeshMaterial();
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            // Unlike the line effects there is no extra delay, because the wave is already sinking
            // when it is removed.
            Destroy(gameObject, Lifetime);
        }

        private void UpdateGeometry()
        {
            float life = Mathf.Clamp01(_age / Lifetime);
            // The crest expands from 55% to 100% of the radius, while the band's depth is capped
            // at 0.85 and shrinks to 35%: radius 4 starts with outer 2.2 and depth 0.85 and ends
            // with outer 4 and depth about 0.30.
            float outer = _radius * Mathf.Lerp(0.55f, 1f, life);
            float innerDepth = Mathf.Min(0.85f, _radius * 0.25f) * (1f - life * 0.65f);
            for (var i = 0; i < Segments; i++)
            {
                // A ripple with a 12-segment period and 0.12 amplitude travels around the ring as
                // _age advances.
                float wobble = Mathf.Sin(i * Mathf.PI / 6f - _age * 12f) * 0.12f;
                _vertices[i * 2] = new Vector3(_cos[i] * (outer - innerDepth), wobble,
                                               _sin[i] * (outer - innerDepth));
                // The crest sits 0.25 above the foot, so the band slopes up and outward.
                _vertices[i * 2 + 1] = new Vector3(_cos[i] * outer, 0.25f + wobble,
                                                   _sin[i] * outer);
            }

            _mesh.vertices = _vertices;
            _mesh.RecalculateBounds();
        }

        private void Update()
        {
            _age += Time.deltaTime;
            // Spins at 180 degrees per second in the negative direction about the vertical axis.
            transform.Rotate(0f, -180f * Time.deltaTime, 0f);
            UpdateGeometry();
            // During the last 30% of the lifetime the wave sinks at 2 units per second.
            if (_age > 0.7f * Lifetime)
            {
                transform.position -= Vector3.up * (2f * Time.deltaTime);
            }
        }

        private void OnDestroy()
        {
            // A mesh created with new Mesh is not freed with its GameObject, so it is destroyed
            // here explicitly.
            if (_mesh != null)
            {
                Destroy(_mesh);
            }
        }
    }
}
