/*
 * Runs one NPC as the rank-three power seat. The client that owns the object does the work: it
 * regenerates him, turns lethal hits into an eight-second fall in Endure, and accepts duel and
 * follow requests. Shared state lives in the ZDO under the key constants, so every client reads
 * the same duel, defeat and leader values, and each RPC receiver ignores senders that do not own
 * the relevant object. A challenge travels Interact, Challenge, RequestRpc, ReceiveRequest, then
 * HonorDuel.Begin. EnterDuel and FinishDuel set and clear the duel keys through SetDuel. Once he
 * is defeated, Interact toggles following through FollowRpc instead.
 */
using PRIRONOR.Foundation.Public.Npc;
using PRIRONOR.SevenPowers.HumanPower;
using PRIRONOR.SevenPowers.Kalman;
using PRIRONOR.SevenPowers.Kernel;
using PRIRONOR.SevenPowers.Localization;
using PRIRONOR.SevenPowers.Orsted;
using PRIRONOR.SevenPowers.Public;
using UnityEngine;

namespace PRIRONOR.SevenPowers.Badigadi
{
    /// <summary>
    /// Rank-three power seat. He regenerates, falls for a while instead of dying, and once
    /// defeated can follow the player who leads him.
    /// </summary>
    internal sealed class BadigadiMaster : MonoBehaviour, Interactable, Hoverable, IPowerDuelist, IPowerSeat
    {
        /// <summary>
        /// ZDO keys shared by all clients; only the owner writes them, and other clients read them
        /// through the properties below.
        /// </summary>
        internal const string DuelKey = "mt_badigadi_duelo";
        internal const string DefeatedKey = "mt_badigadi_vencido";
        internal const string DuelPlayerKey = "mt_badigadi_duel_player_id";
        internal const string DuelLethalKey = "mt_badigadi_duel_lethal";
        internal const string LeaderKey = "mt_badigadi_leader";
        internal const string FollowKey = "mt_badigadi_follow";
        private const string FollowRpc = "MT_SevenPowers_BadigadiFollowRequest";
        private const string RequestRpc = "MT_SevenPowers_BadigadiDuel";
        private const string StateRpc = "MT_SevenPowers_BadigadiFaction";
        private const string FxRpc = "MT_SevenPowers_BadigadiFx";
        /// <summary>
        /// The only command ReceiveRequest accepts, and the one Challenge always sends, so Begin is
        /// always called with lethal set to true.
        /// </summary>
        private const int LethalChallenge = 1;
        /// <summary>
        /// Effect kinds carried by FxRpc; ReceiveFx spawns prefabs only for these three values and
        /// ignores any other.
        /// </summary>
        internal const int FxBlast = 0;
        internal const int FxFall = 1;
        internal const int FxRise = 2;
        /// <summary>
        /// Time.time at which the fall ends, or -1 when he is standing; kept locally on the owner,
        /// not in the ZDO.
        /// </summary>
        private float _riseAt = -1f;

        private ZNetView _view;
        private float _confirmLethalUntil;
        private INpcTechniqueUser _techniques;

        public int Rank => 3;
        public Character Character { get; private set; }
        public MonsterAI Ai { get; private set; }
        internal BadigadiBattle Battle { get; private set; }
        /// <summary>
        /// Null while the view is missing or invalid, so the properties below then read as false or
        /// 0.
        /// </summary>
        public ZDO Data => _view != null && _view.IsValid() ? _view.GetZDO() : null;
        public bool HasAuthority => _view != null && _view.IsValid() && _view.IsOwner();
        public HonorDuel Duel { get; set; }
        public bool InDuel => Data != null && Data.GetBool(DuelKey);
        public long DuelPlayerId => Data == null ? 0L : Data.GetLong(DuelPlayerKey, 0L);
        public bool DuelLethal => Data != null && Data.GetBool(DuelLethalKey);
        /// <summary>
        /// True either from the stored flag or when the ranking already lists rank 3 as claimed by
        /// a player.
        /// </summary>
        internal bool Defeated =>
            (Data != null && Data.GetBool(DefeatedKey)) || Ranking.PowerRanking.ClaimedByPlayer(Rank);
        internal Vector3 GuardPoint { get; private set; }
        internal bool Reviving => _riseAt >= 0f;

