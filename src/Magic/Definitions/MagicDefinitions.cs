/*
 * Spell classification enums: school, rank, action kind, cast type, role, activation, cast mode
 * and cast colour profile.
 */
namespace PRIRONOR.Magic.Definitions
{
    public enum MagicSchool
    {
        Fire,
        Water,
        Wind,
        Earth,
        Healing,
        Detox,
        Barrier,
        Gravity,
        Summoning
    }

    /// <summary>
    /// Seven ranks numbered in declaration order, Beginner 0 to God 6.
    /// </summary>
    public enum MagicRank
    {
        Beginner,
        Intermediate,
        Advanced,
        Saint,
        King,
        Emperor,
        God
    }

    public enum SpellActionKind
    {
        Projectile,
        ConeArea,
        RadiusArea,
        SelfBuff,
        AllySupport,
        Utility
    }

    public enum SpellCastType
    {
        Instant,
        Channeled,
        Sustained
    }

    public enum SpellRole
    {
        Offensive,
        Defensive,
        Support,
        Utility
    }

    public enum MagicActivation
    {
        Instant,
        Hold,
        Selected
    }

    /// <summary>
    /// MagicActivation.Instant is 0 but MagicCastMode.Instant is 1, because Default comes first
    /// here, so casting between the two enums by value shifts each name by one.
    /// </summary>
    public enum MagicCastMode
    {
        Default,
        Instant,
        Hold,
        OnClick
    }

    public enum CastColorProfile
    {
        Fixed,
        Heat
    }
}
