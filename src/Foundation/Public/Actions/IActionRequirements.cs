/*
 * Contract returning requirement text for an action id.
 */
namespace PRIRONOR.Foundation.Public.Actions
{
    public interface IActionRequirements
    {
        string GetRequirementText(string actionId);
    }
}
