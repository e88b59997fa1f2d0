using System.Collections.Generic;
using System.Text;

namespace PRIRONOR.Guild.Missions
{
    /// <summary>
    /// Pure enrollment policy: adventurer name rules, membership state and
    /// the enrollment fee. The adventurer name is stored under its own key.
    /// </summary>
    internal static class GuildEnrollmentRules
    {
        /// <summary>
        /// The name is stored under its own key, apart from the membership record.
        /// </summary>
        internal const string NameSaveKey = "PRIRONOR.Guild.v2.AdventurerName";
        internal const int Fee = 20;
        internal const int MinimumNameLength = 2;
        internal const int MaximumNameLength = 32;

        /// <summary>
        /// Collapses runs of spaces into one and drops leading and trailing
        /// spaces. All other characters are kept as they are.
        /// </summary>
        internal static string Normalize(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return string.Empty;
            StringBuilder result = new StringBuilder(raw.Length);
            bool pendingSpace = false;
            for (int i = 0; i < raw.Length; i++)
            {
                char c = raw[i];
                // A space is only kept when something follows it, so leading and trailing spaces
                // are dropped. "  a   b " becomes "a b".
                if (c == ' ') { pendingSpace = result.Length > 0; continue; }
                if (pendingSpace) result.Append(' ');
                pendingSpace = false;
                result.Append(c);
            }
            return result.ToString();
        }

        /// <summary>
        /// Rejects control characters and the delimiters &lt; &gt; | \,
        /// then checks the length limits.
        /// </summary>
        internal static GuildNameProblem Validate(string normalized)
        {
            // Validate expects normalized input; HasValidName passes the stored value without
            // normalizing it.
            if (string.IsNullOrEmpty(normalized)) return GuildNameProblem.Empty;
            for (int i = 0; i < normalized.Length; i++)
            {
                char c = normalized[i];
                if (char.IsControl(c) || c == '<' || c == '>' || c == '|' || c == '\\')
                    return GuildNameProblem.InvalidCharacters;
            }
            // Lengths are counted in UTF-16 chars, so a surrogate pair counts as two.
            if (normalized.Length < MinimumNameLength) return GuildNameProblem.TooShort;
            if (normalized.Length > MaximumNameLength) return GuildNameProblem.TooLong;
            return GuildNameProblem.None;
        }

        internal static GuildEnrollmentState Read(IDictionary<string, string> data, long playerId)
        {
            // Data that cannot be read gives a separate state, so it is never treated as not
            // enrolled.
            if (!GuildMembershipRules.TryRead(data, playerId, out bool enrolled))
                return GuildEnrollmentState.Unreadable;
            if (!enrolled) return GuildEnrollmentState.NotMember;
            return HasValidName(data)
                ? GuildEnrollmentState.Member
                : GuildEnrollmentState.MemberNeedsName;
        }

        internal static bool HasValidName(IDictionary<string, string> data)
        {
            return data != null && data.TryGetValue(NameSaveKey, out string raw) &&
                   Validate(raw) == GuildNameProblem.None;
        }

        internal static int FeeFor(GuildEnrollmentState state)
        {
            // Only non-members pay; members without a valid name and unreadable data pay nothing.
            return state == GuildEnrollmentState.NotMember ? Fee : 0;
        }
    }
}
