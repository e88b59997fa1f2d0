using UnityEngine;

namespace PRIRONOR.SevenPowers.Vfx
{
    /// <summary>Public, implementable visual vocabulary for tournament-power technique emitters.</summary>
    public enum PowerVfxKind : byte
    {
        /// <summary>
        /// Starts at 1 so that 0 is left out of the valid kinds; the byte backing keeps the value
        /// compact.
        /// </summary>
        Circle = 1,
        Line,
        GoldWave,
        BlueWave,
        Bullet,
        Trail,
        Recite,
        Gate
    }
}
