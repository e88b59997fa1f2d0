/*
 * Builds icon names of the form "school_<school>" plus a rank suffix for a magic school and rank.
 * The name table is filled once, on the first call, with one row per school in Order and one
 * column per suffix. Later calls only look names up.
 */
using PRIRONOR.Magic.Definitions;

namespace PRIRONOR.Magic.Presentation.Hud;

internal static class MagicRankIcons
{
    /// <summary>
    /// Column index is the rank, so there are 7 ranks, 0 to 6.
    /// </summary>
    private static readonly string[] RankSuffix = { "_rank_beginner", "_rank_intermediate", "_rank_advanced", "_rank_saint", "_rank_king", "_rank_emperor", "_rank_god" };
    private static readonly MagicSchool[] Order =
    {
        MagicSchool.Fire, MagicSchool.Water, MagicSchool.Wind, MagicSchool.Earth,
        MagicSchool.Gravity, MagicSchool.Healing, MagicSchool.Detox, MagicSchool.Barrier,
        MagicSchool.Summoning
    };
    private static string[][] _icons;

    internal static string Icon(MagicSchool school, int rank)
    {
        // The table is filled lazily, so the first call pays for building all 63 strings.
        if (_icons == null)
        {
            _icons = new string[Order.Length][];
            for (var school01 = 0; school01 < Order.Length; school01++)
            {
                var stem = "school_" + Order[school01].ToString().ToLowerInvariant();
                _icons[school01] = new string[RankSuffix.Length];
                for (var rank01 = 0; rank01 < RankSuffix.Length; rank01++)
                    _icons[school01][rank01] = stem + RankSuffix[rank01];
            }
        }
        // An unknown school falls back to row 0 (Fire), and an out-of-range rank is clamped. For
        // example, Icon(Water, 9) clamps 9 to 6 and returns "school_water_rank_god".
        var index = System.Array.IndexOf(Order, school);
        if (index < 0) index = 0;
        if (rank < 0) rank = 0;
        if (rank >= RankSuffix.Length) rank = RankSuffix.Length - 1;
        return _icons[index][rank];
    }
}
