/*
 * Six companion order values; Guard is value zero, so an unset order field reads as Guard.
 */
using HarmonyLib;
using PRIRONOR.Foundation.Public.Focus;
using UnityEngine;

namespace PRIRONOR.Companions.Orders
{
    internal enum CompanionOrder
    {
        Guard,
        Follow,
        Rest,
        Dismiss,
        Regroup,
        Explore
    }
}
