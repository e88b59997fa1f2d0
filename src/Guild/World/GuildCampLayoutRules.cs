/*
 * Holds the fixed camp layout: a 20 by 16 rectangle of fence sections on all four sides, with gaps
 * wherever SiteEntranceRules reports an opening. A fixed list of torches, stalls and furniture
 * follows, in camp-local coordinates. The list is built once into a static array and read by
 * index, so indices stay stable for code that groups placements by index. IsInsideCampBounds
 * describes a wider area: the rectangle plus a northern extension and four entrance arms.
 */
using System;
using System.Collections.Generic;

namespace PRIRONOR.Guild.World
{
    /// <summary>
    /// One piece in camp-local space: X and Z are offsets from the camp centre, and Yaw is a
    /// rotation in degrees about the vertical axis.
    /// </summary>
    internal struct GuildCampPiecePlacement
    {
        internal GuildCampPieceKind Kind { get; }
        internal float X { get; }
        internal float Z { get; }
        internal float Yaw { get; }

        internal GuildCampPiecePlacement(GuildCampPieceKind kind, float x, float z, float yaw)
        {
            Kind = kind;
            X = x;
            Z = z;
            Yaw = yaw;
        }
    }

    internal static class GuildCampLayoutRules
    {
        internal const float HalfWidth = 10f;
        internal const float HalfDepth = 8f;
        internal const float SectionWidth = 2f;
        internal const float GateWidth = 4f;

        private static readonly GuildCampPiecePlacement[] Placements = Build();
        internal static int Count => Placements.Length;

        /// <summary>
        /// Out-of-range indices give a default placement and false instead of throwing.
        /// </summary>
        internal static bool TryGetPlacement(int index, out GuildCampPiecePlacement placement)
        {
            if (index < 0 || index >= Placements.Length)
            {
                placement = default;
                return false;
            }
            placement = Placements[index];
            return true;
        }

        private static GuildCampPiecePlacement[] Build()
        {
            // Fences are added first, so they hold the lowest indices, and the other pieces follow
            // in the order listed.
            var result = new List<GuildCampPiecePlacement>(48);
            AddSide(result, true, -HalfDepth, 0f, true);
            AddSide(result, true, HalfDepth, 0f, true);
            // East and west sides use yaw 90 so their sections run along z; -10 here equals
            // -HalfWidth.
            AddSide(result, false, HalfWidth, 90f, true);
            AddSide(result, false, -10f, 90f, true);

            result.Add(new GuildCampPiecePlacement(GuildCampPieceKind.Torch, -2.6f, -8.8f, 0f));
            result.Add(new GuildCampPiecePlacement(GuildCampPieceKind.Torch, 2.6f, -8.8f, 0f));
            result.Add(new GuildCampPiecePlacement(GuildCampPieceKind.Banner, 0f, 4f, 180f));
            result.Add(new GuildCampPiecePlacement(GuildCampPieceKind.MissionBoard, -3.5f, -5f, 0f));
            result.Add(new GuildCampPiecePlacement(GuildCampPieceKind.FirePit, 0f, 0f, 0f));
            result.Add(new GuildCampPiecePlacement(GuildCampPieceKind.Bench, -2f, 1f, 90f));
            result.Add(new GuildCampPiecePlacement(GuildCampPieceKind.Bench, 2f, 1f, 270f));
            result.Add(new GuildCampPiecePlacement(GuildCampPieceKind.MaterialStall, -5f, 6f, 180f));
            result.Add(new GuildCampPiecePlacement(GuildCampPieceKind.ArmoryStall, 5f, 5.6f, 180f));
            result.Add(new GuildCampPiecePlacement(GuildCampPieceKind.Bank, -7f, -4f, 90f));
            result.Add(new GuildCampPiecePlacement(GuildCampPieceKind.ScrollStall, 7f, 3.5f, 270f));
            result.Add(new GuildCampPiecePlacement(GuildCampPieceKind.Barrel, 7.5f, -6f, 0f));
            result.Add(new GuildCampPiecePlacement(GuildCampPieceKind.Mailbox, 2.5f, -5f, 0f));
            result.Add(new GuildCampPiecePlacement(GuildCampPieceKind.Tent, -6.5f, 3.8f, 90f));
            result.Add(new GuildCampPiecePlacement(GuildCampPieceKind.WeaponRack, 6.8f, 5.6f, 180f));
            result.Add(new GuildCampPiecePlacement(GuildCampPieceKind.Chest, 6.2f, -6f, 0f));
            return result.ToArray();
        }

        private static void AddSide(List<GuildCampPiecePlacement> placements, bool alongX, float fixedCoordinate, float yaw, bool gateSide)
        {
            var half = alongX ? HalfWidth : HalfDepth;
            // Sections per side: 10 * 2 / 2 = 10 along x and 8 * 2 / 2 = 8 along z.
            var count = (int)Math.Round(half * 2f / SectionWidth);
            for (var index = 0; index < count; index++)
            {
                // Section centres: for half 10 and width 2 this gives -9, -7, ..., 9, so the
                // sections tile the side edge to edge.
                var along = -half + SectionWidth * (index + 0.5f);
                if (gateSide && Foundation.Public.World.SiteEntranceRules.AtRectangleOpening(along, GateWidth * 0.5f)) continue;
                placements.Add(new GuildCampPiecePlacement(GuildCampPieceKind.Fence, alongX ? along : fixedCoordinate, alongX ? fixedCoordinate : along, yaw));
            }
        }

        /// <summary>
        /// The main rectangle grows by margin on each side (|x| ≤ 10.5, |z| ≤ 8.5 by default). The
        /// later checks add a 5 m half-wide northern extension up to z 16, and 2.5 m half-wide arms
        /// out to z -12, z 20, x 14 and x -14. Example: (0, -10) passes the south arm, while (3,
        /// -10) fails every test.
        /// </summary>
        internal static bool IsInsideCampBounds(float localX, float localZ, float margin = 0.5f)
        {
            if (Math.Abs(localX) <= HalfWidth + margin && Math.Abs(localZ) <= HalfDepth + margin) return true;
            if (Math.Abs(localX) <= 5f + margin && localZ >= HalfDepth - margin && localZ <= 16f + margin) return true;
            var armWidth = GateWidth * 0.5f + margin;
            if (Math.Abs(localX) <= armWidth && localZ >= -12f && localZ <= -8f) return true;
            if (Math.Abs(localX) <= armWidth && localZ >= 16f && localZ <= 20f) return true;
            if (Math.Abs(localZ) <= armWidth && localX >= HalfWidth && localX <= 14f) return true;
            return Math.Abs(localZ) <= armWidth && localX <= -10f && localX >= -14f;
        }
    }
}
