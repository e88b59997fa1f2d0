/*
 * Repeats a qualifying spear hit by the local player once more after a short delay. Schedule
 * filters the hit, clones it and starts Repeat on the plugin's coroutine host. Repeat waits,
 * checks that the same session and target are still valid, and applies the damage again. It then
 * sends at most one echo visual per player per frame, tracked through the shared _visualPlayer and
 * _visualFrame pair.
 */
using System.Collections;
using PRIRONOR.Weapons.GameAccess;
using PRIRONOR.Weapons.Kernel;
using PRIRONOR.Weapons.Presentation;
using PRIRONOR.Weapons.Talents;
using PRIRONOR.Weapons.WeaponArts;
using UnityEngine;

namespace PRIRONOR.Weapons.Spears
{
    internal static class SpearEchoPassive
    {
        internal const int RequiredRank = 3;
        /// <summary>
        /// One cached wait object is reused by every pending Repeat.
        /// </summary>
        private static readonly WaitForSeconds Delay = new WaitForSeconds(0.16f);
        private static Player _visualPlayer;
        private static int _visualFrame = -1;

        /// <summary>
        /// Forgets the visual throttle only when it belongs to this player, so another player's
        /// entry is kept.
        /// </summary>
        internal static void Clear(Player player)
        {
            if (_visualPlayer == player)
            {
                _visualPlayer = null;
                _visualFrame = -1;
            }
        }

        internal static void Schedule(Player player, Character target, HitData hit)
        {
            SwordPlayerSession session = MTSwordPlugin.Current?.Session;
            if (session == null || session.Player != player || player != Player.m_localPlayer || !player.IsOwner() || hit.m_skill != Skills.SkillType.Spears || hit.GetTotalDamage() <= 0f
                || !WeaponTalentProvider.Instance.For(player, WeaponTalents.PodSpear).Echo || !WeaponArtExecution.Hostile(player, target))
            {
                return;
            }

            // The clone keeps the echo independent of the original HitData, and zeroing the raise
            // amount keeps the repeat from adding skill gain.
            HitData echo = hit.Clone();
            echo.m_skillRaiseAmount = 0f;
            MTSwordPlugin.Current.StartCoroutine(Repeat(session, target, echo));
        }

        private static IEnumerator Repeat(SwordPlayerSession session, Character target, HitData hit)
        {
            yield return Delay;
            Player player = session.Player;
            // A reference comparison, so an echo scheduled under an earlier session does nothing
            // once a new session has replaced it.
            if (!ReferenceEquals(MTSwordPlugin.Current?.Session, session) || player == null || !player.IsOwner() || player.IsDead() || player.IsTeleporting()
                || !WeaponArtExecution.Hostile(player, target))
            {
                yield break;
            }

            // Re-aimed at where the target is now, since it may have moved during the 0.16 s wait.
            hit.m_point = target.GetCenterPoint();
            target.Damage(hit);
            // Several echoes landing in the same frame for the same player produce one visual, not
            // one each.
            if (_visualPlayer != player || _visualFrame != Time.frameCount)
            {
                _visualPlayer = player;
                _visualFrame = Time.frameCount;
                if (player.GetCurrentWeapon()?.m_shared?.m_skillType == Skills.SkillType.Spears)
                {
                    MeleeArtEcho.Send(player, 1);
                }
            }
        }
    }
}
