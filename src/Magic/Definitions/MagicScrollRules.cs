/*
 * Cycles the selected spell through a list in either direction, wrapping at the ends, and decides
 * whether a click holds or fires at once. Only the sign of direction matters, and a direction of 0
 * returns -1.
 */
using System.Collections.Generic;
namespace PRIRONOR.Magic.Definitions
{
    public static class MagicScrollRules
    {
        public static int Next(IReadOnlyList<string> ready, string current, int direction)
        {
            if (ready == null || ready.Count == 0 || direction == 0) return -1;
            int index = -1;
            for (int i = 0; i < ready.Count; i++) if (ready[i] == current) { index = i; break; }
            // When current is not in the list, forward selection starts at the first entry and
            // backward selection at the last.
            if (index < 0) return direction > 0 ? 0 : ready.Count - 1;
            // Adding Count keeps the value non-negative before the modulo; e.g. index 0 moving
            // backward in a list of 4 gives 3.
            return (index + (direction > 0 ? 1 : -1) + ready.Count) % ready.Count;
        }

        /// <summary>Slot cycle in the given direction. Slots that are not ready are skipped.</summary>
        public static int NextFromSlot(IReadOnlyList<string> slots, IReadOnlyList<bool> ready, string anchor, int direction)
        {
            if (slots == null || ready == null || slots.Count == 0 || direction == 0) return -1;
            int count = slots.Count, step = direction > 0 ? 1 : -1, anchorIndex = -1;
            for (int i = 0; i < count; i++) if (anchor != null && slots[i] == anchor) { anchorIndex = i; break; }
            // For a missing anchor, the virtual positions -1 and count make the first step land on
            // index 0 or count - 1.
            if (anchorIndex < 0) anchorIndex = direction > 0 ? -1 : count;
            // Each slot is checked once and the last check lands on the anchor itself, so a lone
            // ready anchor is returned.
            for (int i = 1; i <= count; i++)
            {
                // The double modulo handles negative values, since C#'s % keeps the sign of the
                // dividend.
                int index = ((anchorIndex + step * i) % count + count) % count;
                if (ready[index]) return index;
            }
            return -1;
        }

        public static MagicActivation ClickActivation(MagicSpellDefinition spell, MagicCastMode mode)
        {
            // Any resolved activation other than the enum default means hold; the default means
            // instant.
            return MagicCastModeRules.Resolve(spell, mode) != default(MagicActivation) ? MagicActivation.Hold : MagicActivation.Instant;
        }
    }
}
