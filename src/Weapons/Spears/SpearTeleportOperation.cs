/*
 * Moves the player to a spear's landing spot as a timed movement operation. Step is called with
 * frame time. It starts a network event on its first call and waits 0.16 s while returning true.
 * It then places body and transform at the destination and ends the event. Stop closes a begun
 * event that never moved, with no displacement, and tells the owner the operation is over.
 */
using PRIRONOR.Foundation.Public.Movement;
using PRIRONOR.Weapons.GameAccess;
using PRIRONOR.Weapons.Knives;
using UnityEngine;

namespace PRIRONOR.Weapons.Spears
{
    internal sealed class SpearTeleportOperation : IMovementOperation
    {
        private readonly SpearTeleportRuntime _owner;
        private readonly RavenStepNetwork _network;
        private readonly Vector3 _impact;
        private readonly Vector3 _origin;
        private readonly float _range;
        private readonly Rigidbody _body;
        private float _elapsed;
        private int _event;
        private bool _begun;
        private bool _moved;
        private bool _stopped;

        internal SpearTeleportOperation(SpearTeleportRuntime owner, RavenStepNetwork network, Vector3 impact, float range)
        {
            _owner = owner;
            _network = network;
            _impact = impact;
            _range = range;
            _origin = owner.Player.transform.position;
            _body = SwordFields.Body(owner.Player);
        }

        /// <summary>
        /// Returning false ends the operation, so any failed check, including having no valid
        /// destination, ends it without moving. The destination is looked up on every call, so it
        /// reflects the world at the moment of the move.
        /// </summary>
        public bool Step(float deltaTime)
        {
            if (_stopped || _moved || _body == null || _body.isKinematic || _network == null || !_network.Ready
                || !RavenStepRules.Finite(deltaTime) || deltaTime <= 0f || !_owner.TryDestination(_impact, _range, out Vector3 destination))
            {
                return false;
            }

            if (!_begun)
            {
                _begun = true;
                // _event ties the later End call to this Begin.
                _event = _network.Begin(_origin);
            }

            _elapsed += deltaTime;
            if (_elapsed < 0.16f)
            {
                return true;
            }

            Player player = _owner.Player;
            Quaternion rotation = player.transform.rotation;
            // Body and transform are both set and velocity is cleared, so the player arrives at
            // rest with the current facing.
            _body.position = destination;
            _body.rotation = rotation;
            _body.linearVelocity = Vector3.zero;
            player.transform.SetPositionAndRotation(destination, rotation);
            // The peak airborne height is reset to the landing height.
            SwordFields.MaximumAirAltitude(player) = destination.y;
            _moved = true;
            _network.End(_event, _origin, destination);
            return false;
        }

        public void Stop(MovementStopReason reason)
        {
            if (_stopped)
            {
                return;
            }

            _stopped = true;
            // Only an event that began but never moved still needs closing here, since the move
            // path already called End. Both positions passed are the current one.
            if (_begun && !_moved && _network != null)
            {
                _network.End(_event, _owner.Player.transform.position, _owner.Player.transform.position);
            }

            _owner.Stopped();
        }
    }
}
