/*
 * Decides whether a player may take from a container for fletching. The container must exist, must
 * not be in use and must pass its own access check, and no enabled ward whose horizontal radius
 * covers it may exclude the player. Private members of Container and PrivateArea are reached
 * through Harmony delegates and field references that are bound once, when the class initialises.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace PRIRONOR.Weapons.Bow;
internal static class BowFletchingAccess
{
    private static readonly Func<Container, long, bool> Check = AccessTools.MethodDelegate<Func<Container, long, bool>>(AccessTools.Method(typeof(Container), "CheckAccess"), null, true);
    private static readonly AccessTools.FieldRef<PrivateArea, ZNetView> WardView = AccessTools.FieldRefAccess<PrivateArea, ZNetView>("m_nview");
    private static readonly AccessTools.FieldRef<PrivateArea, Piece> WardPiece = AccessTools.FieldRefAccess<PrivateArea, Piece>("m_piece");
    private static readonly AccessTools.FieldRef<PrivateArea, float> WardRadius = AccessTools.FieldRefAccess<PrivateArea, float>("m_radius");
    private static readonly Func<PrivateArea, bool> Enabled = AccessTools.MethodDelegate<Func<PrivateArea, bool>>(AccessTools.Method(typeof(PrivateArea), "IsEnabled"), null, true);
    private static readonly Func<PrivateArea, long, bool> Permitted = AccessTools.MethodDelegate<Func<PrivateArea, long, bool>>(AccessTools.Method(typeof(PrivateArea), "IsPermitted"), null, true);
    internal static bool Allowed(Container container, long playerId, PrivateArea[] wards = null)
    {
        if (container == null || container.IsInUse() || !Check(container, playerId))
        {
            return false;
        }

        // Callers that check many containers pass one ward array so the scene is searched once.
        // With null, the scene is searched again on each call.
        foreach (PrivateArea ward in wards ?? UnityEngine.Object.FindObjectsByType<PrivateArea>(FindObjectsSortMode.None))
        {
            // A ward whose net view is missing or invalid, or that is switched off, places no
            // restriction.
            if (WardView(ward) == null || !WardView(ward).IsValid() || !Enabled(ward))
            {
                continue;
            }
            Vector3 delta = ward.transform.position - container.transform.position;
            // Height is ignored, so a ward covers a vertical column. A ward 3 units away
            // horizontally and 20 units up, with radius 5, still counts, because 9 < 25.
            delta.y = 0f;
            // Only a covering ward that the player neither created nor is permitted on blocks
            // access. Any one such ward is enough.
            if (delta.sqrMagnitude < WardRadius(ward) * WardRadius(ward) && WardPiece(ward).GetCreator() != playerId && !Permitted(ward, playerId))
            {
                return false;
            }
        }
        return true;
    }
}
