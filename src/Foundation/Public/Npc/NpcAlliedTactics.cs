/*
 * Stores an allied-tactics opt-in flag on the creature's networked ZDO, so the mark travels with
 * the creature's network data.
 */
namespace PRIRONOR.Foundation.Public.Npc;

/// <summary>Opt an allied creature into NPC harm and formation reactions.</summary>
public static class NpcAlliedTactics
{
    public const string Key = "PRIRONOR.Foundation.AlliedTactics";
    public static void Mark(Character creature)
    {
        var view = creature != null ? creature.GetComponent<ZNetView>() : null;
        // Creatures without a valid network view are left unmarked, and Has then returns false.
        if (view != null && view.IsValid()) view.GetZDO().Set(Key, true);
    }
    public static bool Has(Character creature)
    {
        var view = creature != null ? creature.GetComponent<ZNetView>() : null;
        return view != null && view.IsValid() && view.GetZDO().GetBool(Key);
    }
}
