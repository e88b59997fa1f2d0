using System;

namespace PRIRONOR.Weapons.Npc
{
    /// <summary>Pure NPC technique policy.</summary>
    public static class NpcTechniqueRules
    {
        public static bool Usable(int requiredRank, int npcRank, bool posture, bool swordOnly, bool holdsSword)
        {
            // Postures are never cast by NPCs; a sword-only technique also needs a sword in hand.
            return !posture && requiredRank <= npcRank && (!swordOnly || holdsSword);
        }

        public static bool InReach(bool ring, float range, float speed, float distance)
        {
            // Ring waves reach from zero distance; travelling techniques need a positive speed and
            // at least 2.5 units of gap.
            return ring ? distance <= range : speed > 0f && distance >= 2.5f && distance <= range;
        }
        // ── Mastery: a ranked NPC learns a persistent, varied subset of the techniques it qualifies for.
        //    Deterministic per actor seed, applied to the same shared definition catalog a player uses.
        public const int GodRank = 7;
        /// <summary>
        /// Ranks 6 and 7 are the thresholds used by MasteryTier, Priority and the mace gravity
        /// gate.
        /// </summary>
        public const int SRank = 6;

        /// <summary>Mace push pull is reserved for NPCs at S rank or above: below that a strike stays grounded.</summary>
        public static bool MaceUsesGravity(int npcRank) => npcRank >= SRank;

        /// <summary>The tier an NPC uses techniques at: ranks below 3 keep their rank (never below 0), 3–5 use 3,
        /// S rank uses 5, and ranks at or above `GodRank` use `GodRank`.</summary>
        public static int MasteryTier(int npcRank) => npcRank < GodRank ? (npcRank < SRank ? (npcRank < 3 ? Math.Max(0, npcRank) : 3) : 5) : GodRank;

        /// <summary>How much an NPC wants to use a technique. God-rank NPCs favor ring waves when enemies stand in them,
        /// then blade waves toward distant targets. Lower ranks use the plain required rank.</summary>
        public static float Priority(int requiredRank, int npcRank, bool ring, int enemiesInRing, float distance, float range)
        {
            // Below god rank the distance and ring arguments are ignored and the highest required
            // rank wins.
            if (npcRank < NpcTechniqueRules.GodRank) return requiredRank;                                               // below god rank: plain rank priority
            // One enemy in the ring gives the plain rank and two or more add 4 plus the count;
            // e.g. rank 7 with 3 enemies scores 14. An empty ring scores 0.
            if (ring) return enemiesInRing > 0 ? requiredRank + (enemiesInRing >= 2 ? 4f + enemiesInRing : 0f) : 0f;    // god rank: the center aura wave, when someone's in it
            // Adds up to 2 as the target nears the edge of the range; at half range a rank 5
            // technique scores 6.
            return requiredRank + 2f * (range > 0f ? Math.Min(1f, distance / range) : 0f);                             // god rank: blade waves, reaching for distant targets
        }
        /// <summary>The area shape an NPC-cast technique's VFX uses: 3 for a dome, 1 for a water dance,
        /// 2 for a plain water ring, otherwise 0.</summary>
        public static int AreaShape(bool water, bool dome, bool currentDance)
        {
            if (dome) return 3;                         // aura dome
            return water ? (currentDance ? 1 : 2) : 0;  // spiral rings / single ring / adaptive travel
        }
        /// <summary>Which techniques an NPC learned: a deterministic hash of each (per-actor seed + technique id) picks
        /// `count` of the eligible ones, so NPCs don't all clone the same moves. <paramref name="count"/> &lt;= 0 = all.</summary>
        public static bool[] Learned(string[] ids, int[] requiredRanks, bool[] postures, int npcRank, int seed, int count)
        {
            // Only non-posture techniques within rank are candidates; n counts them.
            bool[] know = new bool[ids.Length]; uint[] h = new uint[ids.Length]; int n = 0;
            for (int i = 0; i < ids.Length; i++)
                if (!postures[i] && requiredRanks[i] <= npcRank) { know[i] = true; h[i] = Mix(ids[i], seed); n++; }
            // With count at or below zero, or too few candidates, everything eligible is kept.
            if (count <= 0 || n <= count) return know;
            // Dropping the n minus count highest hashes leaves the count lowest. Equal hashes go
            // by ordinal id, so the result doesn't depend on catalog order.
            for (int drop = n - count; drop > 0; drop--)            // repeatedly drop the highest-hash learned
            {
                int worst = -1;
                for (int i = 0; i < ids.Length; i++)
                    if (know[i] && (worst < 0 || h[i] > h[worst] || (h[i] == h[worst] && string.CompareOrdinal(ids[i], ids[worst]) > 0))) worst = i;
                know[worst] = false;
            }
            return know;
        }
        private static uint Mix(string id, int seed)
        {
            // An FNV-style string hash seeded with the actor seed, then bit-mixed, so one id gives
            // different orders for different seeds.
            unchecked { uint x = 2166136261u ^ (uint)seed; for (int i = 0; i < id.Length; i++) x = (x ^ id[i]) * 16777619u; x ^= x >> 15; x *= 2246822519u; x ^= x >> 13; return x; }
        }
    }
}
