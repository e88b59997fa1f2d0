/*
 * Three emotion values; Normal is value zero and the default.
 */
using HarmonyLib;
using PRIRONOR.Dialogue.Core;
using PRIRONOR.Dialogue.Rules;

namespace PRIRONOR.Companions.Life
{
    internal enum Emotion
    {
        Normal,
        Vengeful,
        Mourning
    }
}
