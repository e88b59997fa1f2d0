/*
 * Runs the wind thrust as a movement operation. TryStart asks the movement service for a token and
 * broadcasts a thrust presentation on slot -2. The nested ThrustOperation dashes the player along
 * the aim for 0.18 seconds and damages each hostile character that comes within reach, at most
 * once. When the movement ends as Completed and the player can still act, it starts the shared
 * SwordWaveRuntime with a 16 m minimum range. Dispose releases the token.
 */
using System;
using PRIRONOR.Foundation.Public.Movement;
using PRIRONOR.Weapons.Kernel;
using PRIRONOR.Weapons.MasteryArts;
using PRIRONOR.Weapons.Runtime;
using PRIRONOR.Weapons.Techniques.AirSlash;
using PRIRONOR.Weapons.Techniques.Adapters;
using PRIRONOR.Weapons.Techniques.Definitions;
using PRIRONOR.Weapons.Techniques.Rules;
using PRIRONOR.Weapons.Talents;
using UnityEngine;

namespace PRIRONOR.Weapons.Techniques.Runtime;

internal sealed class WindThrustRuntime : IDisposable
{
    private readonly SwordPlayerSession _session; private readonly IMovementService _movement; private readonly SwordWaveRuntime _wave; private IMovementToken _token;
    internal WindThrustRuntime(SwordPlayerSession session, IMovementService movement, SwordWaveRuntime wave) { _session = session; _movement = movement; _wave = wave; }
    internal bool TryStart(SwordTechniqueDefinition definition)
    {
        // Only one thrust at a time: a live token blocks a new start.
        if (_movement == null || (_token != null && _token.IsActive)) return false;
        var operation = new ThrustOperation(_session, definition, _wave); if (!_movement.TryStart(new MovementRequest(operation), out _token)) return false;
        // The presentation is sent only after the movement service accepted the request.
        var player = _session.Player; SwordWaveVfxRpc.Send(player, -2, player.transform.position + Vector3.up, player.GetLookDir(), 1f, 45f, 1f, definition.Id);
        return true;
    }
    public void Dispose() { _token?.Dispose(); _token = null; }
    private sealed class ThrustOperation : IMovementOperation
    {
        private readonly SwordPlayerSession _session; private readonly SwordTechniqueDefinition _definition; private readonly SwordWaveRuntime _wave; private readonly ValheimAssaultMotion _motion;
        /// <summary>
        /// _targets is a snapshot taken at start; entries are set to null once hit, so each target
        /// is hit at most once.
        /// </summary>
        private readonly Character[] _targets; private readonly HitData.DamageTypes _damage; private readonly Vector3 _direction; private readonly short _tier; private float _elapsed; private bool _stopped; private readonly HitData _hit = new HitData();
        internal ThrustOperation(SwordPlayerSession session, SwordTechniqueDefinition definition, SwordWaveRuntime wave)
        {
            _session = session; _definition = definition; _wave = wave;
            var player = session.Player; var look = player.GetLookDir();
            // The pitch is clamped more loosely than the wave's (-0.6 rather than -0.35), letting
            // the dash aim further down.
            _direction = new Vector3(look.x, Mathf.Clamp(look.y, -0.6f, 0.9f), look.z).normalized;
            _motion = new ValheimAssaultMotion(player, _direction, TechniqueParityRules.ThrustDistance(session.TechniqueRank(definition)));
            // Tier and damage are captured once at start, so changing weapon during the dash does
            // not change the hit.
            var weapon = player.GetCurrentWeapon(); _tier = (short)weapon.m_shared.m_toolTier; _damage = weapon.GetDamage();
            _damage.Modify(TechniqueParityRules.Damage(definition.DamageMultiplier, session.TechniqueRank(definition), definition.RequiredRank, player.GetSkillFactor(weapon.m_shared.m_skillType)));
            var targetsFound = SwordQuery.All; _targets = new Character[targetsFound.Count];
            for (var i = 0; i < targetsFound.Count; i++) _targets[i] = targetsFound[i];
        }
        public bool Step(float dt)
        {
            // Returning false ends the movement when the player dies, teleports, staggers, or Stop
            // has already run.
            var player = _session.Player; if (_stopped || player == null || player.IsDead() || player.IsTeleporting() || player.IsStaggering()) return false;
            // Progress is elapsed over 0.18 s, clamped to 1: at 0.09 s the motion is asked for the
            // halfway point.
            _elapsed += dt; var moved = _motion.TryMove(Mathf.Clamp01(_elapsed / 0.18f));
            var center = player.transform.position + Vector3.up;
            for (var i = 0; i < _targets.Length; i++)
            {
                var target = _targets[i]; if (!SwordTechniqueManager.Hostile(player, target)) continue;
                // Reach is 1.8 m plus the target's radius around a point 1 m above the feet.
                var to = target.GetCenterPoint() - center; var radius = 1.8f + target.GetRadius();
                // The dot uses an unnormalised offset, so it skips targets more than 0.5 m behind
                // the player along the thrust direction.
                if (to.sqrMagnitude > radius * radius || Vector3.Dot(to, _direction) < -0.5f) continue;
                _targets[i] = null; AirSlashHitWriter.Fill(_hit, player, _damage, _tier, target.GetCenterPoint(), _direction);
                _hit.m_statusEffectHash = SwordWaveRuntime.HitMarker; _hit.m_staggerMultiplier = _definition.StaggerMultiplier; _hit.m_pushForce = _definition.PushForce;
                WeaponTalents.Hit(target, _hit, false); target.Damage(_hit);
            }
            // The operation continues only while the motion moved and less than 0.18 s has passed.
            return moved && _elapsed < 0.18f;
        }
        public void Stop(MovementStopReason reason)
        {
            // Guarded so a second Stop does nothing; the target snapshot is cleared and the motion
            // released once.
            if (_stopped) return; _stopped = true; _motion.Release(); Array.Clear(_targets, 0, _targets.Length);
            // The follow-up wave is launched only for a Completed stop. A dash cut short, or a
            // player who died, teleported or staggered, gets no wave.
            var player = _session.Player; if (reason == MovementStopReason.Completed && player != null && !player.IsDead() && !player.IsTeleporting() && !player.IsStaggering()) _wave.Start(_definition, 16f);
        }
    }
}
