using System;

namespace PRIRONOR.Foundation.Public.Presentation;

/// <summary>
/// A celebratory, centered, timed notice for a skill advancing a rank (and, when the
/// milestone opens a capability, the capability wording shown as the same notice's second
/// line). Callers never own the notice surface directly.
/// </summary>
public static class RankUpNotice
{
    /// <summary>
    /// Installed by the foundation's HUD integration: (icon, headline, detail). Null while
    /// no HUD notice surface is installed; rank-ups are then skipped silently.
    /// </summary>
    internal static Action<string, string, string>? Sink = null;

    public static void Show(string iconId, string rankName, string subject)
    {
        // A headline needs a word to say; hiding is the caller's job when the skill
        // has no rank at all, so a missing one simply draws nothing.
        if (string.IsNullOrEmpty(rankName))
        {
            return;
        }

        // Null icon and subject become empty strings, so the sink never receives null.
        Sink?.Invoke(iconId ?? string.Empty, rankName, subject ?? string.Empty);
    }
}
