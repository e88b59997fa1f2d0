/*
 * Keeps one shared label GUIStyle that uses MtFonts.Text. Load refreshes the font and applies it
 * to any existing style, and Label creates the style on first use.
 */
using PRIRONOR.Foundation.Public.Presentation;
using UnityEngine;

namespace PRIRONOR.Journal.UI
{
    internal static class JournalTypography
    {
        private static Font _font;
        private static GUIStyle _label;

        internal static void Load()
        {
            _font = MtFonts.Text();
            if (_font != null && _label != null) _label.font = _font;
        }
        internal static GUIStyle Label()
        {
            if (_label == null) _label = new GUIStyle();
            if (_font != null) _label.font = _font;
            return _label;
        }
    }
}
