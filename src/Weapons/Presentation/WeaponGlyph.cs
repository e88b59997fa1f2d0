/*
 * Weapon glyph kinds, from Sword at zero through Bell at seven.
 */
using PRIRONOR.Weapons.Npc;
using PRIRONOR.Weapons.Progression;

namespace PRIRONOR.Weapons.Presentation
{
    internal enum WeaponGlyph
    {
        Sword,
        Axe,
        Spear,
        Polearm,
        Mace,
        Hammer,
        Fist,
        Bell
    }
}
