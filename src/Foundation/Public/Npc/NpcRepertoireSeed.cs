namespace PRIRONOR.Foundation.Public.Npc;

// One stable seed per networked npc. The owner mints it once and stores it on the
// ZDO; everyone else reads it back, so every peer samples from the same seed.
public static class NpcRepertoireSeed
{
    // Mint once per ZDO on the owner; everyone else reads it.
    private static readonly int Key = "mt_npc_repertorio".GetStableHashCode();

    public static int Get(ZNetView view)
    {
        // Zero means no seed, returned for an invalid view.
        if (view == null || !view.IsValid())
        {
            return 0;
        }

        var zdo = view.GetZDO();
        var seed = zdo.GetInt(Key, 0);
        // Only the owner mints; a non-owner keeps getting 0 until the owner's value arrives.
        if (seed == 0 && view.IsOwner())
        {
            seed = NpcRepertoireRules.Seed(UnityEngine.Random.Range(int.MinValue, int.MaxValue));
            zdo.Set(Key, seed);
        }

        return seed;
    }
}
