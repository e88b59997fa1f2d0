/*
 * Converts an expedition contract to one pipe-separated ASCII line and back, using
 * invariant-culture numbers. Write emits the EXP1 prefix and then 25 fields in a fixed order. Read
 * indexes the split parts in that same order, checks every field and returns null on the first
 * failure, so callers never receive a partly filled contract. The last field is a serial that
 * Write always sets to 1 and Read insists on. A null contract is written as an empty string, and
 * Read turns an empty string back into null.
 */
using System.Text;
using Globals = System.Globalization;
using PRIRONOR.Guild.Missions;

namespace PRIRONOR.Guild.Expeditions {
    /// <summary>Bounded ASCII startup record: exactly EXP1 plus 25 fields.</summary>
    public static class ExpeditionCodec {
        /// <summary>
        /// Read compares the first split part against this tag before it looks at any other field.
        /// </summary>
        public const string Prefix = "EXP1";
        /// <summary>
        /// Invariant culture keeps decimal separators and digits the same on every machine, so a
        /// line written under one locale parses under another.
        /// </summary>
        static readonly Globals.CultureInfo Ci = Globals.CultureInfo.InvariantCulture;
        /// <summary>
        /// The prefix plus 25 data fields; Read rejects a line that splits into any other count.
        /// </summary>
        const int FieldCount = 26;

        public static string Write(ExpeditionContract c) {
            if (c == null) return string.Empty;
            var sb = new StringBuilder(160);
            sb.Append(Prefix); Add(sb, c.ContractId); Add(sb, c.WorldId); Add(sb, c.BoardId);
            Add(sb, c.OwnerPlayerId.ToString(Ci));
            var ids = new StringBuilder();
            // Participant ids share one field joined by commas, so ids 7 and 12 become "7,12".
            for (int i = 0; i < c.Participants.Count; i++) { if (i > 0) ids.Append(','); ids.Append(c.Participants[i].ToString(Ci)); }
            Add(sb, ids.ToString()); Add(sb, c.DestinationId);
            // Enums are written as their integer values; Read accepts only integers that are
            // defined members of the matching enum.
            Add(sb, ((int)c.Company).ToString(Ci)); Add(sb, ((int)c.Mode).ToString(Ci));
            Add(sb, ((int)c.Phase).ToString(Ci)); Add(sb, c.Revision.ToString(Ci));
            Add(sb, c.Cost.ToString(Ci)); Add(sb, c.Paid ? "1" : "0");
            Add(sb, ((int)c.SimulatedResult).ToString(Ci)); Add(sb, c.Seed.ToString(Ci));
            // The "R" round-trip format writes a double or float so that parsing it gives back the
            // same value.
            Add(sb, c.DepartTime.ToString("R", Ci)); Add(sb, c.ReturnTime.ToString("R", Ci));
            Add(sb, c.ReportIssued ? "1" : "0"); Add(sb, c.HasPlace ? "1" : "0");
            Add(sb, c.X.ToString("R", Ci)); Add(sb, c.Z.ToString("R", Ci));
            Add(sb, ((int)c.Knowledge).ToString(Ci)); Add(sb, c.GuidedVisit ? "1" : "0");
            Add(sb, c.LastRequestId); Add(sb, ((int)c.LastOutcome).ToString(Ci));
            // This trailing serial is always 1, and Read returns null unless it parses to exactly
            // 1.
            Add(sb, 1.ToString(Ci));
            return sb.ToString();
        }

