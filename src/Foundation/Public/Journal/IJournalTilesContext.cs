/*
 * Tile grid contract: BeginTiles with a column count, DrawTile returning a bool, then EndTiles.
 */
namespace PRIRONOR.Foundation.Public.Journal
{
    public interface IJournalTilesContext
    {
        void BeginTiles(int columns);
        bool DrawTile(string iconId, string title, string value,
            bool highlighted);
        void EndTiles();
    }
}
