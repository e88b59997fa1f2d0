/*
 * Owns the aim-preview lines for the rain ability and forwards rain events to a shared effect. Its
 * Update polls the session's rain runtime each frame, which calls back ShowAimPreview or
 * HideAimPreview. Show picks a tint by element kind and hands the rain to SwordBowVisuals.Rain.
 * Awake creates the two line renderers; they are hidden when the component is disabled and
 * destroyed with it.
 */
using PRIRONOR.Weapons.Kernel;
using PRIRONOR.Weapons.Presentation;
using UnityEngine;

namespace PRIRONOR.Weapons.Bow
{
    internal sealed class BowRainVisual : MonoBehaviour
    {
        private const int RingSegments = 48;
        private LineRenderer _aimTrajectory;
        private LineRenderer _aimRing;
        private readonly Vector3[] _aimRingPoints = new Vector3[RingSegments];
        /// <summary>
        /// Indexed by the element kind from the runtime: 0 physical, then fire, frost, poison,
        /// lightning and spirit.
        /// </summary>
        private static readonly Color[] ElementColors = { new Color(1f, 0.85f, 0.55f), new Color(1f, 0.45f, 0.12f), new Color(0.55f, 0.85f, 1f), new Color(0.5f, 1f, 0.3f), new Color(0.7f, 0.6f, 1f), new Color(1f, 0.95f, 0.65f) };

        private void Awake()
        {
            _aimTrajectory = SwordVisualResources.NewLine(transform, true, AnimationCurve.Constant(0f, 1f, 0.05f));
            _aimRing = SwordVisualResources.NewLine(transform, true, AnimationCurve.Constant(0f, 1f, 0.05f));
            // Looping closes the ring between the last segment and the first.
            _aimRing.loop = true;
            _aimRing.positionCount = RingSegments;
            Hide();
        }

        internal void Show(Vector3 center, float radius, int arrowCount, float duration, int elementKind, long eventId)
        {
            Color tint;
            // These tints match ElementColors entry for entry, and any unknown kind falls back to
            // the physical colour.
            switch (elementKind)
            {
                case 1: tint = new Color(1f, 0.45f, 0.12f); break;
                case 2: tint = new Color(0.55f, 0.85f, 1f); break;
                case 3: tint = new Color(0.5f, 1f, 0.3f); break;
                case 4: tint = new Color(0.7f, 0.6f, 1f); break;
                case 5: tint = new Color(1f, 0.95f, 0.65f); break;
                default: tint = new Color(1f, 0.85f, 0.55f); break;
            }
            SwordBowVisuals.Rain(center, radius, arrowCount, duration, tint);
        }

        internal void ShowAimPreview(Vector3[] points, int pointCount, float radius, int elementKind)
        {
            // Needs at least a start point and an impact point; the radius limit is the same as in
            // the RPC validation.
            if (_aimTrajectory == null || _aimRing == null || points == null || pointCount < 2 || pointCount > points.Length || !IsFinite(radius) || radius <= 0f || radius > 8f) return;
            Vector3 impact = points[pointCount - 1];
            if (!IsFinite(impact)) return;
            _aimTrajectory.positionCount = pointCount;
            for (int index = 0; index < pointCount; index++)
            {
                // A non-finite point part-way through hides both lines, so a partly written
                // trajectory is never displayed.
                if (!IsFinite(points[index])) { HideAimPreview(); return; }
                _aimTrajectory.SetPosition(index, points[index]);
            }
            // Mostly the wind green, shifted 15% toward the element colour.
            Color color = Color.Lerp(SwordBowWind.Green, ElementColors[Mathf.Clamp(elementKind, 0, ElementColors.Length - 1)], 0.15f);
            Color faint = color;
            // The trajectory fades from 0.15 alpha near the bow to 0.75 at the impact.
            faint.a = 0.15f;
            Color bright = color;
            bright.a = 0.75f;
            _aimTrajectory.startColor = faint;
            _aimTrajectory.endColor = bright;
            for (int index = 0; index < RingSegments; index++)
            {
                float angle = index * Mathf.PI * 2f / RingSegments;
                // 48 segments make a step of 7.5°; the ring lies flat in the horizontal plane,
                // raised 0.08 units above the impact point.
                _aimRingPoints[index] = impact + new Vector3(Mathf.Cos(angle) * radius, 0.08f, Mathf.Sin(angle) * radius);
            }
            _aimRing.SetPositions(_aimRingPoints);
            color.a = 0.8f;
            _aimRing.startColor = _aimRing.endColor = color;
            _aimTrajectory.enabled = true;
            _aimRing.enabled = true;
        }

        internal void HideAimPreview()
        {
            if (_aimTrajectory != null) _aimTrajectory.enabled = false;
            if (_aimRing != null) _aimRing.enabled = false;
        }

        private void Update()
        {
            // Polling from this component lets the runtime drive the preview without owning a
            // per-frame update of its own.
            MTSwordPlugin.Current?.Session?.BowRain?.UpdateAimPreview();
        }

        internal void Hide()
        {
            HideAimPreview();
        }

        private static bool IsFinite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
        private static bool IsFinite(Vector3 value) { return IsFinite(value.x) && IsFinite(value.y) && IsFinite(value.z); }
        /// <summary>
        /// Disabling the object hides both preview lines so a stale arc is not left on screen.
        /// </summary>
        private void OnDisable() { Hide(); }
        private void OnDestroy()
        {
            // The lines live on separate child objects, so they are destroyed explicitly along
            // with this component.
            if (_aimTrajectory != null) Destroy(_aimTrajectory.gameObject);
            if (_aimRing != null) Destroy(_aimRing.gameObject);
        }
    }
}
