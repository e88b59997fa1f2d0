/*
 * Draws decorative journal layers in IMGUI: candle glow, ink stains, a swaying ribbon, diamond
 * marks, ink strokes and a page-turn animation. OnPageChanged seeds stain positions from the page
 * id, so a page keeps the same stains frame after frame. OnPageChanged and StartPageTurn set the
 * start time that PageTurn reads and clears after TurnSeconds. Soft shapes share one generated
 * radial texture, and each drawing method restores GUI.color or GUI.matrix after changing it.
 */
using UnityEngine;

namespace PRIRONOR.Journal.UI;

internal static class JournalAmbience
{
    public static Color Ink => JournalContextImpl.InkColor;
    public static Color RedInk => JournalContextImpl.RedInkColor;
    public const float TurnSeconds = 0.32f;

    /// <summary>
    /// Two clusters of 3 to 6 drops each give at most 12 stains, which stays under this cap.
    /// </summary>
    private const int MaxDrops = 14;
    private static Texture2D _dot;
    private static int _dropCount;
    private static readonly Vector2[] DropCenter = new Vector2[MaxDrops];
    private static readonly Vector2[] DropOffset = new Vector2[MaxDrops];
    private static readonly float[] DropRadius = new float[MaxDrops];
    private static readonly float[] DropAlpha = new float[MaxDrops];
    /// <summary>
    /// -1 means no turn is in progress; PageTurn returns early while it is negative.
    /// </summary>
    private static float _turnStart = -1f;

    /// <summary>
    /// Built once as a 32x32 white texture whose alpha falls from 1 at the centre (15.5, 15.5) to 0
    /// at 16 pixels and is then squared, e.g. 8 pixels out gives distance 0.5 and alpha 0.25;
    /// HideAndDontSave keeps it out of the scene.
    /// </summary>
    private static Texture2D Dot
    {
        get
        {
            if (_dot != null) return _dot;
            _dot = new Texture2D(32, 32, TextureFormat.RGBA32, false)
            {
                name = "MT_JournalDot",
                hideFlags = HideFlags.HideAndDontSave
            };
            for (int y = 0; y < 32; y++)
            {
                for (int x = 0; x < 32; x++)
                {
                    float distance = Vector2.Distance(new Vector2(x, y), new Vector2(15.5f, 15.5f)) / 16f;
                    float alpha = Mathf.Clamp01(1f - distance);
                    _dot.SetPixel(x, y, new Color(1f, 1f, 1f, alpha * alpha));
                }
            }
            _dot.Apply();
            return _dot;
        }
    }

    public static void OnPageChanged(string pageId, bool animate)
    {
        // Seeding with the page id's hash repeats the same layout for the same id; a null id uses
        // seed 0.
        var rng = new System.Random(pageId != null ? pageId.GetHashCode() : 0);
        _dropCount = 0;
        for (int cluster = 0; cluster < 2; cluster++)
        {
            // Centres are fractions of the book rectangle: cluster 0 at x 0.52–0.72 and y
            // 0.95–0.96, along the bottom edge since GUI y grows downward, and cluster 1 at x
            // 0.315–0.33 and y 0.11–0.16, near the top.
            float centerX = cluster == 0
                ? 0.52f + (float)rng.NextDouble() * 0.2f
                : 0.315f + (float)rng.NextDouble() * 0.015f;
            float centerY = cluster == 0
                ? 0.95f + (float)rng.NextDouble() * 0.01f
                : 0.11f + (float)rng.NextDouble() * 0.05f;
            int drops = 3 + rng.Next(4);
            for (int drop = 0; drop < drops && _dropCount < MaxDrops; drop++)
            {
                // The first drop of each cluster is the centred blot (radius 9–14, alpha 0.16);
                // later drops are splatters of radius 1.5–5 scattered up to ±22 units (alpha
                // 0.22), and both radius and offset are scaled by s when drawn.
                float radius = drop == 0
                    ? 9f + (float)rng.NextDouble() * 5f
                    : 1.5f + (float)rng.NextDouble() * 3.5f;
                float offsetX = drop == 0 ? 0f : ((float)rng.NextDouble() - 0.5f) * 44f;
                float offsetY = drop == 0 ? 0f : ((float)rng.NextDouble() - 0.5f) * 44f;
                DropCenter[_dropCount] = new Vector2(centerX, centerY);
                DropOffset[_dropCount] = new Vector2(offsetX, offsetY);
                DropRadius[_dropCount] = radius;
                DropAlpha[_dropCount] = drop == 0 ? 0.16f : 0.22f;
                _dropCount++;
            }
        }
        // Passing false for animate also cancels any turn in progress.
        _turnStart = animate ? Time.unscaledTime : -1f;
    }

    public static void StartPageTurn()
    {
        _turnStart = Time.unscaledTime;
    }

