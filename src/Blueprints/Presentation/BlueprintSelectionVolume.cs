/*
 * Draws a capture-volume outline as a set of reusable line renderers under one root whose position
 * and yaw come from each Show call. The line positions are local to the root, so Show moves the
 * root and rebuilds only the outline. A sphere is drawn as three great circles plus two latitude
 * rings, and a box or cylinder as top and bottom outlines with four vertical edges. Each shape
 * also gets a heading marker that points along the volume's facing. Dispose frees the root and its
 * material once, after which Show does nothing.
 */
using System;
using PRIRONOR.Blueprints.Capture;
using UnityEngine;

namespace PRIRONOR.Blueprints.Presentation
{
    internal sealed class BlueprintSelectionVolume : IDisposable
    {
        /// <summary>
        /// Number of points in each circle, which is closed by the line's loop flag.
        /// </summary>
        private const int CircleSegments = 80;
        private readonly GameObject _root;
        private readonly Material _material;
        /// <summary>
        /// Slots 0–6 hold shape edges and slots 7–8 hold the heading marker. A sphere uses 0–4, a
        /// box uses 0–5, and a cylinder uses 0–6, where slot 6 is its middle ring.
        /// </summary>
        private readonly LineRenderer[] _lines = new LineRenderer[9];
        private bool _disposed;

        internal BlueprintSelectionVolume()
        {
            Shader shader = Shader.Find("Sprites/Default");
            if (shader == null) throw new InvalidOperationException("Blueprint selection shader is unavailable.");
            _material = new Material(shader);
            _root = new GameObject("MT_BlueprintSelectionVolume");
            for (int i = 0; i < _lines.Length; i++)
            {
                GameObject child = new GameObject("SelectionEdge");
                child.transform.SetParent(_root.transform, false);
                LineRenderer line = child.AddComponent<LineRenderer>();
                line.sharedMaterial = _material;
                // Local space lets one root transform place and rotate every edge together.
                line.useWorldSpace = false;
                line.startWidth = line.endWidth = .12f;
                line.startColor = line.endColor = new Color(.3f, .9f, 1f, .9f);
                line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                line.receiveShadows = false;
                line.enabled = false;
                _lines[i] = line;
            }
        }

        internal void Show(Vector3 origin, float yaw, float radius, float below, float above, CaptureShape shape)
        {
            if (_disposed) return;
            _root.transform.SetPositionAndRotation(origin, Quaternion.Euler(0f, yaw, 0f));
            // Every line is hidden first, so lines from an earlier shape do not linger. For
            // example, slot 6 disappears when the shape switches from cylinder to box.
            for (int i = 0; i < _lines.Length; i++) _lines[i].enabled = false;
            if (shape == CaptureShape.Sphere)
            {
                Circle(_lines[0], radius, 0f, 0);
                Circle(_lines[1], radius, 0f, 1);
                Circle(_lines[2], radius, 0f, 2);
                float half = radius * .5f;
                // Each latitude ring at ±radius/2 has radius √(r² − (r/2)²) = r·√3/2, so r = 10
                // gives about 8.66.
                float horizontal = Mathf.Sqrt(radius * radius - half * half);
                Circle(_lines[3], horizontal, half, 0);
                Circle(_lines[4], horizontal, -half, 0);
            }
            else
            {
                if (shape == CaptureShape.Box)
                {
                    Square(_lines[0], radius, -below);
                    Square(_lines[1], radius, above);
                }
                else
                {
                    Circle(_lines[0], radius, -below, 0);
                    Circle(_lines[1], radius, above, 0);
                    Circle(_lines[6], radius, 0f, 0);
                }
                for (int i = 0; i < 4; i++)
                {
                    // The four angles are 45°, 135°, 225° and 315°. For a box, multiplying radius
                    // by √2 reaches the square's corners (±r, ±r), so r = 10 gives about 14.14.
                    // For a cylinder the verticals sit on the rim.
                    float angle = (float)Math.PI * (.25f + i * .5f);
                    float corner = shape == CaptureShape.Box ? radius * Mathf.Sqrt(2f) : radius;
                    Vector3 start = new Vector3(Mathf.Cos(angle) * corner, -below, Mathf.Sin(angle) * corner);
                    Vector3 end = start; end.y = above;
                    Segment(_lines[i + 2], start, end);
                }
            }
            // The marker runs along local forward to the rim, then rises min(2, r/4), so r = 4
            // gives 1 and r = 20 gives 2.
            Segment(_lines[7], Vector3.zero, Vector3.forward * radius);
            Segment(_lines[8], Vector3.forward * radius, Vector3.forward * radius + Vector3.up * Mathf.Min(2f, radius * .25f));
        }

        private static void Configure(LineRenderer line, int count, bool loop) { line.enabled = true; line.positionCount = count; line.loop = loop; }
        private static void Segment(LineRenderer line, Vector3 first, Vector3 second) { Configure(line, 2, false); line.SetPosition(0, first); line.SetPosition(1, second); }
        private static void Square(LineRenderer line, float radius, float height) { Configure(line, 4, true); line.SetPosition(0, new Vector3(-radius, height, -radius)); line.SetPosition(1, new Vector3(-radius, height, radius)); line.SetPosition(2, new Vector3(radius, height, radius)); line.SetPosition(3, new Vector3(radius, height, -radius)); }
        private static void Circle(LineRenderer line, float radius, float height, int plane)
        {
            Configure(line, CircleSegments, true);
            for (int i = 0; i < CircleSegments; i++)
            {
                float angle = i * 2f * (float)Math.PI / CircleSegments;
                float first = Mathf.Cos(angle) * radius;
                float second = Mathf.Sin(angle) * radius;
                // Plane 1 is the vertical XY circle and plane 2 the vertical YZ circle, and both
                // ignore height. Any other value draws a horizontal ring at height.
                Vector3 point = plane == 1 ? new Vector3(first, second, 0f) : plane == 2 ? new Vector3(0f, second, first) : new Vector3(first, height, second);
                line.SetPosition(i, point);
            }
        }

        public void Dispose()
        {
            // The guard lets Dispose run more than once and stops Show from touching destroyed
            // objects.
            if (_disposed) return;
            _disposed = true;
            if (_root != null) UnityEngine.Object.Destroy(_root);
            if (_material != null) UnityEngine.Object.Destroy(_material);
        }
    }
}
