/*
 * Tracks which sequence owns the busy flag through an increasing generation number. Begin issues a
 * new generation, and Finish clears busy only for the latest one. Cancel bumps the number, which
 * makes every earlier generation stale.
 */
namespace PRIRONOR.Weapons.Clubs
{
    /// <summary>Serial generation gate for a same-frame local cast replacement.</summary>
    internal sealed class ClubCrushSequenceGate
    {
        private int _generation;

        internal bool Busy { get; private set; }

        internal int Begin()
        {
            Busy = true;
            return ++_generation;
        }

        internal bool IsCurrent(int generation)
        {
            return Busy && generation == _generation;
        }

        internal void Finish(int generation)
        {
            if (generation == _generation)
            {
                Busy = false;
            }
        }

        internal void Cancel()
        {
            _generation++;
            Busy = false;
        }
    }
}
