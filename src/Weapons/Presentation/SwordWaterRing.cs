/*
 * Builds and animates a short-lived flat band of water shaped as a full ring or a partial arc
 * around a point. Sweep and Crescent both go through Spawn, which precomputes each segment's angle
 * and vertex colours once, creates the mesh object and schedules its destruction after the
 * lifetime. Update then turns the object, rebuilds the vertex positions each frame through
 * UpdateGeometry, and sinks the ring late in its life.
 */
using UnityEngine;

namespace PRIRONOR.Weapons.Presentation
{
    internal sealed class SwordWaterRing : MonoBehaviour
    {
        private const int Segments = 64;

        public static void Sweep(Vector3 center, float radius)
        {
            // Wind trails are added only when the ring itself spawned.
            if (Spawn(center, radius, 360f, 0f, 0.75f, 0.55f, -180f) != null) SwordWindTrails.Spin(center + Vector3.up * 0.2f, radius, 10, -1f, new Color(0.05f, 0.55f, 1f), 3.2f);
        }

        public static void Crescent(Vector3 center, float radius, float arc, float yaw, float lifetime, float growFrom, float spin, float width = -1f, float tilt = 0f)
        {
            var ring = Spawn(center, radius, arc, yaw, lifetime, growFrom, spin);
            if (ring == null) return;
            if (width > 0f) { ring._width = width; ring.UpdateGeometry(); }
            // Tilt replaces the yaw-only rotation that Spawn set, and the spin in Update then
            // turns the ring around its own tilted up axis.
            if (tilt != 0f) ring.transform.rotation = Quaternion.Euler(0f, yaw, 0f) * Quaternion.Euler(0f, 0f, tilt);
        }

        private static SwordWaterRing Spawn(Vector3 center, float radius, float arc, float yaw, float lifetime, float growFrom, float spin)
        {
            // Returns null when effects are off or the radius is outside (0, 30], so callers must
            // check the result.
            if (!SwordPresentationConfig.SlashEffects || radius <= 0f || radius > 30f) return null;

            bool full = arc >= 359.9f;
            var ringObject = new GameObject("MT_OlaCircular");
            ringObject.transform.SetPositionAndRotation(center, Quaternion.Euler(0f, yaw, 0f));
            var ring = ringObject.AddComponent<SwordWaterRing>();
            ring._radius = radius;
            ring._lifetime = lifetime;
            ring._from = growFrom;
            ring._spin = spin;
            ring._mesh = new Mesh();
            // A full ring closes with 64 quads, the last joining back to vertex pair 0; a partial
            // arc leaves that gap open with 63.
            int stripSegments = full ? Segments : Segments - 1;
            var triangles = new int[stripSegments * 6];
            var colors = new Color[Segments * 2];

            // Example: an arc of 180 gives a step of π/63, so pair 0 sits at 0 and pair 63 at π; a
            // full ring uses 2π/64, so pair 63 stops one step short of pair 0.
            float step = arc * Mathf.Deg2Rad / (full ? Segments : Segments - 1);
            for (int i = 0; i < Segments; i++)
            {
                float angle = i * step;
                ring._cos[i] = Mathf.Cos(angle);
                ring._sin[i] = Mathf.Sin(angle);
                // Partial arcs fade out at both ends, because sin(0) and sin(π) make pairs 0 and
                // 63 transparent.
                float edge = full ? 1f : Mathf.Sin(Mathf.PI * i / (Segments - 1));
                colors[i * 2] = new Color(0.02f, 0.24f, 0.95f, 0.9f * edge);
                colors[i * 2 + 1] = new Color(0.12f, 0.75f, 1f, 0.85f * edge);
                if (i >= stripSegments) continue;
                int a = i * 2, b = ((i + 1) % Segments) * 2, j = i * 6;
                triangles[j] = a; triangles[j + 1] = b; triangles[j + 2] = a + 1;
                triangles[j + 3] = a + 1; triangles[j + 4] = b; triangles[j + 5] = b + 1;
            }
            ring.UpdateGeometry();
            ring._mesh.triangles = triangles;
            ring._mesh.colors = colors;

            var filter = ringObject.AddComponent<MeshFilter>();
            filter.sharedMesh = ring._mesh;
            var renderer = ringObject.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = SwordVisualResources.Water;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            Destroy(ringObject, lifetime);
            return ring;
        }

        private readonly Vector3[] _vertices = new Vector3[Segments * 2];
        private readonly float[] _cos = new float[Segments];
        private readonly float[] _sin = new float[Segments];
        private Mesh _mesh;
        private float _radius;
        private float _lifetime = 0.75f;
        private float _age;
        private float _from = 0.55f;
        private float _spin = -180f;
        private float _width = -1f;

        private void UpdateGeometry()
        {
            // Example with radius 4 and growFrom 0.55: at progress 0 the outer edge is at 2.2 and
            // the width is min(0.9, 1) = 0.9; at progress 1 the edge reaches 4 and the width
            // shrinks to 0.315.
            float progress = Mathf.Clamp01(_age / _lifetime);
            float distance = _radius * Mathf.Lerp(_from, 1f, progress);
            float width = (_width > 0f ? _width : Mathf.Min(0.9f, _radius * 0.25f)) * (1f - progress * 0.65f);
            for (int i = 0; i < Segments; i++)
            {
                float ripple = Mathf.Sin(i * Mathf.PI / 8f - _age * 12f) * 0.12f;
                _vertices[i * 2] = new Vector3(_cos[i] * (distance - width), ripple, _sin[i] * (distance - width));
                _vertices[i * 2 + 1] = new Vector3(_cos[i] * distance, 0.28f + ripple, _sin[i] * distance);
            }
            _mesh.vertices = _vertices;
            _mesh.RecalculateBounds();
        }

        private void Update()
        {
            _age += Time.deltaTime;
            transform.Rotate(0f, _spin * Time.deltaTime, 0f);
            UpdateGeometry();
            // After 70% of its lifetime the ring sinks at 2 units per second until it is
            // destroyed.
            if (_age > _lifetime * 0.7f)
                transform.position -= Vector3.up * (2f * Time.deltaTime);
        }

        private void OnDestroy()
        {
            // The mesh was created with new in Spawn, so it is released here.
            if (_mesh != null) Destroy(_mesh);
        }
    }
}
