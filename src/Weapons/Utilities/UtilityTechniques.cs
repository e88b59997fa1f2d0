/*
 * Utility technique results, including an InsufficientMana refusal, and three shell styles, with
 * Fury as the default.
 */
using BepInEx;
using BepInEx.Bootstrap;
using Jotunn.Managers;
using PRIRONOR.Weapons.Progression;
using UnityEngine;

namespace PRIRONOR.Weapons.Utilities
{
    internal enum UtilityResult
    {
        Started,
        NotLearned,
        Cooldown,
        InsufficientStamina,
        InsufficientMana,
        Unavailable
    }

    internal enum ShellStyle
    {
        Fury,
        Gold,
        Stone
    }
}
