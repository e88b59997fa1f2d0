/*
 * Draws bundles of thin animated line trails that run along precomputed paths and then fade. Fan,
 * Curls, Spin and Ball each build world-space arrays of 40 points per trail and pass them to
 * Create. Create makes one host object holding a LineRenderer for each path, gives each path a
 * small random start delay, and schedules the host's destruction. Update then shows a moving
 * window of each path, with the head advancing over the travel time and the tail following after
 * the tail time. A shared envelope fades the colour once travel ends.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PRIRONOR.Weapons.Presentation
{
    internal class SwordWindTrails : MonoBehaviour
    {
        private const int Points = 40;
        /// <summary>
        /// Width along each line is thin at the start, widest at 60% and tapered at the end, scaled
        /// per line by thickness.
        /// </summary>
        private static readonly AnimationCurve Width = new AnimationCurve(
            new Keyframe(0f, 0.01f),
            new Keyframe(0.6f, 0.07f),
            new Keyframe(1f, 0.02f));

        private LineRenderer[] _lines;
        private Vector3[][] _paths;
        private float[] _delays;
        private float _travel;
        private float _tail;
        private float _lifetime;
        private float _age;
        private float _opacity;
        private Color _color;

        private static void Create(List<Vector3[]> paths, Color c, float travel, float tail, float thickness, float opacity = 1f)
        {
            // Zero trails, disabled effects or a missing line resource create no object.
            if (!SwordPresentationConfig.SlashEffects || paths.Count == 0 || SwordVisualResources.Line == null) return;

            var host = new GameObject("MT_TrazosViento");
            var set = host.AddComponent<SwordWindTrails>();
            set._paths = paths.ToArray();
            set._lines = new LineRenderer[paths.Count];
            set._delays = new float[paths.Count];
            set._travel = travel;
            set._tail = tail;
            // Lifetime is the travel time plus 0.45 s of fade, and the host lives 0.2 s beyond
            // that.
            set._lifetime = travel + 0.45f;
            set._color = c;
            set._opacity = Mathf.Clamp01(opacity);
            for (int i = 0; i < paths.Count; i++)
            {
                set._delays[i] = Random.Range(0f, 0.1f);
                set._lines[i] = SwordVisualResources.NewLine(host.transform, true, Width);
                set._lines[i].widthMultiplier = thickness;
            }
            Destroy(host, set._lifetime + 0.2f);
        }

        public static void Fan(Vector3 origin, Vector3 direction, float range, int trails, Color c, float thickness = 1f)
        {
            Quaternion rot = Rotation(direction);
            List<Vector3[]> paths = new List<Vector3[]>(trails);
            for (int i = 0; i < trails; i++)
            {
                // Trails spread evenly from side -1 to 1; a single trail goes straight, which also
                // avoids dividing by zero.
                float side = trails == 1 ? 0f : Mathf.Lerp(-1f, 1f, i / (trails - 1f));
                paths.Add(ToWorld(Path(side, range * Random.Range(0.8f, 1.05f), Random.Range(0.2f, 0.4f)), origin, rot));
            }
            Create(paths, c, 0.4f, 0.2f, thickness);
        }

        public static void Curls(Vector3 center, Vector3 direction, int trails, Color c, float range = 1.4f, float opacity = 1f)
        {
            List<Vector3[]> paths = new List<Vector3[]>(trails);
            float azimuth = Random.Range(0f, 360f);
            for (int i = 0; i < trails; i++)
            {
                // Trails start evenly spaced around direction from a random angle, each
                // perpendicular to direction and then tilted forward by 0.8 of it.
                Vector3 outward = Quaternion.AngleAxis(azimuth + i * 360f / trails, direction) * Vector3.Cross(direction, Vector3.up).normalized;
                outward = (outward + direction * 0.8f).normalized;
                paths.Add(ToWorld(Path(i % 2 == 0 ? 0.6f : -0.6f, range * Random.Range(0.7f, 1.1f), 0.18f), center, Rotation(outward)));
            }
            Create(paths, c, 0.3f, 0.16f, 0.8f, opacity);
        }

        public static void Spin(Vector3 center, float radius, int trails, float spinDirection, Color c, float thickness = 1.2f, float opacity = 1f)
        {
            List<Vector3[]> paths = new List<Vector3[]>(trails);
            float offset = Random.Range(0f, Mathf.PI * 2f);
            for (int i = 0; i < trails; i++)
            {
                float r = radius * Random.Range(0.55f, 1f);
                // Start angles are spaced evenly from a random offset, and each trail sweeps 3.4
                // to 5.2 radians in the sign of spinDirection.
                float start = offset + i * Mathf.PI * 2f / trails;
                float sweep = Random.Range(3.4f, 5.2f);
                float rise = Random.Range(-0.1f, 0.5f);
                float baseY = Random.Range(-0.3f, 0.5f);
                var path = new Vector3[Points];
                for (int j = 0; j < Points; j++)
                {
                    float t = j / (float)(Points - 1);
                    float a = start + spinDirection * sweep * t;
                    // The radius widens quadratically to 125% at the end, so trails spiral
                    // outward.
                    float d = r * (1f + 0.25f * t * t);
                    path[j] = center + new Vector3(Mathf.Cos(a) * d, baseY + rise * t, Mathf.Sin(a) * d);
                }
                paths.Add(path);
            }
            Create(paths, c, .45f, .28f, thickness, opacity);
        }

        public static void Ball(Vector3 center, float radius, int trails, Color c, float thickness = 1.2f, float opacity = 1f)
        {
            List<Vector3[]> paths = new List<Vector3[]>(trails);
            for (int i = 0; i < trails; i++)
            {
                // Each trail orbits in its own randomly tilted plane. Alternate trails turn the
                // opposite way, and each widens by up to 15%.
                var tilt = Quaternion.Euler(Random.Range(-70f, 70f), Random.Range(0f, 360f), Random.Range(-70f, 70f));
                float offset = Random.Range(0f, Mathf.PI * 2f);
                float sweep = Random.Range(3.6f, 5.4f) * (i % 2 == 0 ? 1f : -1f);
                float r = radius * Random.Range(0.75f, 1f);
                var path = new Vector3[Points];
                for (int j = 0; j < Points; j++)
                {
                    float a = offset + sweep * j / (Points - 1);
                    float d = r * (1f + 0.15f * j / (Points - 1));
                    path[j] = center + tilt * new Vector3(Mathf.Cos(a) * d, 0f, Mathf.Sin(a) * d);
                }
                paths.Add(path);
            }
            Create(paths, c, .45f, .28f, thickness, opacity);
        }

        private static Quaternion Rotation(Vector3 direction)
        {
            // Looks along direction unless it has almost no horizontal part; then forward is used,
            // because LookRotation with a view parallel to up is degenerate.
            return Quaternion.LookRotation(Vector3.ProjectOnPlane(direction, Vector3.up).sqrMagnitude > 0.001f ? direction.normalized : Vector3.forward, Vector3.up);
        }

        private static Vector3[] ToWorld(Vector3[] local, Vector3 origin, Quaternion rot)
        {
            // Converts the points in place and returns the same array.
            for (int i = 0; i < local.Length; i++) local[i] = origin + rot * local[i];
            return local;
        }

        /// <summary>
        /// Builds a local path along +z: 30 points sweep out to range, drifting sideways by side
        /// and rising, then the last 10 curl through 288° around a centre offset toward the bend,
        /// shrinking to 65% of the curl radius.
        /// </summary>
        private static Vector3[] Path(float side, float range, float curlRadius)
        {
            var p = new Vector3[Points];
            const int sweep = 30;
            float inward = side >= 0f ? 1f : -1f;
            Vector3 end = Vector3.zero;
            for (int i = 0; i < sweep; i++)
            {
                float t = i / (sweep - 1f);
                float lateral = side * (0.15f + range * 0.3f * t * t);
                float vertical = 0.15f * side * side * t + 0.25f * t * t;
                p[i] = end = new Vector3(lateral, vertical, range * t);
            }
            // Example: side 0 and curlRadius 0.18 give 0.144, which is raised to the 0.15 minimum.
            float r = Mathf.Max(0.15f, curlRadius * (0.8f + Mathf.Abs(side)));
            var center = end + new Vector3(inward * r, 0f, 0f);
            for (int i = sweep; i < Points; i++)
            {
                // t runs from 0.1 to 1; near angle 0, cos≈1 puts the first curl point back beside
                // the end of the sweep.
                float t = (i - sweep + 1f) / (Points - sweep);
                float angle = t * Mathf.PI * 1.6f;
                float d = r * (1f - 0.35f * t);
                p[i] = center + new Vector3(-inward * Mathf.Cos(angle) * d, 0.1f * t, Mathf.Sin(angle) * d);
            }
            return p;
        }

        private void Update()
        {
            _age += Time.deltaTime;
            // Example with travel 0.4 and lifetime 0.85: full until age 0.4, half at 0.625 and
            // zero at 0.85.
            float envelope = Mathf.Clamp01(1f - (_age - _travel) / (_lifetime - _travel));
            for (int i = 0; i < _lines.Length; i++)
            {
                var line = _lines[i];
                float local = _age - _delays[i];
                if (local <= 0f) continue;
                // 39 is the last index of a 40-point path. Example with travel 0.4 and tail 0.2:
                // at local 0.2 the head is 20 and the tail 0, drawing 21 points; at local 0.5 the
                // head is 39 and the tail 29, drawing 11.
                int head = Mathf.Clamp(Mathf.CeilToInt(local / _travel * 39f), 0, 39);
                int tail = Mathf.Clamp(Mathf.FloorToInt((local - _tail) / _travel * 39f), 0, head);
                int count = head - tail + 1;
                // Once the tail reaches the head at the path's end, the line is emptied.
                if (count < 2) { line.positionCount = 0; continue; }
                line.positionCount = count;
                for (int j = 0; j < count; j++) line.SetPosition(j, _paths[i][tail + j]);
                SwordVisualResources.SetColor(line, _color, 0.85f * envelope * _opacity);
            }
        }
    }
}
