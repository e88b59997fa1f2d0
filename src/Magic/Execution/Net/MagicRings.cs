/*
 * Gravity grasp operations and the reply kinds to them; Rejected is reply value 0.
 */
namespace PRIRONOR.Magic.Execution.Net
{
    internal enum GravityGraspOperation
    {
        Reserve,
        Commit,
        Credit,
        Stop
    }

    internal enum GravityGraspReply
    {
        Rejected,
        Reserved,
        Active,
        Closed
    }
}
