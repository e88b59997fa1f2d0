using PRIRONOR.Foundation.Public.World;
using System;
using System.Collections.Generic;

namespace PRIRONOR.Guild.Encounters
{
    /// <summary>One piece of a camp layout: prefab, offset from the hearth, yaw, and an optional local height.</summary>
    public struct GuildLairPiece
    {
        public string Prefab;
        public float X, Y, Z, Yaw, Rx, Ry, Rz, Rw, Sx, Sy, Sz;
        public GuildLairPiece(string prefab, float x, float z, float yaw)
        {
            Prefab = prefab; X = x; Y = 0; Z = z; Yaw = yaw; Rx = Rz = 0;
            // Quaternion for a pure yaw uses half the angle, hence PI/360; yaw 180 gives Ry 1 and
            // Rw about 0.
            Ry = (float)Math.Sin(yaw * Math.PI / 360); Rw = (float)Math.Cos(yaw * Math.PI / 360); Sx = Sy = Sz = 1;
        }
    }

    /// <summary>Bandit lairs: camps and strongholds with their layouts, garrison and loot.</summary>
    public static class GuildLairRules
    {
        /// <summary>Standard bannered at the camp and at the stronghold.</summary>
        public const string CampBanner = "MT_EstandarteBandido";
        /// <summary>Banner of the larger stronghold.</summary>
        public const string FortBanner = "MT_EstandarteBandidoFortaleza";
        /// <summary>The war leader of a stronghold: a brigand, better kitted and tougher than his troops.</summary>
        public const string WarlordPrefab = "MT_CaudilloBandido";
        /// <summary>Between the peak of his own cold and the mid-tier shelter below.</summary>
        public const int WarlordRank = 6;
        /// <summary>Above the rank, capped.</summary>
        public const int WarlordGearExtra = 2;
        /// <summary>A commander, not an elite.</summary>
        public const int WarlordLevel = 3;
        /// <summary>No-build footprint around the camp, a little inside the palisade.</summary>
        public const float GuardRadius = 24f;
        public const float PlayerNearRadius = 60f;
        public const float PostRadius = 6f;
        /// <summary>Days until a deserted camp is retaken (less in winter, when the packs go to ground).</summary>
        public const float ReoccupyDays = 5f;
        /// <summary>Palisade radii of the camp and the stronghold.</summary>
        public const float PaleRadiusCamp = 9f;
        public const float PaleRadiusFort = 14f;
        public const float PaleWidth = 2f;

        /// <summary>Troops garrisoned: the stronghold has more.</summary>
        public static int Troops(GuildLairKind kind) => kind == GuildLairKind.Fort ? 5 : 3;

        /// <summary>Brigands are better dressed for it: two ranks above their own biome, capped at the peak gear.</summary>
        public static int WarlordGearRank(int biomeRank)
            => Math.Min(6, Math.Max(0, biomeRank) + 2);

        /// <summary>
        /// Post slot <paramref name="index"/> of <paramref name="total"/>, a ring around the commander;
        /// the ceremonial standard is placed by the shared stronghold plano so it sits above him.
        /// </summary>
        public static void Post(int index, int total, out float dx, out float dz)
        {
            // A total of zero is treated as one so the division stays defined; four posts land at
            // 0°, 90°, 180°, 270°.
            double angle = 2 * Math.PI * index / Math.Max(1, total);
            dx = (float)(Math.Sin(angle) * 6);
            dz = (float)(Math.Cos(angle) * 6);
        }

        /// <summary>Days until reoccupation, cut in winter.</summary>
        public static float DaysToReoccupy(bool winter) => winter ? 3f : ReoccupyDays;

        /// <summary>
        /// Whether a clear, abandoned camp may be retaken. Anyone near it, or a camp
        /// already settled, cancels this; the caller decides what "near" means.
        /// </summary>
        public static bool Reoccupy(double now, double conquered, float days, float secondsPerDay, bool someoneNear)
            => conquered > 0 && !someoneNear
                && now - conquered >= Math.Max(0f, days) * Math.Max(PlayerNearRadius, secondsPerDay);

        /// <summary>Gold in the camp's chests: the biome scales it, the stronghold pays more.</summary>
        public static int LootGold(GuildLairKind kind, int biomeRank)
            => (kind == GuildLairKind.Fort ? 120 : 50) * (1 + Math.Max(0, biomeRank));

        /// <summary>Chests at the camp, and more at the stronghold.</summary>
        public static int Treasures(GuildLairKind kind) => kind == GuildLairKind.Fort ? 3 : 1;

        /// <summary>What a camp's chest yields, richer the harsher the biome.</summary>
        public static string Treasure(int biomeRank, double roll)
        {
            // Rank is clamped to 0..6 and roll to just under 1, so the index stays inside the
            // pool.
            string[] pool = TreasureByRank[Math.Max(0, Math.Min(TreasureByRank.Length - 1, biomeRank))];
            return pool[(int)(Math.Max(0, Math.Min(0.999999, roll)) * pool.Length)];
        }

