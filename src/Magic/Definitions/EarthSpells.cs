/*
 * Constant tables and small helpers for earth spells: pillar upkeep, plain and toxic mud areas,
 * walls and fortress, quake and pit timing, and three area payloads built from MagicPowerRules
 * tier powers. The two mud variants share their radius and lifetime selectors through one flag,
 * and wall floor counts are delegated to WorldParityRules.
 */
namespace PRIRONOR.Magic.Definitions
{
    public static class EarthPillarRules
    {
        public const string Id = "pilar_tierra";
        public const float PulseSeconds = 0.1f;
        public const float UpkeepFraction = 0.08f;
        public const float Width = 2.6f;
        public const float ExitRadius = 1.3f;
        public const float SafetyHeight = 80;
        public const float SinkDepth = 2;
        public const float LiftSpeed = 4.5f;

        /// <summary>
        /// Spreads the upkeep fraction of the cast cost over each pulse; a cost of 50 gives 50 *
        /// 0.08 / 0.1 = 40 per second.
        /// </summary>
        public static float UpkeepPerSecond(float castCost)
        {
            return castCost * UpkeepFraction / PulseSeconds;
        }
    }
    public static class EarthSpellRules
    {
        public const float MudRange = 25;
        public const float MudInterval = 1;
        public const float MudSlow = 0.6f;
        public const float SwampRadius = 5;
        public const float SwampSeconds = 12;
        public const float ToxicRadius = 8;
        public const float ToxicSeconds = 18;
        public const int ToxicPoisonEvery = 3;
        public const float WallDistance = 3.46f;
        public const float WallFanDegrees = 60;
        public const float WallAccess = 6;
        public const float FloorHeight = 2;
        public const int WallSegments = 3;
        public const float FortressRadius = 5;
        public const float FortressAccess = 8;
        public const int FortressSides = 6;
        public const float SculptRange = 8;
        public const float SculptAccess = 2;
        /// <summary>
        /// Three waves at a third of the power each add up to the full power, and each wave's ring
        /// sits 5 units farther out than the last.
        /// </summary>
        public const int QuakeWaves = 3;
        public const float QuakeWaveSeconds = 0.5f;
        public const float QuakeRingStep = 5f;
        public const float QuakePowerShare = 1f / 3f;
        public const float QuakeSlow = 0.9f;
        public const float QuakeTreeRadius = 15f;
        public const float QuakeTreeDamage = 600f;
        public const int QuakeTreeCount = 3;
        public const float PitRange = 25;
        public const float PitRadius = 8;
        public const float PitPullInterval = 0.25f;
        public const float PitPullSeconds = 1.5f;
        public const float PitPullSpeed = 6f;
        /// <summary>
        /// The strike delay of 1.6 s is 0.1 s longer than the 1.5 s pull window.
        /// </summary>
        public const float PitStrikeDelay = 1.6f;
        public const float PitStrikeShare = 0.6f;

        /// <summary>
        /// These payloads are computed once, when the class is first initialized, from
        /// MagicPowerRules.Base tier values.
        /// </summary>
        public static readonly SpellAreaPayload ToxicPoison = new SpellAreaPayload(
            0, 0, 0, 0, 0, 1, 0, MagicPowerRules.Base(1) * 0.4f);
        public static readonly SpellAreaPayload Quake = new SpellAreaPayload(
            MagicPowerRules.Base(6), 0, 0, 0, 25f, 3, 0, 0);
        public static readonly SpellAreaPayload PitStrike = new SpellAreaPayload(
            MagicPowerRules.Base(4) * 0.3f, 0, 0, 0, 30f, 3,
            MagicPowerRules.Base(4) * 0.9f, 0);

        /// <summary>
        /// The toxic flag selects the Toxic constants, otherwise the Swamp ones: toxic gives radius
        /// 8 for 18 s, plain gives radius 5 for 12 s.
        /// </summary>
        public static float MudRadius(bool toxic) { return toxic ? ToxicRadius : SwampRadius; }
        public static float MudSeconds(bool toxic) { return toxic ? ToxicSeconds : SwampSeconds; }
        public static int Floors(int earthRank, bool fortress)
        {
            // Passes the earth rank and the fortress flag through to WorldParityRules.WallFloors
            // with a fixed third argument of 2.
            return WorldParityRules.WallFloors(earthRank, fortress, 2);
        }
    }
}
