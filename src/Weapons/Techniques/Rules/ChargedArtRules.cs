/*
 * Classifies technique ids for charged behaviour and turns a mastery rank into charge counts,
 * equip windows and timing checks, holding no state. Physical builds on Axe and a club thunder
 * check, and the rank overload of TimedOnly builds on the plain one. Equipped stretches a duration
 * using the per-id spacing that Interval returns.
 */
using System;

namespace PRIRONOR.Weapons.Techniques.Rules {
    /// <summary>Pure timing and charge rules for charged techniques.</summary>
    internal static class ChargedArtRules {
        internal static bool Axe(string id) {
            return id=="axe_whirl" || id=="axe_thirst" || id=="axe_boomerang" || id=="axe_echo";
        }

        internal static bool Physical(string id) {
            return Axe(id) || PRIRONOR.Weapons.Clubs.Thunder.ClubThunderRules.Prepared(id)
                || id=="spear_wall" || id=="spear_lunge" || id=="spear_guard"
                || id=="spear_vault" || id=="spear_dragon"
                || id=="atgeir_sweep" || id=="atgeir_gale" || id=="atgeir_lightning"
                || id=="atgeir_fire" || id=="atgeir_mill" || id=="atgeir_reap"
                || id=="club_reinforce" || id=="club_quake" || id=="club_spin"
                || id=="club_crush" || id=="club_stand" || id=="club_bell"
                || id=="axe_echo" || id=="knife_echo" || id=="spear_echo"
                || id=="knife_fan";
        }

        internal static bool TimedOnly(string id) {
            return id=="knife_echo";
        }

        /// <summary>
        /// knife_fan joins the timed-only set at rank 7 and above; every other rank falls back to
        /// the id-only rule.
        /// </summary>
        internal static bool TimedOnly(string id,int rank) {
            return TimedOnly(id) || (id=="knife_fan" && rank>=7);
        }

        /// <summary>
        /// Rank is clamped to 0..7, doubled less two, then held to 3..10. Ranks 0 to 2 give 3, rank
        /// 4 gives 6, and ranks 6 and 7 give 10.
        /// </summary>
        internal static int FanCharges(int rank) {
            return Math.Max(3,Math.Min(10,2*(Math.Max(0,Math.Min(7,rank))-1)));
        }

        internal static float Interval(string id) {
            return id=="swamp_fist"?2f:0f;
        }

        /// <summary>
        /// Rank is clamped to 0..7, and every two ranks past 2 add one charge, capped at 5. Rank 3
        /// gives 3 (integer division), rank 4 gives 4, and ranks 6 and 7 give 5.
        /// </summary>
        internal static int PhysicalCharges(int rank) {
            return Math.Max(3,Math.Min(5,3+Math.Max(0,Math.Max(0,Math.Min(7,rank))-2)/2));
        }

        /// <summary>
        /// Grows by 2 per clamped rank, from 14 at rank 0 to 28 at rank 7; out-of-range ranks give
        /// the nearest end.
        /// </summary>
        internal static float PhysicalWindow(int rank) {
            return 14f+Math.Max(0,Math.Min(7,rank))*2f;
        }

        /// <summary>
        /// Ids with no spacing return original unchanged; otherwise the result is never shorter
        /// than original. For north_wrath with 5 charges at rank 3: 5*(2.5+2)+3 = 25.5.
        /// </summary>
        internal static float Equipped(string id,int rank,int charges,float original) {
            // North's Wrath may hold successive expected windows by one attack
            // time plus its visible lockout, so a full complement of five
            // clicks cannot expire while the player still feels ready.
            float interval = id=="north_wrath" ? 2.5f : Interval(id);
            return interval<=0f ? original : Math.Max(original,charges*(interval+2f)+Math.Max(0,rank));
        }

        /// <summary>
        /// If either timestamp is NaN or infinite, the result is not ready, so a bad clock value
        /// cannot open the gate.
        /// </summary>
        internal static bool Ready(double now,double next) {
            return !double.IsNaN(now) && !double.IsInfinity(now)
                && !double.IsNaN(next) && !double.IsInfinity(next) && now>=next;
        }
    }
}