        /// <summary>
        /// Joins HonorDuel.Duelists here and leaves it in OnDestroy; the spawn position becomes the
        /// first GuardPoint.
        /// </summary>
        private void Awake()
        {
            Character = GetComponent<Character>();
            Ai = GetComponent<MonsterAI>();
            _view = GetComponent<ZNetView>();
            Battle = new BadigadiBattle(this);
            GuardPoint = transform.position;
            HonorDuel.Duelists.Add(this);
            if (Ai != null) { Ai.m_viewRange = 35f; Ai.m_hearRange = 35f; Ai.m_attackPlayerObjects = false; }
            if (Character != null) { Character.m_onDeath += OnDeath; }
            _techniques = PowerArsenal.Attach(Character, 8, 0.45f);
            if (_view != null)
            {
                _view.Register<ZDOID, int>(RequestRpc, ReceiveRequest);
                _view.Register<bool>(StateRpc, ReceiveFaction);
                _view.Register<Vector3, int>(FxRpc, ReceiveFx);
                _view.Register<ZDOID, bool>(FollowRpc, ReceiveFollow);
            }
        }

        /// <summary>
        /// On the owner, a duel flag loaded from the ZDO is cleared before anything else runs;
        /// every client then sets its faction from the stored state.
        /// </summary>
        private void Start()
        {
            // Legacy instances saved mid-duel fight forever otherwise.
            if (HasAuthority && InDuel) { SetDuel(false); }
            if (HasAuthority) { Battle.Exit(); }
            ApplyFaction();
        }

        private void OnDeath()
        {
            Battle?.Exit();
            Duel?.MasterDied();
        }

        private void Update()
        {
            // Only the owner heals or raises him, so the health it writes is the one that spreads.
            if (!HasAuthority || Character == null || Character.IsDead()) { return; }
            if (Reviving)
            {
                // While fallen, nothing happens until _riseAt passes; then he stands, gets full
                // health, loses all status effects and shows the rise effect.
                if (Time.time < _riseAt) { return; }
                _riseAt = -1f;
                NpcPosture.StandUp(Character.GetZAnim());
                Character.SetHealth(Character.GetMaxHealth());
                Character.GetSEMan()?.RemoveAllStatusEffects(false);
                Fx(transform.position, FxRise);
                return;
            }
            float max = Character.GetMaxHealth();
            if (Character.GetHealth() < max)
            {
                // Regeneration is capped at max: for example, at 11900 of 12000 with a Regen step
                // of 300, health becomes 12000, not 12200.
                Character.SetHealth(Mathf.Min(max,
                    Character.GetHealth() + BadigadiBattleRules.Regen(max, Battle.Active, Time.deltaTime)));
            }
        }

        /// <summary>Invariant invulnerability: lethal instead zeroes and falls for eight seconds.</summary>
        internal void Endure(HitData hit)
        {
            // Called from the ApplyDamage prefix before the damage lands, so zeroing the hit here
            // keeps it from applying.
            if (!HasAuthority || hit == null || Character == null || Character.IsDead()) { return; }
            if (Reviving) { hit.m_damage.Modify(0f); return; }

            // Only hits at least equal to current health start the fall: at 500 health, a 499 hit
            // passes unchanged and a 500 hit is zeroed.
            if (hit.GetTotalDamage() < Character.GetHealth()) { return; }
            hit.m_damage.Modify(0f);
            _riseAt = Time.time + 8f;
            // Health 0.01 keeps him alive but low while he is down; the fall ends in Update after
            // eight seconds with a full heal.
            Character.SetHealth(0.01f);
            Battle?.Exit();
            CancelTechniques();
            if (Ai != null)
            {
                Ai.StopMoving();
                OrstedAiFields.ClearTarget(Ai);
            }
            Fx(transform.position, FxFall);
            NpcPosture.Hold(Character.GetZAnim(), "emote_rest");
            // The duel is told he died even though he survives the fall.
            Duel?.MasterDied();
        }

        /// <summary>Shows the effect of the given kind at a point on every client.</summary>
        internal void Fx(Vector3 point, int kind)
        {
            if (_view != null && _view.IsValid())
            {
                _view.InvokeRPC(ZNetView.Everybody, FxRpc, point, kind);
            }
        }

