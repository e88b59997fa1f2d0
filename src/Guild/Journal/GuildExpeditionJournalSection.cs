/*
 * Offers and tracks one player's guild expedition on the journal: it picks a nearby stone circle
 * as an offer, draws either that offer or the active expedition through IJournalContext, and keeps
 * at most one minimap pin at an accepted destination. SetBoardContext must run before Render,
 * because Render reads the player, board, world id and destination text it stores. RefreshPlayer
 * drops that context, the pin and the service cache whenever the player, its death state or the
 * world changes. RenderJournal is a separate read-only view that needs no board context. Accept
 * and resolve are offered as buttons that are enabled only while the local player stands within
 * the board radius.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using PRIRONOR.Foundation.Public.Journal;
using PRIRONOR.Guild.Runtime;
using PRIRONOR.Guild.Kernel;
using PRIRONOR.Guild.Missions;
using PRIRONOR.Guild.UI;
using GuildUi = PRIRONOR.Guild.UI.GuildUiText;

#pragma warning disable CS0618
namespace PRIRONOR.Guild.Journal;

internal sealed class GuildExpeditionJournalSection
{
    /// <summary>
    /// Offer range in world units, compared as squared horizontal distance in ChooseDestination, so
    /// height never counts.
    /// </summary>
    private const float MinimumDestinationDistance = 500f;
    private const float MaximumDestinationDistance = 6000f;
    /// <summary>
    /// Squared to 36 in IsAtBoard.
    /// </summary>
    private const float BoardRadius = 6f;
    private readonly GuildExpeditionService _service;
    private Player? _player;
    private Transform? _board;
    private Vector3 _destination;
    private string _worldId = string.Empty;
    private string _destinationId = string.Empty;
    private string _destinationText = string.Empty;
    private Minimap.PinData? _pin;
    private string _pinName = string.Empty;
    private bool _hasDestination;
    /// <summary>
    /// Reused buffer that FindLocations fills by reference; it is cleared before each search.
    /// </summary>
    private List<ZoneSystem.LocationInstance> _locations =
        new(16);
    /// <summary>
    /// Player and world seen by the previous RefreshPlayer call; long.MinValue stands for no
    /// running world, so the first call with a live world always differs and resets.
    /// </summary>
    private Player? _trackedPlayer;
    private long _trackedWorldUid = long.MinValue;

    internal GuildExpeditionJournalSection(GuildExpeditionService service)
    {
        _service = service;
    }

    /// <summary>
    /// With a null or dead player the reset runs on every call; otherwise it runs only when the
    /// player or world changes.
    /// </summary>
    internal void RefreshPlayer(Player? player)
    {
        var worldUid = ZNet.instance is null ? long.MinValue : ZNet.instance.GetWorldUID();
        if (player is null || player.IsDead() || player != _trackedPlayer ||
            worldUid != _trackedWorldUid)
        {
            RemovePin();
            ClearBoardContext();
            _player = null;
            _service.ResetCache();
        }

        _trackedPlayer = player;
        _trackedWorldUid = worldUid;
    }

    /// <summary>
    /// Draws nothing unless the context belongs to this player and an unresolved expedition exists.
    /// </summary>
    internal void RenderJournal(IJournalContext context, Player? player)
    {
        if (player is null || context is null ||
            context.PlayerId != player.GetPlayerID())
            return;
        var expedition = _service.Get(player);
        if (expedition is null || expedition.State == GuildExpeditionState.Resolved)
            return;
        context.DrawSpace(14);
        context.DrawSubtitle(GuildUi.Get("expedition_title"));
        context.DrawStat(GuildUi.Get("expedition_destination"),
            ResolveLocationName(expedition.LocationId));
        // The stored world id is a string parsed with the invariant culture; an unparsable id or a
        // missing network instance counts as another world.
        var atDestination = ZNet.instance is not null &&
            long.TryParse(expedition.WorldId, NumberStyles.Integer,
                CultureInfo.InvariantCulture, out var worldId) &&
            worldId == ZNet.instance.GetWorldUID();
        // Another world wins over state, so a Found expedition elsewhere still shows the
        // other-world text; in this world, Found shows its own text and every other unresolved
        // state shows the accepted text.
        context.DrawParagraph(GuildUi.Get(!atDestination
            ? "expedition_other_world_active"
            : expedition.State == GuildExpeditionState.Found
            ? "expedition_found"
            : "expedition_accepted"));
    }

    /// <summary>
    /// Clears the previous offer first, so stale offer text is never drawn. An unresolved
    /// expedition takes the place of a new offer; only when none exists is a destination chosen.
    /// </summary>
    internal void SetBoardContext(Player? player, Transform? board, string? worldId)
    {
        _player = player;
        _board = board;
        _worldId = worldId ?? string.Empty;
        _destinationId = string.Empty;
        _destinationText = string.Empty;
        _hasDestination = false;
        var expedition = _service.Get(player);
        if (expedition is not null && expedition.State != GuildExpeditionState.Resolved)
        {
            // Ordinal comparison of the stored id with the id passed in, so both must use the same
            // text form.
            if (!string.Equals(expedition.WorldId, _worldId, StringComparison.Ordinal))
            {
                _destinationText = GuildUi.Get("expedition_other_world_active");
                return;
            }
            _destinationText = ResolveLocationName(expedition.LocationId);
            // Only X and Z are stored, so the pin is placed at height 0.
            if (expedition.State == GuildExpeditionState.Accepted)
                EnsurePin(expedition.LocationId, new Vector3(expedition.X, 0, expedition.Z),
                    expedition.Id);
            return;
        }
        ChooseDestination(player);
    }

    internal void ClearBoardContext()
    {
        _board = null;
        _worldId = string.Empty;
        _destinationId = string.Empty;
        _destinationText = string.Empty;
        _hasDestination = false;
    }

    /// <summary>
    /// With no player the compared id is 0, so a context for a real player draws nothing.
    /// </summary>
    internal void Render(IJournalContext context)
    {
        if (context is null || context.PlayerId != (_player is null ? 0 : _player.GetPlayerID()))
            return;
        context.DrawSpace(14);
        context.DrawSubtitle(GuildUi.Get("expedition_title"));
        var expedition = _service.Get(_player);
        if (expedition is not null && expedition.State != GuildExpeditionState.Resolved)
        {
            if (!string.Equals(expedition.WorldId, _worldId, StringComparison.Ordinal))
            {
                context.DrawParagraph(GuildUi.Get("expedition_other_world_active"));
                return;
            }
            context.DrawStat(GuildUi.Get("expedition_destination"), _destinationText);
            if (expedition.State == GuildExpeditionState.Accepted)
            {
                context.DrawParagraph(GuildUi.Get("expedition_accepted"));
                return;
            }
            if (expedition.State == GuildExpeditionState.Found)
            {
                context.DrawParagraph(GuildUi.Get("expedition_found"));
                // TryResolve runs only when DrawButton returns true; the pin goes only after a
                // successful resolve.
                if (context.DrawButton(GuildUi.Get("expedition_resolve"), IsAtBoard()) &&
                    _service.TryResolve(_player, _worldId, out _))
                {
                    RemovePin();
                    return;
                }
            }
            else context.DrawParagraph(GuildUi.Get("expedition_resolved"));
            return;
        }

        // No active expedition: show the news and, if ChooseDestination found one, the offer.
        context.DrawParagraph(GuildUi.Get("expedition_news"));
        if (!_hasDestination)
        {
            context.DrawParagraph(GuildUi.Get("expedition_no_destination"));
            return;
        }
        context.DrawStat(GuildUi.Get("expedition_destination"), _destinationText);
        if (context.DrawButton(GuildUi.Get("expedition_accept"), IsAtBoard()) &&
            _service.TryAccept(_player, _worldId, _destinationId,
                _destination, out var accepted))
        {
            // The pin label uses the new expedition's id; clearing the flag stops the same offer
            // from being drawn again.
            _pinName = BuildPinName(_destinationText, accepted.Id);
            AddPin(_destination, _pinName, _player!.GetPlayerID());
            _hasDestination = false;
        }
    }

    /// <summary>
    /// Keeps the nearest stone circle whose squared horizontal distance lies between 500² = 250,000
    /// and 6000² = 36,000,000. For example, a circle 3000 east and 4000 north gives 25,000,000 and
    /// qualifies, while one 400 away gives 160,000 and is skipped. Because ties are not skipped, a
    /// later equal distance replaces an earlier one. Relies on SetBoardContext having cleared the
    /// destination fields, and leaves them cleared when nothing qualifies.
    /// </summary>
    private void ChooseDestination(Player? player)
    {
        if (player is null || Minimap.instance is null ||
            ZoneSystem.instance is null || !ZoneSystem.instance.LocationsGenerated)
            return;
        _locations.Clear();
        if (!ZoneSystem.instance.FindLocations("StoneCircle", ref _locations))
            return;
        var best = float.MaxValue;
        var playerPosition = player.transform.position;
        var minDistanceSqr = MinimumDestinationDistance * MinimumDestinationDistance;
        var maxDistanceSqr = MaximumDestinationDistance * MaximumDestinationDistance;
        for (var i = 0; i < _locations.Count; i++)
        {
            var location = _locations[i];
            // Entries are re-checked by prefab name, and ones without a location are skipped.
            if (location.m_location is null ||
                !string.Equals(location.m_location.m_prefab.Name, "StoneCircle",
                    StringComparison.Ordinal))
                continue;
            var deltaX = location.m_position.x - playerPosition.x;
            var deltaZ = location.m_position.z - playerPosition.z;
            var distanceSqr = deltaX * deltaX + deltaZ * deltaZ;
            if (distanceSqr < minDistanceSqr || distanceSqr > maxDistanceSqr ||
                distanceSqr > best)
                continue;
            _destinationId = location.m_location.m_prefab.Name;
            _destination = location.m_position;
            best = distanceSqr;
            _hasDestination = true;
        }
        if (!_hasDestination)
            return;
        _destinationText = ResolveLocationName(_destinationId);
    }

    /// <summary>
    /// The label is refreshed each call, but a pin is added only when none is held, so repeated
    /// board visits do not stack pins, and an existing pin keeps its old label.
    /// </summary>
    private void EnsurePin(string? locationId, Vector3 position, string expeditionId)
    {
        if (Minimap.instance is null)
            return;
        var locationName = ResolveLocationName(locationId);
        _pinName = BuildPinName(locationName, expeditionId);
        if (_pin is null)
            AddPin(position, _pinName, _player is null ? 0 : _player.GetPlayerID());
    }

    private void AddPin(Vector3 position, string pinName, long ownerId)
    {
        if (Minimap.instance is null)
            return;
        // Removing first keeps at most one tracked pin.
        RemovePin();
        _pin = Minimap.instance.AddPin(position, Minimap.PinType.Icon0,
            pinName, false, false, ownerId, default);
    }

    private void RemovePin()
    {
        // The reference is dropped even when the minimap is gone.
        if (_pin is null)
            return;
        if (Minimap.instance is not null)
            Minimap.instance.RemovePin(_pin);
        _pin = null;
    }

    /// <summary>
    /// True only for the live local player who owns its object and stands within 6 units (36
    /// squared) of the board.
    /// </summary>
    private bool IsAtBoard()
    {
        return _player is not null && _player == Player.m_localPlayer && _player.IsOwner() && !_player.IsDead() && _board is not null &&
            (_player.transform.position - _board.position).sqrMagnitude <= BoardRadius * BoardRadius;
    }

    /// <summary>
    /// The id is cut to its first six characters: "abcdef123" becomes "[abcdef]", and shorter ids
    /// are used whole.
    /// </summary>
    private static string BuildPinName(string? locationName, string id)
    {
        return GuildUi.Get("expedition_pin") + ": " + locationName + " [" + id.Substring(0, Math.Min(6, id.Length)) + "]";
    }

    /// <summary>
    /// Only the stone circle id is localized; any other id, null included, passes through
    /// unchanged.
    /// </summary>
    private static string ResolveLocationName(string? locationId)
    {
        if (!string.Equals(locationId, "StoneCircle", StringComparison.Ordinal))
            return locationId;

        return GuildUi.Get("expedition_destination_stone_circle");
    }
}
