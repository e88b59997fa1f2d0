/*
 * Window contract whose Close call receives a FocusCloseReason.
 */
namespace PRIRONOR.Foundation.Public.Focus
{
    public interface IModWindow
    {
        void Close(FocusCloseReason reason);
    }
}