        public static ExpeditionContract Read(string line) {
            // Lines longer than 2048 characters are refused before any splitting.
            if (string.IsNullOrEmpty(line) || line.Length > 2048) return null;
            var f = line.Split('|');
            // Each field in Write is preceded by '|', so the prefix ends up as part 0 and the data
            // fields as parts 1 to 25.
            if (f.Length != FieldCount || f[0] != Prefix) return null;
            var c = new ExpeditionContract { ContractId = f[1], WorldId = f[2], BoardId = f[3] };
            // The contract id and world id must pass ValidId, the board id may be at most 64
            // characters, and the owner must parse as a non-zero long.
            if (!ExpeditionRules.ValidId(c.ContractId) || !ExpeditionRules.ValidId(c.WorldId) ||
                c.BoardId.Length > 64 || !long.TryParse(f[4], Globals.NumberStyles.Integer, Ci, out c.OwnerPlayerId) ||
                c.OwnerPlayerId == 0) return null;
            // An empty participant field adds no ids, and the owner check below then rejects the
            // line.
            if (f[5].Length > 0) {
                string[] ids = f[5].Split(',');
                if (ids.Length > 6) return null; // reject, never truncate
                for (int i = 0; i < ids.Length; i++) {
                    long id;
                    // Each id must parse, be non-zero and be unique, so "7,0" and "7,7" are both
                    // rejected.
                    if (!long.TryParse(ids[i], Globals.NumberStyles.Integer, Ci, out id) || id == 0 ||
                        c.Participants.Contains(id)) return null;
                    c.Participants.Add(id);
                }
            }
            // The owner has to appear in the participant list, which also means at least one
            // participant is required.
            if (!c.Participants.Contains(c.OwnerPlayerId)) return null;
            c.DestinationId = f[6];
            // The destination must be known to GuildScoutRules.Find.
            if (GuildScoutRules.Find(c.DestinationId) == null) return null;
            GuildScoutCompany company; ExpeditionMode mode; ExpeditionPhase phase;
            GuildScoutResult result; ExpeditionKnowledge knowledge; ExpeditionOutcome outcome;
            int serial;
            // The checks short-circuit in field order. Revision must be at least 1, cost at least
            // 0, times finite and non-negative, X and Z accepted by ValidCoordinate, and the last
            // request id at most 64 characters. Enum values go into locals and are copied onto the
            // contract only after every check passes.
            if (!Enum(f[7], out company) || !Enum(f[8], out mode) || !Enum(f[9], out phase) ||
                !int.TryParse(f[10], Globals.NumberStyles.Integer, Ci, out c.Revision) || c.Revision < 1 ||
                !int.TryParse(f[11], Globals.NumberStyles.Integer, Ci, out c.Cost) || c.Cost < 0 ||
                !Flag(f[12], out c.Paid) || !Enum(f[13], out result) ||
                !int.TryParse(f[14], Globals.NumberStyles.Integer, Ci, out c.Seed) ||
                !Time(f[15], out c.DepartTime) || !Time(f[16], out c.ReturnTime) ||
                !Flag(f[17], out c.ReportIssued) || !Flag(f[18], out c.HasPlace) ||
                !float.TryParse(f[19], Globals.NumberStyles.Float, Ci, out c.X) ||
                !float.TryParse(f[20], Globals.NumberStyles.Float, Ci, out c.Z) ||
                !GuildScoutRules.ValidCoordinate(c.X) || !GuildScoutRules.ValidCoordinate(c.Z) ||
                !Enum(f[21], out knowledge) || !Flag(f[22], out c.GuidedVisit) || f[23].Length > 64 ||
                !Enum(f[24], out outcome) || !int.TryParse(f[25], Globals.NumberStyles.Integer, Ci, out serial) ||
                serial != 1) return null;
            c.Company = company; c.Mode = mode; c.Phase = phase;
            c.SimulatedResult = result; c.Knowledge = knowledge; c.LastRequestId = f[23]; c.LastOutcome = outcome;
            return c;
        }

        /// <summary>
        /// A null value is written as an empty field, so the field count stays fixed.
        /// </summary>
        static void Add(StringBuilder sb, string value) { sb.Append('|').Append(value ?? string.Empty); }
        /// <summary>
        /// Only "0" and "1" are accepted, so "true" or "" fail, and the value is true only for "1".
        /// </summary>
        static bool Flag(string s, out bool value) { value = s == "1"; return s == "0" || s == "1"; }
        /// <summary>
        /// Accepts finite, non-negative doubles: "-1", "NaN" and "Infinity" are rejected.
        /// </summary>
        static bool Time(string s, out double value) {
            return double.TryParse(s, Globals.NumberStyles.Float, Ci, out value)
                && !double.IsNaN(value) && !double.IsInfinity(value) && value >= 0d;
        }
        static bool Enum<T>(string s, out T value) where T : struct {
            value = default(T); int n;
            // The text must parse as an int that names a defined member of T, so "99" fails for an
            // enum with no member 99.
            if (!int.TryParse(s, Globals.NumberStyles.Integer, Ci, out n) || !System.Enum.IsDefined(typeof(T), n)) return false;
            value = (T)(object)n; return true;
        }
    }
}
