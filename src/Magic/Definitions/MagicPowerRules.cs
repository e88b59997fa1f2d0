/*
 * Computes spell power from base values by tier, a school-rank multiplier, the charge factor from
 * MagicChargeRules, a concentration bonus for charged fire or lightning, and whether a projectile
 * fires an echo. Tier and rank lookups clamp to 0..6.
 */
namespace PRIRONOR.Magic.Definitions
{
    public static class MagicPowerRules
    {
        public const float EchoPower = .6f;
        public const float EchoDelay = .3f;
        static readonly float[] BaseByTier = {20f,30f,45f,70f,95f,130f,180f};
        static readonly float[] PowerByRank = {0f,.1f,.2f,.35f,.5f,.7f,1f};
        public static float Base(int tier) { return BaseByTier[Clamp(tier)]; }
        /// <summary>
        /// Rank 0 gives 1×, rank 3 gives 1.35×, and rank 6 or more gives 2×.
        /// </summary>
        public static float SchoolPower(int schoolRank) { return 1f + PowerByRank[Clamp(schoolRank)]; }
        public static float CastPower(float focusPower, float charge, int schoolRank)
        {
            return focusPower * SchoolPower(schoolRank) * MagicChargeRules.PowerOfCharge(charge);
        }
        public static float Concentration(int schoolRank, float charge, bool fireOrLightning)
        {
            // The bonus needs charge 1.5 or more and school rank 3 or more: rank 3 gives 1.25 and
            // rank 5 gives 1.45.
            return !fireOrLightning || charge < 1.5f || schoolRank < 3 ? 1f : 1.25f + .1f * (schoolRank - 3);
        }
        public static bool CanEcho(MagicSpellDefinition spell)
        {
            // Only chargeable, non-sustained offensive projectiles can echo, apart from the two
            // excluded ids.
            return null != spell && spell.IsChargeable && !spell.Sustained && SpellRole.Offensive == spell.Role
                && SpellActionKind.Projectile == spell.ActionKind && "bola_fuego" != spell.Id && "impacto_astral" != spell.Id;
        }
        public static bool HasEcho(MagicSpellDefinition spell, int schoolRank) { return CanEcho(spell) && 5 <= schoolRank; }
        /// <summary>
        /// An echo also needs the school passive to be learned and school rank 5 or more.
        /// </summary>
        public static bool HasEcho(MagicSpellDefinition spell, int schoolRank, bool schoolPassiveLearned)
        {
            return schoolPassiveLearned && HasEcho(spell, schoolRank);
        }
        static int Clamp(int v) { return v < 0 ? 0 : v > 6 ? 6 : v; }
    }
}
