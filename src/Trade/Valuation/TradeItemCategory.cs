using BepInEx;

namespace PRIRONOR.Trade.Valuation
{
    /// <summary>
    /// Public category used by an execution scheme to choose its own cost
    /// behaviour. This is classification, not combat tuning: the absolute
    /// prices, caps and stock limits remain data owned by each scheme.
    /// </summary>
    public enum TradeItemCategory
    {
        /// <summary>
        /// Numbers are fixed so stored categories keep their meaning.
        /// </summary>
        Material = 0,
        Food = 1,
        Potion = 2,
        Weapon = 3,
        Armor = 4,
        Ammo = 5,
        Trophy = 6,
        Valuable = 7,
        Tool = 8,
        Other = 9
    }
}
