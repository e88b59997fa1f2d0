/*
 * Six reasons passed when a focus window is closed; Escape is value zero.
 */
namespace PRIRONOR.Foundation.Public.Focus
{
    public enum FocusCloseReason
    {
        Escape,
        UserDismissed,
        PlayerDeath,
        CharacterChanged,
        WorldExit,
        PluginDisabled
    }
}
