/*
 * Two invocation sources: Hotbar at 0 and Wheel at 1.
 */
namespace PRIRONOR.Foundation.Public.Actions
{
    public enum ActionInvocationSource
    {
        Hotbar,
        Wheel
    }
}
