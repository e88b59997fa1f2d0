namespace PRIRONOR.Companions.Backpack
{
    // Equipment slot codes, as EquipmentModCatalog resolves them from an item's type.
    internal enum PieceSlot
    {
        Weapon = 0,
        Helmet = 1,
        Chest = 2,
        Legs = 3,
        Cape = 4,
        Shield = 5,
        Ammo = 6
    }
}
