/*
 * Movement operation contract: Step by delta time returning a bool, and Stop with a reason.
 */
namespace PRIRONOR.Foundation.Public.Movement
{
    public interface IMovementOperation
    {
        bool Step(float deltaTime);

        void Stop(MovementStopReason reason);
    }
}
