/*
 * Picks the backdrop and supplies the crop math that lets the still image fill the screen without
 * stretching.
 */
using PRIRONOR.Teleport.UI;
using UnityEngine;

namespace PRIRONOR.Teleport.Travel
{
    // Prefers the three-clip ornate animation; falls back to the still vacio image if frames are
    // missing.
    internal static class VoidBackdrops
    {
        public static IVoidBackdrop Choose() =>
            VoidAnimatedBackdrop.Load() as IVoidBackdrop ?? VoidImageBackdrop.Load("vacio_blanco");

        /// <summary>
        /// Shrinks the cell to the screen's aspect, divides it by zoom (at least 1) and keeps it
        /// centred. A square image (cellAspect 1) on a 1920x1080 screen (aspect about 1.78) keeps
        /// height 0.5625 at y 0.21875, showing the middle band.
        /// </summary>
        public static Rect Crop(Rect cell, float cellAspect, Rect screen, float zoom)
        {
            // A height of at least 1 keeps the division defined on a zero-height screen.
            float aspect = screen.width / Mathf.Max(1f, screen.height);
            float width = cell.width;
            float height = cell.height;
            if (aspect > cellAspect) height *= cellAspect / aspect; else width *= aspect / cellAspect;
            zoom = Mathf.Max(1f, zoom);
            width /= zoom; height /= zoom;
            return new Rect(cell.x + ((cell.width - width) * 0.5f), cell.y + ((cell.height - height) * 0.5f), width, height);
        }
    }

    internal sealed class VoidImageBackdrop : IVoidBackdrop
    {
        private readonly Texture2D _texture;

        private VoidImageBackdrop(Texture2D texture) { _texture = texture; }

        public static VoidImageBackdrop Load(string icon)
        {
            Sprite sprite = TeleportArt.Sprite(icon);
            return sprite != null ? new VoidImageBackdrop(sprite.texture) : null;
        }

        public float EntryDuration => 0f;
        public float ExitDuration => 0f;
        public bool HasOwnEffects => false;

        /// <summary>
        /// Draws the cropped UV region of the texture across the whole screen.
        /// </summary>
        public void DrawTravel(Rect screen, float zoom, float time)
        {
            Rect uv = VoidBackdrops.Crop(new Rect(0f, 0f, 1f, 1f),
                _texture.width / (float)_texture.height, screen, zoom);
            GUI.DrawTextureWithTexCoords(screen, _texture, uv, true);
        }

        /// <summary>
        /// Nothing is drawn during exit, matching an ExitDuration of 0.
        /// </summary>
        public void DrawExit(Rect screen, float exitTime, float travelTime) { }
    }
}
