/*
 * Value struct for a figure region: a label, a progress value and bounds.
 */
namespace PRIRONOR.Foundation.Public.Journal
{
    public struct JournalFigureRegion
    {
        public string Label;
        public float Progress;
        public JournalFigureBounds Bounds;
    }
}
