/*
 * Icon-aware overloads of the basic journal calls. Each one forwards to IJournalIconContext when
 * the context has it, and otherwise drops the icon ids and draws plain stats or paragraphs. The
 * checklist and rank-header fallbacks in this document call these overloads.
 */
using UnityEngine;

namespace PRIRONOR.Foundation.Public.Journal
{
    public static class JournalIconContextExtensions
    {
        public static void DrawStat(this IJournalContext context, string iconId, string label, string value)
        {
            if (context is IJournalIconContext icons) icons.DrawIconStat(iconId, label, value);
            else context.DrawStat(label, value);
        }

        public static void DrawParagraph(this IJournalContext context, string iconId, string text)
        {
            if (context is IJournalIconContext icons) icons.DrawIconParagraph(iconId, text);
            else context.DrawParagraph(text);
        }

        public static void DrawAbilityHeader(this IJournalContext context, string resourceLabel, string cooldownLabel)
        {
            // In the fallback, the resource label becomes the stat label and the cooldown label
            // becomes its value.
            if (context is IJournalIconContext icons) icons.DrawAbilityHeader(resourceLabel, cooldownLabel);
            else context.DrawStat(resourceLabel, cooldownLabel);
        }

        public static void DrawAbility(this IJournalContext context, string name, string detail,
            string stateIconId, string sourceIconId, string resourceIconId,
            string resourceValue, string cooldownValue)
        {
            if (context is IJournalIconContext icons)
                icons.DrawAbility(name, detail, stateIconId, sourceIconId, resourceIconId, resourceValue, cooldownValue);
            else
            {
                // The fallback splits the ability into two stat lines, the name with its detail
                // and then the resource value with the cooldown value; all three icon ids are
                // dropped.
                context.DrawStat(name, detail);
                context.DrawStat(resourceValue, cooldownValue);
            }
        }
    }
}
