/*
 * Rewrites character nameplates to add a group tag and identity formatting by attaching a
 * GroupNameplateView to each accepted label through NameplateRegistry. A static map from Character
 * to view ties the two together: Bind creates entries, Present forwards to the view, Forget
 * removes entries, and SetEnabled(false) unregisters and restores every label. Each view saves the
 * label's layout and font, restyles it, rechecks the group every 0.25 s and writes the formatted
 * text whenever Present runs. Release puts back what was saved. GroupOf chooses, in order, a
 * player's own party, an owned companion's leader party or the adventurer mission group stored on
 * the ZDO.
 */
using System;
using System.Collections.Generic;
using PRIRONOR.Companions.Party;
using PRIRONOR.Companions.Runtime;
using PRIRONOR.Companions.World;
using PRIRONOR.Foundation.Public.Npc;
using PRIRONOR.Foundation.Public.Presentation;
using TMPro;
using UnityEngine;

namespace PRIRONOR.Companions.UI;

/// <summary>
/// Adds a character's group to its nameplate: players show their own party, owned companions
/// inherit their leader's, and adventurers show their mission group.
/// </summary>
internal static class GroupNameplate
{
    private static readonly Dictionary<Character, GroupNameplateView> Views = new();
    private static IDisposable _lease;

    internal static void SetEnabled(bool enabled)
    {
        if (enabled)
        {
            // ??= registers only once, so enabling twice keeps the same lease.
            _lease ??= NameplateRegistry.Register(null, Bind, 0, Present);
            return;
        }
        _lease?.Dispose();
        _lease = null;
        // Each view is released first so its label is restored at once. Unity defers Destroy, so
        // the Forget in OnDestroy runs after the loop and finds Views already cleared.
        foreach (var v in Views.Values)
        {
            if (v != null)
            {
                v.Release();
                UnityEngine.Object.Destroy(v);
            }
        }
        Views.Clear();
    }

    private static void Present(Character c, TMP_Text label)
    {
        if (Views.TryGetValue(c, out var view) && view != null)
        {
            view.Present();
        }
    }

    /// <summary>
    /// A character that already has a view is only presented again. With || binding looser than
    /// &amp;&amp;, bosses are always skipped. Player-faction characters, characters with a group
    /// and Humanoids whose prefab name starts with "MT_" get a view.
    /// </summary>
    private static void Bind(Character c, TMP_Text label)
    {
        if (Views.TryGetValue(c, out var old) && old != null)
        {
            old.Present();
            return;
        }
        if (c.IsBoss()
            || c.m_faction != Character.Faction.Players && string.IsNullOrEmpty(GroupOf(c))
                && !(c is Humanoid && Utils.GetPrefabName(c.gameObject).StartsWith("MT_", StringComparison.Ordinal)))
        {
            return;
        }
        // The view lives on the label's own GameObject, so it is destroyed with the label.
        var view = label.gameObject.AddComponent<GroupNameplateView>();
        Views[c] = view;
        view.Bind(c, label);
    }

    /// <summary>
    /// Removes the entry only when it is this exact view, so a stale view being destroyed cannot
    /// drop a newer view bound to the same character.
    /// </summary>
    internal static void Forget(Character c, GroupNameplateView view)
    {
        if (c != null && Views.TryGetValue(c, out var v) && ReferenceEquals(v, view))
        {
            Views.Remove(c);
        }
    }

    internal static string GroupOf(Character c)
    {
        if (c is Player p)
        {
            return PartyName.Of(p);
        }
        // A roster entry with LeaderId 0 falls through to the mission-group lookup.
        var leader = PartyRoster.Instance.Of(c);
        if (leader != null && leader.LeaderId != 0)
        {
            return PartyName.Of(PartyName.FindPlayer(leader.LeaderId));
        }
        var view = c.GetComponent<ZNetView>();
        // With no valid ZNetView, group id 0 is passed to AdventurerGroupNames.Name.
        return AdventurerGroupNames.Name(view != null && view.IsValid() ? view.GetZDO().GetInt(AdventurerMissionGroups.GroupKey) : 0);
    }
}

internal sealed class GroupNameplateView : MonoBehaviour
{
    private const float RefreshInterval = 0.25f;

    private Character _actor;
    private CompanionNpc _companion;
    private TMP_Text _name;
    private Vector2 _position;
    private Vector2 _size;
    private TextAlignmentOptions _alignment;
    private TextWrappingModes _wrapping;
    private TextOverflowModes _overflow;
    private TMP_FontAsset _font;
    private Material _fontMaterial;
    private float _fontSize;
    private float _next;
    /// <summary>
    /// Static, so the local player's party name is published at most once every 5 seconds however
    /// many nameplates are refreshing.
    /// </summary>
    private static float _publishAt;
    /// <summary>
    /// -1 stands for a non-adventurer, or for a view that has not been formatted yet.
    /// </summary>
    private int _rank = -1;
    private string _rawName;
    private string _displayName;
    /// <summary>
    /// _rawName is the game's own label text, _displayName its formatted form, and _appliedName the
    /// last text this view wrote. Present compares against them to tell its own writes apart from a
    /// new name set by the game.
    /// </summary>
    private string _appliedName;
    private string _group;
    private bool _released;
    private bool _mine;

