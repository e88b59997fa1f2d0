/*
 * An immutable rectangle given as a position plus a width and height, stored exactly as passed
 * with no check for negative or zero sizes.
 */
namespace PRIRONOR.Foundation.Public.Journal
{
    public struct JournalFigureBounds
    {
        public readonly float X;
        public readonly float Y;
        public readonly float Width;
        public readonly float Height;

        public JournalFigureBounds(float x, float y, float width, float height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }
    }
}
