/*
 * Casts a wind dash for a player. TryExecute checks that the player can act, works out a direction
 * from the look direction or facing, and first offers a flight boost. Otherwise it builds a
 * forward impulse with an upward component and queues a one-shot movement operation at a fixed
 * priority. The operation checks the player again when it runs, applies the impulse as a forced
 * jump, spawns visuals and records a useful cast. It returns false after that first step so the
 * movement system finishes it.
 */
using PRIRONOR.Foundation.Public.Movement;
using PRIRONOR.Magic.Definitions;
using UnityEngine;

namespace PRIRONOR.Magic.Execution
{
    internal static class WindImpulseExecutor
    {
        /// <summary>
        /// Priority passed with each request to the movement system.
        /// </summary>
        private const int MovementPriority = 20;

        private const float ForwardImpulse = 26f;
        private const float GroundLift = 4f;
        private const float MinimumGroundLift = 6f;

        private sealed class WindImpulseMovementOperation : IMovementOperation
        {
            private Player _player;
            private readonly MagicSpellDefinition _spell;
            private readonly Vector3 _impulse;
            private bool _applied;

            internal WindImpulseMovementOperation(Player player, MagicSpellDefinition spell, Vector3 impulse)
            {
                _player = player;
                _spell = spell;
                _impulse = impulse;
            }

            public bool Step(float deltaTime)
            {
                // Any later step ends at once, so the impulse is applied at most once per request.
                if (_applied)
                    return false;

                _applied = true;
                var currentPlayer = _player;

                // Checked again because the player may have died, become staggered or been
                // paralysed between queuing and running.
                if (!CanExecute(currentPlayer))
                    return false;

                currentPlayer.ForceJump(_impulse);
                SpawnVisual(currentPlayer);
                PRIRONOR.Magic.Progression.MagicProgressionRuntime.RecordUsefulCast(currentPlayer, _spell);

                return false;
            }

            public void Stop(MovementStopReason reason)
            {
                // Dropping the reference lets a stopped, unrun operation fail CanExecute if it is
                // ever stepped.
                _player = null;
            }
        }

        internal static bool TryExecute(Player player, MagicSpellDefinition spell)
        {
            if (!CanExecute(player))
                return false;

            if (spell == null)
                return false;

            if (!Foundation.Kernel.MTFoundationPlugin.TryGetMovement(out var movement) || movement == null)
                return false;

            Vector3 direction = player.GetLookDir();
            // A near-zero look vector falls back to transform forward. If both are near zero, the
            // cast fails.
            if (direction.sqrMagnitude < 0.001f)
                direction = player.transform.forward;

            if (direction.sqrMagnitude < 0.001f)
                return false;

            direction.Normalize();
            // A flight boost, when accepted, counts as the cast and skips the movement queue.
            if (WorldParity.WorldParityMovement.TryBoostFlight(player, direction * ForwardImpulse))
            {
                SpawnVisual(player);
                PRIRONOR.Magic.Progression.MagicProgressionRuntime.RecordUsefulCast(player, spell);
                return true;
            }

            Vector3 impulse = direction * ForwardImpulse;
            impulse.y += GroundLift;

            // On the ground and not aiming clearly upward, lift is at least 6. Looking level gives
            // (26,4,0), raised to (26,6,0). Looking down at y -0.5 gives -13+4 = -9, raised to 6.
            if (player.IsOnGround() && direction.y < 0.15f)
                impulse.y = Mathf.Max(impulse.y, MinimumGroundLift);

            var operation = new WindImpulseMovementOperation(player, spell, impulse);
            var request = new MovementRequest(
                operation,
                MovementPriority);

            if (!movement.TryStart(request, out var token) || token == null)
                return false;

            // Success means the request was queued. The impulse and the useful-cast record happen
            // later in Step.
            return true;
        }

        private static bool CanExecute(Player player)
        {
            if (player == null || player.IsDead())
                return false;

            SEMan statusManager = player.GetSEMan();

            // Paralysis is detected by the stable hash of its effect name, and the result goes to
            // the shared start rules.
            bool hasParalisisEffect =
                statusManager != null &&
                statusManager.HaveStatusEffect(
                    "MT_Paralisis".GetStableHashCode());

            return WindImpulseRules.CanStart(
                player.IsAttached(),
                player.IsSwimming(),
                player.IsEncumbered(),
                player.IsStaggering(),
                player.InDodge(),
                hasParalisisEffect);
        }

        private static void SpawnVisual(Player player)
        {
            Execution.Vfx.WindImpulseVisual.Spawn(
                player,
                player.GetLookDir(),
                leaves: true);
        }

    }
}
