/*
 * Kinds of placeable village pieces, from hearth and furniture to crops and an alarm bell.
 */
using PRIRONOR.Villages.Resources;
using UnityEngine;
namespace PRIRONOR.Villages.World
{
    internal enum VillagePieceKind
    {
        Hearth,
        Bench,
        Torch,
        Workbench,
        Woodpile,
        Fence,
        Carrot,
        Turnip,
        AlarmBell,
        Table,
        Chair
    }
}
