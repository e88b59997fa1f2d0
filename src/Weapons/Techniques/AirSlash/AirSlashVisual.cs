/*
 * Draws a wave's crescent with a 17-point LineRenderer built in Awake. Show reshapes and enables
 * it on each call, and Hide disables it. If the sprite shader cannot be found, no renderer is
 * created and both calls do nothing.
 */
using PRIRONOR.Weapons.Presentation;
using UnityEngine;

namespace PRIRONOR.Weapons.Techniques.AirSlash
{
    /// <summary>
    /// A crescent polyline shown across a travelling wave. Its material is registered
    /// with the shared visual resources and destroyed with the component.
    /// </summary>
    internal sealed class AirSlashVisual : MonoBehaviour
    {
        private LineRenderer _line;
        private Material _material;
        private const int Points = 17;

        private void Awake()
        {
            Shader shader = SwordVisualResources.FindShader("Sprites/Default");
            if (shader == null)
            {
                return;
            }

            _material = SwordVisualResources.Counted(new Material(shader));
            _line = gameObject.AddComponent<LineRenderer>();
            _line.sharedMaterial = _material;
            _line.useWorldSpace = true;
            _line.positionCount = Points;
            _line.startWidth = 0.075f;
            _line.endWidth = 0.075f;
            _line.startColor = new Color(0.4f, 0.85f, 1f, 0.9f);
            _line.endColor = new Color(0.85f, 0.97f, 1f, 0.9f);
            _line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _line.receiveShadows = false;
            // Starts hidden until the first Show.
            _line.enabled = false;
        }

        /// <summary>A polyline across the wave, bowed by its width so the wave reads as a crescent.</summary>
        internal void Show(Vector3 center, Vector3 direction, float width)
        {
            Show(center, direction, width, new Color(0.4f, 0.85f, 1f, 0.9f), 0.075f);
        }

        internal void Show(Vector3 center, Vector3 direction, float width, Color color, float lineWidth = 0.08f)
        {
            if (_line == null)
            {
                return;
            }

            _line.startWidth = lineWidth;
            _line.endWidth = lineWidth;
            _line.startColor = color;
            // The end colour is the given colour moved 40 percent toward white.
            _line.endColor = Color.Lerp(color, Color.white, 0.4f);
            // across lies horizontally, perpendicular to the wave; a nearly vertical direction
            // makes this cross product near zero, so forward is used instead.
            Vector3 across = Vector3.Cross(Vector3.up, direction);
            if (across.sqrMagnitude < 0.001f)
            {
                across = Vector3.Cross(Vector3.forward, direction);
            }

            across.Normalize();
            Vector3 up = Vector3.Cross(direction, across).normalized;
            float half = width * 0.5f;
            for (int i = 0; i < Points; i++)
            {
                // t runs from -1 at the first point, through 0 at point 8, to 1 at point 16.
                float t = 2f * i / (Points - 1) - 1f;
                // Points spread across the full width, sweep back by t² and lift slightly in the
                // middle: width 1.6 puts the ends 0.8 to each side and 0.48 behind the centre,
                // with the midpoint 0.08 up.
                _line.SetPosition(i, center + across * (t * half)
                    - direction * (t * t * half * 0.6f)
                    + up * (0.1f * half * (1f - t * t)));
            }

            _line.enabled = true;
        }

        internal void Hide()
        {
            if (_line != null)
            {
                _line.enabled = false;
            }
        }

        private void OnDisable()
        {
            // Disabling the component also hides the line.
            Hide();
        }

        private void OnDestroy()
        {
            Hide();
            if (_material != null)
            {
                Destroy(_material);
            }

            _material = null;
        }
    }

}
