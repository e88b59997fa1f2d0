/*
 * Turns a named element profile into the numeric kind that TechniqueAudio.Burst takes, and
 * forwards the burst request to it.
 */
using System.Collections.Generic;
using UnityEngine;
using PRIRONOR.Weapons.Techniques.Runtime;

namespace PRIRONOR.Weapons.Presentation
{
    internal static class SwordSourceAudio
    {
        private static readonly Dictionary<string, int> Profiles = new Dictionary<string, int>
       {
           { "aire", 0 }, { "rotura", 1 }, { "trueno", 2 },
           { "hielo", 3 }, { "vida", 4 }, { "fuego", 5 }
       };

        internal static void Play(Vector3 position, string profile, int count = 1, float seconds = 0f)
        {
            // The lookup is case-sensitive; an unknown profile name plays nothing.
            if (Profiles.TryGetValue(profile, out int kind))
            {
                TechniqueAudio.Burst(position, kind, count, seconds);
            }
        }
    }
}