    public static void Stroke(Vector2 from, Vector2 to, Color color, float width)
    {
        // Only draws on Repaint events, so layout and input passes of OnGUI add nothing.
        if (Event.current.type != EventType.Repaint) return;
        Vector2 delta = to - from;
        float length = delta.magnitude;
        if (length < 0.01f) return;
        Matrix4x4 saved = GUI.matrix;
        // Rotating the GUI matrix about from lets a plain rectangle of the segment's length,
        // centred on from.y, lie along the segment; restoring the saved matrix keeps later drawing
        // unrotated.
        GUIUtility.RotateAroundPivot(Mathf.Atan2(delta.y, delta.x) * Mathf.Rad2Deg, from);
        JournalContextImpl.DrawRect(new Rect(from.x, from.y - width / 2f, length, width), color);
        GUI.matrix = saved;
    }

    public static void Diamond(Vector2 center, float half, Color ink, bool filled, float s)
    {
        // Four strokes join the left, top, right and bottom points, each half away from the
        // centre; filled adds a centred square 0.9×half wide.
        Stroke(center + new Vector2(-half, 0f), center + new Vector2(0f, -half), ink, 1.4f * s);
        Stroke(center + new Vector2(0f, -half), center + new Vector2(half, 0f), ink, 1.4f * s);
        Stroke(center + new Vector2(half, 0f), center + new Vector2(0f, half), ink, 1.4f * s);
        Stroke(center + new Vector2(0f, half), center + new Vector2(-half, 0f), ink, 1.4f * s);
        if (filled)
        {
            JournalContextImpl.DrawRect(new Rect(center.x - half * 0.45f, center.y - half * 0.45f,
                half * 0.9f, half * 0.9f), ink);
        }
    }

    public static void Candle(Rect book, float k)
    {
        float time = Time.unscaledTime;
        // Flicker stays about 0.7–1.05, since Perlin noise adds up to 0.25 to 0.75 and a fast sine
        // adds ±0.05; k scales both layers' alpha.
        float flicker = 0.75f + 0.25f * Mathf.PerlinNoise(time * 2.3f, 0.37f) + 0.05f * Mathf.Sin(time * 11f);
        Color saved = GUI.color;
        GUI.color = new Color(1f, 0.7f, 0.35f, 0.11f * flicker * k);
        // A warm glow larger than the book, shifted up and left, plus a dark patch over the
        // lower-right corner, both drawn with the radial dot.
        GUI.DrawTexture(new Rect(book.x - book.width * 0.25f, book.y - book.height * 0.35f,
            book.width * 1.1f, book.height * 1.4f), Dot);
        GUI.color = new Color(0.12f, 0.06f, 0.02f, 0.1f * k);
        GUI.DrawTexture(new Rect(book.xMax - book.width * 0.28f, book.yMax - book.height * 0.4f,
            book.width * 0.5f, book.height * 0.7f), Dot);
        GUI.color = saved;
    }

    public static void InkStains(Rect book, float s, float k)
    {
        Color saved = GUI.color;
        for (int i = 0; i < _dropCount; i++)
        {
            float radius = DropRadius[i] * s;
            float x = book.x + book.width * DropCenter[i].x + DropOffset[i].x * s;
            float y = book.y + book.height * DropCenter[i].y + DropOffset[i].y * s;
            GUI.color = new Color(0.16f, 0.09f, 0.05f, DropAlpha[i] * k);
            // Each stain is drawn slightly squashed, with height 1.8×radius against width
            // 2×radius.
            GUI.DrawTexture(new Rect(x - radius, y - radius, radius * 2f, radius * 1.8f), Dot);
        }
        GUI.color = saved;
    }

    public static void Ribbon(Rect book, float s)
    {
        float x = book.x + book.width * 0.86f;
        float y = book.y - 6f * s;
        float width = 20f * s;
        float length = 118f * s;
        float notch = 12f * s;
        Matrix4x4 saved = GUI.matrix;
        // The ribbon sways ±1.2 degrees about its top centre, with a period of about 7 seconds
        // (2π/0.9).
        GUIUtility.RotateAroundPivot(Mathf.Sin(Time.unscaledTime * 0.9f) * 1.2f, new Vector2(x + width / 2f, y));
        var red = new Color(0.52f, 0.07f, 0.06f);
        JournalContextImpl.DrawRect(new Rect(x + 2f * s, y + 3f * s, width, length - notch), new Color(0f, 0f, 0f, 0.25f));
        JournalContextImpl.DrawRect(new Rect(x, y, width, length - notch), red);
        // One strip per notch pixel, at least 2, each drawing two side pieces that shrink from
        // width/2 toward 0 going down, which cuts a V into the tail that widens toward the end.
        int steps = Mathf.Max(2, Mathf.RoundToInt(notch));
        for (int i = 0; i < steps; i++)
        {
            float t = (float)i / steps;
            float side = width / 2f * (1f - t);
            float rowY = y + length - notch + i * (notch / steps);
            JournalContextImpl.DrawRect(new Rect(x, rowY, side, notch / steps + 0.5f), red);
            JournalContextImpl.DrawRect(new Rect(x + width - side, rowY, side, notch / steps + 0.5f), red);
        }
        // A light line and a dark right edge shade the ribbon body.
        JournalContextImpl.DrawRect(new Rect(x + width * 0.3f, y, 1.5f * s, length - notch - 2f * s),
            new Color(1f, 0.55f, 0.45f, 0.35f));
        JournalContextImpl.DrawRect(new Rect(x + width - 1.5f * s, y, 1.5f * s, length - notch),
            new Color(0.2f, 0.02f, 0.02f, 0.6f));
        GUI.matrix = saved;
    }

