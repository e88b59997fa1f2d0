/*
 * Hit test for the close control at a detail panel's top-right corner, sized max(72, 86·scale) by
 * max(28, 32·scale). A panel narrower than that width is hit across its whole width.
 */
namespace PRIRONOR.Journal.UI {
    internal static class JournalDetailCloseRules {
        internal static float Width(float scale) { return System.Math.Max(72f, 86f * scale); }
        internal static float Height(float scale) { return System.Math.Max(28f, 32f * scale); }

        internal static bool Contains(
            float mouseX, float mouseY, float panelX, float panelY,
            float panelWidth, float scale) {
            if (!Finite(mouseX) || !Finite(mouseY) || !Finite(panelX) || !Finite(panelY) ||
                !Finite(panelWidth) || !Finite(scale) || scale <= 0f || panelWidth <= 0f)
                return false;
            float right = panelX + panelWidth;
            float w = Width(scale), h = Height(scale);
            // The bounds are half-open: at scale 0.5 the box is 72 by 28, and its right and bottom
            // edges fall outside.
            return mouseX >= System.Math.Max(panelX, right - w) && mouseX < right &&
                   mouseY >= panelY && mouseY < panelY + h;
        }

        private static bool Finite(float value) {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
