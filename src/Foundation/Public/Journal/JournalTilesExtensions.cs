/*
 * Tile-grid helpers. BeginTiles and EndTiles affect only an IJournalTilesContext, and DrawTile
 * returns whether the tile was clicked.
 */
using PRIRONOR.Foundation.Public.Resources;

namespace PRIRONOR.Foundation.Public.Journal
{
    public static class JournalTilesExtensions
    {
        public static void BeginTiles(this IJournalContext context, int columns)
        {
            if (context is IJournalTilesContext tiles) tiles.BeginTiles(columns);
        }

        public static bool DrawTile(this IJournalContext context, string iconId, string title,
            string value, bool highlighted)
        {
            if (context == null) return false;
            if (context is IJournalTilesContext tiles) return tiles.DrawTile(iconId, title, value, highlighted);
            // Without tile support, each tile becomes an always-enabled button labeled with the
            // title plus " · value" when a value is given; the highlight and the icon are lost.
            return context.DrawButton(string.IsNullOrEmpty(value) ? title : title + " · " + value, true);
        }

        public static void EndTiles(this IJournalContext context)
        {
            if (context is IJournalTilesContext tiles) tiles.EndTiles();
        }
    }
}
