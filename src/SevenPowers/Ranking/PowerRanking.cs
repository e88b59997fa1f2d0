/*
 * Stores who holds each of the seven seats as world global keys and turns them into text.
 * RegisterDefeat writes a claim under the seat's key and announces it. TryReadClaim reads and
 * parses a claim back. BuildTable shows each seat, falling back to a default holder name or an
 * unclaimed line. PowerRankingRules holds the pure pieces: rank constants, key naming, the claim
 * format, seat order and scouting cost.
 */
using System;
using System.Globalization;
using System.Text;
using PRIRONOR.SevenPowers.Localization;
using UnityEngine;

namespace PRIRONOR.SevenPowers.Ranking
{
    public static class PowerRanking
    {
        public static string Title(int rank) => Tr.Get(PowerRankingRules.TitleKey(rank));

        public static string DefaultHolder(int rank)
        {
            string key = PowerRankingRules.DefaultHolderKey(rank);
            return key == null ? null : Tr.Get(key);
        }

        /// <summary>
        /// A seat counts as claimed only when its stored value parses to a non-empty holder.
        /// </summary>
        public static bool ClaimedByPlayer(int rank) => TryReadClaim(rank, out _, out _);

        public static bool TryReadClaim(int rank, out string holder, out int day)
        {
            holder = null;
            day = 0;
            // An out-of-range rank or a missing ZoneSystem reports no claim, with holder null and
            // day 0.
            if (!PowerRankingRules.IsValidRank(rank) || ZoneSystem.instance == null) return false;
            string value;
            return ZoneSystem.instance.GetGlobalKey(PowerRankingRules.SeatKey(rank), out value) &&
                   PowerRankingRules.TryParseClaim(value, out holder, out day);
        }

        public static void RegisterDefeat(int rank, Character winner)
        {
            if (!PowerRankingRules.IsValidRank(rank) || winner == null || ZoneSystem.instance == null) return;
            string holder = winner.GetHoverName();
            // Falls back to day 1 when no EnvMan exists.
            int day = EnvMan.instance != null ? EnvMan.instance.GetDay() : 1;
            // Holder names are hex-encoded inside the key, so spaces and underscores in a name
            // cannot break the claim format.
            ZoneSystem.instance.SetGlobalKey(PowerRankingRules.ClaimKey(rank, holder, day));
            string message = Tr.Get("rank_announce", holder, rank, Title(rank), day);
            Chat.instance?.SendText(Talker.Type.Shout, message);
            Debug.Log("[MT.SevenPowers] " + message);
        }

        public static string BuildTable()
        {
            var b = new StringBuilder();
            b.AppendLine("<color=gold>" + Tr.Get("rank_header") + "</color>");
            for (int r = 1; r <= 7; r++)
            {
                string line;
                if (TryReadClaim(r, out string holder, out int day))
                    line = "<color=#55ff55>" + holder + "</color> " + Tr.Get("rank_day", day);
                else
                {
                    string fallback = DefaultHolder(r);
                    line = !string.IsNullOrEmpty(fallback)
                        ? "<color=#88ccff>" + fallback + "</color> " + Tr.Get("rank_default")
                        : "<color=#999999>" + Tr.Get("rank_unclaimed") + "</color>";
                }
                b.AppendLine("#" + r + " " + Title(r) + " — " + line);
            }
            return b.ToString();
        }
    }

    public static class PowerRankingRules
    {
        public const int Seats = 7;
        public const int TechniqueGodRank = 1;
        public const int OrstedRank = 2;
        public const int BadigadiRank = 3;
        public const int DemonGodRank = 4;
        public const int DeathGodRank = 5;
        public const int SwordGodRank = 6;
        public const int KalmanRank = 7;
        public const string KeyPrefix = "mt_rank_";

        public static string PrefabForRank(int rank)
        {
            switch (rank)
            {
                case TechniqueGodRank: return "MT_TechniqueGod";
                case OrstedRank: return "MT_Orsted";
                case BadigadiRank: return "MT_Badigadi";
                case DemonGodRank: return "MT_DemonGod";
                case DeathGodRank: return "MT_DeathGod";
                case SwordGodRank: return "MT_SwordGod";
                case KalmanRank: return "MT_Kalman";
                default: return null;
            }
        }

