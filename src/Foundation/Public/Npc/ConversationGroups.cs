/*
 * Shared conversation group name; as a const, callers compile it in as a literal.
 */
namespace PRIRONOR.Foundation.Public.Npc
{
    public static class ConversationGroups
    {
        public const string Orders = "orders";
    }
}
