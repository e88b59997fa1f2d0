/*
 * Describes the port as a fixed list of pieces in location-local coordinates. Positive z runs out
 * along the dock, and negative z covers the square on land. The caller supplies the three guild
 * prefab names. The Ground flag marks the pieces that should follow the terrain; the others keep
 * their given Y.
 */
using System.Collections.Generic;

namespace PRIRONOR.Guild.World
{
    /// <summary>
    /// One placement: the prefab name, the local position, the rotation about the vertical axis in
    /// degrees, and whether the piece follows the ground.
    /// </summary>
    public struct GuildPortPiece
    {
        public string Prefab;
        public float X, Y, Z, Yaw;
        public bool Ground;

        public GuildPortPiece(string prefab, float x, float y, float z, float yaw,
            bool ground)
        {
            Prefab = prefab; X = x; Y = y; Z = z; Yaw = yaw; Ground = ground;
        }
    }

    public static class GuildPortRules
    {
        public const float DockHeight = 0.4f;
        public const int DockSections = 9;
        public const float PlankWidth = 2.0f;
        public const float SquareZ = -7.0f;
        public const float SquareRadius = 8.0f;

        /// <summary>
        /// Produces 42 entries in a fixed order: 18 planks, 10 poles, then 14 props for the dock
        /// end and the square.
        /// </summary>
        public static List<GuildPortPiece> Layout(string boardPrefab, string mailboxPrefab, string bannerPrefab)
        {
            var result = new List<GuildPortPiece>();
            // Each of the nine sections gets two planks at x = -1 and x = 1, stepping 2 along z
            // from z = 2 to z = 18.
            for (int i = 0; i < DockSections; i++)
            {
                var z = PlankWidth * (i + 1);
                result.Add(new GuildPortPiece("wood_floor", -1.0f, DockHeight, z, 0.0f, false));
                result.Add(new GuildPortPiece("wood_floor", 1.0f, DockHeight, z, 0.0f, false));
            }
            // The loop runs for z = 1, 5, 9, 13 and 17, placing a pole pair at x = ±2 with Y =
            // -1.6, below the deck height of 0.4.
            for (var z = 1.0f; z <= 18.0f; z += 4.0f)
            {
                result.Add(new GuildPortPiece("wood_pole2", -2.0f, -1.6f, z, 0.0f, false));
                result.Add(new GuildPortPiece("wood_pole2", 2.0f, -1.6f, z, 0.0f, false));
            }
            var edge = 18.0f;
            result.Add(new GuildPortPiece("piece_groundtorch_wood", -1.6f, 0.5f, edge, 0.0f, false));
            result.Add(new GuildPortPiece("piece_groundtorch_wood", 1.6f, 0.5f, edge, 0.0f, false));
            result.Add(new GuildPortPiece("Raft", 4.5f, 0.0f, edge - 3.0f, 0.0f, false));
            // The square pieces sit between z = 0 and z = -12, around the levelled area centred at
            // SquareZ. For example, the board at (-5.5, -8.5) is about 5.7 from that centre.
            result.Add(new GuildPortPiece("fire_pit", 0.0f, 0.0f, -4.0f, 0.0f, true));
            result.Add(new GuildPortPiece(boardPrefab, -5.5f, 0.0f, -8.5f, 45.0f, true));
            result.Add(new GuildPortPiece(mailboxPrefab, 5.5f, 0.0f, -8.5f, -45.0f, true));
            result.Add(new GuildPortPiece("piece_chest_wood", 6.5f, 0.0f, -3.0f, -90.0f, true));
            result.Add(new GuildPortPiece("MT_Gremio_barril", 6.5f, 0.0f, -1.0f, 0.0f, true));
            result.Add(new GuildPortPiece("MT_Banco", -6.5f, 0.0f, -0.5f, 90.0f, true));
            result.Add(new GuildPortPiece("piece_bench01", -2.5f, 0.0f, -6.5f, 30.0f, true));
            result.Add(new GuildPortPiece("piece_bench01", 2.5f, 0.0f, -6.5f, -30.0f, true));
            result.Add(new GuildPortPiece(bannerPrefab, 0.0f, 0.0f, -12.0f, 0.0f, true));
            result.Add(new GuildPortPiece("piece_groundtorch_wood", -3.0f, 0.0f, -0.5f, 0.0f, true));
            result.Add(new GuildPortPiece("piece_groundtorch_wood", 3.0f, 0.0f, -0.5f, 0.0f, true));
            return result;
        }
    }
}
