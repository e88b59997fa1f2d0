/*
 * Ten movement stop reasons; Normal is an alias equal to Completed, so both are value zero and
 * Normal adds no eleventh value.
 */
namespace PRIRONOR.Foundation.Public.Movement
{
    public enum MovementStopReason
    {
        Completed,
        Cancelled,
        Replaced,
        Interrupted,
        PlayerDeath,
        CharacterChanged,
        WorldExit,
        PluginDisabled,
        Faulted,
        InvalidSession,
        Normal = Completed
    }
}
