/*
 * Journal drawing contract for icon stats and paragraphs, an ability table header with resource
 * and cooldown labels, and ability rows with state, source and resource icons.
 */
namespace PRIRONOR.Foundation.Public.Journal
{
    public interface IJournalIconContext
    {
        void DrawIconStat(string iconId, string label, string value);
        void DrawIconParagraph(string iconId, string text);

        void DrawAbilityHeader(string resourceLabel,
            string cooldownLabel);

        void DrawAbility(string name, string detail, string stateIconId,
            string sourceIconId, string resourceIconId,
            string resourceValue, string cooldownValue);
    }
}
