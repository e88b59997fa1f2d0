/*
 * Turns a scouting destination, the season and what is known about the target into preparation
 * advice. Provisions follow danger, boat need follows biome, and a flag marks seasonal hazard and
 * whether the information is still incomplete.
 */
using PRIRONOR.Foundation.Public.World;
using PRIRONOR.Guild.Missions;

namespace PRIRONOR.Guild.Expeditions
{
    /// Советы по подготовке экспедиции.
    public sealed class ExpeditionAdvice
    {
        public int Danger;
        public ExpeditionProvisions Provisions;
        public ExpeditionBoatNeed Boat;
        public bool SeasonalHazard;
        public bool Incomplete;
    }

    public static class ExpeditionPreparation
    {
        /// Совет по направлению. null без направления.
        public static ExpeditionAdvice Advise(GuildScoutDestination d, WorldSeason season, ExpeditionKnowledge knowledge)
        {
            if (d == null) return null;
            ExpeditionAdvice a = new ExpeditionAdvice();
            a.Danger = d.Danger;
            // Danger 0..2 gives Light, 3..4 Standard, 5 or more Heavy.
            a.Provisions = d.Danger <= 2 ? ExpeditionProvisions.Light
                         : d.Danger <= 4 ? ExpeditionProvisions.Standard
                         : ExpeditionProvisions.Heavy;
            a.Boat = BoatNeed(d.Biome);
            // Winter is a hazard for every destination. In other seasons it depends on the
            // destination's flooding or snow rules.
            a.SeasonalHazard = GuildScoutRules.IsFlooded(d, season) || GuildScoutRules.IsSnowedIn(d, season) || season == WorldSeason.Winter;
            // Only Confirmed knowledge counts as complete, so Area and None both mark the advice
            // incomplete.
            a.Incomplete = knowledge != ExpeditionKnowledge.Confirmed;
            return a;
        }

        /// Вероятность надобности лодки по биому; прочие биомы — «возможно».
        public static ExpeditionBoatNeed BoatNeed(string biome)
        {
            // Matching is exact and case-sensitive, so a null or unknown biome falls through to
            // Possible.
            switch (biome)
            {
                case "Meadows":
                case "BlackForest": return ExpeditionBoatNeed.Unlikely;
                case "Mistlands":
                case "AshLands": return ExpeditionBoatNeed.Likely;
                default: return ExpeditionBoatNeed.Possible;
            }
        }
    }
}