        private void ReceiveFx(long sender, Vector3 point, int kind)
        {
            // Effects are taken only from the object's owner and skipped on headless servers,
            // where nothing is drawn.
            if (_view == null || !_view.IsValid() || _view.GetZDO().GetOwner() != sender ||
                ZNetScene.instance == null || Jotunn.Managers.GUIManager.IsHeadless()) { return; }
            if (kind == FxBlast) { Spawn("vfx_RockHit", point); Spawn("sfx_sledge_hit", point); }
            else if (kind == FxFall) { Spawn("vfx_odin_despawn", point); }
            else if (kind == FxRise) { Spawn("vfx_odin_despawn", point); Spawn("fx_gdking_rootspawn", point); }
        }

        private static void Spawn(string name, Vector3 point)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(name);
            // Prefab names the scene does not know are skipped silently.
            if (prefab != null) { Object.Instantiate(prefab, point, Quaternion.identity); }
        }

        private void OnDisable()
        {
            Battle?.Exit();
            Duel?.Conclude(false, false);
        }

        private void OnDestroy()
        {
            HonorDuel.Duelists.Remove(this);
            _techniques?.Dispose();
            _techniques = null;
            if (Character != null) { Character.m_onDeath -= OnDeath; }
        }

        /// <summary>
        /// Non-owner clients apply the faction broadcast by SetDuel: Boss during a duel, Players
        /// otherwise.
        /// </summary>
        private void ReceiveFaction(long sender, bool duel)
        {
            if (_view == null || !_view.IsValid() || _view.GetZDO().GetOwner() != sender ||
                Character == null) { return; }
            Character.m_faction = duel ? Character.Faction.Boss : Character.Faction.Players;
            PowerBossBar.Apply(Character, duel);
        }

        internal void ApplyFaction()
        {
            if (Character == null) { return; }
            Character.m_faction = InDuel ? Character.Faction.Boss : Character.Faction.Players;
            PowerBossBar.Apply(Character, InDuel);
        }

        /// <summary>
        /// Clearing a duel also zeroes the challenger and lethal keys and moves GuardPoint to where
        /// he stands now; the faction is applied locally and then broadcast.
        /// </summary>
        private void SetDuel(bool on)
        {
            if (!HasAuthority) { return; }
            Data.Set(DuelKey, on);
            if (!on) { Data.Set(DuelPlayerKey, 0L); Data.Set(DuelLethalKey, false); GuardPoint = transform.position; }
            ApplyFaction();
            _view.InvokeRPC(ZNetView.Everybody, StateRpc, on);
            if (Ai != null)
            {
                // Without this a dying duel leaves him stalking whatever it targeted.
                Ai.SetFollowTarget(null);
                OrstedAiFields.ClearTarget(Ai);
            }
        }

