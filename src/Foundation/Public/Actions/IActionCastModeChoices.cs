/*
 * Indexed cast mode contract: count an action's modes, read one option's label, icon and active
 * flag, or select one by index.
 */
namespace PRIRONOR.Foundation.Public.Actions
{
    public interface IActionCastModeChoices
    {
        int GetCastModeCount(string actionId);

        bool TryGetCastModeOption(string actionId, int index,
            out string label, out string iconId, out bool active);

        bool SetCastMode(string actionId, int index);
    }
}
