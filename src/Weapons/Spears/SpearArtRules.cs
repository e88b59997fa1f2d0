using System;
using PRIRONOR.Weapons.Progression;
using PRIRONOR.Weapons.WeaponArts;

namespace PRIRONOR.Weapons.Spears {
    // Each authored distance stands at the one learned tier; every excess rank
    // then adds 6 percent up to a 30 percent cap.
    internal static class SpearArtRules {
        internal const int MaximumExcess=5;
        internal const float ReachStep=0.06f;

        /// <summary>
        /// Clamped to zero through five: ranks below the requirement add nothing and ranks past
        /// five excess add no more.
        /// </summary>
        internal static int ExcessRank(int rank,int required)=>Math.Max(0,
            Math.Min(MaximumExcess,MasteryLadderRules.LegacyRank(rank,required)-required));

        /// <summary>
        /// For example, base 3.5 at two excess ranks gives 3.5 * 1.12 = 3.92.
        /// </summary>
        internal static float Reach(float baseRange,int rank,int required)=>
            baseRange*(1f+ReachStep*ExcessRank(rank,required));

        internal static float Damage(float baseMultiplier,int rank,int required,
            float skillFactor)=>WeaponArtPowerRules.Scale(baseMultiplier,
                ExcessRank(rank,required),skillFactor);
    }
}
