/*
 * Follow order contract setting the following state of a character for a leader id.
 */
namespace PRIRONOR.Foundation.Public.Npc
{
    public interface ICompanionFollowOrders
    {
        bool SetFollowOrder(Character character, long leaderId, bool following);
    }
}
