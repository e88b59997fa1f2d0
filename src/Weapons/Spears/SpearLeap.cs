/*
 * Drives a one-shot spear leap as a movement operation and supplies its timing rules. The first
 * Step launches the player with a fixed velocity, later steps count air time until landing or a
 * time cap, and Stop reports once to a completion callback. SpearLeapRules supplies those limits
 * along with pose and dive weights taken from age and vertical speed.
 */
using System;
using PRIRONOR.Foundation.Public.Movement;
using PRIRONOR.Weapons.GameAccess;
using PRIRONOR.Weapons.Knives;
using PRIRONOR.Weapons.Presentation;
using UnityEngine;

namespace PRIRONOR.Weapons.Spears
{
    sealed class SpearLeapOperation : IMovementOperation
    {
        readonly Player _player;
        readonly ItemDrop.ItemData _weapon;
        readonly Vector3 _velocity;
        readonly bool _suppressFall;
        readonly bool _dragonPose;
        readonly Action<SpearLeapOperation, MovementStopReason> _finished;
        bool _started;
        bool _stopped;
        float _elapsed;
        internal IMovementToken Token { get; set; }
        internal bool Landed { get; private set; }
        /// <summary>
        /// Checked on every step, so losing ownership, dying, swimming, staggering or switching
        /// away from the captured spear weapon ends the leap.
        /// </summary>
        internal bool Valid => _player != null && _player == Player.m_localPlayer && _player.IsOwner() && !_player.IsDead() && !_player.IsTeleporting() && !_player.IsStaggering() && !_player.IsSwimming() && _weapon != null && _player.GetCurrentWeapon() == _weapon && _weapon.m_shared?.m_skillType == Skills.SkillType.Spears;
        internal SpearLeapOperation(Player player, ItemDrop.ItemData weapon, Vector3 velocity, bool suppressFall, bool dragonPose, Action<SpearLeapOperation, MovementStopReason> finished) { _player = player; _weapon = weapon; _velocity = velocity; _suppressFall = suppressFall; _dragonPose = dragonPose; _finished = finished; }
        public bool Step(float deltaTime)
        {
            // Returning false ends the operation; non-finite or non-positive frame times are
            // refused rather than added to the elapsed time.
            if (_stopped || !Valid || deltaTime <= 0f || float.IsNaN(deltaTime) || float.IsInfinity(deltaTime)) return false;
            if (!_started)
            {
                _started = true;
                _player.ForceJump(_velocity, false);
                if (_dragonPose) { _player.GetZAnim()?.SetTrigger("jump"); SpearDragonPoseNetwork.Send(_player, true); }
            }
            _elapsed += deltaTime;
            // Pinning the recorded maximum air altitude to the current height on every frame keeps
            // it from holding the leap's peak.
            if (_suppressFall) SwordFields.MaximumAirAltitude.Invoke(_player) = _player.transform.position.y;
            // The minimum air time keeps the takeoff frames, where the player may still read as
            // grounded, from counting as a landing.
            Landed = _elapsed >= SpearLeapRules.MinimumAirSeconds && _player.IsOnGround();
            return !Landed && _elapsed < SpearLeapRules.MaximumSeconds;
        }
        public void Stop(MovementStopReason reason)
        {
            // The guard makes Stop idempotent, so the callback fires at most once.
            if (_stopped) return;
            _stopped = true;
            if (_suppressFall && _started && _player != null)
            {
                SwordFields.MaximumAirAltitude.Invoke(_player) = _player.transform.position.y;
                if (_dragonPose) SpearDragonPoseNetwork.Send(_player, false);
            }
            _finished?.Invoke(this, reason);
        }
    }
    static class SpearLeapRules
    {
        internal const float MinimumAirSeconds = .25f;
        internal const float MaximumSeconds = 1.6f;
        internal static float PoseWeight(float age)
        {
            if (float.IsNaN(age) || float.IsInfinity(age) || age < 0f || age >= MaximumSeconds) return 0f;
            // Fades in over 0.12 s and out over the last 0.16 s: age 0.06 gives 0.5, and age 1.52
            // gives 0.08 / 0.16 = 0.5.
            return Math.Min(1f, age / .12f) * Math.Min(1f, (MaximumSeconds - age) / .16f);
        }
        internal static float Dive(float verticalSpeed)
        {
            if (float.IsNaN(verticalSpeed) || float.IsInfinity(verticalSpeed)) return 0f;
            // A fall of 3 units per second gives 0.5, 6 or faster gives 1, and rising gives 0.
            return Math.Max(0f, Math.Min(1f, -verticalSpeed / 6f));
        }
    }
}
