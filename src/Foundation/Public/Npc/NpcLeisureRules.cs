/*
 * Picks leisure activities from weighted tables, with availability passed as a bitmask of activity
 * bits. Pick walks the whole table and uses the fallback if the activity it lands on is
 * unavailable. PickAvailable spreads a roll between 0 and 1 over the available entries only.
 */
namespace PRIRONOR.Foundation.Public.Npc;

public struct NpcLeisureOption
{
    public NpcLeisureActivity Activity;
    public float   Weight;

    public NpcLeisureOption(NpcLeisureActivity activity, float weight)
    {
        Activity = activity;
        Weight   = weight;
    }
}
/// <summary>Availability-aware selection over a stable weighted table.</summary>
public static class NpcLeisureRules
{
    /// <summary>
    /// All bits are set, so every activity counts as available.
    /// </summary>
    public const int Everything = -1;
    public static int Bit(NpcLeisureActivity activity) => 1 << (int)activity;
    public static NpcLeisureActivity Pick(float roll, NpcLeisureOption[] table, int available, NpcLeisureActivity fallback)
    {
        if (table == null || table.Length == 0) return fallback;
        // The last entry takes any roll left after the earlier weights are subtracted, so its own
        // weight is never read; with weights 2 and 3, a roll of 4.5 picks the second entry.
        NpcLeisureActivity activity = table[table.Length - 1].Activity;
        for (int i = 0; i < table.Length - 1; i++)
        {
            roll -= table[i].Weight;
            if (roll < 0f) { activity = table[i].Activity; break; }
        }
        return (available & Bit(activity)) != 0 ? activity : fallback;
    }

    public static NpcLeisureActivity PickAvailable(float roll, NpcLeisureOption[] table, int available, NpcLeisureActivity fallback)
    {
        if (table == null) return fallback;
        float total = 0f;
        for (int i = 0; i < table.Length; i++)
            if ((available & Bit(table[i].Activity)) != 0) total += table[i].Weight;
        if (total <= 0f) return fallback;
        // The roll is clamped to 0 to 0.9999 and scaled by the available total; with available
        // weights 1 and 3 and a roll of 0.5, remaining is 2, which passes the first entry and
        // lands on the second.
        float remaining = (roll < 0f ? 0f : roll > 0.9999f ? 0.9999f : roll) * total;
        NpcLeisureActivity chosen = fallback;
        for (int i = 0; i < table.Length; i++)
        {
            if ((available & Bit(table[i].Activity)) == 0) continue;
            chosen = table[i].Activity;
            if ((remaining -= table[i].Weight) < 0f) return chosen;
        }
        return chosen;
    }
    public static bool PutsWeaponAway(NpcLeisureActivity activity)
        => activity == NpcLeisureActivity.Fire || activity == NpcLeisureActivity.Play
        || activity == NpcLeisureActivity.Chop || activity == NpcLeisureActivity.Trade
        || activity == NpcLeisureActivity.Sit || activity == NpcLeisureActivity.Eat || activity == NpcLeisureActivity.Drink;
}
