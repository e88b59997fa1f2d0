/*
 * Picks one TextMeshPro font asset and creates TMP text objects that use it. Call Create only
 * after TryInitialize has returned true, because Create reads the font's material. TryInitialize
 * prefers MtFonts.Tmp, and otherwise borrows the first font that has a material from existing TMP
 * text under the HUD root.
 */
using PRIRONOR.Foundation.Public.Presentation;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PRIRONOR.Hud.Visual
{
    internal sealed class HudTextFactory
    {
        private TMP_FontAsset _font;

        internal bool TryInitialize(Transform hudRoot)
        {
            // Repeated calls return at once while a usable font is held.
            if (_font != null && _font.material != null) return true;
            _font = MtFonts.Tmp();
            if (_font != null) return true;
            var texts = hudRoot.GetComponentsInChildren<TMP_Text>(true);
            foreach (var text in texts)
            {
                var font = text.font;
                if (font == null || font.material == null) continue;
                _font = font;
                return true;
            }
            return false;
        }

        internal TextMeshProUGUI Create(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            // Kept inactive while the component and font are assigned, then activated once
            // configured.
            go.SetActive(false);
            go.transform.SetParent(parent, false);
            var text = go.AddComponent<TextMeshProUGUI>();
            text.font = _font;
            text.fontSharedMaterial = _font.material;
            text.raycastTarget = false;
            go.SetActive(true);
            return text;
        }
    }
}
