/*
 * Keeps the local player's guild letters in Player.m_customData, one serialized list per world,
 * and builds their display text from translations. Every change loads the list with GetLetters,
 * edits it and writes the whole list back with SaveLetters. GuildMailRules handles encoding,
 * insertion and gold bookkeeping. Only the local player can send, claim, delete or mark letters. A
 * second per-world entry remembers the last rank seen, so rank letters go out once per newly
 * reached rank.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using PRIRONOR.Guild.Localization;
using UnityEngine;

namespace PRIRONOR.Guild.Mail
{
    /// <summary>
    /// Persists guild letters on the local player, under one save key per world.
    /// </summary>
    public static class GuildMailService
    {
        private const string MailKeyPrefix = "mt_correo.";
        private const string RankKeyPrefix = "mt_correo_rango.";

        /// <summary>
        /// Keys the save entries by world UID, or "0" without a ZNet instance, so each world keeps
        /// its own mailbox.
        /// </summary>
        private static string WorldId
        {
            get
            {
                return ZNet.instance != null
                    ? ZNet.instance.GetWorldUID().ToString(CultureInfo.InvariantCulture)
                    : "0";
            }
        }

        /// <summary>
        /// Truncated units of 1800 game seconds: 5400 seconds gives day 3, and anything under 1800
        /// gives day 0.
        /// </summary>
        private static int CurrentDay
        {
            get
            {
                return ZNet.instance != null
                    ? (int)(ZNet.instance.GetTimeSeconds() / 1800.0)
                    : 0;
            }
        }

        // ---------------------------------------------------------------- storage

        public static List<GuildMailRules.GuildLetter> GetLetters(Player player)
        {
            // With nowhere to read from, an empty list comes back; a missing entry passes null to
            // Deserialize.
            if (player == null || player.m_customData == null)
                return new List<GuildMailRules.GuildLetter>();

            string raw;
            player.m_customData.TryGetValue(MailKeyPrefix + WorldId, out raw);
            return GuildMailRules.Deserialize(raw);
        }

        public static void SaveLetters(Player player, List<GuildMailRules.GuildLetter> letters)
        {
            if (player == null || player.m_customData == null)
                return;

            // Overwrites the world's whole entry, so callers pass back the list they loaded and
            // edited.
            player.m_customData[MailKeyPrefix + WorldId] = GuildMailRules.Serialize(letters);
        }

        // ---------------------------------------------------------------- mailbox

        public static int GetUnreadCount(Player player)
        {
            return GuildMailRules.CountNewOrGold(GetLetters(player));
        }

        /// <summary>Drops a letter into the local player's mailbox.</summary>
        public static bool SendLetter(Player player, GuildMailRules.MailType type,
            int gold = 0, string a = "", string b = "")
        {
            if (player == null || player != Player.m_localPlayer)
                return false;

            var letters = GetLetters(player);
            // Negative gold is stored as 0, and both text fields pass through
            // GuildMailRules.Clean.
            var letter = new GuildMailRules.GuildLetter
            {
                Type = type,
                Day = CurrentDay,
                Gold = System.Math.Max(0, gold),
                A = GuildMailRules.Clean(a),
                B = GuildMailRules.Clean(b),
                State = GuildMailRules.MailState.New
            };

            // A refused letter leaves the mailbox unsaved and shows no arrival message.
            if (!GuildMailRules.TryAdd(letters, letter))
                return false;

            SaveLetters(player, letters);
            player.Message(MessageHud.MessageType.TopLeft, Tr.Get("guild_mail_arrived"));
            return true;
        }

        /// <summary>Hands the gold of a reward letter over to the player's inventory.</summary>
        public static bool TryClaimGold(Player player, int letterId, out string message)
        {
            message = string.Empty;
            if (player == null || player != Player.m_localPlayer)
                return false;

            var letters = GetLetters(player);
            var letter = letters.Find(x => x.Id == letterId);
            // A missing letter, or one without gold, reports the already-claimed text.
            if (letter == null || !letter.HasGoldToClaim)
            {
                message = Tr.Get("guild_mail_claimed_badge");
                return false;
            }

            var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Coins") : null;
            // The coins must fit first; a failure here leaves the letter and its gold untouched.
            if (prefab == null || !player.GetInventory().CanAddItem(prefab, letter.Gold))
            {
                message = Tr.Get("guild_journal_accept_failed");
                return false;
            }

            // The mailbox is saved before the coins are added, and the player gets the amount
            // ClaimGold returns rather than letter.Gold.
            int claimed = GuildMailRules.ClaimGold(letter);
            SaveLetters(player, letters);
            player.GetInventory().AddItem(prefab, claimed);
            // Uses Replace, not string.Format, so other braces in the text survive.
            message = Tr.Get("guild_mail_claimed_success")
                .Replace("{0}", claimed.ToString(CultureInfo.InvariantCulture));
            return true;
        }

        /// <summary>Tears up a letter that carries no gold.</summary>
        public static bool TryDeleteLetter(Player player, int letterId)
        {
            if (player == null || player != Player.m_localPlayer)
                return false;

            var letters = GetLetters(player);
            int index = letters.FindIndex(x => x.Id == letterId);
            // Letters with unclaimed gold cannot be deleted here, so their gold is not thrown
            // away.
            if (index < 0 || letters[index].HasGoldToClaim)
                return false;

            letters.RemoveAt(index);
            SaveLetters(player, letters);
            return true;
        }

        public static void MarkAsRead(Player player, int letterId)
        {
            if (player == null || player != Player.m_localPlayer)
                return;

            var letters = GetLetters(player);
            var letter = letters.Find(x => x.Id == letterId);
            // Only New letters change; other states return without saving.
            if (letter == null || letter.State != GuildMailRules.MailState.New)
                return;

            letter.State = GuildMailRules.MailState.Read;
            SaveLetters(player, letters);
        }

        // ---------------------------------------------------------------- events

        /// <summary>
        /// Welcomes a guild member the first time the local player sees this world.
        /// </summary>
        public static void SendWelcomeIfNew(Player player)
        {
            if (player == null || player != Player.m_localPlayer || player.m_customData == null)
                return;

            // The mail entry doubles as the seen marker: SendLetter writes it, so later calls stop
            // here. If TryAdd refuses the welcome, no entry is written and the next call tries
            // again.
            string key = MailKeyPrefix + WorldId;
            if (player.m_customData.ContainsKey(key))
                return;

            SendLetter(player, GuildMailRules.MailType.Welcome);
        }

        /// <summary>The guild writes to whoever rises through the ranks.</summary>
        public static void CheckRankAdvancement(Player player, int currentRank)
        {
            if (player == null || player != Player.m_localPlayer || player.m_customData == null)
                return;

            string key = RankKeyPrefix + WorldId;
            string raw;
            int memory;
            if (!player.m_customData.TryGetValue(key, out raw)
                || !int.TryParse(raw, out memory))
            {
                // First time on this world: set the base, do not send letters.
                player.m_customData[key] = currentRank.ToString(CultureInfo.InvariantCulture);
                return;
            }

            // Sends one letter per rank gained: stored rank 2 and current rank 4 send letters for
            // rank 3 (C) and rank 4 (B), each with its own reward.
            for (int rank = memory + 1; rank <= currentRank; rank++)
            {
                int reward = GuildMailRules.GetRankReward(rank);
                string letter = RankLetter(rank);
                SendLetter(player, GuildMailRules.MailType.GuildRank, reward, letter);
            }

            // The stored rank only rises, and it advances even when a letter was refused; a later
            // drop neither sends letters nor lowers it.
            if (currentRank > memory)
                player.m_customData[key] = currentRank.ToString(CultureInfo.InvariantCulture);
        }

        private static string RankLetter(int rank)
        {
            // Ranks 1 to 6 map to E through S; every other value gives F.
            switch (rank)
            {
                case 1: return "E";
                case 2: return "D";
                case 3: return "C";
                case 4: return "B";
                case 5: return "A";
                case 6: return "S";
                default: return "F";
            }
        }

        // ---------------------------------------------------------------- presentation

        public static string GetLetterTitle(GuildMailRules.GuildLetter letter)
        {
            if (letter == null)
                return string.Empty;

            // Types outside 0 to 9 are clamped, so type 12 reads guild_mail_t9; {0}, {1} and {2}
            // take A, B and the gold amount.
            int type = Mathf.Clamp((int)letter.Type, 0, 9);
            return Tr.Get("guild_mail_t" + type.ToString(CultureInfo.InvariantCulture))
                .Replace("{0}", letter.A)
                .Replace("{1}", letter.B)
                .Replace("{2}", letter.Gold.ToString(CultureInfo.InvariantCulture));
        }

        public static string GetLetterSubtitle(GuildMailRules.GuildLetter letter)
        {
            if (letter == null)
                return string.Empty;

            string day = Tr.Get("guild_mail_day")
                .Replace("{0}", letter.Day.ToString(CultureInfo.InvariantCulture));
            // Pending gold is appended to the day text only while it is still unclaimed.
            if (!letter.HasGoldToClaim)
                return day;

            string gold = Tr.Get("guild_mail_gold_pending")
                .Replace("{0}", letter.Gold.ToString(CultureInfo.InvariantCulture));
            return day + " · " + gold;
        }

        /// <summary>One letter body, with its parts picked by the letter's id.</summary>
        public static string GetLetterBody(GuildMailRules.GuildLetter letter)
        {
            if (letter == null)
                return string.Empty;

            int type = Mathf.Clamp((int)letter.Type, 0, 9);
            // GuildMailRules.GetVariant picks each part's variant from the letter id.
            int greeting = GuildMailRules.GetVariant(letter.Id, GuildMailRules.LetterPart.Greeting);
            int body = GuildMailRules.GetVariant(letter.Id, GuildMailRules.LetterPart.Body);
            int farewell = GuildMailRules.GetVariant(letter.Id, GuildMailRules.LetterPart.Farewell);

            string greet = Tr.Get("guild_mail_greeting_" + greeting.ToString(CultureInfo.InvariantCulture));
            // Variant 0 uses the base key; variant 3 of type 2 reads guild_mail_x2_3, the suffixed
            // form Tr.Add registers for array items.
            string bodyKey = "guild_mail_x" + type.ToString(CultureInfo.InvariantCulture)
                + (body == 0 ? string.Empty : "_" + body.ToString(CultureInfo.InvariantCulture));
            string middle = Tr.Get(bodyKey);
            // Tr.Get returns the key itself when nothing is found, so equality with bodyKey means
            // the variant is absent and the base body is used.
            if (middle == bodyKey && body != 0)
                middle = Tr.Get("guild_mail_x" + type.ToString(CultureInfo.InvariantCulture));
            middle = middle
                .Replace("{0}", letter.A)
                .Replace("{1}", letter.B)
                .Replace("{2}", letter.Gold.ToString(CultureInfo.InvariantCulture));

            string farewellText = Tr.Get("guild_mail_farewell_" + farewell.ToString(CultureInfo.InvariantCulture));
            // Types above 3 share signature 3: type 7 reads guild_mail_sig_3.
            string sig = Tr.Get("guild_mail_sig_"
                + (type > 3 ? 3 : type).ToString(CultureInfo.InvariantCulture));

            // Blank lines separate greeting, body and farewell, and the signature follows on the
            // next line.
            return greet + "\n\n" + middle + "\n\n" + farewellText + "\n" + sig;
        }
    }
}
