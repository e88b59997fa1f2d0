/*
 * Flag bits for suspension sources: Ice 1, IceStasis 2, Chronosphere 4; no member is 0.
 */
using System;

namespace PRIRONOR.Magic.Execution
{
    [Flags]
    internal enum SuspensionSource
    {
        Ice = 1 << 0,
        IceStasis = 1 << 1,
        Chronosphere = 1 << 2
    }
}
