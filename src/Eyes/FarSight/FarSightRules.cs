/*
 * Zoom arithmetic for far sight: hotkey scroll steps are held within a 4–12 range, bow zoom is
 * interpolated from how far the bow is drawn, and the camera FOV is the base divided by the zoom.
 */
using System;

namespace PRIRONOR.Eyes.FarSight
{
    public static class FarSightRules
    {
        public const float MinZoom = 4f;
        public const float MaxZoom = 12f;
        public const float DefaultBowZoom = 2.5f;
        public const float ManaCostPerSecond = 0.25f;
        public const float MoveSpeedMultiplier = 0.75f;
        public const float TransitionDuration = 0.2f;

        /// <summary>
        /// Clamps after adding: 11 + 1.5 = 12.5 gives 12, and 4 - 1.5 gives 4.
        /// </summary>
        public static float ClampZoom(float current, float delta)
        {
            var zoom = current + delta;

            if (zoom < MinZoom)
            {
                return MinZoom;
            }

            if (zoom > MaxZoom)
            {
                return MaxZoom;
            }

            return zoom;
        }

        public static float CalculateBowZoom(
            float drawPercentage,
            float maxBowZoom = DefaultBowZoom
        )
        {
            // Draw amount is held within 0 to 1, so 0 gives 1x, full draw gives maxBowZoom, and
            // 0.5 with 2.5 gives 1.75x.
            var clamped = Math.Max(0f, Math.Min(1f, drawPercentage));
            return 1f + ((maxBowZoom - 1f) * clamped);
        }

        public static float CalculateTargetFov(float baseFov, float zoom)
        {
            // Zoom at or below 1, or a base not yet captured, returns the base unchanged; base 60
            // at 4x gives 15.
            if (zoom <= 1f || baseFov <= 0f)
            {
                return baseFov;
            }

            return baseFov / zoom;
        }
    }
}
