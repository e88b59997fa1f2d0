/*
 * Damage hooks for weapon criticals. A prefix on Character.RPC_Damage runs MartialCriticals.Apply,
 * which multiplies a hostile physical hit on an untamed non-player target by the larger of two
 * critical multipliers or by an axe talent roll, tags the hit Critical and may heal the attacking
 * player; the prefix then applies NPC martial mastery. A prefix and postfix on
 * Character.ApplyDamage capture and confirm a blood damage snapshot around the original, and let
 * the local player's Bastion absorb the hit.
 */
namespace PRIRONOR.Weapons.Combat
{
    using BloodDamageReceipt = PRIRONOR.Weapons.Bleeding.BloodDamageReceipt;
    using MTSwordPlugin = PRIRONOR.Weapons.Kernel.MTSwordPlugin;
    using KnifeDanceAuraNetwork = PRIRONOR.Weapons.Knives.KnifeDanceAuraNetwork;
    using NpcMartialMastery = PRIRONOR.Weapons.Npc.NpcMartialMastery;
    using WeaponTalentProvider = PRIRONOR.Weapons.Talents.WeaponTalentProvider;

    /// <summary>
    /// 무예의 완성된 치명타. 침해·처단은 방패처럼 피해량을 변형하고,
    /// 참수·치명 공세는 원래 보장된 치명 굴림 뒤에만 즉시 추가된다.
    /// </summary>
    internal static class MartialCriticals
    {
        internal static void Apply(Character target, HitData hit)
        {
            // Only the target's owner handles the hit, and only for a living, untamed non-player
            // target taking some physical damage; a purely elemental hit gets no critical.
            if (target == null || hit == null || !target.IsOwner() || target.IsDead()
                || target.IsPlayer() || target.IsTamed() || hit.m_damage.GetTotalPhysicalDamage() <= 0f)
            {
                return;
            }

            var attacker = hit.GetAttacker();
            // The attacker must exist and be hostile to the target by BaseAI.IsEnemy, so hits
            // between allies are never multiplied.
            if (attacker == null || !BaseAI.IsEnemy(attacker, target))
            {
                return;
            }

            // The two sources do not stack and the larger wins, e.g. 1.5 and 2 give 2.
            float multiplier = UnityEngine.Mathf.Max(BloodDamageReceipt.CriticalMultiplier(target, attacker),
                KnifeDanceAuraNetwork.CriticalMultiplier(attacker, hit));
            var player = attacker as Player;
            // The axe roll runs only when neither source already crits: a player's axe hit with
            // the axe talent has a 15% chance to become a double-damage crit.
            if (multiplier <= 1f && player != null && hit.m_skill == Skills.SkillType.Axes &&
                WeaponTalentProvider.Instance.For(player, 1).AxeCritHeal && UnityEngine.Random.value < .15f)
            {
                multiplier = 2f;
            }
            // A multiplier of 1 or less means no critical, so the hit stays unscaled and untagged.
            if (multiplier <= 1f)
            {
                return;
            }

            // e.g. a hit of 40 physical with multiplier 2 becomes 80 before it is tagged.
            hit.m_damage.Modify(multiplier);
            Foundation.Public.Combat.CombatNumberContext.TagHit(
                hit, Foundation.Public.Combat.CombatNumberKind.Critical);

            // A heal needs a player attacker that is locally owned and alive; an NPC attacker
            // keeps the crit but never heals.
            if (player == null || !player.IsOwner() || player.IsDead())
            {
                return;
            }
            // 참수(6종)의 치유 6: 도끼 치명타마다 최대 체력 10%(최소 15) 회복.
            if (hit.m_skill == Skills.SkillType.Axes && WeaponTalentProvider.Instance.For(player, 1).AxeCritHeal)
            {
                // e.g. max health 100 gives 10, which is raised to the floor of 15, while 300
                // gives 30.
                player.Heal(UnityEngine.Mathf.Max(15f, player.GetMaxHealth() * .1f), true);
            }
            // 단검가(6)도 등급화된 치명 콤보의 보편 능력이다.
            else if (hit.m_skill == Skills.SkillType.Knives &&
                     WeaponTalentProvider.Instance.For(player, 3).KnifeCritHeal)
            {
                // The knife heal uses the same formula, and the else-if means one crit heals at
                // most once.
                player.Heal(UnityEngine.Mathf.Max(15f, player.GetMaxHealth() * .1f), true);
            }
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class MartialDamageModifiersPatch
    {
        /// <summary>
        /// Harmony passes __runOriginal false when an earlier prefix skipped RPC_Damage, and then
        /// this hook does nothing; it also acts only on the target's owner.
        /// </summary>
        private static void Prefix(Character __instance, HitData hit, bool __runOriginal)
        {
            if (!__runOriginal || hit == null || !__instance.IsOwner())
            {
                return;
            }
            // Criticals run first, so mastery's Modify sees the damage after it has been
            // multiplied.
            MartialCriticals.Apply(__instance, hit);
            var attacker = hit.GetAttacker();
            // When For yields null, the null-conditional skips Modify.
            NpcMartialMastery.For(attacker, hit.m_skill)?.Modify(attacker, __instance, hit);
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Character), "ApplyDamage")]
    internal static class WeaponResolvedDamagePatch
    {
        /// <summary>
        /// Priority.Last runs this prefix after the other ApplyDamage prefixes, so __runOriginal
        /// reflects their decisions.
        /// </summary>
        [HarmonyLib.HarmonyPriority(HarmonyLib.Priority.Last)]
        private static void Prefix(Character __instance, HitData hit, bool __runOriginal,
            out BloodDamageReceipt.Snapshot __state)
        {
            // The snapshot is captured only when the original runs; otherwise the postfix, which
            // Harmony still calls, receives a default snapshot.
            __state = __runOriginal ? BloodDamageReceipt.Capture(__instance, hit) : default(BloodDamageReceipt.Snapshot);
            // 방벽의 흡수는 수정치에 기대지 않고 원본과 함께 실행될 때 즉시 지급한다.
            // 이후 플레이어 선 훅이 피해를 막아도 사용한 흡수가 보존된다.
            if (!__runOriginal || __instance != Player.m_localPlayer || !__instance.IsOwner()
                || __instance.IsDead() || __instance.IsTeleporting() || __instance.InCutscene())
            {
                return;
            }
            // Absorption also requires the local player's own living character outside teleport
            // and cutscenes, and is skipped while debug flying or during cinematics.
            if (__instance.IsDebugFlying() || CinematicsManager.IsPlaying())
            {
                return;
            }
            // The null-conditionals skip absorption when no plugin instance or session exists.
            MTSwordPlugin.Current?.Session?.Fists.Bastion.Absorb(hit);
        }

        /// <summary>
        /// Runs after ApplyDamage and confirms the snapshot captured by the prefix.
        /// </summary>
        private static void Postfix(Character __instance, BloodDamageReceipt.Snapshot __state)
            => BloodDamageReceipt.Confirm(__instance, __state);
    }
}
