/*
 * Lazily builds and caches one sprite from the touki_fall_cushion icon texture. Load does nothing
 * once the sprite is cached and leaves it null when the texture is missing. Release destroys the
 * sprite so that a later Load builds it again.
 */
using PRIRONOR.Foundation.Public.Icons;
using UnityEngine;

namespace PRIRONOR.Touki.UI
{
    /// <summary>
    /// Stock notification icon for Touki Pasivo availability.
    /// </summary>
    internal static class ToukiNotificationIcons
    {
        static Sprite _fallCushion;

        internal static Sprite FallCushion => _fallCushion;

        internal static void Load()
        {
            if (_fallCushion != null) return;
            var texture = IconService.GetIcon("touki_fall_cushion");
            // The sprite covers the whole texture and has its pivot at the centre.
            if (texture != null)
                _fallCushion = Sprite.Create(
                    texture, new Rect(0f, 0f, texture.width, texture.height),
                    new Vector2(0.5f, 0.5f));
        }

        internal static void Release()
        {
            if (_fallCushion != null) Object.Destroy(_fallCushion);
            _fallCushion = null;
        }
    }
}
