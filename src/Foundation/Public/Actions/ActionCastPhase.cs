/*
 * Five cast phases; None is value zero and the default.
 */
namespace PRIRONOR.Foundation.Public.Actions
{
    public enum ActionCastPhase
    {
        None,
        Reciting,
        Charging,
        Sustaining,
        Channeling
    }
}
