/*
 * Spear teleport phases and its fixed rules.
 */
using System;
using BepInEx.Bootstrap;
using PRIRONOR.Weapons.Progression;
using UnityEngine;
using PRIRONOR.Weapons.Presentation;

namespace PRIRONOR.Weapons.Spears
{
    /// <summary>
    /// Phases in order from Idle to Travelling; Idle is zero and the default.
    /// </summary>
    internal enum SpearTeleportPhase
    {
        Idle,
        Prepared,
        Flying,
        Marked,
        Travelling
    }

    /// <summary>
    /// Needs rank 3; cost, cooldown and lifetime are each 20, and range is 60.
    /// </summary>
    internal static class SpearTeleportRules
    {
        internal const int Rank = 3;
        internal const float Cost = 20f;
        internal const float Cooldown = 20f;
        internal const float Range = 60f;
        internal const float Lifetime = 20f;
    }
}
