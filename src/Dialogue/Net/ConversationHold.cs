/*
 * Makes an NPC stop and face a point for a few seconds while it is in conversation. Send
 * broadcasts a routed RPC, or calls Receive directly when there is no routed RPC instance. On
 * receipt, only the peer owning the NPC adds or refreshes this component and sets its look point
 * and end time. While the hold lasts, an NPC with a MonsterAI is driven through the foundation
 * intent service, which runs this same object as its state; a body without a MonsterAI is held
 * from Update instead.
 */
using PRIRONOR.Foundation.Kernel;
using PRIRONOR.Foundation.Public.Npc;
using UnityEngine;

namespace PRIRONOR.Dialogue.Net
{
    /// <summary>Conversation pose, declared for the dialogue partner as an intent of
    /// priority 100. It only holds while the NPC has no target and is not attacking.</summary>
    internal sealed class ConversationHold : MonoBehaviour, INpcIntentProvider, INpcState
    {
        private const string Name = "MT_DialogueHold";

        private Character _body;
        private MonsterAI _ai;
        private ZNetView _view;
        private System.IDisposable _lease;
        private Vector3 _lookAt;
        private float _until;

        internal static void Register()
        {
            // If ZRoutedRpc does not exist yet, nothing is registered and remote requests are not
            // received.
            ZRoutedRpc.instance?.Register<ZDOID, Vector3, float>(Name, (long _, ZDOID npc, Vector3 at, float seconds) => Receive(_, npc, at, seconds));
        }

        /// <summary>Asks the owner to hold <paramref name="npc"/>; zero clears it.</summary>
        internal static void Send(Character npc, Vector3 at, float seconds)
        {
            ZNetView view = npc != null ? npc.GetComponent<ZNetView>() : null;
            if (view == null || !view.IsValid())
            {
                return;
            }
            ZDOID id = view.GetZDO().m_uid;
            if (ZRoutedRpc.instance != null)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, Name, id, at, seconds);
            }
            else
            {
                // With no routed RPC the request is applied locally, with sender 0.
                Receive(0L, id, at, seconds);
            }
        }

        private static void Receive(long sender, ZDOID npc, Vector3 at, float seconds)
        {
            GameObject go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(npc) : null;
            ZNetView view = go != null ? go.GetComponent<ZNetView>() : null;
            // Only the peer that owns the NPC acts on the request; every other peer drops it.
            if (view == null || !view.IsValid() || !view.IsOwner())
            {
                return;
            }
            ConversationHold hold = go.GetComponent<ConversationHold>();
            if (hold == null)
            {
                // A clear request for an NPC that has no component adds nothing.
                if (seconds <= 0f)
                {
                    return;
                }
                hold = go.AddComponent<ConversationHold>();
            }
            hold._lookAt = at;
            // The hold is capped at 5 seconds, so asking for 12 holds until Time.time + 5. Zero or
            // a negative value sets _until to 0, which ends the hold at once while the component
            // stays attached.
            hold._until = seconds > 0f ? Time.time + Mathf.Min(seconds, 5f) : 0f;
        }

        private void Awake()
        {
            _body = GetComponent<Character>();
            _ai = GetComponent<MonsterAI>();
            _view = GetComponent<ZNetView>();
        }

        private void OnEnable()
        {
            // The lease is kept so OnDisable can unregister it. With no MonsterAI or no intent
            // service, nothing is registered.
            if (_ai != null && MTFoundationPlugin.TryGetNpcIntents(out INpcIntentService intents))
            {
                _lease = intents.Register(_ai, this);
            }
        }

        private void OnDisable()
        {
            _lease?.Dispose();
            _lease = null;
        }

        private bool Holding
        {
            get
            {
                // Ownership is part of the condition, so the hold stops on this peer if the NPC
                // changes owner.
                return Time.time < _until && _body != null && !_body.IsDead()
                    && _view != null && _view.IsValid() && _view.IsOwner();
            }
        }

        // Without a MonsterAI no intent decider drives this body, so hold the pose
        // directly.
        private void Update()
        {
            if (_ai == null && Holding)
            {
                _body.GetBaseAI()?.StopMoving();
                Turn();
            }
        }

        private void Turn()
        {
            _body.SetMoveDir(Vector3.zero);
            Vector3 offset = _lookAt - transform.position;
            offset.y = 0f;
            // Turning is skipped when the point is within 0.1 m horizontally (a squared length of
            // 0.01), where the direction would be unreliable.
            if (offset.sqrMagnitude > 0.01f)
            {
                _body.SetLookDir(offset.normalized, 0f);
            }
        }

        public NpcIntentKind Kind => NpcIntentKind.Alert;
        public int Priority => 100;

        public bool CanExecute(NpcContext context)
        {
            // The hold yields to combat: any target or an attack in progress lets other intents
            // take over.
            return Holding && _ai.GetTargetCreature() == null && !_body.InAttack();
        }

        /// <summary>
        /// The component serves as its own state, so the intent and the state share one _lookAt and
        /// one _until.
        /// </summary>
        public INpcState CreateState(NpcContext context) => this;
        public void Enter(NpcContext context) { }

        /// <summary>
        /// Each tick while selected, this stops the AI's movement and reapplies the facing
        /// direction.
        /// </summary>
        public bool Update(NpcContext context, float dt)
        {
            _ai.StopMoving();
            Turn();
            return false;
        }

        public void Exit(NpcContext context) { }
    }
}
