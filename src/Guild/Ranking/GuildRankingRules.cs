/*
 * Builds a deterministic, simulated guild roster from a world seed and the current world day, and
 * derives display names for its members. GenerateSimulated fills a caller's list with 400 members
 * spread over seven ranks. Each member's points fall inside its rank's threshold band and grow
 * with the day, and the list is then sorted by points, highest first. A seeded hash supplies every
 * random-looking value, so the same seed and day always produce the same roster. GetAdventurerName
 * turns a member's stored seed into its name.
 */
using System;
using System.Collections.Generic;
using BepInEx;

namespace PRIRONOR.Guild.Ranking
{
    // Lore standing rules. The public roster is a deterministic simulation.
    public static class GuildRankingRules
    {
        public const int TopVisible = 20;

        /// <summary>
        /// Members per rank, lowest rank first; the counts sum to 400.
        /// </summary>
        private static readonly int[] CountByRank = new[] { 40, 52, 80, 100, 70, 40, 18 };
        public struct MemberSnapshot
        {
            public int Seed;
            public int Rank;
            public int Points;
            public int Kills;
        }

        private static readonly string[] Names =
        {
            "Jack","Alden","Brog","Eldrin","Grim","Theron","Kael","Rorik","Vaughn","Bran",
            "Doran","Garrick","Soren","Torvald","Cedric","Finn","Roland","Balian","Hakon","Leif",
            "Vali","Tybalt","Bjorn","Jarek","Corin","Wulf","Halvar","Einar","Magnus","Dag",
            "Stian","Ragnar","Astrid","Freya","Hilda","Sigrid","Brynhild","Gunnar","Torin","Alvar",
            "Boris","Darius","Goran","Marek","Therese","Kari","Viggo","Yvaine","Arne","Ivar",
            "Sten","Oda","Runa","Edda","Liv","Rowan"
        };

        private static readonly string[] SClassEpithets =
        {
            "Hoja Silente","Tormenta de Acero","Lanza Divina","Cazador Sombrío","Escudo Inquebrantable",
            "Mano del Juicio","Viento Carmesí","Filo Espectral"
        };

        private static uint H(int seed, int i, uint salt)
        {
            unchecked
            {
                // Unchecked arithmetic lets the products wrap. The salt selects an independent
                // stream: 1 for the roll, 2 for the rate, 3 for the member seed and 4 for the
                // kills.
                int h = seed * unchecked((int)0x9E3779B1) ^ (i * unchecked((int)0x85EBCA77)) ^ ((int)salt * unchecked((int)0xC2B2AE3D));
                h = (h ^ (int)((uint)h >> 15)) * unchecked((int)0x85EBCA77);
                return (uint)(h ^ (int)((uint)h >> 13));
            }
        }

        public static void GenerateSimulated(int worldSeed, double worldDay, int[] rankThresholds, List<MemberSnapshot> destination)
        {
            if (destination == null || rankThresholds == null || rankThresholds.Length < 7)
                return;

            destination.Clear();
            int global = 0;
            for (int r = 0; r < CountByRank.Length; r++)
            {
                int count = CountByRank[r];
                int prev = rankThresholds[r];
                // With a seven-entry threshold array the top rank has no next threshold, so its
                // band ends at 3.5 times its own threshold.
                int next = r + 1 < rankThresholds.Length ? rankThresholds[r + 1] : (int)(rankThresholds[r] * 3.5f);
                for (int i = 0; i < count; i++, global++)
                {
                    double roll = (H(worldSeed, global, 1) % 10000u) / 10000.0;
                    // S-tier gets progressively rarer top values.
                    if (r == CountByRank.Length - 1)
                        roll *= roll;

                    int span = next - prev;
                    // Points start between 15% and 95% of the band. For example, a band of 1000 to
                    // 2000 with roll 0.5 gives 1000 + 150 + 400 = 1550. Squaring the top rank's
                    // roll pulls its values toward the bottom of the band.
                    int backlog = prev + (int)(span * 0.15 + span * 0.80 * roll);
                    double dailyRate = 0.002 + ((H(worldSeed, global, 2) % 1000.0) / 1000.0) * 0.004;
                    double growth = Math.Max(50, next) * dailyRate * Math.Max(0.0, worldDay);
                    // The daily rate lies between 0.2% and 0.6% of the upper bound (at least 50).
                    // At day 10 with rate 0.004 and bound 2000, growth adds 80, making 1630. Every
                    // rank except the top is capped just below its next threshold.
                    int points = (int)Math.Min(r == CountByRank.Length - 1 ? double.MaxValue : next - 1, backlog + growth);
                    int kills = points / 9 + (int)(H(worldSeed, global, 4) % 40);
                    destination.Add(new MemberSnapshot
                    {
                        Seed = (int)H(worldSeed, global, 3),
                        Rank = r,
                        Points = points,
                        Kills = kills
                    });
                }
            }

            destination.Sort((a, b) => b.Points.CompareTo(a.Points));
        }

        public static string GetAdventurerName(int seed, int rank)
        {
            // The uint casts keep the index valid for negative seeds. Only ranks 5 and 6 get an
            // epithet, chosen from the seed's higher bits.
            string name = Names[(uint)seed % (uint)Names.Length];
            if (rank < 5)
                return name;

            string epithet = SClassEpithets[(uint)(seed >> 4) % (uint)SClassEpithets.Length];
            return name + " «" + epithet + "»";
        }
    }
}
