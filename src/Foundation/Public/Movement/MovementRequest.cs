/*
 * An immutable pairing of a movement operation with a priority that defaults to 0; the operation
 * is stored as given, null included.
 */
namespace PRIRONOR.Foundation.Public.Movement
{
    public readonly struct MovementRequest
    {
        public IMovementOperation Operation { get; }
        public int Priority { get; }

        public MovementRequest(IMovementOperation operation, int priority = 0)
        {
            Operation = operation;
            Priority = priority;
        }
    }
}
