/*
 * Movement service contract: a HasActiveMovement flag, and TryStart handing out a token.
 */
namespace PRIRONOR.Foundation.Public.Movement
{
    public interface IMovementService
    {
        bool HasActiveMovement { get; }

        bool TryStart(MovementRequest request,
            out IMovementToken token);
    }
}
