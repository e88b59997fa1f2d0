/*
 * Defines the posting board's limits, its escrow and settlement arithmetic, and the text formats
 * it is saved in. Valid bounds kind, trade, price and days, and Read reuses it to drop bad rows.
 * Postings are stored as ';'-separated rows of thirteen '|'-separated fields, and Clean strips
 * every separator from player names before they are written. Separate formats hold per-player
 * numbers as id=value and receipts as player:token:gold. Reputation packs two counters into one
 * int that Jobs and Kept unpack.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace PRIRONOR.Guild.Postings
{
    /// <summary>Pure rules, parsing and saved format for the posting board.</summary>
    public static class GuildPostingRules
    {
        /// <summary>
        /// Trade indexes run from 0 to Trades - 1; the journal form cycles through them with
        /// modulo.
        /// </summary>
        public const int Trades = 6;
        public const int MaxPerPlayer = 3;
        public const int MaxTotal = 40;
        /// <summary>
        /// Also the base that Reputation packs its two counters in.
        /// </summary>
        public const int MaxPrice = 1000;
        public const int MaxDays = 7;
        public const double KeepClosedDays = 3.0;

        public static bool Valid(GuildPostingKind kind, int trade, int price, int days)
        {
            // E.g. Hiring, trade 5, price 1000, days 7 passes, while price 0, days 8 or trade 6
            // fails; kind values parsed by Read outside the two defined kinds fail here too.
            return (kind == GuildPostingKind.SeekingWork || kind == GuildPostingKind.Hiring)
                && trade >= 0 && trade < Trades
                && price >= 1 && price <= MaxPrice && days >= 1 && days <= MaxDays;
        }

        /// <summary>Escrow taken from the author at publishing time. Only a hiring pays up front.</summary>
        public static int DepositOnPublish(GuildPostingKind kind, int price, int days)
        {
            // E.g. hiring at 20 a day for 3 days takes 60 up front, while seeking work takes
            // nothing until someone accepts; the largest case, 1000 × 7 = 7000, fits an int.
            return kind == GuildPostingKind.Hiring ? price * days : 0;
        }

        /// <summary>Escrow taken from the player who accepts a contract.</summary>
        public static int DepositOnAccept(GuildPosting p)
        {
            // Mirrors DepositOnPublish: whoever hires a seeking-work author pays its Total here,
            // and accepting a hiring costs nothing because its author already paid.
            return p.Kind == GuildPostingKind.SeekingWork ? p.Total : 0;
        }

        public static int OpenOf(List<GuildPosting> list, long player)
        {
            int n = 0;
            // Counts Open and InProgress postings by this author; Closed ones do not count.
            for (int i = 0; i < list.Count; i++) if (list[i].Author == player && list[i].State != GuildPostingState.Closed) n++;
            return n;
        }

        /// <summary>What the worker gets and the payer loses on settlement, in whole gold.
        /// A complaint holds half the escrow back to the payer.</summary>
        public static int ToWorker(GuildPosting p) { return p.Complaint ? p.Deposit / 2 : p.Deposit; }
        /// <summary>
        /// Integer halving leaves the odd coin with the payer: a deposit of 61 with a complaint
        /// gives 30 to the worker and 31 back; without a complaint the payer gets 0.
        /// </summary>
        public static int ToPayer(GuildPosting p) { return p.Deposit - ToWorker(p); }

        /// <summary>Removes the separators used by this board so player text can never add fields or rows.</summary>
        public static string Clean(string s)
        {
            // Null and empty both come back as an empty string.
            if (string.IsNullOrEmpty(s)) return string.Empty;
            StringBuilder b = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                // Drops the field, row and pair separators of every format in this file, plus
                // angle brackets and control characters.
                if (c == '|' || c == ';' || c == ',' || c == ':' || c == '<' || c == '>' || c == '=' || char.IsControl(c)) continue;
                b.Append(c);
            }
            // The cap applies after stripping: 30 letters mixed with 2 pipes come out as the first
            // 24 letters.
            return b.Length <= 24 ? b.ToString() : b.ToString(0, 24);
        }

        public static GuildPosting Find(List<GuildPosting> list, int id)
        {
            // Returns the first posting with that Id, or null when none has it.
            for (int i = 0; i < list.Count; i++) if (list[i].Id == id) return list[i];
            return null;
        }

        public static int NextId(List<GuildPosting> list)
        {
            int m = 0;
            // One more than the highest id present, so an empty list starts at 1.
            for (int i = 0; i < list.Count; i++) m = Math.Max(m, list[i].Id);
            return m + 1;
        }

        public static string Write(List<GuildPosting> list)
        {
            StringBuilder b = new StringBuilder();
            CultureInfo c = CultureInfo.InvariantCulture;
            for (int i = 0; i < list.Count; i++)
            {
                GuildPosting p = list[i];
                // Rows are joined by ';' with no trailing separator.
                if (b.Length > 0) b.Append(';');
                // Field order, read back by index in Read: id, kind, trade, price per day, days,
                // author, author name, other, other name, state, end, deposit, flags. Only the
                // names need cleaning, and End is written with no decimals, so fractions are
                // rounded away on save.
                b.Append(p.Id.ToString(c)).Append('|').Append((int)p.Kind).Append('|').Append(p.Trade)
                    .Append('|').Append(p.PricePerDay.ToString(c)).Append('|').Append(p.Days).Append('|').Append(p.Author.ToString(c)).Append('|').Append(Clean(p.AuthorName)).Append('|')
                    .Append(p.Other.ToString(c)).Append('|').Append(Clean(p.OtherName)).Append('|').Append((int)p.State).Append('|').Append(p.End.ToString("0", c)).Append('|')
                    .Append(p.Deposit.ToString(c)).Append('|')
                    // Positional: complaint, authorRated, otherRated.
                    .Append(p.Complaint ? '1' : '0').Append(p.AuthorRated ? '1' : '0').Append(p.OtherRated ? '1' : '0');
            }
            return b.ToString();
        }

        public static List<GuildPosting> Read(string s)
        {
            List<GuildPosting> list = new List<GuildPosting>();
            // Null or empty input yields an empty list, not null.
            if (string.IsNullOrEmpty(s)) return list;
            CultureInfo c = CultureInfo.InvariantCulture;
            string[] rows = s.Split(';');
            // Stops once 40 valid postings are kept; later rows are ignored.
            for (int i = 0; i < rows.Length && list.Count < MaxTotal; i++)
            {
                string[] p = rows[i].Split('|');
                // Needs exactly 13 fields and a three-character flag field, otherwise the row is
                // skipped silently.
                if (p.Length != 13 || p[12].Length != 3) continue;
                int id, kind, trade, price, days, state;
                long author, other;
                double end;
                int deposit;
                // Any unparsable number, a state outside 0 to 2, a NaN end, a negative deposit or
                // a failed Valid check skips the row; only after Valid passes is kind known to be
                // one of the two defined values.
                if (!int.TryParse(p[0], NumberStyles.Integer, c, out id) || !int.TryParse(p[1], NumberStyles.Integer, c, out kind) || !int.TryParse(p[2], NumberStyles.Integer, c, out trade)
                    || !int.TryParse(p[3], NumberStyles.Integer, c, out price) || !int.TryParse(p[4], NumberStyles.Integer, c, out days)
                    || !long.TryParse(p[5], NumberStyles.Integer, c, out author) || !long.TryParse(p[7], NumberStyles.Integer, c, out other)
                    || !int.TryParse(p[9], NumberStyles.Integer, c, out state) || state < 0 || state > 2 || !double.TryParse(p[10], NumberStyles.Float, c, out end) || double.IsNaN(end)
                    || !int.TryParse(p[11], NumberStyles.Integer, c, out deposit) || deposit < 0
                    || !Valid((GuildPostingKind)kind, trade, price, days)) continue;
                // Names are taken as stored, not cleaned again; each flag is true only for the
                // character '1'.
                list.Add(new GuildPosting
                {
                    Id = id, Kind = (GuildPostingKind)kind, Trade = trade, PricePerDay = price, Days = days, Author = author, AuthorName = p[6],
                    Other = other, OtherName = p[8], State = (GuildPostingState)state, End = end, Deposit = deposit,
                    Complaint = p[12][0] == '1', AuthorRated = p[12][1] == '1', OtherRated = p[12][2] == '1'
                });
            }
            return list;
        }

        /// <summary>Reads "playerId=value" pairs separated by ';'; zero values are skipped.</summary>
        public static Dictionary<long, int> ReadNumbers(string s)
        {
            Dictionary<long, int> d = new Dictionary<long, int>();
            if (string.IsNullOrEmpty(s)) return d;
            string[] rows = s.Split(';');
            for (int i = 0; i < rows.Length; i++)
            {
                int eq = rows[i].IndexOf('=');
                long id;
                int v;
                // eq > 0 rejects rows with no '=' or an empty id, and a repeated id keeps the
                // value from its last row.
                if (eq > 0 && long.TryParse(rows[i].Substring(0, eq), NumberStyles.Integer, CultureInfo.InvariantCulture, out id)
                    && int.TryParse(rows[i].Substring(eq + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out v) && v != 0)
                {
                    d[id] = v;
                }
            }
            return d;
        }

        public static string WriteNumbers(Dictionary<long, int> d)
        {
            StringBuilder b = new StringBuilder();
            foreach (KeyValuePair<long, int> kv in d)
            {
                // Leaving zeros out matches ReadNumbers, so a zero and an absent entry read back
                // the same.
                if (kv.Value == 0) continue;
                if (b.Length > 0) b.Append(';');
                b.Append(kv.Key.ToString(CultureInfo.InvariantCulture)).Append('=').Append(kv.Value.ToString(CultureInfo.InvariantCulture));
            }
            return b.ToString();
        }

        /// <summary>Per-player receipts: "playerId:token:gold" rows joined by ';'.
        /// Rows without a token or with no positive gold are skipped.</summary>
        public static List<GuildPostingReceipt> ReadReceipts(string s)
        {
            List<GuildPostingReceipt> list = new List<GuildPostingReceipt>();
            if (string.IsNullOrEmpty(s)) return list;
            string[] rows = s.Split(';');
            for (int i = 0; i < rows.Length; i++)
            {
                string[] f = rows[i].Split(':');
                // Exactly three ':' fields are required, so a token containing ':' makes its row
                // unreadable.
                if (f.Length != 3) continue;
                long player;
                int gold;
                if (long.TryParse(f[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out player)
                    && int.TryParse(f[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out gold) && gold > 0
                    && f[1].Length > 0) list.Add(new GuildPostingReceipt { Player = player, Token = f[1], Gold = gold });
            }
            return list;
        }

        public static string WriteReceipts(List<GuildPostingReceipt> list)
        {
            StringBuilder b = new StringBuilder();
            for (int i = 0; i < list.Count; i++)
            {
                if (b.Length > 0) b.Append(';');
                // Same player:token:gold layout ReadReceipts expects, with the token written as
                // given.
                b.Append(list[i].Player.ToString(CultureInfo.InvariantCulture)).Append(':').Append(list[i].Token).Append(':')
                 .Append(list[i].Gold.ToString(CultureInfo.InvariantCulture));
            }
            return b.ToString();
        }

        /// <summary>Packs finished jobs and kept promises into one number, each capped at 999.</summary>
        public static int Reputation(int jobs, int kept) { return Math.Min(999, jobs) * MaxPrice + Math.Min(999, kept); }
        /// <summary>
        /// Unpacking works because kept is capped below the base of 1000: jobs 12 and kept 9 pack
        /// to 12009, giving Jobs 12 and Kept 9, and the caps hold the largest value at 999999.
        /// </summary>
        public static int Jobs(int reputation) { return reputation / MaxPrice; }
        public static int Kept(int reputation) { return reputation % MaxPrice; }
    }
}