        /// <summary>
        /// Interact returns true for a defeated master even when this player cannot lead him, so
        /// the use is consumed without effect.
        /// </summary>
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            Player player = user as Player;
            if (hold || player == null || _view == null || !_view.IsValid()) { return false; }
            if (Defeated) { if (CanLead(player)) { RequestFollow(player, !Following(player)); } return true; }
            Challenge(player);
            return true;
        }

        internal void Challenge(Player player, bool confirmed = false)
        {
            if (player == null || _view == null || !_view.IsValid()) { return; }
            if (!confirmed &&
                !PowerDuelConfirm.Confirmed(player, ref _confirmLethalUntil, GetHoverName())) { return; }
            // Sent without a target, so only the owner runs ReceiveRequest.
            _view.InvokeRPC(RequestRpc, player.GetZDOID(), LethalChallenge);
        }

        private void ReceiveRequest(long sender, ZDOID playerId, int command)
        {
            if (!HasAuthority || command != LethalChallenge || Character == null ||
                Character.IsDead() || Reviving) { return; }
            GameObject instance = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(playerId) : null;
            Player player = instance != null ? instance.GetComponent<Player>() : null;
            ZNetView view = player != null ? player.GetComponent<ZNetView>() : null;
            // The sender must own the challenger's object and stand within 10 m (squared 100): 9 m
            // gives 81 and is accepted, 11 m gives 121 and is ignored.
            if (player == null || player.IsDead() || view == null || view.GetZDO() == null ||
                view.GetZDO().GetOwner() != sender ||
                (player.transform.position - transform.position).sqrMagnitude > 100f) { return; }
            // A duel starts only when he has none and the player is in no other duel; otherwise
            // the player gets the busy message.
            if (Duel == null && !HonorDuel.IsParticipant(player))
                HonorDuel.Begin(this, player, command == LethalChallenge);
            else player.Message(MessageHud.MessageType.Center, Tr.Get("duel_busy"));
        }

        internal long LeaderId => Data == null ? 0L : Data.GetLong(LeaderKey, 0L);
        internal bool Follows => Data != null && Data.GetBool(FollowKey) && LeaderId != 0L;

        internal bool Following(Player player) =>
            player != null && Follows && LeaderId == player.GetPlayerID();

        /// <summary>
        /// The first player to lead him keeps the seat: once LeaderKey is set, only that player id
        /// passes.
        /// </summary>
        internal bool CanLead(Player player) =>
            player != null && Defeated && (LeaderId == 0L || LeaderId == player.GetPlayerID());

        internal void RequestFollow(Player player, bool follow)
        {
            if (player == null || _view == null || !_view.IsValid()) { return; }
            _view.InvokeRPC(FollowRpc, player.GetZDOID(), follow);
            // The message shows at once, before the owner has checked the request.
            player.Message(MessageHud.MessageType.Center, Tr.Get(follow ? "badigadi_follows" : "badigadi_stays"));
        }

        private void ReceiveFollow(long sender, ZDOID playerId, bool follow)
        {
            if (!HasAuthority || Character == null || Character.IsDead() || !Defeated) { return; }
            GameObject instance = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(playerId) : null;
            Player player = instance != null ? instance.GetComponent<Player>() : null;
            ZNetView view = player != null ? player.GetComponent<ZNetView>() : null;
            // Same ownership check as challenges, plus CanLead, so only the first leader can
            // change the follow flag.
            if (player == null || view == null || view.GetZDO() == null || view.GetZDO().GetOwner() != sender ||
                !CanLead(player)) { return; }
            Data.Set(LeaderKey, player.GetPlayerID());
            Data.Set(FollowKey, follow);
            // Stopping follow makes his current spot the new guard point.
            if (!follow) { GuardPoint = transform.position; }
        }

        /// <summary>
        /// Linear search of loaded players by id; returns null when the leader is not loaded.
        /// </summary>
        internal Player ResolveLeader()
        {
            long id = LeaderId;
            if (id == 0L) { return null; }
            foreach (Player player in Player.GetAllPlayers())
            {
                if (player != null && player.GetPlayerID() == id) { return player; }
            }
            return null;
        }

        public void EnterDuel(Player challenger, bool lethal)
        {
            // SetDuel first raises the flag and broadcasts the faction; the challenger and lethal
            // keys are then written over the zeroes SetDuel leaves.
            SetDuel(true);
            Data.Set(DuelPlayerKey, challenger.GetPlayerID());
            Data.Set(DuelLethalKey, lethal);
        }

        public void FinishDuel(Player challenger, bool won, bool lethal)
        {
            if (!HasAuthority) { return; }
            // Only a win with a known challenger marks him defeated, registers the rank defeat and
            // records the chronicle entry, worded by lethal.
            if (won && challenger != null)
            {
                Data.Set(DefeatedKey, true);
                Ranking.PowerRanking.RegisterDefeat(Rank, challenger);
                SevenPowersChronicle.RecordOnce(challenger, "badigadi.defeated",
                    lethal ? "chronicle_badigadi_slain" : "chronicle_badigadi_defeated");
            }
            // Duel is released and the duel state cleared whether or not the challenger won.
            Duel = null;
            SetDuel(false);
        }

        internal bool TickTechniques(Character target, float dt)
        {
            // False unless techniques are attached, this client owns him and a target exists;
            // otherwise the technique tick runs at FistRank.
            return _techniques != null && HasAuthority && target != null &&
                _techniques.Tick(target, BadigadiRules.FistRank, dt);
        }

        internal void CancelTechniques()
        {
            _techniques?.Cancel();
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

        public float GetHoverOffset() => 1.5f;

        public string GetHoverName() => Tr.Get("badigadi_name");

        /// <summary>
        /// A defeated master offers talk under his name and rank title; otherwise the combat line
        /// and the lethal challenge prompt follow.
        /// </summary>
        public string GetHoverText()
        {
            string name = GetHoverName() + " (" + Ranking.PowerRanking.Title(Rank) + ")";
            string interact = "\n[<color=yellow><b>" + Tr.UseKey() + "</b></color>] ";
            if (Defeated) { return name + interact + Tr.Get("badigadi_talk"); }
            return name + "\n" + Tr.Get("badigadi_combat") + interact + Tr.Get("duel_lethal_challenge");
        }
    }
}
