using UnityEngine;

namespace PRIRONOR.Teleport.Travel
{
    /// <summary>
    /// Optional replacement for the black elliptical lip of a party void.
    /// The controller owns phases, progress, seed, rarity and membership; a
    /// backdrop only draws its own atmosphere over that same aperture.
    /// </summary>
    internal interface IVoidBackdrop
    {
        /// <summary>Grow, flash or charge.</summary>
        float EntryDuration { get; }
        /// <summary>Return or arrival reveal.</summary>
        float ExitDuration { get; }
        /// <summary>When false the Touki void draws its proven tunnel unchanged.</summary>
        bool HasOwnEffects { get; }

        /// <summary>
        /// Called every frame while in the void; time is travel time so far.
        /// </summary>
        void DrawTravel(Rect screen, float zoom, float time);
        /// <summary>The replacement's own return/arrival reveal.</summary>
        void DrawExit(Rect screen, float exitTime, float travelTime);
    }
}