        private static readonly string[][] TreasureByRank =
        {
            new[] { "Amber" }, new[] { "Amber", "AmberPearl" }, new[] { "Amber", "AmberPearl", "Ruby" },
            new[] { "AmberPearl", "Ruby", "SilverNecklace" }, new[] { "Ruby", "SilverNecklace" },
            new[] { "Ruby", "SilverNecklace" }, new[] { "SilverNecklace", "Ruby" }
        };

        /// <summary>The coded layout for a camp or a stronghold.</summary>
        public static System.Collections.Generic.List<GuildLairPiece> Layout(GuildLairKind kind)
            => kind == GuildLairKind.Fort ? Fort() : Camp();

        /// <summary>No-construction radius of a bandit site.</summary>
        public static float Radius(GuildLairKind kind) => (kind == GuildLairKind.Fort ? PaleRadiusFort : PaleRadiusCamp) + PaleWidth;

        /// <summary>Site clearance, reserving room for procedural redesigns' rings, gates and roofs.</summary>
        public static float FootprintRadius(
            System.Collections.Generic.IReadOnlyList<GuildLairPiece> layout,
            GuildLairKind kind)
        {
            float radius = Radius(kind);
            // Grows the radius to reach past the farthest piece by 2 m, so a plano larger than the
            // palisade is fully cleared.
            for (int i = 0; i < layout.Count; i++) radius = Math.Max(radius,
                (float)Math.Sqrt(layout[i].X * layout[i].X + layout[i].Z * layout[i].Z) + 2);
            return radius;
        }

        private static System.Collections.Generic.List<GuildLairPiece> Camp()
        {
            System.Collections.Generic.List<GuildLairPiece> l = new System.Collections.Generic.List<GuildLairPiece>();
            l.Add(new GuildLairPiece("fire_pit", 0, 0, 0));
            Palisade(l, PaleRadiusCamp);
            Ring(l, "bed", new[] { 70f, 125f, 235f, 290f }, 5, true);
            l.Add(At("wood_stack", 200, 7, true));
            Ring(l, "piece_groundtorch_wood", new[] { 18f, 342f }, 10.5f, false);
            l.Add(At(CampBanner, 180, 6.5f, true));
            return l;
        }

        private static System.Collections.Generic.List<GuildLairPiece> Fort()
        {
            System.Collections.Generic.List<GuildLairPiece> l = new System.Collections.Generic.List<GuildLairPiece>();
            l.Add(new GuildLairPiece("fire_pit", 0, 0, 0));
            Palisade(l, PaleRadiusFort);
            l.Add(At("piece_throne01", 180, 10, true));
            l.Add(At(FortBanner, 180, 12, true));
            Ring(l, "piece_banner01", new[] { 162f, 198f }, 11.5f, true);
            Ring(l, "bed", new[] { 60f, 95f, 130f, 230f, 265f, 300f }, 9.5f, true);
            l.Add(At("piece_table", 140, 5, true));
            Ring(l, "piece_bench01", new[] { 125f, 155f }, 6.3f, true);
            l.Add(At("wood_stack", 220, 11.5f, true));
            Ring(l, "piece_groundtorch_wood", new[] { 10f, 350f }, 15.5f, false);
            Ring(l, "piece_groundtorch_wood", new[] { 90f, 270f }, 12, false);
            return l;
        }

        /// <summary>Stakes around the site, leaving the entrance open.</summary>
        private static void Palisade(System.Collections.Generic.List<GuildLairPiece> l, float r)
        {
            // One stake per 2 m of circumference, e.g. radius 9 gives 29 stakes and radius 14
            // gives 44.
            int pieces = (int)Math.Ceiling(2 * Math.PI * r / 2);
            for (int i = 0; i < pieces; i++)
            {
                float angle = i * 360f / pieces;
                double a = angle * Math.PI / 180;
                if (!SiteEntranceRules.AtCircularOpening((float)Math.Sin(a) * r, (float)Math.Cos(a) * r, r, 2))
                    l.Add(At("stake_wall", angle, r, true));
            }
        }

        private static void Ring(System.Collections.Generic.List<GuildLairPiece> l, string prefab, float[] angles, float r, bool faceCentre)
        {
            for (int i = 0; i < angles.Length; i++) l.Add(At(prefab, angles[i], r, faceCentre));
        }

        private static GuildLairPiece At(string prefab, float angle, float r, bool faceCentre)
        {
            double a = angle * Math.PI / 180;
            // Facing the centre turns the piece by 180 degrees; at angle 180 it faces 0.
            float yaw = (faceCentre ? angle + 180 : angle) % 360;
            return new GuildLairPiece(prefab, (float)(Math.Sin(a) * r), (float)(Math.Cos(a) * r), yaw);
        }
    }
}
