/*
 * A talent provider names itself, lists tree definitions, resolves text keys, reports rank per
 * tree and choice per tree tier, and attempts learning a node or resetting a tree; a separate
 * check reports whether a tree id is available.
 */
using System.Collections.Generic;

namespace PRIRONOR.Foundation.Public.Talents
{
    public interface ITalentProvider
    {
        string ProviderId { get; }
        IReadOnlyList<TalentTreeDefinition> GetTrees();
        string GetText(string key);
        int GetRank(string treeId);
        string GetChoice(string treeId, int tier);
        bool TryLearn(string treeId, string nodeId);
        bool TryReset(string treeId);
    }

    public interface ITalentTreeAvailability
    {
        bool IsAvailable(string treeId);
    }
}
