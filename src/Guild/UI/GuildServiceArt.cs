/*
 * Draws guild service art: atlas-based service and destination icons, and rank badges made of an
 * icon plus a letter. Preload loads the embedded atlas into a texture and warms the rank icons,
 * skipping headless runs. Until the atlas loads, Draw draws nothing. Release destroys the texture
 * so a later Preload can load it again. DrawDestination maps destination ids to atlas cells, and
 * Button overlays an atlas icon and text on a plain parchment button.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Jotunn.Managers;
using PRIRONOR.Foundation.Public.Icons;
using PRIRONOR.Shared.UI;
using UnityEngine;

namespace PRIRONOR.Guild.UI
{
    internal static class GuildServiceArt
    {
        private const int Columns = 4, IconSize = 128;
        private static Texture2D _atlas;
        /// <summary>
        /// Letters and RankIcons share rank indices 0–6.
        /// </summary>
        private static readonly string[] Letters = { "F", "E", "D", "C", "B", "A", "S" };
        private static readonly string[] RankIcons = { "gremio_F", "gremio_E", "gremio_D", "gremio_C", "gremio_B", "gremio_A", "gremio_S" };
        /// <summary>
        /// Destination ids missing from this map are drawn with the Map icon.
        /// </summary>
        private static readonly Dictionary<string, GuildServiceIcon> Destinations = new Dictionary<string, GuildServiceIcon>(StringComparer.Ordinal)
        {
            { "eikthyr", GuildServiceIcon.Eikthyr }, { "elder", GuildServiceIcon.Elder }, { "crypt", GuildServiceIcon.Burial },
            { "troll", GuildServiceIcon.Troll }, { "bonemass", GuildServiceIcon.Bonemass }, { "sunken", GuildServiceIcon.Crypt },
            { "moder", GuildServiceIcon.Moder }, { "frost", GuildServiceIcon.Frost }, { "yagluth", GuildServiceIcon.Yagluth },
            { "fuling", GuildServiceIcon.Fuling }, { "queen", GuildServiceIcon.Queen }, { "fader", GuildServiceIcon.Fader }
        };

        /// <summary>
        /// Out-of-range ranks clamp to the ends: -1 gives "gremio_F" and 9 gives "gremio_S".
        /// </summary>
        internal static string RankIconId(int rank) { return RankIcons[Mathf.Clamp(rank, 0, RankIcons.Length - 1)]; }
        internal static string DarkRankIconId(int rank) { return RankIconId(rank) + "_dark"; }
        internal static void Preload()
        {
            if (_atlas != null || GUIManager.IsHeadless()) return;
            IconService.RegisterAssembly(typeof(GuildServiceArt).Assembly);
            GuildJournalRankArt.Preload();
            for (int i = 0; i < RankIcons.Length; i++)
                IconService.GetIcon(RankIcons[i]);
            using (Stream stream = ModuleResources.Open(typeof(GuildServiceArt).Assembly, "UI/guild_services_atlas.png"))
            {
                if (stream == null) return;
                // The 2x2 texture is a placeholder that LoadImage resizes to the PNG's size. If
                // decoding fails, Release destroys the texture and sets _atlas back to null.
                using (MemoryStream data = new MemoryStream()) { stream.CopyTo(data); _atlas = new Texture2D(2, 2, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp }; if (!ImageConversion.LoadImage(_atlas, data.ToArray())) Release(); }
            }
        }
        internal static void Release() { if (_atlas != null) UnityEngine.Object.Destroy(_atlas); _atlas = null; }
        internal static void Draw(Rect r, GuildServiceIcon icon)
        {
            // Drawing happens only during repaint events, since layout and input passes produce no
            // pixels.
            if (_atlas == null || Event.current.type != EventType.Repaint) return;
            int index = (int)icon; float rows = _atlas.height / (float)IconSize;
            // Cells are counted from the top-left, but texture coordinates start at the bottom.
            // Example: index 5 in a 4-column atlas 512 pixels tall (4 rows) is column 1, row 1,
            // giving u = 0.25 and v = 1 - 2/4 = 0.5.
            GUI.DrawTextureWithTexCoords(r, _atlas, new Rect(index % Columns / (float)Columns, 1f - (index / Columns + 1) / rows, 1f / Columns, 1f / rows));
        }
        internal static void DrawRank(Rect r, int rank, float s)
        {
            // The badge icon is capped at 28 scaled pixels, so tall rects do not enlarge it.
            float icon = Mathf.Min(r.height, ParchmentUi.Px(28f, s));
            Texture2D texture;
            // The icon is drawn only if IconService already has it cached; the letter is written
            // either way.
            if (Event.current.type == EventType.Repaint && IconService.TryGetCachedIcon(RankIconId(rank), out texture))
                GUI.DrawTexture(new Rect(r.x, r.center.y - icon / 2f, icon, icon), texture, ScaleMode.ScaleToFit, true);
            ParchmentUi.Write(new Rect(r.x + icon + ParchmentUi.Px(3f, s), r.y, Mathf.Max(ParchmentUi.Px(18f, s), r.width - icon - ParchmentUi.Px(3f, s)), r.height),
                Letters[Mathf.Clamp(rank, 0, 6)], ParchmentText.Sheet, s, TextAnchor.MiddleLeft, false);
        }
        internal static void DrawDestination(Rect r, string id)
        {
            GuildServiceIcon icon;
            if (!Destinations.TryGetValue(id, out icon)) icon = GuildServiceIcon.Map;
            Draw(r, icon);
        }
        internal static bool Button(Rect r, string text, float s, GuildServiceIcon icon)
        {
            // The parchment button is drawn with an empty label so the icon and text below can be
            // placed over it.
            bool pressed = ParchmentUi.Button(r, string.Empty, s);
            float size = ParchmentUi.Px(20f, s);
            Draw(new Rect(r.x + ParchmentUi.Px(5f, s), r.center.y - size / 2f, size, size), icon);
            ParchmentUi.Write(new Rect(r.x + ParchmentUi.Px(28f, s), r.y, r.width - ParchmentUi.Px(32f, s), r.height), text, ParchmentText.Button, s, TextAnchor.MiddleCenter, false);
            return pressed;
        }
    }
}
