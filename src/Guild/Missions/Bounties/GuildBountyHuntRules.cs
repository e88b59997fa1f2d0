/*
 * Pure rules for bounty hunts: how many escorts appear and of which kind, plus a colon-separated
 * text form of a bounty site. Write emits the "BH1" prefix, id, four coordinates and a spawned
 * flag, using round-trip float formatting. Read accepts only that exact seven-part shape with
 * finite coordinates no larger than 50000 in size, and returns null otherwise.
 */
using System;
using System.Globalization;

namespace PRIRONOR.Guild.Missions.Bounties
{
    public static class GuildBountyHuntRules
    {
        public const string Prefix = "BH1"; public const float MinimumDistance = 400f; public const float MaximumDistance = 1500f; public const float FallbackDistance = 3000f; public const float ClueError = 120f; public const float SmokeRadius = 160f; public const float SpawnRadius = 90f; public const float CampRing = 3f;
        /// <summary>
        /// Ranks 0-1 give 0-1 escorts, 2-3 give 1-2, 4-5 give 2-3, and 6 and up give 2-4; the
        /// clamped roll picks within that range, so rank 6 and roll 0.5 give 2 + (int)1.5 = 3.
        /// </summary>
        public static int Escorts(int requiredRank, double roll) { int minimum = requiredRank <= 1 ? 0 : requiredRank <= 3 ? 1 : 2; int maximum = requiredRank <= 1 ? 1 : requiredRank <= 3 ? 2 : requiredRank <= 5 ? 3 : 4; return minimum + (int)(Math.Max(0, Math.Min(0.999, roll)) * (maximum - minimum + 1)); }
        /// <summary>
        /// Rolls below 0.6 at rank 4 and above, or below 0.3 otherwise, give Renegades.
        /// </summary>
        public static GuildBountyEscort EscortKind(int requiredRank, double roll) { return roll < (requiredRank >= 4 ? 0.6 : 0.3) ? GuildBountyEscort.Renegades : GuildBountyEscort.Barbarians; }
        public static string Write(GuildBountySite s) { if (s == null) return string.Empty; CultureInfo c = CultureInfo.InvariantCulture; return Prefix + ":" + s.BountyId + ":" + s.X.ToString("R", c) + ":" + s.Z.ToString("R", c) + ":" + s.PinX.ToString("R", c) + ":" + s.PinZ.ToString("R", c) + ":" + (s.Spawned ? "1" : "0"); }
        /// <summary>
        /// Splitting on ':' means an id containing a colon cannot be read back.
        /// </summary>
        public static GuildBountySite Read(string text) { if (string.IsNullOrEmpty(text)) return null; string[] p = text.Split(':'); CultureInfo c = CultureInfo.InvariantCulture; float x, z, px, pz; return p.Length != 7 || p[0] != Prefix || p[1].Length == 0 || !float.TryParse(p[2], NumberStyles.Float, c, out x) || !float.TryParse(p[3], NumberStyles.Float, c, out z) || !float.TryParse(p[4], NumberStyles.Float, c, out px) || !float.TryParse(p[5], NumberStyles.Float, c, out pz) || !Valid(x) || !Valid(z) || !Valid(px) || !Valid(pz) || (p[6] != "0" && p[6] != "1") ? null : new GuildBountySite { BountyId = p[1], X = x, Z = z, PinX = px, PinZ = pz, Spawned = p[6] == "1" }; }
        private static bool Valid(float v) { return !float.IsNaN(v) && !float.IsInfinity(v) && Math.Abs(v) <= 50000f; }
        /// <summary>
        /// Strips the 12-character prefix, so "guild_biome_Swamp" becomes "Swamp"; other keys pass
        /// through and null becomes empty.
        /// </summary>
        public static string BiomeName(string biomeKey) { return biomeKey != null && biomeKey.StartsWith("guild_biome_", StringComparison.Ordinal) ? biomeKey.Substring(12) : biomeKey ?? string.Empty; }
    }
}
