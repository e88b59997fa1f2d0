/*
 * Focus service contract: a HasFocus flag, and Acquire returning a token for a window.
 */
namespace PRIRONOR.Foundation.Public.Focus
{
    public interface IFocusService
    {
        bool HasFocus { get; }

        IFocusToken Acquire(IModWindow window);
    }
}
