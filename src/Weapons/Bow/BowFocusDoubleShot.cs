/*
 * Wraps Attack.FireProjectileBurst for the local player's single-projectile bow draws. If the
 * session has a volley prepared, the burst fires its extra projectiles with both accuracy values
 * zeroed and damage cut to 65%. Otherwise, with bow focus active and ammo loaded, the echo burst
 * begins and three projectiles fire. The prefix saves the projectile count, accuracy, damage and
 * echo state first. The finalizer restores them and ends any volley burst, so the changes last for
 * this one call only.
 */
using HarmonyLib;
using PRIRONOR.Weapons.Kernel;

namespace PRIRONOR.Weapons.Bow;
// Every native count/origin site sees three. Only bow attacks are budgeted.
[HarmonyPatch(typeof(Attack), "FireProjectileBurst")]
internal static class BowFocusDoubleShot
{
    internal struct BurstScope
    {
        internal int Projectiles;
        internal float Accuracy;
        internal float MinimumAccuracy;
        internal float Damage;
        internal BowVolleyRuntime Volley;
        internal BowFocusEchoBurst.State PreviousEcho;
    }
    private static readonly AccessTools.FieldRef<Attack, Humanoid> Actor = AccessTools.FieldRefAccess<Attack, Humanoid>("m_character");
    private static readonly AccessTools.FieldRef<Attack, ItemDrop.ItemData> Ammo = AccessTools.FieldRefAccess<Attack, ItemDrop.ItemData>("m_ammoItem");
    private static void Prefix(Attack __instance, bool __runOriginal, out BurstScope __state)
    {
        // The echo state is suspended and the original values captured before any early return, so
        // the finalizer can restore them even when the original method is skipped.
        __state = new BurstScope { PreviousEcho = BowFocusEchoBurst.Suspend(), Projectiles = __instance.m_projectiles, Accuracy = __instance.m_projectileAccuracy, MinimumAccuracy = __instance.m_projectileAccuracyMin, Damage = __instance.m_damageMultiplier };
        if (!__runOriginal)
        {
            return;
        }
        SwordPlayerSession session = MTSwordPlugin.Current?.Session;
        Humanoid actor = Actor(__instance);
        // Only a bow-skill draw with exactly one projectile, fired by the session's own local
        // player who owns the character, is alive and is not staggered, qualifies.
        if (session == null || actor != session.Player || actor != Player.m_localPlayer || !actor.IsOwner() || actor.IsDead() || actor.IsStaggering() || !__instance.m_bowDraw || __state.Projectiles != 1 || actor.GetCurrentWeapon()?.m_shared?.m_skillType != Skills.SkillType.Bows)
        {
            return;
        }
        ItemDrop.ItemData ammo = Ammo(__instance);
        if (session.BowVolley.Prepared)
        {
            int extras = session.BowVolley.BeginBurst(ammo);
            if (extras > 0)
            {
                // Volley is recorded only when extras are positive, so the finalizer calls
                // EndBurst only for bursts that were changed.
                __state.Volley = session.BowVolley;
                __instance.m_projectiles = extras;
                __instance.m_projectileAccuracy = __instance.m_projectileAccuracyMin = 0f;
                // For example, a multiplier of 1.0 becomes 0.65 for each extra projectile in this
                // burst.
                __instance.m_damageMultiplier *= 0.65f;
            }
        }
        else
        {
            if (actor.GetSEMan()?.HaveStatusEffect(BowFocusEffect.Hash) != true)
            {
                return;
            }
            // Focus triples a shot only when the loaded ammo item really is of the Ammo type.
            if (ammo == null || ammo.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Ammo)
            {
                return;
            }
            BowFocusEchoBurst.Begin(actor);
            __instance.m_projectiles = 3;
        }
    }
    private static void Finalizer(Attack __instance, BurstScope __state)
    {
        // As a finalizer, this runs whether or not the original throws, so the attack's fields
        // return to their saved values either way.
        __instance.m_projectiles = __state.Projectiles;
        __instance.m_projectileAccuracy = __state.Accuracy;
        __instance.m_projectileAccuracyMin = __state.MinimumAccuracy;
        __instance.m_damageMultiplier = __state.Damage;
        BowFocusEchoBurst.Restore(__state.PreviousEcho);
        __state.Volley?.EndBurst();
    }
}
