/*
 * Encodes circle records into one string and decodes them back with strict validation. Records are
 * joined by ';' and their fields by '|'. Id and name are Base64 of UTF-8, so they cannot clash
 * with the separators. Floats use round-trip invariant formatting. Decoding is all or nothing: any
 * bad entry clears the output and returns false, while null or empty text gives an empty list and
 * true.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace PRIRONOR.Teleport.Persistence
{
    /// <summary>
    /// Storage form of a circle: rotation is reduced to yaw, and biome and owner are kept as plain
    /// ints.
    /// </summary>
    public sealed class CircleRecord
    {
        public string Id; public string Name; public float X; public float Y; public float Z; public float Yaw; public int Biome; public int Owner; public bool IsWorld; public bool IsCamp; public long SellerId; public long SaleOrder;
    }

    public static class CircleRecordCodec
    {
        /// <summary>
        /// The world id is appended to this to form the per-world key.
        /// </summary>
        public const string KeyPrefix = "PRIRONOR.Teleport.v2.Circles.";
        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

        public static bool IsFinite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }

        public static string Serialize(IReadOnlyList<CircleRecord> records)
        {
            var raw = new StringBuilder();
            for (int i = 0; i < records.Count; i++)
            {
                var r = records[i];
                if (raw.Length > 0) raw.Append(';');
                // Field order is id, x, y, z, yaw, biome, owner, seller id, world flag, camp flag,
                // name, sale order (indices 0 to 11).
                raw.Append(System.Convert.ToBase64String(Encoding.UTF8.GetBytes(r.Id))).Append('|')
                    .Append(r.X.ToString("R", Invariant)).Append('|')
                    .Append(r.Y.ToString("R", Invariant)).Append('|')
                    .Append(r.Z.ToString("R", Invariant)).Append('|')
                    .Append(r.Yaw.ToString("R", Invariant)).Append('|')
                    .Append(r.Biome).Append('|').Append(r.Owner).Append('|').Append(r.SellerId.ToString(Invariant)).Append('|').Append(r.IsWorld ? '1' : '0').Append('|').Append(r.IsCamp ? '1' : '0')
                    .Append('|').Append(System.Convert.ToBase64String(Encoding.UTF8.GetBytes(r.Name ?? string.Empty)))
                    .Append('|').Append(r.SaleOrder.ToString(Invariant));
            }
            return raw.ToString();
        }

        public static bool TryDeserialize(string value, List<CircleRecord> output)
        {
            output.Clear();
            // A player with nothing saved decodes to an empty list, not a failure.
            if (string.IsNullOrEmpty(value)) return true;
            var ids = new HashSet<string>(System.StringComparer.Ordinal);
            foreach (string entry in value.Split(';'))
            {
                string[] fields = entry.Split('|');
                // An entry with only eleven fields still decodes, with SaleOrder left at 0.
                if (fields.Length != 11 && fields.Length != 12) { output.Clear(); return false; }
                var r = new CircleRecord();
                // Invalid Base64 raises FormatException, which fails the whole string.
                try { r.Id = Encoding.UTF8.GetString(System.Convert.FromBase64String(fields[0])); r.Name = Encoding.UTF8.GetString(System.Convert.FromBase64String(fields[10])); }
                catch (System.FormatException) { output.Clear(); return false; }
                // Rejects empty or repeated ids, numbers that fail to parse, and NaN or infinite
                // floats (float.TryParse accepts that text). Owner must be 0 to 2 and each flag
                // exactly "0" or "1". Biome is not range-checked.
                if (string.IsNullOrEmpty(r.Id) || !ids.Add(r.Id) ||
                    !float.TryParse(fields[1], NumberStyles.Float, Invariant, out r.X) || !IsFinite(r.X) ||
                    !float.TryParse(fields[2], NumberStyles.Float, Invariant, out r.Y) || !IsFinite(r.Y) ||
                    !float.TryParse(fields[3], NumberStyles.Float, Invariant, out r.Z) || !IsFinite(r.Z) ||
                    !float.TryParse(fields[4], NumberStyles.Float, Invariant, out r.Yaw) || !IsFinite(r.Yaw) ||
                    !int.TryParse(fields[5], NumberStyles.Integer, Invariant, out r.Biome) ||
                    !int.TryParse(fields[6], NumberStyles.Integer, Invariant, out r.Owner) || r.Owner < 0 || r.Owner > 2 ||
                    !long.TryParse(fields[7], NumberStyles.Integer, Invariant, out r.SellerId) ||
                    (fields[8] != "0" && fields[8] != "1") || (fields[9] != "0" && fields[9] != "1"))
                {
                    output.Clear();
                    return false;
                }
                r.IsWorld = fields[8] == "1";
                r.IsCamp = fields[9] == "1";
                if (fields.Length == 12 && !long.TryParse(fields[11], NumberStyles.Integer, Invariant, out r.SaleOrder))
                { output.Clear(); return false; }
                output.Add(r);
            }
            return true;
        }
    }
}
