/*
 * Maps a Touki level to one of three grade ids: levels 1 to 6 are awakened, 7 to 9 iron, and 10
 * and up full.
 */
using System;

namespace PRIRONOR.Touki.Progression
{
    public static class ToukiGradeRules
    {
        public const int IronLevel = 7;
        public const int FullLevel = 10;

        private static readonly string[] Ids =
        {
            "touki_grade_awakened",
            "touki_grade_iron",
            "touki_grade_full"
        };

        public static int Count
        {
            get { return Ids.Length; }
        }

        public static string IdAt(int index)
        {
            return index >= 0 && index < Ids.Length ? Ids[index] : null;
        }

        public static int Index(int level)
        {
            // Level 0 or below gives -1, which IdAt turns into null, as it does any out-of-range
            // index.
            if (level <= 0) return -1;
            if (level >= FullLevel) return 2;
            return level >= IronLevel ? 1 : 0;
        }

        public static string Id(int level)
        {
            return IdAt(Index(level));
        }
    }
}
