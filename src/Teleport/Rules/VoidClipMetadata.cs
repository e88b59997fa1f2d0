/*
 * Parses a short key=value text that describes a sprite-sheet clip (frame count, grid columns and
 * rows, frame rate, image format) and maps a time to a frame index. Lines without '=' and unknown
 * keys are skipped, and a number that fails to parse fails the whole parse. Fps defaults to 12 and
 * format to png.
 */
using System;
using System.Globalization;

namespace PRIRONOR.Teleport.Rules
{
    public sealed class VoidClipMetadata
    {
        public int Frames { get; private set; }
        public int Columns { get; private set; }
        public int Rows { get; private set; }
        public float Fps { get; private set; }
        public string Format { get; private set; }
        /// <summary>
        /// Uses the capped fps; for example, 30 frames at 12 fps last 2.5 seconds.
        /// </summary>
        public float Duration { get { return Frames / Fps; } }

        public static bool TryParse(string text, out VoidClipMetadata metadata)
        {
            metadata = null;
            if (string.IsNullOrEmpty(text)) return false;
            var value = new VoidClipMetadata { Fps = 12f, Format = "png" };
            foreach (var raw in text.Split('\n'))
            {
                var equals = raw.IndexOf('=');
                // Skips lines with no '=' as well as lines that start with it, which would give an
                // empty key.
                if (equals <= 0) continue;
                var key = raw.Substring(0, equals).Trim();
                var read = raw.Substring(equals + 1).Trim();
                int number;
                float fps;
                switch (key)
                {
                    case "fotogramas": if (!int.TryParse(read, NumberStyles.Integer, CultureInfo.InvariantCulture, out number)) return false; value.Frames = number; break;
                    case "columnas": if (!int.TryParse(read, NumberStyles.Integer, CultureInfo.InvariantCulture, out number)) return false; value.Columns = number; break;
                    case "filas": if (!int.TryParse(read, NumberStyles.Integer, CultureInfo.InvariantCulture, out number)) return false; value.Rows = number; break;
                    case "fps": if (!float.TryParse(read, NumberStyles.Float, CultureInfo.InvariantCulture, out fps)) return false; value.Fps = fps; break;
                    // Any value other than exactly "jpg" becomes "png".
                    case "formato": value.Format = read == "jpg" ? "jpg" : "png"; break;
                }
            }
            // Columns, rows and frames must be positive, and the frames must fit the grid. The
            // long product keeps large grids such as 70000 by 70000 from overflowing int. Fps must
            // be finite and above zero.
            if (value.Columns <= 0 || value.Rows <= 0 || value.Frames <= 0 || value.Frames > (long)value.Columns * value.Rows || float.IsNaN(value.Fps) || float.IsInfinity(value.Fps) || value.Fps <= 0f) return false;
            value.Fps = Math.Min(value.Fps, 60f);
            metadata = value;
            return true;
        }

        public int FrameAt(float time, bool loop)
        {
            if (float.IsNaN(time) || float.IsInfinity(time) || time < 0f) time = 0f;
            var frame = Math.Floor((double)time * Fps);
            // Negative, NaN or infinite time counts as 0. At 12 fps with 30 frames, time 3.0 gives
            // frame 36: looping yields 6, and without looping it is clamped to 29.
            return loop ? (int)(frame % Frames) : (int)Math.Min(frame, Frames - 1);
        }
    }
}
