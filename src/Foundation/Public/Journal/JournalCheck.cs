/*
 * An immutable checklist row holding a label, a value, a done flag and a fill amount; null strings
 * become empty.
 */
namespace PRIRONOR.Foundation.Public.Journal
{
    public sealed class JournalCheck
    {
        public readonly string Label;
        public readonly string Value;
        public readonly bool Done;
        public readonly float Fill;

        public JournalCheck(string label, string value, bool done, float fill = -1f)
        {
            Label = label ?? string.Empty;
            Value = value ?? string.Empty;
            Done = done;
            // Fill is stored as given, with no clamping, and is -1 when the caller omits it.
            Fill = fill;
        }
    }
}