    internal void Bind(Character actor, TMP_Text label)
    {
        _actor = actor;
        _companion = actor.GetComponent<CompanionNpc>();
        _name = label;
        // Saved so Release can restore the label exactly.
        _position = label.rectTransform.anchoredPosition;
        _size = label.rectTransform.sizeDelta;
        _alignment = label.alignment;
        _wrapping = label.textWrappingMode;
        _overflow = label.overflowMode;
        _font = label.font;
        _fontMaterial = label.fontSharedMaterial;
        _fontSize = label.fontSize;
        var face = MtFonts.Tmp();
        if (face != null)
        {
            label.font = face;
            label.fontSharedMaterial = face.material;
            label.fontSize = Mathf.Max(24f, _fontSize);
        }
        // The box is made 1.5 times the font size tall. Shifting it by the height change times
        // pivot.y keeps its bottom edge in place. With pivot 0.5, an old height of 30 and a
        // 24-point font, the height becomes 36 and the box moves up 3, under bottom alignment.
        var fontSize = label.fontSize * 1.5f;
        label.rectTransform.anchoredPosition = _position + Vector2.up * ((fontSize - _size.y) * label.rectTransform.pivot.y);
        label.rectTransform.sizeDelta = new(360f, fontSize);
        label.alignment = TextAlignmentOptions.Bottom;
        label.textWrappingMode = TextWrappingModes.NoWrap;
        label.overflowMode = TextOverflowModes.Ellipsis;
        Refresh();
    }

    private void Update()
    {
        // Throttles refreshes to RefreshInterval using unscaled time, so pausing does not stop
        // them.
        if (_name == null || _actor == null || Time.unscaledTime < _next)
        {
            return;
        }
        Refresh();
    }

    private void Refresh()
    {
        _next = Time.unscaledTime + RefreshInterval;
        if (Time.unscaledTime >= _publishAt)
        {
            _publishAt = Time.unscaledTime + 5f;
            PartyName.Publish(Player.m_localPlayer);
        }
        var group = GroupNameplate.GroupOf(_actor) ?? string.Empty;
        var mine = Mine();
        // Reformats only when the group or ownership changed. Before Present has captured a raw
        // name there is nothing to format yet.
        if (_group == group && _mine == mine)
        {
            return;
        }
        _mine = mine;
        _group = group;
        if (_rawName != null)
        {
            FormatName();
        }
    }

    internal void Present()
    {
        var rank = _companion != null && _companion.IsAdventurer ? _companion.Rank : -1;
        if (rank != _rank && _rawName != null)
        {
            FormatName();
        }
        if (_name == null || _released || _name.text == _displayName)
        {
            return;
        }
        // Label text that matches neither the saved raw name nor this view's last write is taken
        // as a new name from the game and becomes the raw name.
        if (_name.text != _rawName && _name.text != _appliedName)
        {
            _rawName = _name.text;
            FormatName();
        }
        if (_name.text != _displayName)
        {
            _name.text = _displayName;
        }
        // Records what was written, so the next Present does not mistake it for game text.
        _appliedName = _displayName;
    }

    private void FormatName()
    {
        _rank = _companion != null && _companion.IsAdventurer ? _companion.Rank : -1;
        _displayName = NameplateIdentityRules.Format(
            _rawName,
            _group,
            _mine);
    }

    private bool Mine()
    {
        var player = Player.m_localPlayer;
        // True only for a companion whose nonzero LeaderId equals the local player's id.
        return player != null && _companion != null && _companion.LeaderId != 0 && _companion.LeaderId == player.GetPlayerID();
    }

    /// <summary>
    /// Runs once. It stops Update, restores the saved layout and the raw text, and puts the
    /// original font and material back only if a font had been saved.
    /// </summary>
    internal void Release()
    {
        if (_released)
        {
            return;
        }
        _released = true;
        enabled = false;
        if (_name == null)
        {
            return;
        }
        _name.rectTransform.anchoredPosition = _position;
        _name.rectTransform.sizeDelta = _size;
        _name.fontSize = _fontSize;
        _name.overflowMode = _overflow;
        _name.alignment = _alignment;
        _name.textWrappingMode = _wrapping;
        if (_rawName != null)
        {
            _name.text = _rawName;
        }
        if (_font != null)
        {
            _name.font = _font;
            _name.fontSharedMaterial = _fontMaterial;
        }
    }

    private void OnDestroy()
    {
        Release();
        GroupNameplate.Forget(_actor, this);
    }
}
