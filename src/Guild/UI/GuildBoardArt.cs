using PRIRONOR.Foundation.Public.Icons;
using PRIRONOR.Guild.Kernel;
using UnityEngine;

namespace PRIRONOR.Guild.UI;

// Loads the expedition-board illustrations (embedded atlases) and draws them
// per contract: a 4x4 wanted-poster atlas, a 4x1 objective-risk atlas, and the
// gold seal stamped across completed posters. Pure IMGUI drawing.
internal static class GuildBoardArt
{
    /// <summary>
    /// Must equal PortraitColumns times PortraitRows; DrawPortrait rejects indices outside 0..15.
    /// </summary>
    internal const int PortraitCount = 16;
    const int PortraitColumns = 4, PortraitRows = 4;
    const int RiskColumns = 4;

    static Texture2D? _portraits;
    static Texture2D? _risks;
    static Texture2D? _stamp;
    static Texture2D? _defeatedCross;
    static bool _loaded;

    internal static void Preload()
    {
        if (_loaded) return;
        // Set before loading, so a missing resource is not retried on every call; only Release
        // allows a reload.
        _loaded = true;
        _portraits = Load("UI/wanted_portraits_atlas.png");
        _risks = Load("UI/expedition_risk_atlas.png");
        _stamp = Load("UI/sello_completado.png");
        _defeatedCross = Load("UI/outlaw_defeated_cross.png");
    }
    /// <summary>
    /// Destroys the textures and resets the flag so a later Preload loads them again.
    /// </summary>
    internal static void Release()
    {
        if (_portraits != null) UnityEngine.Object.Destroy(_portraits);
        if (_risks != null) UnityEngine.Object.Destroy(_risks);
        if (_stamp != null) UnityEngine.Object.Destroy(_stamp);
        _portraits = null; _risks = null; _stamp = null;
        if (_defeatedCross != null) UnityEngine.Object.Destroy(_defeatedCross);
        _defeatedCross = null;
        _loaded = false;
    }

    // Draws one poster cell of the atlas into the rectangle.
    internal static void DrawPortrait(Rect r, int index, bool defeated = false)
    {
        if (_portraits == null || index < 0 || index >= PortraitCount || Event.current.type != EventType.Repaint) return;
        // Cells run left to right, then top to bottom: index 6 gives column 2, row 1.
        int col = index % PortraitColumns, row = index / PortraitColumns;
        // Texture coordinates start at the bottom, so the top row is rendered bottom-up.
        GUI.DrawTextureWithTexCoords(r, _portraits,
            new Rect(col / (float)PortraitColumns, 1f - (row + 1) / (float)PortraitRows, 1f / PortraitColumns, 1f / PortraitRows));
        if (defeated && _defeatedCross != null)
            GUI.DrawTexture(r, _defeatedCross, ScaleMode.ScaleToFit, true);
    }

    // Draws one tile (tier 0..3) of the objective-risk atlas.
    internal static void DrawRisk(Rect r, int tier)
    {
        // Tiers outside 0..3 draw nothing.
        if (_risks == null || tier < 0 || tier >= RiskColumns || Event.current.type != EventType.Repaint) return;
        GUI.DrawTextureWithTexCoords(r, _risks, new Rect(tier / (float)RiskColumns, 0f, 1f / RiskColumns, 1f));
    }

    // Stamps the completion seal over the rectangle, tilted by `angle` degrees.
    internal static void DrawStamp(Rect r, float angle)
    {
        if (_stamp == null || Event.current.type != EventType.Repaint) return;
        // The rotation changes GUI.matrix, so it is saved and restored to keep later drawing
        // upright.
        var matrix = GUI.matrix;
        GUIUtility.RotateAroundPivot(angle, r.center);
        GUI.DrawTexture(r, _stamp, ScaleMode.ScaleToFit, true);
        GUI.matrix = matrix;
    }

    static Texture2D? Load(string resourceName)
    {
        using (var s = ModuleResources.Open(typeof(GuildBoardArt).Assembly, resourceName))
        {
            // A missing resource yields null, and every Draw method then skips that art.
            if (s == null) return null;
            using (var m = new System.IO.MemoryStream())
            {
                s.CopyTo(m);
                // The 2x2 size is a placeholder; LoadImage resizes the texture to the image.
                var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false)
                {
                    wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear
                };
                if (ImageConversion.LoadImage(tex, m.ToArray())) return tex;
                // A failed decode would leave an unused texture behind, so it is destroyed.
                UnityEngine.Object.Destroy(tex);
                return null;
            }
        }
    }
}
