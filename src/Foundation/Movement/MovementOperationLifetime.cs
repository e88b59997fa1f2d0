using System;
using UnityEngine;
using PRIRONOR.Foundation.Public.Movement;

namespace PRIRONOR.Foundation.Movement;

/// <summary>
/// Ties one owner's movement reservation to a Unity component.
/// </summary>
public sealed class MovementOperationLifetime : MonoBehaviour
{
    private IMovementService _service;
    private IMovementToken _token;

    /// <summary>Gets whether this owner currently holds a movement reservation.</summary>
    public bool HasActiveMovement => _token != null && _token.IsActive;

    /// <summary>
    /// Starts movement for an active component.
    /// </summary>
    public bool TryStart(IMovementService service, MovementRequest request)
    {
        if (service == null) { throw new ArgumentNullException(nameof(service)); }
        // Inactive components cannot start, so their reservation is always released through
        // OnDisable.
        if (!isActiveAndEnabled) { return false; }
        if (HasActiveMovement && !ReferenceEquals(_service, service))
        {
            throw new InvalidOperationException("Cancel the current operation before switching movement services.");
        }
        if (!service.TryStart(request, out IMovementToken token)) { return false; }
        // The component may have been disabled, or the token ended, during the service call; the
        // just-granted reservation is then returned.
        if (!isActiveAndEnabled || !token.IsActive)
        {
            token.Dispose();
            return false;
        }
        _service = service;
        _token = token;
        return true;
    }

    /// <summary>Releases this owner's movement reservation.</summary>
    public void Cancel()
    {
        // Fields are cleared before Dispose so reentrant calls find nothing to release.
        IMovementToken token = _token;
        _token = null;
        _service = null;
        token?.Dispose();
    }

    private void OnDisable() => Cancel();
    private void OnDestroy() => Cancel();
}
