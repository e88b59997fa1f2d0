/*
 * Kinds of guild camp piece, from Fence at 0 to WeaponRack at 15.
 */
namespace PRIRONOR.Guild.World
{
    internal enum GuildCampPieceKind
    {
        Fence, Gate, Banner, MissionBoard, FirePit, Bench, Torch,
        MaterialStall, ArmoryStall, ScrollStall, Bank, Barrel, Mailbox,
        Tent, Chest, WeaponRack
    }
}