    public static void PageTurn(Rect book, float s)
    {
        if (_turnStart < 0f || Event.current.type != EventType.Repaint) return;
        // Progress runs from 0 to 1 over TurnSeconds; at 1 the turn ends and the start time resets
        // to -1.
        float progress = (Time.unscaledTime - _turnStart) / TurnSeconds;
        if (progress >= 1f)
        {
            _turnStart = -1f;
            return;
        }
        // Smoothstep easing, e.g. progress 0.25 gives 0.0625×2.5 ≈ 0.156 and progress 0.5 gives
        // 0.5.
        float eased = progress * progress * (3f - 2f * progress);
        float spine = book.x + book.width * 0.362f;
        float edge = book.x + book.width * 0.975f;
        float top = book.y + book.height * 0.03f;
        float bottom = book.y + book.height * 0.972f;
        // The fold moves from the right page edge to the spine; flap is how far the turning sheet
        // extends right of the fold, 0 at both ends and 70×s at mid-turn.
        float fold = Mathf.Lerp(edge, spine, eased);
        float flap = Mathf.Sin(Mathf.PI * eased) * 70f * s;
        Color saved = GUI.color;
        Texture2D background = LibroArte.Fondo;
        // The area between spine and fold is redrawn with the matching region of the background
        // (or the plain page texture), covering the old page as the fold sweeps left.
        if (fold > spine)
        {
            var under = new Rect(spine, top, fold - spine, bottom - top);
            if (background != null)
                GUI.DrawTextureWithTexCoords(under, background, Uv(book, spine, fold, top, bottom));
            else
                GUI.DrawTexture(under, Pergamino.Pagina);
        }
        // Ten 5-pixel bands right of the flap form a shadow whose alpha fades from 0.22 outward
        // and peaks mid-turn.
        for (int i = 0; i < 10; i++)
        {
            float alpha = 0.22f * (1f - i / 10f) * Mathf.Sin(Mathf.PI * eased);
            JournalContextImpl.DrawRect(new Rect(fold + flap + i * 5f * s, top, 5f * s, bottom - top),
                new Color(0.1f, 0.05f, 0.02f, alpha));
        }
        if (flap > 1f)
        {
            GUI.color = new Color(0.9f * saved.r, 0.86f * saved.g, 0.8f * saved.b, saved.a);
            var page = new Rect(fold, top, flap, bottom - top);
            if (background != null)
            {
                Rect uv = Uv(book, fold, fold + flap, top, bottom);
                // A negative UV width mirrors the background horizontally, so the turning sheet
                // shows the page image flipped and tinted slightly darker.
                GUI.DrawTextureWithTexCoords(page, background, new Rect(uv.xMax, uv.y, -uv.width, uv.height));
            }
            else
            {
                GUI.DrawTexture(page, Pergamino.Pagina);
            }
            GUI.color = saved;
            JournalContextImpl.DrawRect(new Rect(fold - s, top, 2f * s, bottom - top),
                new Color(0.25f, 0.15f, 0.07f, 0.35f));
            JournalContextImpl.DrawRect(new Rect(fold + flap - 1.5f * s, top, 1.5f * s, bottom - top),
                new Color(1f, 0.97f, 0.9f, 0.35f));
        }
        GUI.color = saved;
    }

    /// <summary>
    /// Maps an on-screen strip of the book to UVs of the whole-book background, flipping y because
    /// GUI y grows downward while v grows upward; e.g. with the book at y 0 and height 100, a
    /// bottom of 97.2 gives v = 0.028.
    /// </summary>
    private static Rect Uv(Rect book, float x0, float x1, float top, float bottom)
    {
        return new Rect((x0 - book.x) / book.width, 1f - (bottom - book.y) / book.height,
            (x1 - x0) / book.width, (bottom - top) / book.height);
    }
}
