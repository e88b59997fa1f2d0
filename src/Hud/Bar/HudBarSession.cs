/*
 * Holds this module's presentation lease on the action bar and reads action slot states from the
 * registry. The lease is held while the show-HUD query returns true; it is taken or released in
 * the constructor and in each UpdateLeaseState call, so callers must call that again when the
 * setting changes.
 */
using System;
using PRIRONOR.Foundation.Public.Actions;
using PRIRONOR.Foundation.Public.Presentation;

namespace PRIRONOR.Hud.Bar;

public sealed class HudBarSession : IDisposable
{
    public const string OwnerId = "elriren.mt.hud";
    public const int PresentationPriority = 10;

    private readonly IPresentationLeaseService _presentation;
    private readonly IActionRegistry _actions;
    private readonly Func<bool> _showHudQuery;
    private IPresentationLease _barLease;
    private bool _disposed;

    public bool HasActiveLease => _barLease != null && _barLease.IsActive;

    public HudBarSession(IPresentationLeaseService presentation,
        IActionRegistry actions, Func<bool> showHudQuery)
    {
        _presentation = presentation;
        _actions = actions;
        // A null query means the HUD always counts as shown.
        _showHudQuery = showHudQuery ?? (() => true);

        UpdateLeaseState();
    }

    public void UpdateLeaseState()
    {
        if (_disposed) return;
        bool show = _showHudQuery();
        // Acquires only when no lease is held, so repeated calls keep a single lease; with a null
        // presentation service no lease is taken and HasActiveLease stays false.
        if (show && _barLease == null && _presentation != null)
        {
            _barLease = _presentation.Acquire(OwnerId,
                PresentationCapability.ActionBar, PresentationPriority);
        }
        else if (!show && _barLease != null)
        {
            _barLease.Dispose();
            _barLease = null;
        }
    }

    public bool TryGetSlot(int slotIndex, out ActionSlotState state)
    {
        // Without a registry the slot reports an Empty state and false.
        if (_actions != null) return _actions.TryGetActiveSlotState(slotIndex, out state);
        state = ActionSlotState.Empty(slotIndex);
        return false;
    }

    public void Dispose()
    {
        // Repeat calls do nothing, and once disposed UpdateLeaseState returns early, so no lease
        // is taken again.
        if (_disposed) return;
        _disposed = true;
        _barLease?.Dispose();
        _barLease = null;
    }
}
