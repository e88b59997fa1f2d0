namespace PRIRONOR.Companions.Loot;

/// <summary>
/// The cap on how many body items a corpse may give up, counted in stacked units and excluding
/// coins.
/// </summary>
internal static class CorpseLootRules
{
    internal const int EquipmentLimit = 3;

    /// <summary>Coins are always free to take; body equipment is capped.</summary>
    internal static bool CanTake(int alreadyTaken, int amount, bool coins)
    {
        // Amounts of zero or less are never taken. With 1 already taken, at most 2 more fit; a
        // count below zero or above the limit refuses all equipment.
        return amount > 0 && (coins
            || (alreadyTaken >= 0 && alreadyTaken <= EquipmentLimit
                && amount <= EquipmentLimit - alreadyTaken));
    }
}
