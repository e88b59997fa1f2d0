/*
 * Draws the raven step's temporal scar: a two-layer ribbon mesh that faces the camera along a wavy
 * path, plus child rune, fracture and echo effects. Create builds everything in a disabled state.
 * Capture forwards to the echoes when slash effects are on. Show lays out a 41-point path between
 * two positions, starts the child effects and enables the component. Update then ages the effect
 * and redraws the ribbon, the fractures and the echo fade every frame, and calls Clear once the
 * lifetime ends or slash effects are switched off.
 */
using System;
using PRIRONOR.Visuals;
using UnityEngine;
using UnityEngine.Rendering;

namespace PRIRONOR.Weapons.Presentation
{
    internal sealed class RavenStepTrail : MonoBehaviour
    {
        /// <summary>
        /// One ribbon segment per gap between the 41 path points; each segment holds two quads (8
        /// vertices), a wide dim one and a thin bright one.
        /// </summary>
        private const int Segments = 40;
        private readonly Vector3[] _path = new Vector3[RavenStepTrailRules.Points];
        private Mesh _mesh;
        private MeshRenderer _renderer;
        private readonly Vector3[] _vertices = new Vector3[Segments * 8];
        private readonly Color[] _colors = new Color[Segments * 8];
        private RavenStepRuneTrail _runes;
        private RavenStepFractures _fractures;
        private RavenStepEchoes _echoes;
        private Camera _camera;
        private float _age;
        private int _seed;

        internal static RavenStepTrail Create(Player player)
        {
            GameObject g = new("MT_RavenTemporalScar");
            RavenStepTrail trail = g.AddComponent<RavenStepTrail>();
            trail.Build(player);
            // Disabled so that Update does nothing until Show runs.
            trail.enabled = false;
            return trail;
        }

        private void Build(Player player)
        {
            _mesh = new() { name = "MT_RavenScarMesh" };
            _mesh.MarkDynamic();
            gameObject.AddComponent<MeshFilter>().sharedMesh = _mesh;
            _renderer = gameObject.AddComponent<MeshRenderer>();
            _renderer.sharedMaterial = SwordVisualResources.Water;
            _renderer.shadowCastingMode = ShadowCastingMode.Off;
            _renderer.receiveShadows = false;
            // Segments*2 quads, each indexed (v, v+1, v+2) and (v, v+2, v+3) to match the corner
            // order Draw writes.
            int[] triangles = new int[Segments * 12];
            for (int i = 0; i < Segments * 2; i++)
            {
                int v = i * 4;
                int t = i * 6;
                triangles[t] = v;
                triangles[t + 1] = v + 1;
                triangles[t + 2] = v + 2;
                triangles[t + 3] = v;
                triangles[t + 4] = v + 2;
                triangles[t + 5] = v + 3;
            }
            _mesh.vertices = _vertices;
            _mesh.triangles = triangles;
            _runes = new(transform);
            _fractures = new(transform);
            _echoes = new(player, transform);
        }

        internal void Capture()
        {
            if (SwordPresentationConfig.SlashEffects) _echoes.Capture();
        }

