/*
 * Knowledge contract answering whether an action id is known.
 */
namespace PRIRONOR.Foundation.Public.Actions
{
    public interface IActionKnowledge
    {
        bool IsKnown(string actionId);
    }
}
