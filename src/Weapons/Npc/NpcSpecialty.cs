/*
 * Weapon specialties for an NPC; the default is Sword.
 */
namespace PRIRONOR.Weapons.Npc
{
    internal enum NpcSpecialty
    {
        Sword,
        Water,
        North,
        Bow,
        Eagle,
        Clubs,
        Knives
    }
}
