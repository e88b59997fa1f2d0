/*
 * Keeps a player's guild mail as a list of letters and turns it to and from one text record.
 * Serialize and Deserialize put ';' between letters and ',' between fields. Clean strips those
 * characters from the two text fields, so stored text cannot split a record. TryAdd keeps the list
 * newest first under a 30-letter cap by evicting old handled letters. ClaimGold pays a letter's
 * gold once, and GetVariant picks a stable text variant for each letter part.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace PRIRONOR.Guild.Mail
{
    public static class GuildMailRules
    {
        public const int MaximumLetters = 30;
        public const int VariantsPerPart = 3;
        /// <summary>
        /// Read through GetRankReward, which clamps out-of-range ranks to the first or last entry.
        /// </summary>
        private static readonly int[] RankRewards = { 0, 50, 100, 200, 350, 600, 1000 };

        /// <summary>
        /// Types are stored by their integer value, so reordering or inserting members changes what
        /// saved letters mean.
        /// </summary>
        public enum MailType
        {
            Welcome, GuildRank, AdventurerPromoted, AdventurerArrived, ContractFulfilled,
            ExpeditionSuccess, ExpeditionPartial, ExpeditionFailure,
            CircleRent, ExpeditionLost
        }
        /// <summary>
        /// Also stored as integers; Claimed is the only state that stops gold from being owed.
        /// </summary>
        public enum MailState { New, Read, Claimed }
        /// <summary>
        /// Values start at 1 and feed the hash in GetVariant.
        /// </summary>
        public enum LetterPart { Greeting = 1, Body = 2, Farewell = 3 }

        public sealed class GuildLetter
        {
            public int Id;
            public MailType Type;
            public MailState State;
            public int Day;
            public int Gold;
            /// <summary>
            /// A letter still marked New that carries gold counts as having gold to claim.
            /// </summary>
            public bool HasGoldToClaim { get { return Gold > 0 && State != MailState.Claimed; } }
            public string A = string.Empty;
            public string B = string.Empty;
        }

        public static int GetRankReward(int rank)
        {
            // Rank 3 gives 200, rank 9 clamps to index 6 and gives 1000, and a negative rank gives
            // 0.
            int index = Math.Max(0, Math.Min(RankRewards.Length - 1, rank));
            return RankRewards[index];
        }

        // Same part and identity always yields the same result.
        public static int GetVariant(int id, LetterPart part)
        {
            // The multiplication wraps on overflow; for id 0 and Greeting the hash is 40503, its
            // upper 16 bits are 0, and the variant is 0.
            int hash = id * unchecked((int)0x9E3779B1) + (int)part * 0x9E37;
            // The unsigned shift keeps the value non-negative, so the result is always 0, 1 or 2.
            return (int)((uint)hash >> 16) % VariantsPerPart;
        }

        public static string Clean(string s)
        {
            if (string.IsNullOrEmpty(s)) return string.Empty;
            StringBuilder output = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                // Drops the separators Serialize uses, angle brackets and control characters, so
                // "a,b;c" becomes "abc".
                if (c == ',' || c == ';' || c == '<' || c == '>' || char.IsControl(c)) continue;
                output.Append(c);
            }
            // Text still longer than 40 characters after cleaning is cut to its first 40.
            return output.Length <= 40 ? output.ToString() : output.ToString(0, 40);
        }

        public static string Serialize(List<GuildLetter> letters)
        {
            if (letters == null || letters.Count == 0) return string.Empty;
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < letters.Count; i++)
            {
                GuildLetter l = letters[i];
                if (sb.Length > 0) sb.Append(';');
                // Field order is Id, Type, State, Day, Gold, A, B and must match the indices
                // Deserialize reads.
                sb.Append(l.Id.ToString(CultureInfo.InvariantCulture)).Append(',')
                  .Append(((int)l.Type).ToString(CultureInfo.InvariantCulture)).Append(',')
                  .Append(((int)l.State).ToString(CultureInfo.InvariantCulture)).Append(',')
                  .Append(l.Day.ToString(CultureInfo.InvariantCulture)).Append(',')
                  .Append(l.Gold.ToString(CultureInfo.InvariantCulture)).Append(',')
                  .Append(Clean(l.A)).Append(',')
                  .Append(Clean(l.B));
            }
            return sb.ToString();
        }

        public static List<GuildLetter> Deserialize(string data)
        {
            List<GuildLetter> letters = new List<GuildLetter>();
            // Null or empty data gives an empty list rather than null.
            if (string.IsNullOrEmpty(data)) return letters;
            string[] entries = data.Split(';');
            for (int i = 0; i < entries.Length; i++)
            {
                string[] p = entries[i].Split(',');
                int id, type, state, day, gold;
                // Entries with fewer than seven fields, unparsable numbers or undefined enum
                // values are skipped without error; extra fields are ignored.
                if (p.Length >= 7 &&
                    int.TryParse(p[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out id) &&
                    int.TryParse(p[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out type) &&
                    int.TryParse(p[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out state) &&
                    int.TryParse(p[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out day) &&
                    int.TryParse(p[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out gold) &&
                    Enum.IsDefined(typeof(MailType), type) &&
                    Enum.IsDefined(typeof(MailState), state))
                {
                    // Negative gold is stored as 0; A and B are taken as read, without Clean.
                    letters.Add(new GuildLetter
                    {
                        Id = id, Type = (MailType)type, State = (MailState)state, Day = day,
                        Gold = Math.Max(0, gold), A = p[5], B = p[6]
                    });
                }
            }
            return letters;
        }

        /// <summary>
        /// Returns one more than the highest id, or 1 for an empty or null list.
        /// </summary>
        public static int GetNextId(List<GuildLetter> letters)
        {
            int id = 0;
            if (letters != null)
                for (int i = 0; i < letters.Count; i++)
                    if (letters[i].Id > id) id = letters[i].Id;
            return id + 1;
        }

        // Newest first and no more than thirty letters. When full, an already
        // read letter without pending gold is the one to make room for it.
        public static bool TryAdd(List<GuildLetter> letters, GuildLetter newLetter)
        {
            if (letters == null || newLetter == null) return false;
            // The scan starts at the end of the list, so the oldest handled letter is removed
            // first; removals made before a failed pass stay removed.
            while (letters.Count >= MaximumLetters)
            {
                int removable = -1;
                for (int i = letters.Count - 1; i >= 0; i--)
                {
                    if (letters[i].State != MailState.New && !letters[i].HasGoldToClaim)
                    {
                        removable = i;
                        break;
                    }
                }
                // When every letter is New or still owes gold, the new letter is not added.
                if (removable < 0) return false;
                letters.RemoveAt(removable);
            }
            // The id is computed after eviction, from the letters that remain.
            newLetter.Id = GetNextId(letters);
            letters.Insert(0, newLetter);
            return true;
        }

        // Returns exactly the owed gold and marks the letter as claimed, so
        // the same amount cannot be paid twice.
        public static int ClaimGold(GuildLetter letter)
        {
            // Null letters, letters without gold and already claimed letters return 0 and stay
            // unchanged.
            if (letter == null || !letter.HasGoldToClaim) return 0;
            letter.State = MailState.Claimed;
            return letter.Gold;
        }

        public static int CountNewOrGold(List<GuildLetter> letters)
        {
            if (letters == null) return 0;
            int count = 0;
            for (int i = 0; i < letters.Count; i++)
                if (letters[i].State == MailState.New || letters[i].HasGoldToClaim) count++;
            return count;
        }
    }
}
