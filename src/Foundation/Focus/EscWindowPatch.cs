using HarmonyLib;
using PRIRONOR.Foundation.Kernel;
using UnityEngine;

namespace PRIRONOR.Foundation.Focus
{
    // Menu.Update consumes Escape before this script can observe the same
    // KeyDown in OnGUI. When a Foundation window is open, close it through the
    // arbitration stack and skip Menu.Update for that key press.
    [HarmonyPatch(typeof(Menu), "Update")]
    internal static class EscWindowPatch
    {
        private static bool Prefix()
        {
            // Returning false skips Menu.Update for the frame of a handled Escape and the frame
            // after it, so the game menu does not open as the window closes.
            if (MTFoundationPlugin.EscapeConsumedRecently) return false;
            bool escape = Input.GetKeyDown(KeyCode.Escape)
                || ZInput.instance != null
                    && ZInput.GetKeyDown(KeyCode.Escape, false);
            // Menu.Update still runs when Escape was not pressed or no Foundation window was open
            // to close.
            return !escape || !MTFoundationPlugin.TryCloseTopWindow();
        }
    }
}
