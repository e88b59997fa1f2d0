/*
 * Harmony prefix on Projectile.OnHit. Before the original hit handling runs, a projectile carrying
 * fire damage sends a mud-fire interaction at the hit point, credited to the projectile's owner.
 */
using HarmonyLib;
using PRIRONOR.Magic.Execution.Net;
using UnityEngine;

namespace PRIRONOR.Magic.Patches
{
    [HarmonyPatch(typeof(Projectile), "OnHit",
        new[] { typeof(Collider), typeof(Vector3), typeof(bool), typeof(Vector3) })]
    internal static class MudFireProjectileImpactPatch
    {
        // Reads the projectile's private m_owner field, which is passed as the source of the
        // interaction.
        private static readonly AccessTools.FieldRef<Projectile, Character> Owner =
            AccessTools.FieldRefAccess<Projectile, Character>("m_owner");

        private static void Prefix(Projectile __instance, Vector3 hitPoint)
        {
            ZNetView view = __instance.GetComponent<ZNetView>();
            // Only the instance that owns the projectile's network view sends, so one impact
            // produces one message.
            if (__instance.m_damage.m_fire <= 0f || view == null || !view.IsOwner())
            {
                return;
            }

            MudFireInteractionRpc.Fire(Owner(__instance), hitPoint);
        }
    }
}
