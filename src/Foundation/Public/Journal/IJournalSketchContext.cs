/*
 * Sketch note drawing contract: an icon with a Unity Rect crop, a picture-side flag, a title,
 * label and value lists, and a note.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PRIRONOR.Foundation.Public.Journal
{
    public interface IJournalSketchContext
    {
        void DrawSketchNote(string iconId, Rect crop, bool pictureRight,
            string title, IReadOnlyList<string> labels,
            IReadOnlyList<string> values, string note);
    }
}
