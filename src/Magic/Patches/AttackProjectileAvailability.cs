/*
 * Harmony guards that skip an attack's projectile-trigger and burst-fire methods unless the attack
 * has a projectile to launch. The projectile may be the attack's own or one defined on the attack
 * of its loaded ammo item, which is read through a field reference to the private m_ammoItem.
 */
using HarmonyLib;

namespace PRIRONOR.Magic.Patches {
/// <summary>Skips projectile attacks that have neither an own nor an ammo projectile.</summary>
internal static class AttackProjectileAvailability {
    private static readonly AccessTools.FieldRef<Attack, ItemDrop.ItemData> Ammo =
        AccessTools.FieldRefAccess<Attack, ItemDrop.ItemData>("m_ammoItem");

    internal static bool CanFire(Attack attack) {
        if (attack == null) return false;
        if (attack.m_attackProjectile != null) return true;
        // Any null step, such as no ammo item or ammo without shared attack data, yields false.
        return Ammo(attack)?.m_shared?.m_attack?.m_attackProjectile != null;
    }
}

[HarmonyPatch(typeof(Attack), "ProjectileAttackTriggered")]
internal static class AttackProjectileTriggeredGuardPatch {
    private static bool Prefix(Attack __instance) => AttackProjectileAvailability.CanFire(__instance);
}

[HarmonyPatch(typeof(Attack), "FireProjectileBurst")]
internal static class AttackFireProjectileBurstGuardPatch {
    private static bool Prefix(Attack __instance) => AttackProjectileAvailability.CanFire(__instance);
}
}
