/*
 * Cast mode contract: read an action's mode label and description, or cycle the mode.
 */
namespace PRIRONOR.Foundation.Public.Actions
{
    public interface IActionCastModes
    {
        bool TryGetCastMode(string actionId, out string label, out string description);

        bool CycleCastMode(string actionId);
    }
}
