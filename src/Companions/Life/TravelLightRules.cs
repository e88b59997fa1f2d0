namespace PRIRONOR.Companions.Life
{
    /// <summary>
    /// Whether a companion carries a torch while journeying.
    /// </summary>
    internal static class TravelLightRules
    {
        /// <summary>
        /// A torch is carried only at night, when one is usable, while calm, and with nothing else
        /// stopping it.
        /// </summary>
        internal static bool ShouldEquip(bool night, bool usableTorch, bool calm, bool swimming, bool crouching, bool handsBusy)
        {
            return night && usableTorch && calm && !swimming && !crouching && !handsBusy;
        }
    }
}
