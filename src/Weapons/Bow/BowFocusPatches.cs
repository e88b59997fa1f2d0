/*
 * Two Harmony patches that change bow handling while the focus status effect is present. The draw
 * prefix runs only for the live local owner who is holding a draw. Below full draw it advances the
 * game's draw timer faster. At full draw it clears the hold flag for the original update, and the
 * postfix sets it back. After a bow-draw attack starts under focus, the start patch shortens the
 * minimum draw, speeds up the attack and raises projectile speed and force. It also sets the
 * minimum velocity and accuracy equal to the full values and plays an air burst.
 */
using HarmonyLib;
using PRIRONOR.Visuals;
using PRIRONOR.Weapons.Progression;
using UnityEngine;
namespace PRIRONOR.Weapons.Bow;

[HarmonyPatch(typeof(Player), "UpdateAttackBowDraw")]
internal static class BowFocusDrawPatch
{
    private static readonly AccessTools.FieldRef<Player, float> DrawTime = AccessTools.FieldRefAccess<Player, float>("m_attackDrawTime");
    private static readonly AccessTools.FieldRef<Player, bool> AttackHold = AccessTools.FieldRefAccess<Player, bool>("m_attackHold");

    private static void Prefix(Player __instance, out bool __state)
    {
        __state = false;
        if (__instance != Player.m_localPlayer || !__instance.IsOwner() || __instance.IsDead() || __instance.IsTeleporting() || __instance.IsStaggering() || __instance.IsSwimming() || !(__instance.GetSEMan()?.HaveStatusEffect(BowFocusEffect.Hash) == true) || !AttackHold(__instance) || __instance.InAttack()) return;
        float elapsed = DrawTime(__instance);
        if (elapsed <= 0f) return;
        if (__instance.GetAttackDrawPercentage() < 1f)
        {
            Attack attack = __instance.GetCurrentWeapon()?.m_shared?.m_attack;
            if (attack == null) return;
            // The full draw time runs from m_drawDurationMin at skill 0 to 20% of it at skill 1;
            // for example, a 2 s minimum at skill factor 0.5 gives 1.2 s.
            float full = Mathf.Lerp(attack.m_drawDurationMin, attack.m_drawDurationMin * 0.2f, __instance.GetSkillFactor(Skills.SkillType.Bows));
            DrawTime(__instance) = BowFocusRules.AdvanceDrawTime(elapsed, full, Time.fixedDeltaTime);
            return;
        }
        // __state tells the postfix to set the hold flag again, so the change lasts only for this
        // one update.
        AttackHold(__instance) = false;
        __state = true;
    }

    private static void Postfix(Player __instance, bool __state)
    {
        if (__state) AttackHold(__instance) = true;
    }
}

[HarmonyPatch(typeof(Attack), "Start")]
internal static class BowFocusAttackStartPatch
{
    private static readonly AccessTools.FieldRef<Attack, Humanoid> AttackChar = AccessTools.FieldRefAccess<Attack, Humanoid>("m_character");

    private static void Postfix(Attack __instance, bool __result)
    {
        if (!__result || __instance == null || !__instance.m_bowDraw) return;
        Humanoid attacker = AttackChar(__instance);
        if (attacker == null || !(attacker.GetSEMan()?.HaveStatusEffect(BowFocusEffect.Hash) == true)) return;
        __instance.m_drawDurationMin = 0.10f;
        __instance.m_speedFactor = 1.8f;
        // Speed and force are only raised, never lowered, when the bow's own values are already
        // higher.
        __instance.m_projectileVel = Mathf.Max(__instance.m_projectileVel, 100f);
        __instance.m_projectileVelMin = __instance.m_projectileVel;
        __instance.m_projectileAccuracyMin = __instance.m_projectileAccuracy;
        __instance.m_forceMultiplier = Mathf.Max(__instance.m_forceMultiplier, 2f);
        Vector3 direction = attacker.GetLookDir();
        AirWarp.Burst(attacker.GetCenterPoint() + direction * 0.6f, direction, 2.2f, 0.3f, 45f, 0.7f);
    }
}
