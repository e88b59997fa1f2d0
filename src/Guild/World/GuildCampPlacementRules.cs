/*
 * Supplies footprint data for camp pieces that need prepared ground: a radius per kind, five
 * sample offsets for terrain checks, and TryFloor, which turns sampled heights into one floor
 * height. Footprinted placements that lie close together are merged into shared groups once, using
 * GuildCampLayoutRules. FootprintGroup reads that result by placement index, with -1 for pieces
 * outside any group.
 */
using System;

namespace PRIRONOR.Guild.World
{
    internal static class GuildCampPlacementRules
    {
        internal const float MaxFootprintRelief = 1.5f;
        /// <summary>
        /// Pairs of x, z offsets: the centre and four diagonal corners one unit away, so
        /// SampleCount is 10 / 2 = 5.
        /// </summary>
        internal static readonly float[] SampleOffsets = { 0f,0f, 1f,1f, -1f,1f, 1f,-1f, -1f,-1f };
        internal static int SampleCount { get { return SampleOffsets.Length / 2; } }

        internal static float FootprintRadius(GuildCampPieceKind kind)
        {
            switch (kind)
            {
                case GuildCampPieceKind.MaterialStall:
                case GuildCampPieceKind.ArmoryStall: return 2f;
                case GuildCampPieceKind.ScrollStall:
                case GuildCampPieceKind.Bank: return 1.6f;
                case GuildCampPieceKind.FirePit: return 1.5f;
                case GuildCampPieceKind.Tent: return 2f;
                default: return 0f;
            }
        }

        internal static bool NeedsFootprint(GuildCampPieceKind kind)
        {
            return FootprintRadius(kind) > 0f;
        }

        private static readonly int[] Groups = BuildGroups();
        internal static int FootprintGroup(int index)
        {
            if (index < 0 || index >= Groups.Length) return -1;
            return Groups[index];
        }

        /// <summary>
        /// Each footprinted placement starts in a group named by its own index; others get -1.
        /// Pairs within both radii plus 1 m are merged by relabelling the larger id to the smaller,
        /// repeated until a full pass changes nothing, so each group ends named by its lowest
        /// index. Example: tent (-6.5, 3.8) and material stall (-5, 6) are about 2.66 apart against
        /// a limit of 2 + 2 + 1 = 5, so they share a group.
        /// </summary>
        private static int[] BuildGroups()
        {
            var count = GuildCampLayoutRules.Count;
            var groups = new int[count];
            for (var index = 0; index < count; index++)
            {
                GuildCampLayoutRules.TryGetPlacement(index, out var placement);
                groups[index] = NeedsFootprint(placement.Kind) ? index : -1;
            }
            bool changed;
            do
            {
                changed = false;
                for (var first = 0; first < count; first++)
                {
                    if (groups[first] < 0) continue;
                    GuildCampLayoutRules.TryGetPlacement(first, out var a);
                    for (var second = first + 1; second < count; second++)
                    {
                        // Skips pieces already grouped with first; each merge lowers the number of
                        // groups, so the outer loop ends.
                        if (groups[second] < 0 || groups[second] == groups[first]) continue;
                        GuildCampLayoutRules.TryGetPlacement(second, out var b);
                        var dx = a.X - b.X;
                        var dz = a.Z - b.Z;
                        var limit = FootprintRadius(a.Kind) + FootprintRadius(b.Kind) + 1f;
                        if (dx * dx + dz * dz > limit * limit) continue;
                        var keep = Math.Min(groups[first], groups[second]);
                        var remove = Math.Max(groups[first], groups[second]);
                        for (var replaced = 0; replaced < count; replaced++)
                            if (groups[replaced] == remove) groups[replaced] = keep;
                        changed = true;
                    }
                }
            } while (changed);
            return groups;
        }

        /// <summary>
        /// Ignores NaN and infinite samples and reads at most samples.Length values. Fails when no
        /// value is usable or the spread exceeds 1.5; otherwise the floor is the mean. Example: 10,
        /// 10.4 and 11.2 spread 1.2, giving floor 10.53; with 12 instead of 11.2 the spread is 2
        /// and it fails.
        /// </summary>
        internal static bool TryFloor(float[] samples, int count, out float floor)
        {
            floor = 0f;
            if (samples == null || count <= 0)
                return false;
            var minimum = float.MaxValue;
            var maximum = float.MinValue;
            var sum = 0f;
            var valid = 0;
            for (var index = 0; index < count && index < samples.Length; index++)
            {
                var value = samples[index];
                if (float.IsNaN(value) || float.IsInfinity(value)) continue;
                if (value < minimum) minimum = value;
                if (value > maximum) maximum = value;
                sum += value;
                valid++;
            }
            if (valid == 0 || maximum - minimum > MaxFootprintRelief)
                return false;
            floor = sum / valid;
            return true;
        }
    }
}
