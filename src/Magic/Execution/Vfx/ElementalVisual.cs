/*
 * One internal enum names each elemental visual effect, numbered implicitly from Flames at 0.
 */
namespace PRIRONOR.Magic.Execution.Vfx
{
    internal enum ElementalVisual
    {
        /// <summary>
        /// Values follow list position, so adding a member anywhere but the end moves every later
        /// value, which matters wherever these are stored or sent as integers.
        /// </summary>
        Flames, Embers, Smoke, Burst, Wave, Flash,
        Pillar, Wind, Leaves, Blade, Lines, Copy, Visual, Shake,
        Earth, FrostMist, Breath, Heal, Electric, HealHand, SummonCircle,
        SummonAppear, Tornado,
        GravityPressure, GravityAura, GravityPoint, GravityGlow, GravityPull,
        WindFeet, HealStop, Deluge, Blizzard, Wash, WindImpulse,
        ShotAudio, SanctuaryDome, SanctuaryTotem, StoneSkin,
        StoneSkinBreak, StoneSkinStop, ElectricArc, TravelingLightning,
        TravelingDischarge,
        WallRise, Sanctuary, Honeycomb, Seal, SealChains,
        Crescent, LavaPool, SacredShield, LeafWhirl, ThunderBeam,
        FlashExpansion, IcePrison, FairyHeal,
        AllyShieldBreak, FireballImpact, GravityCast,
        AbsoluteZeroField, IceLanceImpact, AllyShieldHit
    }
}
