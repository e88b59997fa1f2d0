/*
 * Turns a companion's live state into the strings that the window and the conversation show. Each
 * method returns null or an empty string when the companion or the part it needs is missing, so
 * callers can skip that row. The contract text reads the stored wage and payment time from the
 * companion's ZDO and uses BackpackRules to work out the wage and contract phase from world time.
 */
using PRIRONOR.Companions.Backpack;
using PRIRONOR.Companions.Hiring;
using PRIRONOR.Companions.Localization;
using PRIRONOR.Companions.Party;
using PRIRONOR.Companions.Runtime;
using UnityEngine;

namespace PRIRONOR.Companions.UI
{
    /// <summary>The values a player reads on the companion: their state, load, progress and contract. Split out of the window so the window stays UI.</summary>
    internal static class CompanionText
    {
        /// <summary>
        /// The first matching state wins, checked in this order: scouting, following, resting,
        /// guarding when anchored, otherwise free.
        /// </summary>
        internal static string Title(CompanionNpc c)
        {
            if (c == null) return string.Empty;
            return (c.IsAdventurer
                ? Tr.Get("rank", StrengthRules.Ranks[StrengthRules.ClampRank(c.Rank)]) + " · " + Tr.Get("role_" + (int)c.Role)
                : Tr.Get("job_" + (int)c.Job))
                + " · " + Tr.Get(c.Scouting ? "state_scouting" : c.Following ? "state_following" : c.Resting ? "state_resting" : c.Anchored ? "state_guarding" : "state_free");
        }

        internal static string Bag(CompanionNpc c) => c != null && c.Backpack != null
            ? c.Backpack.Summary()
            : null;

        /// <summary>The provisions read in workdays, separate from the raw weight.</summary>
        internal static string Workdays(CompanionNpc c) => c != null && c.Backpack != null
            ? c.Backpack.Workdays()
            : null;

        /// <summary>
        /// Uses the true Rank, clamped, not the ShownRank used by the conversation caption.
        /// </summary>
        internal static string Progress(CompanionNpc c)
        {
            if (c == null || !c.IsAdventurer) return null;
            int rank = StrengthRules.ClampRank(c.Rank);
            string title = StrengthRules.Ranks[rank]; // the rank ladder entry is the title
            int need = EvolutionRules.Needs(rank);
            // A zero need or the last ladder entry gives the max line; otherwise the line names
            // the current title, experience, need and the next title.
            return need <= 0 || rank + 1 >= StrengthRules.Ranks.Length
                ? Tr.Get("npc_rank_max", title)
                : Tr.Get("npc_rank_progress", title, c.Experience, need, StrengthRules.Ranks[rank + 1]);
        }

        internal static string Contract(CompanionNpc c)
        {
            // Only hired companions that require wages and carry a backpack have a contract.
            if (c == null || c.Backpack == null || !c.RequiresWages || c.LeaderId == 0L) return null;
            ZDO z = c.Zdo;
            if (z == null) return null;
            // Both the wage stored in the ZDO at contract time and the weekly wage worked out from
            // the current daily wage go to FrozenWeeklyWage.
            int wage = BackpackRules.FrozenWeeklyWage(z.GetInt(CompanionKeys.ContractWage), BackpackRules.WeeklyWage(c.Backpack.DailyWage()));
            long paid = z.GetLong(CompanionKeys.PaidAt);
            // A zero payment time means no payment has been recorded yet.
            if (paid == 0) return Tr.Get("npc_contract_new", wage);
            double now = CompanionWorld.Now();
            float day = CompanionWorld.DaySeconds();
            // The period is seven in-game days, with one day passed as the second span; phase 1 is
            // grace, phase 2 is expired, and anything else is active with the days left until the
            // next payment.
            int phase = BackpackRules.ContractPhase(paid, now, day * 7f, day);
            return phase == 1 ? Tr.Get("npc_contract_grace", wage)
                : phase == 2 ? Tr.Get("npc_contract_expired", wage)
                : Tr.Get("npc_contract_active", wage, BackpackRules.DaysUntilPayment(paid, now, day));
        }

        internal static void Say(CompanionNpc c, string line)
        {
            if (c == null || c.Body == null || string.IsNullOrEmpty(line)) return;
            // The speech is placed 2.2 units above the companion's origin, with the body's hover
            // name as the speaker.
            Chat.instance?.SetNpcText(c.gameObject, Vector3.up * 2.2f, 20f, 3.5f, c.Body.GetHoverName(), line, false);
        }

        internal static string WageLine(CompanionNpc c) => c == null || c.Backpack == null
            ? string.Empty
            : Tr.Get("hire_offer", HireService.Price(c), BackpackRules.WeeklyWage(c.Backpack.DailyWage()));
    }
}