        public static bool IsValidRank(int rank) => rank >= TechniqueGodRank && rank <= Seats;

        public static int CurrentRank(Func<int, bool> defeated)
        {
            // Starts at the lowest seat, 7, and steps toward 1 while each seat is defeated. It
            // returns 0 when all are, so 0 means every seat is taken.
            int current = Seats;
            while (current >= TechniqueGodRank && defeated(current)) current--;
            return current;
        }

        /// <summary>
        /// With current 5, ranks 5 to 7 are shown and ranks 1 to 4 stay hidden unless claimed; at
        /// 0, every valid rank is shown.
        /// </summary>
        public static bool IsRevealed(int rank, int current, bool claimed)
            => IsValidRank(rank) && (claimed || (current > 0 && rank >= current) || current == 0);

        public static int ScoutCost(int rank, int baseCost, int step)
        {
            if (!IsValidRank(rank)) return 0;
            // Higher seats cost more: with base 10 and step 5, rank 7 costs 10 and rank 2 costs 10
            // + 5 * 5 = 35. A negative result is clamped to 0.
            int cost = baseCost + step * (Seats - rank);
            return cost < 0 ? 0 : cost;
        }

        public static string AppearedKey(int rank)
        {
            switch (rank)
            {
                case TechniqueGodRank: return "mt_technique_god_aparecido";
                case OrstedRank: return "mt_orsted_aparecido";
                case BadigadiRank: return "mt_badigadi_aparecido";
                case DemonGodRank: return "mt_demon_god_aparecido";
                case DeathGodRank: return "mt_death_god_aparecido";
                case SwordGodRank: return "mt_sword_god_aparecido";
                case KalmanRank: return "mt_kalman_aparecido";
                default: return null;
            }
        }

        public static string SeatKey(int rank) => KeyPrefix + rank.ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// Joins the seat key and the encoded claim with a space, and TryReadClaim reads the value
        /// back under SeatKey alone. For example, holder "Hero" on day 12 at rank 2 gives mt_rank_2
        /// 4865726f_12.
        /// </summary>
        public static string ClaimKey(int rank, string holder, int day)
            => SeatKey(rank) + " " + ToHex(holder) + "_" + day.ToString(CultureInfo.InvariantCulture);

        public static bool TryParseClaim(string value, out string holder, out int day)
        {
            holder = null;
            day = 0;
            if (string.IsNullOrEmpty(value)) return false;
            // Hex digits contain no underscore, so the last underscore always separates the holder
            // from the day. A value with no underscore, or one only at the start, is rejected.
            int split = value.LastIndexOf('_');
            if (split <= 0) return false;
            holder = FromHex(value.Substring(0, split));
            // A day that fails to parse stays 0 without rejecting the claim.
            int.TryParse(value.Substring(split + 1), NumberStyles.Integer,
                CultureInfo.InvariantCulture, out day);
            // Also false when the holder part had odd length or non-hex characters, since FromHex
            // then returns null.
            return !string.IsNullOrEmpty(holder);
        }

        public static string DefaultHolderKey(int rank)
        {
            if (!IsValidRank(rank)) return null;
            // The Orsted seat uses orsted_name; every other seat uses holder_ plus the rank.
            return rank == OrstedRank ? "orsted_name" : "holder_" + rank.ToString(CultureInfo.InvariantCulture);
        }

        public static string TitleKey(int rank) => "title_" + rank.ToString(CultureInfo.InvariantCulture);

        public static string ToHex(string text)
        {
            // Null becomes an empty string, and each UTF-8 byte becomes two lowercase hex digits.
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(text ?? string.Empty);
            var b = new StringBuilder(bytes.Length * 2);
            for (int i = 0; i < bytes.Length; i++) b.Append(bytes[i].ToString("x2", CultureInfo.InvariantCulture));
            return b.ToString();
        }

        public static string FromHex(string hex)
        {
            // Returns null for null, odd-length or non-hex input instead of throwing.
            if (hex == null || hex.Length % 2 != 0) return null;
            var bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
                if (!byte.TryParse(hex.Substring(i * 2, 2), NumberStyles.HexNumber,
                        CultureInfo.InvariantCulture, out bytes[i])) return null;
            return System.Text.Encoding.UTF8.GetString(bytes);
        }
    }
}
