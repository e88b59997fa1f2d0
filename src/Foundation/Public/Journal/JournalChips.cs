/*
 * A chip is a short text marked locked or not. DrawChipRow gives a list of chips to
 * IJournalChipsContext, or else flattens them into one stat line under the label.
 */
using System.Collections.Generic;
using System.Text;

namespace PRIRONOR.Foundation.Public.Journal
{
    public sealed class JournalChip
    {
        public readonly string Text;
        public readonly bool Locked;

        public JournalChip(string text, bool locked)
        {
            Text = text ?? string.Empty;
            Locked = locked;
        }
    }

    public static class JournalChipsExtensions
    {
        public static void DrawChipRow(this IJournalContext context, string label,
            IReadOnlyList<JournalChip> chips)
        {
            // A null context, a null list or an empty list draws nothing, not even the label.
            if (context == null || chips == null || chips.Count == 0) return;
            if (context is IJournalChipsContext typed)
            {
                typed.DrawChipRow(label, chips);
                return;
            }
            // In the fallback, the chips "Fire" and a locked "Ice" give the value "Fire, (?) Ice".
            var builder = new StringBuilder();
            for (var i = 0; i < chips.Count; i++)
            {
                if (i > 0) builder.Append(", ");
                if (chips[i].Locked) builder.Append("(?) ");
                builder.Append(chips[i].Text);
            }
            context.DrawStat(label, builder.ToString());
        }
    }
}
