/*
 * Decides where a dragged pack slot goes and how tall the detail panel is. Resolve treats source
 * -1 as a drag from outside the slots, and any other source as a slot index. DetailHeight gives
 * space to the selected item's details while the catalog keeps a minimum share.
 */
using System;

namespace PRIRONOR.Journal.Packs
{
    internal static class JournalPackDropRules
    {
        internal static JournalPackDrop Resolve(bool dragged, int source, int target, bool removalArea, int slotCount)
        {
            if (!dragged || slotCount <= 0 || source < -1 || source >= slotCount)
                return JournalPackDrop.None;
            if (target >= 0 && target < slotCount)
                return source == target ? JournalPackDrop.None
                    : source >= 0 ? JournalPackDrop.Swap : JournalPackDrop.Assign;
            return source >= 0 && removalArea ? JournalPackDrop.Remove : JournalPackDrop.None;
        }
    }

    internal static class JournalPacksLayoutRules
    {
        internal static float DetailHeight(float available, float catalog, float desired, float row, float gap, bool selected)
        {
            if (!selected || available <= 0f) return 0f;
            float minimum = Math.Min(2f * row, available * 0.45f);
            float limit = Math.Max(0f, available - Math.Min(Math.Max(0f, catalog), minimum) - gap);
            // With available 400, catalog 300, desired 100, row 30 and gap 10: minimum is 60 and
            // limit is 330, the catalog capped at 220 leaves 170, so the result is 170.
            return Math.Min(limit, Math.Max(desired, Math.Max(0f, available - Math.Min(catalog, available * 0.55f) - gap)));
        }
    }
}
