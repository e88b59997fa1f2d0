/*
 * Contract exposing the selected action id.
 */
namespace PRIRONOR.Foundation.Public.Actions
{
    public interface IActionSelection
    {
        string SelectedActionId { get; }
    }
}
