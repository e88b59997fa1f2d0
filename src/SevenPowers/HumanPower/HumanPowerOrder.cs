namespace PRIRONOR.SevenPowers.HumanPower
{
    /// <summary>Fixed command options; position 1-3 on the strategic wheel.</summary>
    internal enum HumanPowerOrder
    {
        /// <summary>[1] Guard: stand, do not chase.</summary>
        Guard = 0,
        /// <summary>[2] Follow the master.</summary>
        Follow = 1,
        /// <summary>[3] A public honor duel.</summary>
        Duel = 2
    }
}
