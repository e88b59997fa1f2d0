/*
 * Exposes the shared Norse font to this namespace's visuals.
 */
using PRIRONOR.Foundation.Public.Presentation;
using UnityEngine;

namespace PRIRONOR.Visuals;

internal static class MagicFonts
{
    internal static Font Norse()
    {
        return MtFonts.Norse();
    }
}
