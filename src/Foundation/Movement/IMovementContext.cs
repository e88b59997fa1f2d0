/*
 * Movement context contract: CanStart and IsValid flags around Bind and Release calls.
 */
namespace PRIRONOR.Foundation.Movement
{
    internal interface IMovementContext
    {
        bool CanStart { get; }

        void Bind();

        bool IsValid { get; }

        void Release();
    }
}
