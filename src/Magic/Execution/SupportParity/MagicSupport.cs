/*
 * Support magic enums: operations, status kinds and barrier looks.
 */
namespace PRIRONOR.Magic.Execution.SupportParity
{
    internal enum SupportOperation
    {
        Heal,
        CleansePoison,
        Cleanse,
        Status,
        Seal,
        Stagger,
        Slow,
        StoneSkin,
        Flash,
        IcePrison,
        HealPulse
    }

    /// <summary>
    /// Seal and Slow exist in both enums with different values (operation 4 and 6, status 13 and
    /// 14), so casting between the enums by value does not keep the name.
    /// </summary>
    internal enum SupportStatusKind
    {
        Shield,
        ArrowBarrier,
        Resistance,
        Immunity,
        WarmBlood,
        Corrosion,
        Regeneration,
        Vigor,
        Rebirth,
        SacredBarrier,
        ReflectiveBarrier,
        Fortress,
        Disruption,
        Seal,
        Slow,
        Blind
    }

    internal enum BarrierLook
    {
        Vanilla,
        Hexagons,
        Sphere
    }
}
