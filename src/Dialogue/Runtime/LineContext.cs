/*
 * Holds the mutable context for one spoken line: combat flag, shade and argument strings, trust,
 * listener and memory. Clear resets everything for reuse.
 */
using System;
using UnityEngine;
using Object = UnityEngine.Object;

namespace PRIRONOR.Dialogue.Runtime
{
    internal sealed class LineContext
    {
        internal bool InCombat;
        internal string BiomeShade;
        internal string RecallShade, RecallArg;
        internal string BossArg;

        internal int Trust;
        internal Player Listener;
        internal CompanionMemory Memory;

        /// <summary>
        /// RecallArg is reset to an empty string, not null, unlike the other strings.
        /// </summary>
        internal void Clear()
        {
            InCombat = false;
            BiomeShade = RecallShade = BossArg = null;
            RecallArg = string.Empty;
            Trust = 0;
            Listener = null;
            Memory = default(CompanionMemory);
        }
    }
}
