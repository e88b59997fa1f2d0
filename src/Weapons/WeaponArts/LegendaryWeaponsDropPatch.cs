/*
 * Offers one legendary weapon when a boss from the drop table dies. One weapon is picked uniformly
 * from that boss's list and offered at the configured chance. Nothing is offered before Init binds
 * the chance.
 */
using PRIRONOR.Foundation.Public.Loot;
using UnityEngine;

namespace PRIRONOR.Weapons.WeaponArts
{
    internal static class LegendaryWeaponsDropPatch
    {
        internal static void Contribute(CreatureLootContext context)
        {
            if (LegendaryWeapons.BossDropChance == null ||
                !LegendaryWeapons.BossDrops.TryGetValue(
                    context.Prefab,
                    out string[] pool))
                return;
            string item = pool[Random.Range(0, pool.Length)];
            context.Offer(item, 1, LegendaryWeapons.BossDropChance.Value, 90);
        }
    }
}