        internal void Show(Vector3 from, Vector3 to, int seed)
        {
            // Clears any running scar first, so a new Show replaces the old one. Moves of 0.5
            // units or less, or disabled slash effects, leave everything hidden.
            Clear();
            float distance = (to - from).magnitude;
            if (!SwordPresentationConfig.SlashEffects || distance <= 0.5f) return;
            _seed = seed;
            _age = 0f;
            _camera = Camera.main;
            transform.position = from;
            Vector3 forward = (to - from) / distance;
            // Builds a basis around the move: right is horizontal and perpendicular to it, and
            // falls back to world right when the move is nearly vertical and the cross product
            // vanishes.
            Vector3 right = Vector3.Cross(forward, Vector3.up);
            if (right.sqrMagnitude < 0.001f) right = Vector3.right;
            right.Normalize();
            Vector3 up = Vector3.Cross(right, forward).normalized;
            for (int i = 0; i < _path.Length; i++)
            {
                float phase = i / (_path.Length - 1f);
                RavenStepTrailRules.Offset(phase, distance, seed,
                    out float extraForward, out float offset, out float height);
                // Path points are relative to this object, which now sits at the start; Offset
                // returns zeros at phase 0 and 1, so the end points lie exactly on the start and
                // the end, lifted 0.85.
                _path[i] = (to - from) * phase
                    + forward * extraForward
                    + right * offset
                    + up * height
                    + Vector3.up * 0.85f;
            }
            // The echo pose keeps only the horizontal heading; a purely vertical move uses the
            // identity rotation.
            Vector3 direction = Vector3.ProjectOnPlane(forward, Vector3.up);
            Quaternion pose = direction.sqrMagnitude > 0.001f
                ? Quaternion.LookRotation(direction)
                : Quaternion.identity;
            // Echoes go at path points 12 and 27 in world space, with the 0.85 lift removed to
            // bring them back to ground level.
            _echoes.Show(from + _path[12] - Vector3.up * 0.85f,
                from + _path[27] - Vector3.up * 0.85f,
                pose);
            _runes.Show(_path, from, seed);
            enabled = true;
            // Drawn once here so the scar appears this frame rather than after the first Update.
            Draw();
        }

        private void Update()
        {
            _age += Time.deltaTime;
            if (_age >= RavenStepTrailRules.Lifetime || !SwordPresentationConfig.SlashEffects)
            {
                Clear();
                return;
            }
            Draw();
        }

        private void Draw()
        {
            // Camera axes fall back to world axes when no camera was found at Show or it has since
            // been destroyed.
            Vector3 cameraRight = _camera ? _camera.transform.right : Vector3.right;
            Vector3 cameraUp = _camera ? _camera.transform.up : Vector3.up;
            for (int i = 0; i < Segments; i++)
            {
                float alpha = RavenStepTrailRules.FragmentAlpha(_age, _seed, i);
                Vector3 from = _path[i];
                Vector3 to = _path[i + 1];
                // Across is perpendicular to both the segment and the line of sight, so each quad
                // faces the camera.
                Vector3 across = Vector3.Cross(to - from,
                    _camera ? transform.position + from - _camera.transform.position : Vector3.forward).normalized;
                for (int layer = 0; layer < 2; layer++)
                {
                    // Each segment fades on its own schedule: width and colour alpha both scale
                    // with its fragment alpha, so it narrows and dims before vanishing.
                    float width = (layer == 0 ? 0.11f : 0.025f) * alpha;
                    int v = i * 8 + layer * 4;
                    _vertices[v] = from - across * width;
                    _vertices[v + 1] = from + across * width;
                    _vertices[v + 2] = to + across * width;
                    _vertices[v + 3] = to - across * width;
                    Color color = layer == 0
                        ? new Color(0.48f, 0.16f, 0.8f, alpha * 0.5f)
                        : new Color(0.9f, 0.75f, 1f, alpha);
                    for (int j = 0; j < 4; j++) _colors[v + j] = color;
                }
            }
            _mesh.vertices = _vertices;
            _mesh.colors = _colors;
            _mesh.RecalculateBounds();
            _renderer.enabled = true;
            _fractures.Draw(_path, _age, _seed, cameraRight, cameraUp);
            // Echoes fade over 0.9 seconds, faster than the 1.8-second scar; at age 0.45 their
            // factor is 0.5.
            _echoes.Fade(Mathf.Clamp01(1f - _age / 0.9f));
        }

        internal void Clear()
        {
            enabled = false;
            if (_renderer != null) _renderer.enabled = false;
            _runes?.Clear();
            _fractures?.Clear();
            _echoes?.Clear();
        }
        private void OnDisable() { if (_renderer != null) _renderer.enabled = false; }
        private void OnDestroy()
        {
            _echoes?.Dispose();
            _fractures?.Dispose();
            if (_mesh != null) Destroy(_mesh);
        }
    }
}
