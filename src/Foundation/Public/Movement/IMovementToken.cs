/*
 * Disposable movement token with an active flag and a nullable stop reason.
 */
using System;

namespace PRIRONOR.Foundation.Public.Movement
{
    public interface IMovementToken : IDisposable
    {
        bool IsActive { get; }

        MovementStopReason? StopReason { get; }
    }
}
