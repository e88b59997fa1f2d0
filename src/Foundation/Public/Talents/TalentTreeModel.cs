/*
 * Defines a talent tree as data (ids, tiers, branches, text keys and icon keys) and tracks one
 * player's picks, at most one node per tier across seven tiers. Picks must fill the tiers in order
 * from tier 1, and the number spent may not exceed the points earned. TalentChoiceState
 * round-trips through a "T1|" string: Read rebuilds and validates it against a tree, TryLearn adds
 * picks and Write serialises them. Data that Read cannot accept is marked unreadable, and an
 * unreadable state refuses both learning and writing.
 */
using System;
using System.Collections.Generic;

namespace PRIRONOR.Foundation.Public.Talents;

// Immutable engine-free tree definition. Content supplies semantic keys; rendering and effects stay outside.
public sealed class TalentTreeDefinition
{
    public string Id { get; }
    public string NameKey { get; }
    public IReadOnlyList<TalentNodeDefinition> Nodes { get; }
    public TalentTreeDefinition(string id, string nameKey, IReadOnlyList<TalentNodeDefinition> nodes)
    {
        Id = id;
        NameKey = nameKey;
        Nodes = nodes;
    }
}

public sealed class TalentNodeDefinition
{
    public string Id { get; }
    public int Tier { get; }
    public int Branch { get; }
    public string NameKey { get; }
    public string EffectKey { get; }
    public string DetailKey { get; }
    public string IconId { get; }
    public TalentNodeDefinition(string id, int tier, int branch, string nameKey, string effectKey, string detailKey, string iconId)
    {
        Id = id;
        Tier = tier;
        Branch = branch;
        NameKey = nameKey;
        EffectKey = effectKey;
        DetailKey = detailKey;
        IconId = iconId;
    }
}

// Deterministic, mod-neutral storage codec and tier/branch invariant. Unknown saves are immutable.
public sealed class TalentChoiceState
{
    /// <summary>
    /// Slot tier-1 holds the chosen node id for that tier, or null when nothing is chosen.
    /// </summary>
    readonly string[] _choices = new string[7];
    public bool IsReadable { get; private set; } = true;
    public int Spent { get; private set; }

    /// <summary>
    /// Tiers outside 1..7 return null rather than throwing.
    /// </summary>
    public string Choice(int tier) => tier < 1 || tier > _choices.Length ? null : _choices[tier - 1];

    public static TalentChoiceState Read(string value, TalentTreeDefinition tree)
    {
        var state = new TalentChoiceState();
        // A null or empty value gives a fresh state with nothing spent, not an error.
        if (string.IsNullOrEmpty(value)) return state;
        if (value.Length > 2048 || !value.StartsWith("T1|", StringComparison.Ordinal))
        { state.IsReadable = false; return state; }
        // Ids must appear in tier order, because each tier after the first needs the previous tier
        // already read.
        foreach (string raw in value.Substring(3).Split(new[] { ';' }))
        {
            // Empty segments come from Write's unchosen slots, e.g. "T1|a;b;;;;;" for picks on
            // tiers 1 and 2 only.
            if (raw.Length == 0) continue;
            var node = Find(tree, raw);
            // An unknown id, a repeated tier or a gap leaves the state unreadable, keeping
            // whatever was read so far.
            if (node == null || node.Tier < 1 || node.Tier > 7 || state.Choice(node.Tier) != null ||
                (node.Tier > 1 && state.Choice(node.Tier - 1) == null))
            { state.IsReadable = false; return state; }
            state._choices[node.Tier - 1] = node.Id;
            state.Spent++;
        }
        return state;
    }

    /// <summary>
    /// Example: with 3 earned and tiers 1 and 2 chosen, a tier 3 node is allowed but tier 4 is
    /// refused, since the tier may not exceed min(7, earned).
    /// </summary>
    public bool CanLearn(TalentNodeDefinition node, int earned) =>
        IsReadable && node != null && node.Tier >= 1 && node.Tier <= 7 && node.Tier <= Math.Max(0, Math.Min(7, earned)) &&
        Spent < earned && Choice(node.Tier) == null && (node.Tier == 1 || Choice(node.Tier - 1) != null);

    public bool TryLearn(TalentNodeDefinition node, int earned)
    {
        if (!CanLearn(node, earned)) return false;
        _choices[node.Tier - 1] = node.Id;
        Spent++;
        return true;
    }

    public string Write()
    {
        // Throwing here stops a save that could not be parsed from being replaced by an empty or
        // partial one.
        if (!IsReadable) throw new InvalidOperationException("Unknown talent data cannot be overwritten.");
        // string.Join writes null slots as empty strings, so the result always has seven segments.
        return "T1|" + string.Join(";", _choices);
    }

    public static TalentNodeDefinition Find(TalentTreeDefinition tree, string id)
    {
        if (tree == null || id == null) return null;
        for (int i = 0; i < tree.Nodes.Count; i++)
            if (string.Equals(tree.Nodes[i].Id, id, StringComparison.Ordinal)) return tree.Nodes[i];
        return null;
    }
}
