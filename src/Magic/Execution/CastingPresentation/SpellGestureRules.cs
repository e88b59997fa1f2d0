/*
 * Lookup rules for casting gestures: which spell ids raise the hands or launch and for how long,
 * which spell has a release cheer, when a gesture is allowed, and whether a weather emote plays.
 */
using System.Collections.Generic;

namespace PRIRONOR.Magic.Execution.CastingPresentation;

internal static class SpellGestureRules
{
    private static readonly HashSet<string> RaiseHands = new()
    {
        "muro_tierra",
        "fortaleza_tierra",
        "nova_hielo",
        "destello"
    };
    internal const float LaunchSeconds = 0.55f;
    internal const float RaiseSeconds = 1.1f;
    internal const string FlashReleaseTrigger = "emote_cheer";
    internal const string WeatherEmote = "toast";
    internal const float WeatherEmoteSeconds = 1.1f;

    /// <summary>Flash is the one spell with a release cheer.</summary>
    internal static bool HasReleaseCheer(string spellId) => spellId == "destello";

    /// <summary>A charge pose is the cheer animation sustained, not a new animation.</summary>
    internal static bool HoldsChannelCheer(string spellId, bool casting, bool ownsCheer)
        => HasReleaseCheer(spellId) && casting && ownsCheer;

    /// <summary>
    /// Null ids and ids not in RaiseHands default to Launch.
    /// </summary>
    internal static SpellGesture For(string spellId)
        => spellId != null && RaiseHands.Contains(spellId)
            ? SpellGesture.Raise
            : SpellGesture.Launch;

    internal static float Seconds(SpellGesture gesture)
        => gesture == SpellGesture.Raise ? RaiseSeconds : LaunchSeconds;

    /// <summary>
    /// A gesture needs the player to be neither sitting nor attached.
    /// </summary>
    internal static bool CanGesture(bool sitting, bool attached) => !sitting && !attached;

    /// <summary>
    /// Any non-empty environment except "Clear" triggers the emote. The comparison is ordinal and
    /// case-sensitive.
    /// </summary>
    internal static bool WeatherGestureFor(string environment)
        => !string.IsNullOrEmpty(environment) && environment != "Clear";
}
