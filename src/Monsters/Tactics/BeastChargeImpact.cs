/*
 * Applies a charge knockback when a charging beast reaches a character. On the charger's side,
 * Send calls Receive directly if the victim's view is owned locally; otherwise it sends an RPC to
 * the owner. Receive then checks everything again on the owner: a living, untamed, supported
 * charger owned by the sender and hostile to the body; a charge generation aged 0.8 to 2.65 s; a
 * unit horizontal direction; an intersecting path; and no wall in between. A 32-entry ring of
 * source and generation pairs stops one charge from landing twice. Non-players are force-jumped at
 * once, and the local player gets a movement operation whose Step reapplies the impulse.
 */
using Jotunn.Managers;
using PRIRONOR.Foundation.Kernel;
using PRIRONOR.Foundation.Public.Movement;
using UnityEngine;

namespace PRIRONOR.Monsters.Tactics
{
    public sealed class BeastChargeImpact : MonoBehaviour, IMovementOperation
    {
        private const string Rpc = "MT_Monsters_BeastChargeImpact_v1";
        private ZNetView _view;
        private Character _body;
        /// <summary>
        /// Ring buffer paired by index with _generations; _cursor advances modulo 32, so the oldest
        /// entry is overwritten first.
        /// </summary>
        private readonly ZDOID[] _sources = new ZDOID[32];
        private readonly long[] _generations = new long[32];
        private Vector3 _impulse;
        private IMovementToken _token;
        private int _cursor;
        private static readonly int Walls =
            LayerMask.GetMask("Default", "static_solid", "piece", "terrain", "vehicle");

        internal static void Attach(Character body)
        {
            if (body != null && body.GetComponent<BeastChargeImpact>() == null)
                body.gameObject.AddComponent<BeastChargeImpact>();
        }

        private void Awake()
        {
            _body = GetComponent<Character>();
            _view = GetComponent<ZNetView>();
            if (_view != null && _view.IsValid())
                _view.Register<ZDOID, long, Vector3>(Rpc, Receive);
        }

        internal static void Send(Character source, Character victim, long generation,
            Vector3 direction)
        {
            var target = victim.GetComponent<BeastChargeImpact>();
            if (target == null || target._view == null || !target._view.IsValid()) return;
            // The local path passes the source's owner as sender, so the ownership check in
            // Receive holds exactly as it does for a networked call.
            if (target._view.IsOwner()) target.Receive(source.GetOwner(), source.GetZDOID(), generation, direction);
            else target._view.InvokeRPC(Rpc, source.GetZDOID(), generation, direction);
        }

        private void Receive(long sender, ZDOID sourceId, long generation, Vector3 direction)
        {
            if (_view == null || !_view.IsValid() || !_view.IsOwner() || _body == null
                || _body.IsDead() || _body.InDodge()) return;
            GameObject instance = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(sourceId) : null;
            var actor = instance != null ? instance.GetComponent<Character>() : null;
            var actorView = actor != null ? actor.GetComponent<ZNetView>() : null;
            if (actorView == null || !actorView.IsValid() || actorView.GetZDO().GetOwner() != sender
                || actor.IsDead() || actor.IsTamed()
                || !BeastChargeRules.Supports(Utils.GetPrefabName(instance))
                || !BaseAI.IsEnemy(actor, _body)) return;
            // The generation is a ZNet time in ticks, so dividing by 1e7 gives seconds. 2.65
            // equals Warning 0.8 plus Duration 1.35 plus 0.5.
            double age = (BeastChargeMotor.Clock - generation) / 1e7;
            if (generation <= 0 || age < 0.8f || age > 2.65f) return;
            // Example: radii 1.0 and 0.5 give a reach of 3.5, so centres more than 3.5 m apart are
            // rejected.
            float reach = actor.GetRadius() + _body.GetRadius() + 2;
            if ((actor.transform.position - _body.transform.position).sqrMagnitude > reach * reach) return;
            // A stored generation at or after this one from the same source means this charge, or
            // a later one, has already landed.
            for (int i = 0; i < _sources.Length; i++)
                if (_sources[i] == sourceId && _generations[i] >= generation) return;
            // Squared length must lie between 0.9 and 1.1 with almost no vertical part, so the
            // projections below and the impulse keep their scale.
            if (!Finite(direction.x) || !Finite(direction.y) || !Finite(direction.z)
                || Mathf.Abs(direction.y) > 0.01f || direction.sqrMagnitude < 0.9f
                || direction.sqrMagnitude > 1.1f) return;
            Vector3 delta = _body.transform.position - actor.transform.position;
            float height = delta.y;
            delta.y = 0;
            // along is the distance ahead of the charger; sideSquared is the squared perpendicular
            // offset, by Pythagoras on the flat delta. Both feed Intersects with a 2 m segment.
            float along = Vector3.Dot(delta, direction);
            float sideSquared = Mathf.Max(0, delta.sqrMagnitude - along * along);
            if (!BeastChargeRules.Intersects(along, sideSquared, height, 2, reach)
                || Physics.Linecast(actor.GetCenterPoint(), _body.GetCenterPoint(), Walls,
                    QueryTriggerInteraction.Ignore)) return;
            // The charge is recorded before the block test, so a blocked charge also counts as
            // landed and cannot land later.
            _sources[_cursor] = sourceId;
            _generations[_cursor] = generation;
            _cursor = (_cursor + 1) % _sources.Length;
            // A block counts only when the body faces the charge, meaning the dot of its forward
            // with the reversed direction exceeds 0.3.
            if (_body.IsBlocking() && Vector3.Dot(_body.transform.forward, -direction) > 0.3f) return;
            _impulse = direction * 15 + Vector3.up * 6.5f;
            if (_body is Player)
            {
                // A player is pushed only on that player's own client through the movement
                // service. With no service, there is no knockback.
                if (_body != Player.m_localPlayer || MTFoundationPlugin.TryGetMovement(out IMovementService movement) == false) return;
                movement.TryStart(new MovementRequest(this, 30), out _token);
            }
            else _body.ForceJump(_impulse, true);
        }

        public bool Step(float deltaTime)
        {
            if (_body == Player.m_localPlayer && _view != null && _view.IsValid() && _view.IsOwner()
                && !_body.IsDead() && !_body.InDodge()) _body.ForceJump(_impulse, true);
            // Step returns false after at most one ForceJump.
            return false;
        }

        public void Stop(MovementStopReason reason)
        {
            _token = null;
        }

        private static bool Finite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        private void OnDisable()
        {
            // Disposing the token on disable or destroy releases the movement request, whereas
            // Stop only drops the reference.
            if (_token != null) _token.Dispose();
            _token = null;
        }

        private void OnDestroy()
        {
            OnDisable();
        }
    }
}
