/*
 * Seven cast kinds; Unspecified is zero, the default of any unset field.
 */
namespace PRIRONOR.Foundation.Public.Actions
{
    public enum ActionCastKind
    {
        Unspecified,
        Instant,
        Channeled,
        Sustained,
        Posture,
        PreparedAttack,
        Item
    }
}
