/*
 * Sword visual kinds; Other is the last and highest value.
 */
using BepInEx.Bootstrap;
using UnityEngine;

namespace PRIRONOR.Weapons.Presentation
{
    internal enum SwordVisualKind
    {
        AirSlash,
        Supersonic,
        CrescentMoon,
        LongSwordLight,
        RiverCut,
        CurrentDance,
        Other
    }
}
