/*
 * Repeats a local player's axe hit on the same target 0.12 seconds later when the AxeDoubleStrike
 * talent is active. Schedule clones the hit and starts a coroutine on the plugin, and Repeat
 * rechecks the session, player and target before applying the copy.
 */
using PRIRONOR.Weapons.Kernel;
using PRIRONOR.Weapons.Progression;
using PRIRONOR.Weapons.Runtime;
using UnityEngine;

namespace PRIRONOR.Weapons.Axes
{
    internal static class AxeDoubleStrikePassive
    {
        const int DoubleStrikeMarker = 0x41584532; // "AXE2"
        static readonly WaitForSeconds Delay = new WaitForSeconds(.12f);

        internal static void Schedule(Player player, Character target, HitData hit)
        {
            // The marker stored in the status effect field identifies a repeat, so a hit carrying
            // it is never repeated again; it also replaces any status effect the original hit
            // carried.
            if (hit == null || hit.m_statusEffectHash == DoubleStrikeMarker) return;
            var session = MTSwordPlugin.Current?.Session;
            if (session == null || session.Player != player || player != Player.m_localPlayer || !player.IsOwner() ||
                hit.m_skill != Skills.SkillType.Axes || hit.GetTotalDamage() <= 0f ||
                !Talents.WeaponTalentProvider.Instance.For(player, 1).AxeDoubleStrike ||
                !WeaponArts.WeaponArtExecution.Hostile(player, target)) return;

            var second = hit.Clone();
            // The copy grants no skill experience.
            second.m_skillRaiseAmount = 0f;
            second.m_statusEffectHash = DoubleStrikeMarker;
            MTSwordPlugin.Current.StartCoroutine(Repeat(session, target, second));
        }

        static System.Collections.IEnumerator Repeat(SwordPlayerSession session, Character target, HitData hit)
        {
            yield return Delay;
            var player = session?.Player;
            if (MTSwordPlugin.Current?.Session != session || player == null || !player.IsOwner() ||
                player.IsDead() || player.IsTeleporting() || !WeaponArts.WeaponArtExecution.Hostile(player, target)) yield break;
            // The repeat lands at the target's current centre, not where the first hit landed.
            hit.m_point = target.GetCenterPoint();
            target.Damage(hit);
        }
    }
}
