/*
 * Keeps a timed per-player window that a weapon-art form arms with the execution's player and
 * effect duration. The window's end is written to the player's network object in milliseconds of
 * server time. While the window lasts, Apply rewrites the status-effect hash on qualifying hits
 * against hostile creatures.
 */
using UnityEngine;
using PRIRONOR.Foundation.Public.Combat;
using PRIRONOR.Weapons.Progression;
using PRIRONOR.Weapons.Talents;

namespace PRIRONOR.Weapons.Knives
{
    internal sealed class KnifeCriticalRuntime
    {
        private Player _player;
        private float _until;
        internal float Duration { get; private set; }
        internal float Remaining => Mathf.Max(0f, _until - Time.time);
        internal void Arm(Player player, float duration)
        {
            // Clearing first writes zero for any previously armed player, so re-arming never
            // leaves a stale deadline on another player's object.
            Clear();
            _player = player;
            Duration = duration;
            _until = Time.time + duration;
            Publish(duration);
        }
        private void Publish(float duration)
        {
            // Only the owning client writes the value. A duration of 0 writes 0; otherwise, for
            // example, server time 100 s plus 5 s writes 105000.
            if (_player == null || !_player.IsOwner()) return;
            var netView = _player.GetComponent<ZNetView>();
            if (netView != null && netView.IsValid())
                netView.GetZDO().Set("PRIRONOR.Weapons.Blood.KnifeUntil", duration > 0f && ZNet.instance != null ? (long)((ZNet.instance.GetTimeSeconds() + duration) * 1000d) : 0L);
        }
        internal void Clear()
        {
            Publish(0f);
            _player = null;
            _until = 0f;
            Duration = 0f;
        }
        internal void Apply(Player player, Character target, HitData hit)
        {
            if (Remaining <= 0f || _player != player) return;
            // A dead, teleporting or staggered player ends the whole window, not just this hit.
            if (player.IsDead() || player.IsTeleporting() || player.IsStaggering()) { Clear(); return; }
            if (target == null || target.IsDead() || target.IsPlayer() || target.IsTamed() ||
                !BaseAI.IsEnemy(player, target) || hit == null || hit.GetAttacker() != player ||
                hit.m_damage.GetTotalPhysicalDamage() <= 0f) return;
            // Only an unmarked hit or one carrying either follow-up marker is rewritten; any other
            // status-effect hash is left in place.
            if (hit.m_statusEffectHash == 0 || hit.m_statusEffectHash == KnifeDanceRuntime.HitMarker || hit.m_statusEffectHash == WeaponArts.WeaponArtRuntime.HitMarker)
                hit.m_statusEffectHash = Techniques.AirSlash.RendingEffect.Hash;
        }
    }

    internal sealed class KnifeCriticalForm : WeaponArts.WeaponArtForm
    {
        internal override System.Collections.IEnumerator Execute(WeaponArts.WeaponArtExecution e)
        {
            e.Session.KnifeCritical.Arm(e.Player, e.EffectDuration);
            yield break;
        }
    }
}
