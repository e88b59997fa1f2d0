/*
 * A component that holds one focus token for a window from Acquire until the component is disabled
 * or destroyed, and then disposes the token. Acquire is allowed only while the component is active
 * and enabled.
 */
using System;
using PRIRONOR.Foundation.Public.Focus;
using UnityEngine;

namespace PRIRONOR.Foundation.Focus
{
    /// <summary>
    /// Couples a modal presenter to its visible parent. Host-specific code uses this thin helper;
    /// the focus service remains neutral.
    /// </summary>
    public sealed class FocusWindowLifetime : MonoBehaviour
    {
        private IFocusToken _token;
        private IModWindow _window;
        private IFocusService _focus;
        public void Acquire(IFocusService focus, IModWindow window)
        {
            if (!isActiveAndEnabled) throw new InvalidOperationException("The window must be enabled before acquiring focus.");
            // Repeating Acquire while the token is active does nothing for the same window and
            // service, and throws for any other pair.
            if (_token != null && _token.IsActive) { if (!ReferenceEquals(_window, window) || !ReferenceEquals(_focus, focus)) throw new InvalidOperationException("An active lifetime cannot be rebound to a different window or service."); return; }
            if (focus == null) throw new ArgumentNullException(nameof(focus));
            _token = focus.Acquire(window);
            _window = window;
            _focus = focus;
        }

        private void OnDisable() { Release(); }
        private void OnDestroy() { Release(); }
        private void Release()
        {
            // Fields are cleared before the token is disposed, so a reentrant Release finds
            // nothing left to dispose.
            var token = _token;
            _token = null;
            _window = null;
            _focus = null;
            token?.Dispose();
        }
    }
}
