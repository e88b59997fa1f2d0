/*
 * Mastery kinds for seven weapon types, three sword styles, and a trial kind whose None default
 * means no trial.
 */
using BepInEx;
using UnityEngine;

namespace PRIRONOR.Weapons.Progression
{
    internal enum WeaponMasteryKind
    {
        Spears,
        Clubs,
        Axes,
        Knives,
        Polearms,
        Bows,
        Fists
    }

    internal enum SwordStyle
    {
        Sword,
        Water,
        North
    }

    internal enum MasteryTrial
    {
        None,
        Troll,
        Seeker,
        Boss
    }
}
