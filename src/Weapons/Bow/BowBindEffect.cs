/*
 * Roots a character and blocks its attacks while a timed bind status is active. A bind arrives as
 * a damage RPC tagged with a marker hash; the owning client adds the effect, sets its lifetime
 * from the hit's m_skillLevel capped at four seconds, and broadcasts a chain visual.
 */
using UnityEngine;

namespace PRIRONOR.Weapons.Bow
{
    internal sealed class BowBindEffect : StatusEffect
    {
        internal const string EffectName = "MT_Sword_BowBind_v2";
        internal static readonly int Hash = StringExtensionMethods.GetStableHashCode(EffectName);

        public override void SetLevel(int itemLevel, float skillLevel)
        {
            base.SetLevel(itemLevel, skillLevel);
            // Invalid or non-positive levels keep the base lifetime; a level of 6 gives m_ttl 4,
            // while 2.5 gives 2.5.
            if (!float.IsNaN(skillLevel) && !float.IsInfinity(skillLevel) && skillLevel > 0f) m_ttl = Mathf.Min(4f, skillLevel);
        }

        public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir)
        {
            speed = 0f;
        }

        public override void ModifyJump(Vector3 baseJump, ref Vector3 jump)
        {
            jump = Vector3.zero;
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Humanoid), "StartAttack")]
    internal static class BowBindAttackPatch
    {
        private static bool Prefix(Humanoid __instance, ref bool __result)
        {
            // Returning false skips the game's StartAttack, and the false result tells callers
            // that no attack began.
            if (__instance == null || __instance.GetSEMan()?.HaveStatusEffect(BowBindEffect.Hash) != true) return true;
            __result = false;
            return false;
        }
    }

    // On the owner's Character.RPC_Damage, a capped bind is applied to non-boss targets.
    [HarmonyLib.HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class BowBindApplyOnOwnerPatch
    {
        private static void Postfix(Character __instance, HitData hit)
        {
            if (__instance == null || hit == null || hit.m_statusEffectHash != BowBindRuntime.HitMarker || !__instance.IsOwner() || __instance.IsDead() || __instance.IsBoss()) return;
            // Here the hit's m_skillLevel field carries the bind duration in seconds, not a skill
            // value.
            float duration = hit.m_skillLevel;
            if (float.IsNaN(duration) || float.IsInfinity(duration) || duration <= 0f) return;
            StatusEffect bind = __instance.GetSEMan()?.AddStatusEffect(BowBindEffect.Hash, true, 0, duration);
            bind?.SetLevel(1, duration);
            if (bind != null) BowLeafChainsRpc.Broadcast(__instance, Mathf.Min(4f, duration));
        }
    }
}
