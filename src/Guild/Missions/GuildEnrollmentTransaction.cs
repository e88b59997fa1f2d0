/*
 * Enrolls a player in the guild. It reads the player's state, returns early for an unreadable save
 * or an existing member, checks the name and takes any fee. It then writes the membership and name
 * keys and saves. If the save reports failure, or anything inside the try block throws, the
 * finally block restores both keys, refunds the fee and saves again.
 */
using System.Collections.Generic;

namespace PRIRONOR.Guild.Missions
{
    internal static class GuildEnrollmentTransaction
    {
        private const string NameKey = "PRIRONOR.Guild.v2.AdventurerName";

        internal static GuildEnrollmentResult Execute(IDictionary<string, string> data, long playerId, string name, IGuildEnrollmentAccount account)
        {
            GuildEnrollmentState state = GuildEnrollmentRules.Read(data, playerId);
            if (state == GuildEnrollmentState.Unreadable) return GuildEnrollmentResult.Unreadable;
            if (state == GuildEnrollmentState.Member) return GuildEnrollmentResult.Success;
            if (GuildEnrollmentRules.Validate(name) != GuildNameProblem.None) return GuildEnrollmentResult.InvalidName;
            int fee = GuildEnrollmentRules.FeeFor(state);
            if (fee > 0 && !account.TryPay(fee)) return GuildEnrollmentResult.NoCoins;
            // Old values are kept with a presence flag, so rollback removes a key that did not
            // exist before rather than writing null into it.
            bool hadMembership = data.TryGetValue(GuildMembershipRules.SaveKey, out string oldMembership);
            bool hadName = data.TryGetValue(NameKey, out string oldName);
            bool saved = false;
            try
            {
                data[GuildMembershipRules.SaveKey] = GuildMembershipRules.EnrolledValue;
                data[NameKey] = name;
                saved = account.Save();
                return saved ? GuildEnrollmentResult.Success : GuildEnrollmentResult.SaveFailed;
            }
            finally
            {
                if (!saved)
                {
                    if (hadMembership) data[GuildMembershipRules.SaveKey] = oldMembership; else data.Remove(GuildMembershipRules.SaveKey);
                    if (hadName) data[NameKey] = oldName; else data.Remove(NameKey);
                    if (fee > 0) account.Refund(fee);
                    account.Save();
                }
            }
        }
    }
}
