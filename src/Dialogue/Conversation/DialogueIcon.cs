/*
 * Eighteen dialogue icon values in declaration order, from Talk at 0 to Execute at 17.
 */
namespace PRIRONOR.Dialogue.Conversation
{
    internal enum DialogueIcon
    {
        Talk,
        Ask,
        Hire,
        Trade,
        Follow,
        Guard,
        Wait,
        Rest,
        Dismiss,
        Goodbye,
        Fight,
        Mission,
        Eat,
        Greet,
        More,
        Back,
        Spare,
        Execute
    }
}
