/*
 * Moves the player on behalf of one weapon art execution. Forms queue a velocity with Jump or a
 * teleport with Warp. The movement service calls Step each tick, and Step applies and clears each
 * queued request, so Pending turns false once it is consumed. Step returns false once stopped,
 * when the execution no longer passes Valid, or when a warp cannot be done. Stop is idempotent and
 * resyncs the altitude tracking when SuppressFall is on.
 */
using PRIRONOR.Foundation.Public.Movement;
using UnityEngine;

namespace PRIRONOR.Weapons.WeaponArts;

internal sealed class WeaponArtMovement : IMovementOperation {
    private readonly WeaponArtExecution _execution;
    private Vector3 _jump, _destination, _facing;
    private bool _hasJump, _hasWarp, _stopped;
    /// <summary>
    /// Set by forms such as DragonForm; read on every Step and in Stop.
    /// </summary>
    internal bool SuppressFall;
    internal bool Pending => _hasJump || _hasWarp;

    internal WeaponArtMovement(WeaponArtExecution execution) => _execution = execution;
    /// <summary>
    /// A second call before Step runs replaces the queued velocity.
    /// </summary>
    internal void Jump(Vector3 velocity) { _jump = velocity; _hasJump = true; }
    internal void Warp(Vector3 destination, Vector3 facing) {
        _destination = destination;
        _facing = facing;
        _hasWarp = true;
    }

    public bool Step(float deltaTime) {
        if (_stopped || !WeaponArtExecution.Valid(_execution.Player, _execution.Def)) return false;
        Player player = _execution.Player;
        if (_hasJump) {
            // Each flag is cleared before it is acted on, so a request is applied at most once.
            _hasJump = false;
            player.ForceJump(_jump, false);
        }
        if (_hasWarp) {
            // A refused warp is dropped rather than retried, which lets a form waiting on Pending
            // carry on.
            _hasWarp = false;
            Rigidbody? body = GameAccess.SwordFields.Body(player);
            if (body == null) return false;
            // The check runs from the player's centre to 1.1 above the destination, against
            // Obstacles and ignoring triggers. A blocked path rejects the warp.
            if (Physics.Linecast(player.GetCenterPoint(),
                    _destination + Vector3.up * 1.1f,
                    WeaponArtExecution.Obstacles, QueryTriggerInteraction.Ignore)) return false;
            // The rigidbody and the transform are both moved and velocity is zeroed, so the body
            // neither snaps back nor keeps its old momentum.
            body.position = _destination;
            body.linearVelocity = Vector3.zero;
            player.transform.position = _destination;
            player.transform.rotation = Quaternion.LookRotation(_facing);
            // The peak altitude is reset to the destination height, so a warp downward is not
            // tracked as a drop from the old height.
            GameAccess.SwordFields.MaximumAirAltitude(player) = _destination.y;
        }
        if (SuppressFall)
            GameAccess.SwordFields.MaximumAirAltitude(player) = player.transform.position.y;
        return true;
    }

    public void Stop(MovementStopReason reason) {
        // Repeat calls do nothing after the first.
        if (_stopped) return;
        _stopped = true;
        // Keep the final ground/airborne state synchronized, then resume normal vanilla fall tracking.
        if (SuppressFall && _execution.Player != null)
            GameAccess.SwordFields.MaximumAirAltitude(_execution.Player)
                = _execution.Player.transform.position.y;
    }
}
