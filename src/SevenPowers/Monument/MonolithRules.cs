using System;

namespace PRIRONOR.SevenPowers.Monument
{
    /// <summary>
    /// As regras do lugar: célula, sorteio e variação 1–9 — funções puras,
    /// sem Unity. A semente vem do world uid: cada mundo tem seus próprios
    /// lugares de monolito.
    /// </summary>
    public static class MonolithRules
    {
        /// <summary>Células de 1200m.</summary>
        public const float Cell = 1200f;

        /// <summary>Probabilidade de a célula ter monolito.</summary>
        public const float Probability = 0.55f;

        public const int Variants = 9;

        /// <summary>
        /// Math.Floor keeps negative coordinates in their own cell, e.g. -10 gives -1 where
        /// truncation would give 0.
        /// </summary>
        public static int CellOf(float coordinate) => (int)Math.Floor(coordinate / Cell);

        /// <summary>
        /// Changing this format makes worlds that already have monoliths place them again.
        /// </summary>
        public static string CellKey(int cx, int cy) => "mt_monolito_" + cx + "_" + cy;

        private static uint Hash(long world, int cx, int cy, uint salt)
        {
            unchecked
            {
                // Both halves of the world uid are mixed in, so worlds differing only in the high
                // bits still get different draws.
                int h = (int)(uint)world * unchecked((int)0x9E3779B1)
                    ^ (int)(uint)(world >> 32) ^ cx * unchecked((int)0x165667B1) ^ cy * unchecked((int)0x27D4EB2F) ^ (int)salt;
                h = (h ^ (int)((uint)h >> 13)) * unchecked((int)0x4BF19F61);
                return (uint)(h ^ (int)((uint)h >> 16));
            }
        }

        /// <summary>
        /// Hash % 1000 below 550 gives about 55% of cells a monolith; each salt gives an
        /// independent draw for the same cell.
        /// </summary>
        public static bool HasMonolith(long world, int cx, int cy)
            => Hash(world, cx, cy, 1) % 1000 < (uint)(Probability * 1000);

        /// <summary>Posição da célula (20–80% dela), só do mundo.</summary>
        public static void CellPoint(long world, int cx, int cy, out float x, out float z)
        {
            // Keeps the point between 20% and 80% of the cell, e.g. hash % 1000 = 500 gives u =
            // 0.5, 600m into the cell.
            float u = 0.2f + (Hash(world, cx, cy, 2) % 1000) / 1000f * 0.6f;
            float v = 0.2f + (Hash(world, cx, cy, 3) % 1000) / 1000f * 0.6f;
            x = (cx + u) * Cell;
            z = (cy + v) * Cell;
        }

        public static bool IsValidVariant(int variant) => variant >= 1 && variant <= Variants;
    }
}
