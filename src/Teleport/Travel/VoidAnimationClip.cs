/*
 * Loads a clip from a text description and an image sheet. The sheet is found by the name plus the
 * format the metadata gives. Draw picks the frame for a time and draws only that cell of the
 * sheet.
 */
using System.Text;
using PRIRONOR.Teleport.Rules;
using PRIRONOR.Teleport.UI;
using UnityEngine;

namespace PRIRONOR.Teleport.Travel
{
    /// <summary>A sprite-sheet clip: Icons/NAME.txt describes the sheet Icons/NAME.png (or .jpg).</summary>
    internal sealed class VoidAnimationClip
    {
        private readonly VoidClipMetadata _metadata;
        private readonly Texture2D _sheet;

        private VoidAnimationClip(VoidClipMetadata metadata, Texture2D sheet) { _metadata = metadata; _sheet = sheet; }

        public float Duration => _metadata.Duration;

        /// <summary>Null when the description or the sheet is missing or unreadable.</summary>
        public static VoidAnimationClip Load(string name)
        {
            byte[] text = TeleportArt.Bytes("Icons/" + name + ".txt");
            VoidClipMetadata metadata;
            // A missing description or one that fails to parse returns null before any image is
            // loaded.
            if (text == null || !VoidClipMetadata.TryParse(Encoding.UTF8.GetString(text), out metadata)) return null;
            Texture2D sheet = TeleportArt.Load("Icons/" + name + "." + metadata.Format);
            return sheet != null ? new VoidAnimationClip(metadata, sheet) : null;
        }

        /// <summary>Frames run left to right, top to bottom.</summary>
        public void Draw(Rect screen, float time, bool loop = false)
        {
            int frame = _metadata.FrameAt(time, loop);
            float width = 1f / _metadata.Columns, height = 1f / _metadata.Rows;
            // UV rows count up from the bottom, so frame rows are flipped. With 4 columns and 2
            // rows, frame 5 is column 1 and row 1: x = 0.25, y = 1 - 2 × 0.5 = 0, which is the
            // bottom row.
            Rect cell = new Rect(frame % _metadata.Columns * width, 1f - (frame / _metadata.Columns + 1) * height, width, height);
            // This is the pixel aspect of one cell. A 1024×512 sheet with 4×2 cells gives 256 /
            // 256 = 1.
            float aspect = _sheet.width * width / (_sheet.height * height);
            GUI.DrawTextureWithTexCoords(screen, _sheet, VoidBackdrops.Crop(cell, aspect, screen, 1f), true);
        }
    }
}
