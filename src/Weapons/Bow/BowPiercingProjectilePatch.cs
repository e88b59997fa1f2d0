/*
 * Hooks Projectile.Setup so the bow abilities see every new projectile. The prefix may change the
 * launch velocity before the game uses it, through the echo burst and, for bow items only, through
 * volley aiming. The postfix adds the focus trail first. Then, unless the owner is firing an echo,
 * it passes the projectile in turn to each bow ability runtime of the current session.
 */
using HarmonyLib;
using PRIRONOR.Weapons.Kernel;
using PRIRONOR.Weapons.Presentation;
using PRIRONOR.Weapons.Talents;

namespace PRIRONOR.Weapons.Bow
{
  [HarmonyPatch(typeof(Projectile), "Setup")]
  internal static class BowPiercingProjectilePatch
  {
    private static void Prefix(Projectile __instance, Character owner, ref UnityEngine.Vector3 velocity,
      HitData hitData, ItemDrop.ItemData item)
    {
      BowFocusEchoBurst.Setup(__instance, owner, ref velocity, hitData);
      if (item?.m_shared?.m_skillType == Skills.SkillType.Bows)
        MTSwordPlugin.Current?.Session?.BowVolley.Aim(__instance, owner, ref velocity);
    }

    private static void Postfix(Projectile __instance, Character owner, UnityEngine.Vector3 velocity,
      HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
      BowFocusArrowTrail.Setup(__instance, owner, item);
      // Echo shots return here, so they never reach the ability runtimes that consume a
      // preparation.
      if (BowFocusEchoBurst.IsEcho(owner)) return;
      var session = MTSwordPlugin.Current?.Session;
      session?.BowPiercing?.OnProjectileSetup(__instance, owner, velocity, hitData, item, ammo);
      session?.BowGod?.OnProjectileSetup(__instance, owner, velocity, hitData, item, ammo);
      session?.BowBind?.OnProjectileSetup(__instance, owner, velocity, hitData, item, ammo);
      session?.BowRain?.OnProjectileSetup(__instance, owner, velocity, hitData, item, ammo);
    }
  }
}
