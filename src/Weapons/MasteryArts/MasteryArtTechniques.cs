/*
 * Mastery window names, visual looks and a variant flag. MasteryLook is byte-sized and starts at
 * 1, so its default of zero matches no named look; SaintVariant defaults to None.
 */
using BepInEx;
using PRIRONOR.Weapons.Localization;
using PRIRONOR.Weapons.Presentation;
using PRIRONOR.Weapons.Progression;
using UnityEngine;

namespace PRIRONOR.Weapons.MasteryArts
{
    internal enum MasteryWindow
    {
        SpearTide,
        BloodChain,
        Fury,
        ShadowStep,
        ShadowStrike,
        Mirror,
        HunterMark,
        SpearHorizon
    }

    internal enum MasteryLook : byte
    {
        Wave = 1,
        Beam = 2,
        Spin = 3,
        Fan = 4,
        Curls = 5,
        Smoke = 6,
        Ring = 7,
        Rain = 8
    }

    internal enum SaintVariant
    {
        None,
        A,
        B
    }
}
