/*
 * Harmony postfix on Player.UpdatePlacementGhost. For the local player placing the banner prefab,
 * it marks the ghost invalid unless Allowed passes for the nearest circle within 8 units. A hint
 * message is shown at most once every 4 seconds.
 */
using HarmonyLib;
using PRIRONOR.Teleport.Circles;
using PRIRONOR.Teleport.Public;
using UnityEngine;

namespace PRIRONOR.Guild.Teleport;

// Only the activator of a free ancient circle, or the seller of a guild circle,
// may place the guild banner near that circle.
[HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
internal static class GuildBannerPlacement
{
    internal const float Radius = 8f;
    /// <summary>
    /// Reflection accessors for Player's private ghost, placement status and ghost-validity setter.
    /// </summary>
    private static readonly AccessTools.FieldRef<Player, GameObject> Ghost =
        AccessTools.FieldRefAccess<Player, GameObject>("m_placementGhost");
    private static readonly AccessTools.FieldRef<Player, Player.PlacementStatus> Status =
        AccessTools.FieldRefAccess<Player, Player.PlacementStatus>("m_placementStatus");
    private static readonly System.Action<Player, bool> SetValid = AccessTools.MethodDelegate<System.Action<Player, bool>>(
        AccessTools.Method(typeof(Player), "SetPlacementGhostValid", new[] { typeof(bool) }));
    private static float _hintUntil;

    internal static bool Allowed(Player player, Vector3 position)
    {
        // Only the nearest circle within Radius is checked. A missing circle, missing info, or a
        // circle that is not ancient refuses placement.
        TeleportCircle c = TeleportApi.FindNearest(position, Radius);
        if (c == null || c.Info == null || !c.Ancient) return false;
        CircleInfo i = c.Info;
        // && binds before ||, so each owner kind is paired with its own condition.
        return i.Owner == CircleOwner.Free && c.ActivatedBy(player) ||
               i.Owner == CircleOwner.Guild && i.SellerId == player.GetPlayerID();
    }

    private static void Postfix(Player __instance)
    {
        if (__instance != Player.m_localPlayer) return;
        GameObject ghost = Ghost(__instance);
        if (ghost == null || !ghost.activeSelf || Utils.GetPrefabName(ghost) != "MT_Guild_Outpost_Banner_v2") return;
        if (Allowed(__instance, ghost.transform.position)) return;
        // Both the status and the ghost's validity are set to invalid.
        Status(__instance) = Player.PlacementStatus.Invalid;
        SetValid(__instance, false);
        if (Time.time < _hintUntil) return;
        _hintUntil = Time.time + 4f;
        // The localized text gets the radius rounded to an integer, here 8.
        __instance.Message(MessageHud.MessageType.TopLeft,
            string.Format(System.Globalization.CultureInfo.InvariantCulture,
                global::Localization.instance.Localize("$mtguild_guild_banner_only_circle"), Mathf.RoundToInt(Radius)));
    }
}
