/*
 * Chooses how a second spell is cast while a primary spell is active. Resolve checks in order: a
 * quick cast, then a dual channel when the key is held and both schools are rank 3 or more, then
 * an uncharged or sustained cast. A second spell with a minimum channel that fails both the quick
 * and dual checks resolves to None.
 */
namespace PRIRONOR.Magic.Definitions
{
    public static class MagicSecondCastRules
    {
        public const float DualCost = 1.2f;
        public const float DualSpeed = .5f;
        public const float DefaultQuickCost = 1.5f;
        public static bool CanQuickSecond(bool quickEnabled, MagicSpellDefinition primary, MagicSpellDefinition second)
        {
            // Quick casts exclude offensive, chargeable, sustained, non-instant and
            // minimum-channel spells, as well as the primary spell itself.
            return quickEnabled && null!=primary && null!=second && primary!=second && !MagicProjectileRules.HasMinimumChannel(second)
                && SpellRole.Offensive!=second.Role && SpellCastType.Instant==second.CastType && !second.IsChargeable
                && !MagicCastingParityRules.IsSustained(second);
        }
        public static bool CanDualChannel(MagicSpellDefinition primary, bool primaryChanneling, int primarySchoolRank, MagicSpellDefinition second, int secondSchoolRank)
        {
            if (null==primary || null==second || primary==second || !primaryChanneling) return false;
            // The second spell must be chargeable, have a minimum channel, or be sustained.
            if (!second.IsChargeable && !MagicProjectileRules.HasMinimumChannel(second) && !MagicCastingParityRules.IsSustained(second)) return false;
            // Two offensive spells cannot be channeled together.
            if (SpellRole.Offensive==primary.Role && SpellRole.Offensive==second.Role) return false;
            return primarySchoolRank >= 3 && secondSchoolRank >= 3;
        }
        public static SecondCastKind Resolve(bool quickEnabled, MagicSpellDefinition primary, bool primaryChanneling,
            int primarySchoolRank, MagicSpellDefinition second, int secondSchoolRank, bool hasKey)
        {
            if (null == primary || null == second || primary == second) return SecondCastKind.None;
            if (CanQuickSecond(quickEnabled, primary, second)) return SecondCastKind.Quick;
            // A dual channel needs the key, while a quick cast does not.
            if (hasKey && CanDualChannel(primary, primaryChanneling, primarySchoolRank, second, secondSchoolRank)) return SecondCastKind.Dual;
            if (MagicProjectileRules.HasMinimumChannel(second)) return SecondCastKind.None;
            // Only non-offensive, non-channeled spells with quick casting enabled reach the last
            // two outcomes.
            if (!quickEnabled || SpellRole.Offensive == second.Role || SpellCastType.Channeled == second.CastType) return SecondCastKind.None;
            // Sustained spells need the key; without it nothing is cast.
            if (MagicCastingParityRules.IsSustained(second)) return hasKey ? SecondCastKind.Sustain : SecondCastKind.None;
            // Only spells that failed the quick check because they are chargeable or not instant
            // reach this point.
            return SecondCastKind.Uncharged;
        }
    }
}
