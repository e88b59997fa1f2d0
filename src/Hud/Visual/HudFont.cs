/*
 * Fetches the font from MtFonts.Text on first use and reuses it, refetching if it is destroyed.
 */
using PRIRONOR.Foundation.Public.Presentation;
using UnityEngine;

namespace PRIRONOR.Hud.Visual
{
    internal static class HudFont
    {
        private static Font _font;

        public static Font Get()
        {
            if (_font == null) _font = MtFonts.Text();
            return _font;
        }
    }
}
