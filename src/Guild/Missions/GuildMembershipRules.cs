/*
 * Decides whether a player counts as enrolled. An explicit membership value wins. Without one,
 * enrollment is inferred from the legacy score or flag, from any loaded contract held by this
 * player, or from any stored expedition.
 */
using System.Collections.Generic;

namespace PRIRONOR.Guild.Missions
{
    // Pure recovery rule for saves from before the explicit membership key.
    internal static class GuildMembershipRules
    {
        internal const string SaveKey = "PRIRONOR.Guild.v2.Membership";
        internal const string EnrolledValue = "1";

        internal static bool TryRead(IDictionary<string, string> data, long playerId, out bool enrolled)
        {
            enrolled = false;
            if (data == null || playerId <= 0L) return false;
            if (data.TryGetValue(SaveKey, out string membership))
            {
                // A present key decides alone; any value other than "1" returns false, the same
                // result as an unreadable save.
                enrolled = membership == EnrolledValue;
                return enrolled;
            }

            if (!GuildMissionContractPersistence.TryLoad(data, out System.Collections.Generic.List<GuildMissionContract> contracts, out int legacyMembershipScore, out bool legacyEnrolled)) return false;
            enrolled = legacyMembershipScore > 0 || legacyEnrolled;
            for (int i = 0; i < contracts.Count && !enrolled; i++) enrolled = contracts[i].PlayerId == playerId;
            if (enrolled) return true;
            // An absent expedition entry gives a known "not enrolled" and returns true; a corrupt
            // one returns false.
            if (!GuildExpeditionPersistence.TryRead(data, out GuildExpedition expedition)) return false;
            enrolled = expedition != null;
            return true;
        }
    }
}
