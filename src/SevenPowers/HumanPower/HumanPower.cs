/*
 * Runs a rank-numbered human NPC that players first challenge to an honor duel; once it is beaten,
 * they can order it to follow them or guard a spot, and they can trade with it. HumanPowerMaster
 * keeps the order, leader, duel and defeat flags in the networked ZDO under keys built from Rank,
 * and only the owning client changes them. Other clients send a request RPC, and the owner
 * broadcasts a state RPC that each client uses to set faction and boss bar.
 * HumanPowerIntentBinding registers three intents with the NPC intent service, and these read that
 * order every tick. HumanPowerLook sets hair, beard and colors on the owner's copy.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using PRIRONOR.Foundation.Public.Npc;
using PRIRONOR.SevenPowers.Kalman;
using PRIRONOR.SevenPowers.Kernel;
using PRIRONOR.SevenPowers.Orsted;
using PRIRONOR.SevenPowers.Ranking;
using UnityEngine;

namespace PRIRONOR.SevenPowers.HumanPower
{
    /// <summary>
    /// Sits on the same object as a HumanPowerMaster and ties its AI to the intent service while
    /// the component is enabled and the character lives. Each registration is an IDisposable handle
    /// whose Dispose takes the intent back out.
    /// </summary>
    internal class HumanPowerIntentBinding : MonoBehaviour
    {
        private HumanPowerMaster _master;
        /// <summary>
        /// Registration handles. They stay null whenever nothing is registered, so Release can run
        /// any number of times.
        /// </summary>
        private IDisposable _combat, _follow, _return;
        void Awake() { _master = GetComponent<HumanPowerMaster>(); }
        void OnEnable()
        {
            // The master is looked up again in case Awake found none. Without a master, an AI or
            // the intent service, nothing is registered and the handles stay null.
            if (_master == null) _master = GetComponent<HumanPowerMaster>();
            PRIRONOR.Foundation.Public.Npc.INpcIntentService intents;
            if (_master == null || _master.Ai == null || !PRIRONOR.Foundation.Kernel.MTFoundationPlugin.TryGetNpcIntents(out intents)) return;
            // All three providers share one master: Combat has priority 100, while ReturnToLeader
            // and Follow both have 60. The service decides which one runs.
            _return = intents.Register(_master.Ai, new ReturnToLeader(_master));
            _combat = intents.Register(_master.Ai, new Combat(_master));
            _follow = intents.Register(_master.Ai, new Follow(_master));
            // Death releases the intents at once. Release also removes this handler, so a later
            // OnEnable adds only one subscription.
            if (_master.Character != null) _master.Character.m_onDeath += Release;
        }
        void OnDisable() { Release(); }
        void OnDestroy() { Release(); }
        /// <summary>
        /// Shared by death, disable and destroy. Each handle is disposed and then cleared, so a
        /// repeated call does nothing more.
        /// </summary>
        void Release()
        {
            if (_master != null && _master.Character != null) _master.Character.m_onDeath -= Release;
            if (_return != null) _return.Dispose(); _return = null;
            if (_combat != null) _combat.Dispose(); _combat = null;
            if (_follow != null) _follow.Dispose(); _follow = null;
        }
        /// <summary>
        /// Bound once at type initialization through Harmony's AccessTools to the BaseAI methods
        /// named Follow and MoveTo, with a virtual call. The intents can then call them on any
        /// BaseAI without a reflection lookup each tick.
        /// </summary>
        private static readonly Action<BaseAI, GameObject, float> FollowTarget =
            AccessTools.MethodDelegate<Action<BaseAI, GameObject, float>>(AccessTools.Method(typeof(BaseAI), "Follow"), null, true);
        private static readonly Func<BaseAI, float, Vector3, float, bool, bool> MoveTo =
            AccessTools.MethodDelegate<Func<BaseAI, float, Vector3, float, bool, bool>>(AccessTools.Method(typeof(BaseAI), "MoveTo"), null, true);
        /// <summary>
        /// Pulls a following power back toward its leader once the gap passes 30 m, and keeps
        /// clearing combat targets on the way.
        /// </summary>
        private sealed class ReturnToLeader : INpcIntentProvider, INpcControlledState
        {
            private readonly HumanPowerMaster _master;
            private Player _leader;
            private float _resolve;
            internal ReturnToLeader(HumanPowerMaster master)
            { _master = master; }
            public NpcIntentKind Kind { get { return NpcIntentKind.ForcedReturn; } }
            public int Priority { get { return 60; } }
            public bool CanExecute(NpcContext context)
            {
                if (_master.Order != HumanPowerOrder.Follow) return false;
                // The leader lookup scans every player, so its result is cached for half a second.
                // Leader() may also re-adopt the party as a side effect.
                if (Time.time >= _resolve) { _resolve = Time.time + 0.5f; _leader = _master.Leader(); }
                // 900 is 30 squared. A leader 31 m away gives 961 and triggers the return; one
                // exactly 30 m away does not.
                return _leader != null && (_leader.transform.position - _master.transform.position).sqrMagnitude > 900f;
            }
            public PRIRONOR.Foundation.Public.Npc.INpcState CreateState(NpcContext context) { return this; }
            /// <summary>
            /// The target is cleared on entry and again on every tick, so base AI does not turn
            /// back toward an enemy during the return.
            /// </summary>
            public void Enter(NpcContext context) { OrstedAiFields.ClearTarget(context.Ai); }
            public bool Update(NpcContext context, float dt) { return NpcControlRules.AllowsVanilla(Drive(context, dt)); }
            /// <summary>
            /// Always claims control. If _leader is null, nothing moves, but the mode is still
            /// Owned.
            /// </summary>
            public NpcControlMode Drive(NpcContext context, float dt)
            {
                OrstedAiFields.ClearTarget(context.Ai);
                if (_leader != null) FollowTarget(context.Ai, _leader.gameObject, dt);
                return NpcControlMode.Owned;
            }
            public void Exit(NpcContext context) { }
        }
        /// <summary>
        /// Runs during a duel even without a target, or whenever the AI holds a living target.
        /// NpcMeleeMotor evasion and pursuit are layered over the vanilla attack.
        /// </summary>
        private sealed class Combat : INpcIntentProvider, INpcControlledState
        {
            private readonly HumanPowerMaster _master;
            private readonly NpcMeleeMotor _motor = new NpcMeleeMotor();
            internal Combat(HumanPowerMaster master) { _master = master; }
            public NpcIntentKind Kind { get { return NpcIntentKind.Combat; } }
            public int Priority { get { return 100; } }
            public bool CanExecute(NpcContext context)
            {
                return _master.Character != null && !_master.Character.IsDead() && (_master.Order == HumanPowerOrder.Duel || context.Ai.GetTargetCreature() != null && !context.Ai.GetTargetCreature().IsDead());
            }
            public PRIRONOR.Foundation.Public.Npc.INpcState CreateState(NpcContext context) { return this; }
            public void Enter(NpcContext context)
            {
                // Duel lives only in memory while the order lives in the ZDO. A Duel order with no
                // HonorDuel object is therefore stale and falls back to Guard.
                if (_master.Order == HumanPowerOrder.Duel && _master.Duel == null) _master.SetOrder(HumanPowerOrder.Guard);
                _master.ApplyFaction();
                // Drops any follow target so base AI does not chase the leader mid-fight.
                context.Ai.SetFollowTarget(null);
            }
            public bool Update(NpcContext context, float dt) { return NpcControlRules.AllowsVanilla(Drive(context, dt)); }
            public NpcControlMode Drive(NpcContext context, float dt)
            {
                Character target = context.Ai.GetTargetCreature();
                // OnCombatTick runs only on the owner and before the null checks, so it can also
                // receive a null target.
                if (_master != null && _master.HasAuthority) _master.OnCombatTick(target, dt);
                if (_master == null || _master.Character == null || target == null) return NpcControlMode.Vanilla;
                Humanoid humanoid = _master.Character as Humanoid;
                ItemDrop.ItemData weapon = humanoid != null ? humanoid.GetCurrentWeapon() : null;
                // Attack reach never drops below 1.8 m. A weapon with 1.2 m AI range gives 1.8,
                // one with 2.5 keeps 2.5, and no weapon or shared data gives 2.2.
                float range = weapon != null && weapon.m_shared != null ? Mathf.Max(1.8f, weapon.m_shared.m_aiAttackRange) : 2.2f;
                NpcMeleeTuning tuning = HumanPowerTuningRules.TuningForRank(_master.Rank, range);
                // Evasion is tried first and takes the tick when TickEvasion reports true. Pursuit
                // is tried only after that; otherwise Vanilla leaves the attack itself to base AI.
                if (_motor.TickEvasion(context.Ai, _master.Character, target, dt, ref tuning)) return NpcControlMode.Owned;
                if (_motor.TickPursuit(_master.Character, target, ref tuning)) return NpcControlMode.Owned;
                return NpcControlMode.Vanilla;
            }
            /// <summary>
            /// The motor is reset with the character, or with null when the master is gone, before
            /// the next entry.
            /// </summary>
            public void Exit(NpcContext context) { _motor.Reset(_master != null ? _master.Character : null); }
        }
        /// <summary>
        /// Default behaviour outside duels: follow the leader when ordered to and the leader is
        /// found; otherwise walk back to and hold the guard point.
        /// </summary>
        private sealed class Follow : INpcIntentProvider, INpcControlledState
        {
            private readonly HumanPowerMaster _master;
            private float _refresh;
            private Player _leader;
            internal Follow(HumanPowerMaster master) { _master = master; }
            public NpcIntentKind Kind { get { return NpcIntentKind.FollowOrPatrol; } }
            public int Priority { get { return 60; } }
            public bool CanExecute(NpcContext context) { return _master.Character != null && !_master.Character.IsDead() && _master.Order != HumanPowerOrder.Duel; }
            public PRIRONOR.Foundation.Public.Npc.INpcState CreateState(NpcContext context) { return this; }
            /// <summary>
            /// Apply runs immediately on entry instead of waiting out a refresh deadline left from
            /// an earlier stay.
            /// </summary>
            public void Enter(NpcContext context) { _refresh = 0f; Apply(context); }
            public bool Update(NpcContext context, float dt) { return NpcControlRules.AllowsVanilla(Drive(context, dt)); }
            public NpcControlMode Drive(NpcContext context, float dt)
            {
                if (Time.time >= _refresh) Apply(context);
                // A Follow order whose leader is not in the player list falls through to anchoring
                // at the guard point.
                context.IsFollowing = _master.Order == HumanPowerOrder.Follow && _leader != null;
                context.Leader = _leader;
                context.IsAnchored = !context.IsFollowing;
                context.AnchorPosition = _master.GuardPoint;
                // The anchor radius is 30 m, the same figure ReturnToLeader uses as its trigger
                // distance.
                context.AnchorRadius = 30f;
                // The guard point counts as reached within 1 m, since the squared distance is
                // compared with 1. Beyond that, MoveTo heads there with a goal distance of 1;
                // otherwise the AI stops.
                if (context.IsFollowing) FollowTarget(context.Ai, _leader.gameObject, dt);
                else if ((_master.transform.position - _master.GuardPoint).sqrMagnitude > 1f) MoveTo(context.Ai, dt, _master.GuardPoint, 1f, true);
                else context.Ai.StopMoving();
                return NpcControlMode.Owned;
            }
            /// <summary>
            /// Clears both flags so the next state does not inherit following or anchoring.
            /// </summary>
            public void Exit(NpcContext context) { context.IsFollowing = false; context.IsAnchored = false; }
            /// <summary>
            /// Refreshes faction, leader and follow target every half second. The follow target is
            /// only set when it actually changed.
            /// </summary>
            private void Apply(NpcContext context)
            {
                _refresh = Time.time + 0.5f;
                _master.ApplyFaction();
                _leader = _master.Order == HumanPowerOrder.Follow ? _master.Leader() : null;
                GameObject target = _leader != null ? _leader.gameObject : null;
                if (context.Ai.GetFollowTarget() != target) context.Ai.SetFollowTarget(target);
            }
        }
    }

    /// <summary>
    /// Fixed appearance for a human power. The serialized values are defaults that Configure
    /// overwrites per prefab.
    /// </summary>
    internal sealed class HumanPowerLook : MonoBehaviour
    {
        [SerializeField] internal string Hair = "Hair10";
        [SerializeField] internal string Beard = "BeardNone";
        [SerializeField] internal Vector3 HairColor = new Vector3(0.2f, 0.12f, 0.07f);
        [SerializeField] internal Vector3 SkinColor = Vector3.one;
        private const string RandomLookKey = "mt_apariencia";
        /// <summary>
        /// Reuses an existing component or adds one, so a second call leaves a single component
        /// holding the latest values.
        /// </summary>
        internal static void Configure(GameObject prefab, string hair, string beard, Vector3 hairColor, Vector3 skinColor)
        {
            HumanPowerLook look = prefab.GetComponent<HumanPowerLook>() ?? prefab.AddComponent<HumanPowerLook>();
            look.Hair = hair; look.Beard = beard; look.HairColor = hairColor; look.SkinColor = skinColor;
        }
        /// <summary>
        /// Called from both Awake and Start. The validity and owner checks in Apply may fail during
        /// Awake, and Start gives a second chance; running twice just reapplies the same values.
        /// </summary>
        void Awake() { Apply(); }
        void Start() { Apply(); }
        void Apply()
        {
            ZNetView view = GetComponent<ZNetView>(); VisEquipment visual = GetComponent<VisEquipment>();
            // Only the owner writes, because the flag goes into the shared ZDO and the looks go
            // through VisEquipment.
            if (view == null || !view.IsValid() || !view.IsOwner() || visual == null) return;
            ZDO data = view.GetZDO(); if (data == null) return;
            // The flag under RandomLookKey is set true before the visuals are applied; nothing
            // else in this file reads it.
            data.Set(RandomLookKey, true);
            // Model 0, then hair and beard passed as stable hashes of their item names, then the
            // two colors.
            visual.SetModel(0); visual.SetHairItem(Hair.GetStableHashCode()); visual.SetBeardItem(Beard.GetStableHashCode());
            visual.SetHairColor(HairColor); visual.SetSkinColor(SkinColor);
        }
    }

    /// <summary>
    /// Base for each rank of power: subclasses supply Rank and text keys, and this class holds all
    /// networked state and the request and answer flow. Properties read the ZDO on every access and
    /// fall back to 0 or false when the view is not valid.
    /// </summary>
    internal abstract class HumanPowerMaster : MonoBehaviour, Interactable, Hoverable, IPowerDuelist, PRIRONOR.SevenPowers.Public.IPowerSeat
    {
        public Character Character { get; private set; }
        public MonsterAI Ai { get; private set; }
        internal ZNetView View { get; private set; }
        public ZDO Data { get { return View != null && View.IsValid() ? View.GetZDO() : null; } }
        public bool HasAuthority { get { return View != null && View.IsValid() && View.IsOwner(); } }
        /// <summary>
        /// Stored as an int and clamped to 0..2. A missing view reads as 0, and a stored 7 reads as
        /// 2.
        /// </summary>
        internal HumanPowerOrder Order { get { return (HumanPowerOrder)Mathf.Clamp(Data != null ? Data.GetInt(OrderKey) : 0, 0, 2); } }
        public HonorDuel Duel { get; set; }
        public bool InDuel { get { return Order == HumanPowerOrder.Duel; } }
        public long DuelPlayerId { get { return Data != null ? Data.GetLong(DuelPlayerKey) : 0L; } }
        public bool DuelLethal { get { return Data != null && Data.GetBool(DuelLethalKey); } }
        /// <summary>
        /// Also counts as defeated when PowerRanking reports the rank as claimed, even if the local
        /// flag is unset.
        /// </summary>
        internal bool Defeated { get { return (Data != null && Data.GetBool(DefeatedKey)) || PowerRanking.ClaimedByPlayer(Rank); } }
        internal Vector3 GuardPoint { get; private set; }
        internal long LeaderId { get { return Data != null ? Data.GetLong(LeaderPlayerKey) : 0L; } }
        public abstract int Rank { get; }
        public abstract string NameKey { get; }
        public abstract string ChronicleKey { get; }
        /// <summary>
        /// Keys and RPC names embed Rank: rank 3 uses mt_power_3_orden and MT_SevenPowers_Order_3.
        /// CountFollowingPowers reads the same key format directly, so overriding these changes
        /// what it counts.
        /// </summary>
        public virtual string OrderKey { get { return "mt_power_" + Rank + "_orden"; } }
        public virtual string LeaderPlayerKey { get { return "mt_power_" + Rank + "_leader_player_id"; } }
        public virtual string DefeatedKey { get { return "mt_power_" + Rank + "_vencido"; } }
        public virtual string DuelPlayerKey { get { return "mt_power_" + Rank + "_duel_player_id"; } }
        public virtual string DuelLethalKey { get { return "mt_power_" + Rank + "_duel_lethal"; } }
        public virtual string RequestRpc { get { return "MT_SevenPowers_Order_" + Rank; } }
        public virtual string StateRpc { get { return "MT_SevenPowers_Faction_" + Rank; } }
        protected virtual Color AuraTint { get { return Color.white; } }
        protected virtual float AuraIntensity { get { return 0.25f; } }
        protected virtual bool HasAura { get { return false; } }
        /// <summary>
        /// Deadline that PowerDuelConfirm reads and updates by reference between presses.
        /// </summary>
        float _confirmLethalUntil;
        PRIRONOR.SevenPowers.Public.PowersMerchantIdentity _merchant;
        /// <summary>
        /// Last leader id handed to CompanionRecruitment, and whether the provider was available at
        /// that time. RestoreParty uses them to skip repeated adoption.
        /// </summary>
        long _adoptedLeader; bool _adoptedWithProvider;
        protected virtual void Awake()
        {
            // Captures components, takes the spawn position as the first guard point and joins
            // HonorDuel.Duelists; OnDestroy removes it again.
            Character = GetComponent<Character>(); Ai = GetComponent<MonsterAI>(); View = GetComponent<ZNetView>(); GuardPoint = transform.position; HonorDuel.Duelists.Add(this);
            // Sight and hearing are both set to 35 m.
            if (Ai != null) { Ai.m_viewRange = 35f; Ai.m_hearRange = 35f; Ai.m_attackPlayerObjects = false; }
            if (Character != null) Character.m_onDeath += OnDeath;
            // Both RPCs are registered on every client, and each handler checks the sender or
            // authority itself.
            if (View != null) View.Register<ZDOID, int>(RequestRpc, new Action<long, ZDOID, int>(ReceiveRequest));
            if (View != null) View.Register<int>(StateRpc, new Action<long, int>(ReceiveFaction));
            // The armorer merchant identity uses a predicate that reads Defeated when called, not
            // when configured, so trade opens only after defeat.
            _merchant = PRIRONOR.SevenPowers.Public.PowersMerchantIdentity.Configure(gameObject, PRIRONOR.SevenPowers.Public.PowersMerchantKind.Armorer, delegate(Player player) { return Defeated; });
        }
        protected virtual void Start()
        {
            // Duel is not stored, so a Duel order saved in the ZDO has no live duel after loading,
            // and the owner resets it to Guard.
            if (HasAuthority && Order == HumanPowerOrder.Duel) SetOrder(HumanPowerOrder.Guard);
            ApplyFaction(); if (HasAura && Character != null) PRIRONOR.SevenPowers.Public.OrstedAuraApi.Attach(Character, AuraTint, AuraIntensity);
        }
        /// <summary>
        /// Death clears the aura and passes the death to any running duel.
        /// </summary>
        protected virtual void OnDeath() { if (HasAura && Character != null) PRIRONOR.SevenPowers.Public.OrstedAuraApi.Clear(Character); if (Duel != null) Duel.MasterDied(); }
        /// <summary>
        /// Disabling clears the aura and concludes any running duel with both flags false.
        /// </summary>
        protected virtual void OnDisable() { if (HasAura && Character != null) PRIRONOR.SevenPowers.Public.OrstedAuraApi.Clear(Character); if (Duel != null) Duel.Conclude(false, false); }
        protected virtual void OnDestroy()
        {
            HonorDuel.Duelists.Remove(this); if (Character != null) Character.m_onDeath -= OnDeath;
            if (HasAura && Character != null) PRIRONOR.SevenPowers.Public.OrstedAuraApi.Clear(Character);
        }
        /// <summary>
        /// Only a broadcast from the current ZDO owner counts, and values outside 0..2 are dropped.
        /// Value 2, the duel order, makes the character a Boss with the boss bar; any other value
        /// makes it Players.
        /// </summary>
        private void ReceiveFaction(long sender, int order)
        {
            if (View == null || !View.IsValid() || View.GetZDO().GetOwner() != sender || order < 0 || order > 2 || Character == null) return;
            Character.m_faction = order == 2 ? Character.Faction.Boss : Character.Faction.Players;
            PowerBossBar.Apply(Character, order == 2);
        }
        /// <summary>
        /// Local counterpart of ReceiveFaction, derived from the stored order.
        /// </summary>
        internal void ApplyFaction() { if (Character != null) { Character.m_faction = Order == HumanPowerOrder.Duel ? Character.Faction.Boss : Character.Faction.Players; PowerBossBar.Apply(Character, Order == HumanPowerOrder.Duel); } }
        /// <summary>
        /// Owner only. Leaving Duel clears the duel player and lethal flag, and Guard re-anchors
        /// the guard point where the power stands. Then the faction is applied and broadcast, the
        /// AI follow and target are cleared, and a new decision is requested so the intent choice
        /// runs again.
        /// </summary>
        internal void SetOrder(HumanPowerOrder order)
        {
            if (!HasAuthority || Data == null) return;
            Data.Set(OrderKey, (int)order);
            if (order != HumanPowerOrder.Duel) { Data.Set(DuelPlayerKey, 0L); Data.Set(DuelLethalKey, false); }
            if (order == HumanPowerOrder.Guard) GuardPoint = transform.position;
            ApplyFaction(); View.InvokeRPC(ZNetView.Everybody, StateRpc, (int)order);
            if (Ai != null) { Ai.SetFollowTarget(null); OrstedAiFields.ClearTarget(Ai); }
            PRIRONOR.Foundation.Public.Npc.NpcDecisions.Request(Character);
        }
        /// <summary>
        /// Linear search of the loaded players by LeaderId; returns null when the leader is not
        /// among them. Finding the leader also calls RestoreParty.
        /// </summary>
        internal Player Leader()
        {
            long id = LeaderId;
            List<Player> players = Player.GetAllPlayers();
            for (int i = 0; i < players.Count; i++) if (players[i] != null && players[i].GetPlayerID() == id) { RestoreParty(players[i]); return players[i]; }
            return null;
        }
        private void RestoreParty(Player leader)
        {
            // Only the owner re-adopts, and only under Follow with the recruitment provider
            // available.
            if (!HasAuthority || Order != HumanPowerOrder.Follow || leader == null || !PRIRONOR.Foundation.Public.Npc.CompanionRecruitment.Available) return;
            // Skips a leader already adopted with the provider, since Leader() is called every
            // half second by the intents.
            if (_adoptedLeader == leader.GetPlayerID() && _adoptedWithProvider == PRIRONOR.Foundation.Public.Npc.CompanionRecruitment.Available) return;
            _adoptedLeader = leader.GetPlayerID(); _adoptedWithProvider = PRIRONOR.Foundation.Public.Npc.CompanionRecruitment.Available;
            PRIRONOR.Foundation.Public.Npc.CompanionRecruitment.SetFollowOrder(Character, leader.GetPlayerID(), true);
        }
        /// <summary>
        /// Returns true when the press is used. Before defeat, the press goes through
        /// PowerDuelConfirm, and the challenge is sent as command 1 only once confirmed. After
        /// defeat, alt tries to open trade, and a normal press requests the opposite of the current
        /// Follow or Guard.
        /// </summary>
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            Player optionPlayer = user as Player;
            // Hold presses, non-players and an invalid view are ignored.
            if (hold || optionPlayer == null || View == null || !View.IsValid()) return false;
            if (!Defeated)
            {
                // Returns true even when not yet confirmed, so the press is used without sending a
                // request.
                if (!PowerDuelConfirm.Confirmed(optionPlayer, ref _confirmLethalUntil, GetHoverName())) return true;
                View.InvokeRPC(RequestRpc, optionPlayer.GetZDOID(), 1);
                return true;
            }
            if (alt) { if (Defeated && PRIRONOR.SevenPowers.Public.PowersCommerceApi.IsAvailable && PRIRONOR.SevenPowers.Public.PowersCommerceApi.TryOpen(optionPlayer, _merchant)) return true; return false; }
            // Toggle: Follow becomes Guard, and any other order becomes Follow.
            HumanPowerOrder requested = Order == HumanPowerOrder.Follow ? HumanPowerOrder.Guard : HumanPowerOrder.Follow;
            View.InvokeRPC(RequestRpc, optionPlayer.GetZDOID(), (int)requested); return true;
        }
        /// <summary>
        /// Runs on every client but acts only on the owner of a living power. The named player must
        /// be in the scene, be alive, be owned by the sender and stand within 10 m (100 is 10
        /// squared), so a client cannot send orders for another player or from afar.
        /// </summary>
        private void ReceiveRequest(long sender, ZDOID playerId, int command)
        {
            if (!HasAuthority || Character == null || Character.IsDead()) return;
            GameObject playerObject = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(playerId) : null;
            Player player = playerObject != null ? playerObject.GetComponent<Player>() : null;
            ZNetView playerView = player != null ? player.GetComponent<ZNetView>() : null;
            if (player == null || player.IsDead() || playerView == null || playerView.GetZDO() == null || playerView.GetZDO().GetOwner() != sender || (player.transform.position - transform.position).sqrMagnitude > 100f) return;
            // Before defeat only command 1 is used. It starts a duel unless one is already running
            // here or the player is already a participant, in which case the player gets a busy
            // message.
            if (!Defeated) { if (command != 1) return; if (Duel == null && !HonorDuel.IsParticipant(player)) HonorDuel.Begin(this, player, command == 1); else player.Message(MessageHud.MessageType.Center, PRIRONOR.SevenPowers.Localization.Tr.Get("duel_busy")); return; }
            // After defeat, only commands 0 and 1 are accepted, and nothing changes while a duel
            // is running.
            if (command != 0 && command != 1) return;
            if (Order == HumanPowerOrder.Duel) return;
            // A power already led by someone else replies with that leader's name, or with an
            // absent-leader text when the leader is not found.
            if (LeaderId != 0L && LeaderId != player.GetPlayerID()) { player.Message(MessageHud.MessageType.Center, PRIRONOR.SevenPowers.Localization.Tr.Get("not_your_ally", Leader()?.GetHoverName() ?? PRIRONOR.SevenPowers.Localization.Tr.Get("kalman_leader_absent"))); return; }
            // A request while following switches to Guard, telling the recruitment provider first
            // when it is available.
            if (Order == HumanPowerOrder.Follow)
            {
                if (PRIRONOR.Foundation.Public.Npc.CompanionRecruitment.Available) PRIRONOR.Foundation.Public.Npc.CompanionRecruitment.Guard(Character, player);
                SetOrder(HumanPowerOrder.Guard); player.Message(MessageHud.MessageType.Center, PRIRONOR.SevenPowers.Localization.Tr.Get("kalman_guard", GetHoverName())); return;
            }
            // Without the provider, a player already leading 4 powers is refused. With the
            // provider, TryRecruit receives 4 and 30 and may refuse with its own message.
            if (!PRIRONOR.Foundation.Public.Npc.CompanionRecruitment.Available && CountFollowingPowers(player.GetPlayerID()) >= 4) { player.Message(MessageHud.MessageType.Center, PRIRONOR.SevenPowers.Localization.Tr.Get("kalman_party_full")); return; }
            string recruitError; if (PRIRONOR.Foundation.Public.Npc.CompanionRecruitment.Available && !PRIRONOR.Foundation.Public.Npc.CompanionRecruitment.TryRecruit(Character, player, 4, 30f, out recruitError)) { if (!string.IsNullOrEmpty(recruitError)) player.Message(MessageHud.MessageType.Center, recruitError); return; }
            // The adoption cache is set before SetOrder so the next Leader() lookup does not adopt
            // the same leader again.
            _adoptedWithProvider = PRIRONOR.Foundation.Public.Npc.CompanionRecruitment.Available; _adoptedLeader = player.GetPlayerID(); Data.Set(LeaderPlayerKey, player.GetPlayerID()); SetOrder(HumanPowerOrder.Follow); player.Message(MessageHud.MessageType.Center, PRIRONOR.SevenPowers.Localization.Tr.Get("kalman_follow", GetHoverName()));
        }
        /// <summary>
        /// Scans all loaded living characters with a valid ZDO, checking the key pair for each rank
        /// 1 to 7 plus two other key families, where order 1 counts as following. Missing order
        /// keys default to -1 and never match, and a character matching several families counts
        /// once per match.
        /// </summary>
        private static int CountFollowingPowers(long playerId)
        {
            int count = 0; List<Character> characters = Character.GetAllCharacters();
            for (int i = 0; i < characters.Count; i++)
            {
                Character candidate = characters[i]; if (candidate == null || candidate.IsDead()) continue;
                ZNetView view = candidate.GetComponent<ZNetView>(); ZDO data = view != null && view.IsValid() ? view.GetZDO() : null;
                if (data == null) continue;
                for (int rank = 1; rank <= 7; rank++) if (data.GetInt("mt_power_" + rank + "_orden", -1) == 1 && data.GetLong("mt_power_" + rank + "_leader_player_id") == playerId) count++;
                if (data.GetInt("mt_kalman_orden", -1) == 1 && data.GetLong("mt_kalman_leader_player_id") == playerId) count++;
                if (data.GetInt("mt_pot_orden", -1) == 1 && data.GetLong("mt_pot_lider_player_id") == playerId) count++;
            }
            return count;
        }
        /// <summary>
        /// Duel order is set first. SetOrder keeps the duel keys for the Duel order, so the
        /// challenger id and lethal flag written afterwards remain.
        /// </summary>
        public void EnterDuel(Player challenger, bool lethal) { SetOrder(HumanPowerOrder.Duel); Data.Set(DuelPlayerKey, challenger.GetPlayerID()); Data.Set(DuelLethalKey, lethal); }
        /// <summary>
        /// Owner only. A win by a known challenger marks the power defeated, registers the rank and
        /// records a chronicle entry once under power_&lt;rank&gt;.defeated. Any outcome clears
        /// Duel and returns to Guard, which also clears the duel keys.
        /// </summary>
        public void FinishDuel(Player challenger, bool won, bool lethal)
        {
            if (!HasAuthority) return;
            if (won && challenger != null) { Data.Set(DefeatedKey, true); PowerRanking.RegisterDefeat(Rank, challenger); SevenPowersChronicle.RecordOnce(challenger, "power_" + Rank + ".defeated", ChronicleKey); }
            Duel = null; SetOrder(HumanPowerOrder.Guard);
        }
        /// <summary>
        /// Items reach the recruitment provider only after defeat and only from a player.
        /// </summary>
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { Player player = user as Player; return Defeated && player != null && PRIRONOR.Foundation.Public.Npc.CompanionRecruitment.ReceiveItem(Character, player, item); }
        public float GetHoverOffset() { return 1.5f; }
        public string GetHoverName() { return PRIRONOR.SevenPowers.Localization.Tr.Get(NameKey); }
        /// <summary>
        /// A defeated power with commerce available shows its name and rank title, an order hint
        /// and an extra L.Shift trade line. An undefeated one shows the lethal challenge hint.
        /// </summary>
        public string GetHoverText()
        {
            string title = GetHoverName() + " (" + PowerRanking.Title(Rank) + ")";
            string status = title + "\n[<color=yellow><b>" + PRIRONOR.SevenPowers.Localization.Tr.UseKey() + "</b></color>] " + PRIRONOR.SevenPowers.Localization.Tr.Get(Defeated ? "hover_order" : "duel_lethal_challenge");
            if (Defeated && PRIRONOR.SevenPowers.Public.PowersCommerceApi.IsAvailable) status = status + "\n[<color=yellow>L.Shift + " + PRIRONOR.SevenPowers.Localization.Tr.UseKey() + "</color>] " + PRIRONOR.SevenPowers.Localization.Tr.Get("kalman_trade");
            return status;
        }
        /// <summary>
        /// Hook called by Combat on the owner each tick with the current target or null; it does
        /// nothing here.
        /// </summary>
        public virtual void OnCombatTick(Character target, float dt) { }
    }
}
