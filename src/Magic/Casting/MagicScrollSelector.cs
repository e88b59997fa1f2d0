/*
 * Lets the mouse wheel, while Alt is held, step through the eight slots of the active action pack
 * and hand the picked spell to the cast controller. The constructor registers a wheel claim at
 * priority 50 that is judged by Eligible. Tick caches player, loadout and pack so that any change
 * drops the scroll pick, then turns a wheel step into a slot index through MagicScrollRules.
 * ValidateSelection drops a pick whose spell is no longer in any active slot, and Dispose releases
 * the claim.
 */
using PRIRONOR.Foundation.Kernel;
using PRIRONOR.Foundation.Public.Actions;
using PRIRONOR.Foundation.Public.Input;
using PRIRONOR.Magic.Definitions;
using PRIRONOR.Magic.Kernel;
using PRIRONOR.Magic.Learning;
using PRIRONOR.Magic.UI;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PRIRONOR.Magic.Casting;

// Scroll + Alt recorre la misma barra de acciones, sin abrir un segundo menú. Ignora ranuras vacías,
// en casteo, repetidas y conjuros no aprendidos. No consume rueda si casteo, tienda u otro reclamo lo pisan.
internal sealed class MagicScrollSelector : IDisposable
{
    const int Priority = 50;
    readonly CastController _controller;
    readonly IDisposable _claim;
    IActionRegistry _actions;
    Player _player;
    string _loadout;
    int _pack;
    readonly List<string> _slots = new(8);
    readonly List<bool> _ready = new(8);

    internal MagicScrollSelector(CastController controller)
    {
        _controller = controller;
        _claim = MouseWheelClaims.Register(Priority, Eligible);
    }

    bool Eligible()
    {
        Player player = Player.m_localPlayer;
        return _actions != null && player != null && player.IsOwner() && !player.IsDead()
            && !player.IsTeleporting() && MagicActionProvider.HasMagicFocus(player) && CastInput.IsAllowed()
            && !StoreGui.IsVisible() && (Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt));
    }

    internal bool ConsumesScroll => Eligible() && !MouseWheelClaims.IsClaimedAbove(Priority);

    internal void Tick(Player player)
    {
        // Actions are fetched lazily; until the registry exists, Tick does nothing and Eligible
        // stays false.
        if (_actions == null) MTFoundationPlugin.TryGetActions(out _actions);
        if (_actions == null) return;
        string loadout = _actions.Packs.ActiveLoadoutId;
        int pack = _actions.Packs.ActivePackIndex;
        // Compared with the previous call's cached values, so the first Tick after a switch clears
        // the scroll pick.
        if (player != _player || loadout != _loadout || pack != _pack || player == null || player.IsDead() || !MagicActionProvider.HasMagicFocus(player))
            _controller.ClearScrollSelection();
        _player = player;
        _loadout = loadout;
        _pack = pack;
        // No wheel step is taken while either cast is in progress.
        if (!ConsumesScroll || _controller.IsActive || _controller.IsSecondActive) return;
        float wheel = Input.mouseScrollDelta.y;
        if (wheel == 0f) return;
        BuildItems(player);
        string current = _controller.SelectedSpell?.Id ?? _controller.LastSpellId;
        // A positive delta (scroll up) moves to the previous slot and a negative one to the next;
        // a result below zero means no ready slot, so nothing is selected.
        int target = MagicScrollRules.NextFromSlot(_slots, _ready, current, wheel > 0f ? -1 : 1);
        if (target >= 0 && MagicSpellCatalog.TryGet(_slots[target], out var spell))
        {
            _controller.SelectFromScroll(spell);
            MagicAimIndicator.Track(spell);
        }
    }

    internal void ValidateSelection()
    {
        if (!_controller.SelectedFromScroll || _actions == null) return;
        string id = _controller.SelectedSpell?.Id;
        for (int i = 0; i < 8; i++)
            if (_actions.TryGetActiveSlotState(i, out var state) && state.ActionId == id) return;
        _controller.ClearScrollSelection();
    }

    void BuildItems(Player player)
    {
        _slots.Clear();
        _ready.Clear();
        for (int i = 0; i < 8; i++)
        {
            bool has = _actions.TryGetActiveSlotState(i, out var state) && !state.IsEmpty;
            string id = has ? state.ActionId : null;
            // Contains runs before this slot's id is added, so only the first slot holding a spell
            // can be ready; later copies stay in as not ready, which keeps _slots and _ready
            // index-aligned.
            bool ready = has && !state.IsCasting && !_slots.Contains(id)
                && MagicSpellCatalog.TryGet(id, out var spell) && MagicSpellKnowledge.Knows(player, spell);
            _slots.Add(id);
            _ready.Add(ready);
        }
    }

    public void Dispose()
    {
        _claim.Dispose();
        _controller.ClearScrollSelection();
        _actions = null;
        _player = null;
        _slots.Clear();
        _ready.Clear();
    }
}
