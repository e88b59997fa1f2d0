/*
 * NPC gravity choice; None is the default, then Attract or Repel.
 */
using BepInEx;

namespace PRIRONOR.Weapons.Npc
{
    public enum NpcGravityChoice
    {
        None,
        Attract,
        Repel
    }
}
