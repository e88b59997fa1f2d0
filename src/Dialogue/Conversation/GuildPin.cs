using UnityEngine;

namespace PRIRONOR.Dialogue.Conversation;

/// <summary>
/// Marks a Guildmaster's home on the global map, replacing any pin placed before.
/// </summary>
internal static class GuildPin
{
    private static Minimap.PinData _pin;

    internal static void Mark(Vector3 position, string name)
    {
        Minimap map = Minimap.instance;
        if (map == null) return;
        // Only one pin is ever kept: the previous one is removed before the new one is added.
        if (_pin != null) map.RemovePin(_pin);

        _pin = map.AddPin(position, Minimap.PinType.Icon3, name,
            true, false, 0L, default(Splatform.PlatformUserID));
    }
}
