/*
 * Runs a bandit NPC on top of MonsterAI, from camp life and combat through surrender to service as
 * a player's follower. On the simulation owner, Update ticks once per second in a fixed order:
 * relationship bookkeeping, then surrender or follower duty, and otherwise it releases
 * BanditRoutine, which the NPC intent service drives to guard a home ring, camp at the leader's
 * fire, or roam. Durable state lives in ZDO keys, so every client reads the same rank, owner,
 * loyalty, pride and timers. Player choices travel as RPCs that only the owner applies, after
 * matching the sender to the named player's view. Gear is rebuilt from rank and squad role.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using PRIRONOR.Foundation.Public.Npc;
using PRIRONOR.Guild.Guards;
using PRIRONOR.Guild.Localization;
using PRIRONOR.Guild.UI;
using UnityEngine;

namespace PRIRONOR.Guild.Encounters {
    /// <summary>
    /// The interfaces let hover, interaction and companion-care systems call into this one
    /// component. Plain fields hold per-machine caches and timers, while anything that must survive
    /// an ownership change is kept in the ZDO keys declared below.
    /// </summary>
    public sealed class GuildBandit : MonoBehaviour, INpcEmoteReactions, INpcCareReceiver, INpcHealingCareReceiver, INpcCareNeedsReceiver, ICompanionServiceTerms, ICompanionDailyLife, Interactable, Hoverable {
        /// <summary>
        /// Setup and MigrateRankScale set this flag to true. A ZDO that lacks it has its level
        /// migrated once, in Start.
        /// </summary>
        private static readonly int RankScaleKey = "mt_bandit_rank_scale_v2".GetStableHashCode();
        /// <summary>
        /// Holds the experience left over toward the next level, as returned by
        /// BanditStarProgressionRules.Add.
        /// </summary>
        private static readonly int StarExperienceKey = "mt_bandit_star_experience".GetStableHashCode();
        /// <summary>
        /// Tick timestamp before which RecordCombatPractice grants nothing.
        /// </summary>
        private static readonly int PracticeReadyKey = "mt_bandit_practice_ready".GetStableHashCode();
        /// <summary>
        /// Indexed by the integer value of BanditSquadRole in ProgressText, clamped so an
        /// out-of-range role gets the first or last label.
        /// </summary>
        private static readonly string[] RoleLabels = ["bandit_role_front", "bandit_role_flanker", "bandit_role_trapper", "bandit_role_support", "bandit_role_swordsman", "bandit_role_archer", "bandit_role_mage"];
        /// <summary>
        /// Pride reads -1 until it is rolled from the identity seed. Loyalty reads 60 when absent.
        /// </summary>
        private static readonly int PrideKey = "mt_bandit_pride".GetStableHashCode();
        private static readonly int LoyaltyKey = "mt_bandit_loyalty".GetStableHashCode();
        /// <summary>
        /// 0 means undecided, 1 means the bandit accepts surrender and 2 means it refuses, as
        /// ResolveSurrender writes them.
        /// </summary>
        private static readonly int SurrenderChoiceKey = "mt_bandit_surrender_choice".GetStableHashCode();
        /// <summary>
        /// Each ready key stores a tick timestamp; the matching loyalty gain is ignored until the
        /// clock passes it.
        /// </summary>
        private static readonly int CareReadyKey = "mt_bandit_care_ready".GetStableHashCode();
        private static readonly int RespectReadyKey = "mt_bandit_respect_ready".GetStableHashCode();
        private static readonly int HealingReadyKey = "mt_bandit_healing_care_ready".GetStableHashCode();
        private static readonly int HungryKey = "mt_bandit_care_hungry".GetStableHashCode();
        /// <summary>
        /// Both store tick deadlines, and 0 means no deadline is running.
        /// </summary>
        private static readonly int NeglectAtKey = "mt_bandit_neglect_at".GetStableHashCode();
        private static readonly int LeaveAtKey = "mt_bandit_leave_at".GetStableHashCode();
        /// <summary>
        /// Local only; it stops the kneel trigger from being replayed on every tick.
        /// </summary>
        private bool _kneeling;
        private const string ExecuteRpc = "PRIRONOR.Guild.BanditExecuteSurrendered";
        private const string SpareRpc = "PRIRONOR.Guild.BanditSpareSurrendered";
        /// <summary>
        /// True while CompanionRecruitment steers following. The fallback follow, sneak and defence
        /// code then steps aside.
        /// </summary>
        private bool _companionLocomotion;
        private ICompanionCombatPolicy _companionCombat;
        /// <summary>
        /// Last attacker and the time of its hit, so a follower may strike back for 6 seconds even
        /// while its owner sneaks. _fallbackReturning holds the return-to-owner hysteresis state.
        /// </summary>
        private Character _fallbackAggressor;
        private float _fallbackHitAt;
        private bool _fallbackReturning;
        /// <summary>
        /// These indices match LeisureIndex. A _leisure value of -1 means no activity is running.
        /// </summary>
        const int LeisureWatch=0, LeisureStroll=1, LeisureSit=2, LeisureRest=3, LeisureGesture=4, LeisureChat=5;
        private int _leisure=-1;
        private float _leisureUntil;
        /// <summary>
        /// Update sets this to true at the start of every owner tick and clears it only when the
        /// tick reaches routine stage, so BanditRoutine.CanExecute refuses on ticks that
        /// relationship, surrender or follower logic has taken.
        /// </summary>
        private bool _routineHeld = true;
        private Vector3 _routineHome;
        private float _nextRoutine;
        bool _resting;
        /// <summary>
        /// Text caches for the hover lines. The -1 values force the first build.
        /// </summary>
        string _progressText;
        private int _progressLevel = -1;
        private int _progressExperience = -1;
        private int _progressRole = -1;
        private string _relationshipText;
        private int _relationshipPride = -1;
        private int _relationshipLoyalty = -1;
        private static readonly string[] LeisureGestures = ["emote_cheer", "emote_laugh", "emote_shrug", "emote_point", "emote_toast", "emote_challenge"];
        /// <summary>
        /// The two tables differ only in the weight given to sitting.
        /// </summary>
        private static readonly NpcLeisureOption[] LeisureNoFire = LeisureTable(0.15f);
        private static readonly NpcLeisureOption[] LeisureByFire = LeisureTable(0.35f);
        private const string CareRpc = "PRIRONOR.Guild.BanditCare";
        /// <summary>
        /// _departureApplied guards ApplyDeparture, once per component instance. _lastCareSample is
        /// the tick time of the previous hungry TickCareNeeds run.
        /// </summary>
        private bool _departureApplied;
        private long _lastCareSample;
        private static readonly int DepartedKey = "mt_bandit_departed".GetStableHashCode();
        private static readonly int DeparturePointKey = "mt_bandit_departure_point".GetStableHashCode();
        /// <summary>
        /// Binds the BaseAI.SetPatrolPoint(Vector3) method once through Harmony's AccessTools, so
        /// each departure calls it through a delegate rather than a fresh reflection lookup.
        /// </summary>
        private static readonly Action<BaseAI, Vector3> SetDeparturePatrol = AccessTools.MethodDelegate<Action<BaseAI, Vector3>>(
            AccessTools.Method(typeof(BaseAI), "SetPatrolPoint", new[] { typeof(Vector3) }));
        private static readonly int CrouchingHash = ZSyncAnimation.GetHash("crouching");
        private static readonly int SurrenderedKey = "mt_bandido_rendido".GetStableHashCode();
        private static readonly int SlaveOwnerKey = "mt_bandido_esclavo_lider".GetStableHashCode();
        private static readonly int SlaveOwnerNameKey = "mt_bandido_esclavo_nombre".GetStableHashCode();
        private static readonly int SlaveFollowKey = "mt_bandido_esclavo_seguir".GetStableHashCode();
        private static readonly int PersonalNameKey = "mt_bandit_personal_name".GetStableHashCode();
        /// <summary>
        /// Static scratch lists shared by every bandit. Each Gather call overwrites the list, so
        /// its contents are only valid until the next call that uses the same list.
        /// </summary>
        private static readonly List<Character> AllyNearby = new();
        private static readonly List<Character> BanditEnemyNearby = new();
        private static readonly List<Character> LeisureNearby = new(32);
        private const string RecruitRpc = "PRIRONOR.Guild.BanditRecruit";
        /// <summary>
        /// Disposing a lease unregisters its provider from the intent service.
        /// </summary>
        private IDisposable _routineLease, _surrenderLease;
        private BanditRoutine _routine; private BanditSurrenderHold _surrenderHold;
        Animator _fallbackBodyAnimator, _fallbackLeaderAnimator;
        private Player _fallbackCrouchLeader;
        /// <summary>
        /// Cached owner for sneak queries, looked up again at most every 0.5 seconds while
        /// unresolved.
        /// </summary>
        Player _stealthLeader; long _stealthLeaderId; float _resolveStealthLeaderAt; bool _fallbackSneaking;
        /// <summary>
        /// -1 means no walk or run speed has been saved.
        /// </summary>
        float _fallbackWalk = -1f, _fallbackRun = -1f;
        /// <summary>
        /// While Time.time is below _mercyUntil, hits on a surrendered bandit are zeroed by
        /// InterceptLethalHit. _nextPleaAt schedules the next surrender plea.
        /// </summary>
        float _mercyUntil, _nextPleaAt;
        static readonly int RankKey = "mt_barbaro_rango".GetStableHashCode();
        static readonly int PhaseKey = "mt_banda_fase".GetStableHashCode();
        static readonly int SinceKey = "mt_banda_desde".GetStableHashCode();
        static readonly int FireAtKey = "mt_banda_fuego".GetStableHashCode();
        /// <summary>
        /// LeaderKey and FireKey stay strings because the ZDOID Set and GetZDOID calls below take
        /// string keys.
        /// </summary>
        const string LeaderKey = "mt_barbaro_lider";
        const string FireKey = "mt_banda_fogata";
        static readonly int GearKey = "mt_barbaro_equipado".GetStableHashCode();
        static readonly int HomeKey = "mt_bandido_casa".GetStableHashCode();
        static readonly int SeedKey = "mt_bandido_semilla".GetStableHashCode();
        /// <summary>
        /// Every is the tick period in seconds and Ring is the seat radius around a fire. MealHeal
        /// is the fraction of max health that Eat restores, and LeisureTable also uses it as the
        /// stroll weight, so changing it shifts both.
        /// </summary>
        const float Every = 1f, Ring = 2.4f, Arrive = 1.5f, MealHeal = 0.25f;
        /// <summary>
        /// The leader alone runs Decide, which owns camp phases and the single shared fire.
        /// </summary>
        public bool IsLeader;
        private ZNetView _view;
        private MonsterAI _ai;
        private Humanoid _self;
        private ZSyncAnimation _animation;
        /// <summary>
        /// _spot is a collider-less GameObject used only as a follow target. _post is the first
        /// guard station, captured once.
        /// </summary>
        private GameObject _spot;
        private Vector3 _post;
        private bool _sitting;
        private bool _ate;
        /// <summary>
        /// -1 means the meal clock has not started.
        /// </summary>
        private float _eatAt = -1f;
        /// <summary>
        /// -1 forces the next Equip to rebuild the gear.
        /// </summary>
        private int _equippedRank = -1;
        /// <summary>
        /// Only items this component added are tracked, so re-equipping never removes the bandit's
        /// own inventory.
        /// </summary>
        private readonly List<ItemDrop.ItemData> _generatedItems = new(7);
        private float _next;
        private INpcTechniqueUser _technique;
        private bool _techniqueTried;
        private GuildBanditSquad _squad;
        /// <summary>
        /// Runs on the requesting client. With CompanionRecruitment present, a failed pre-check
        /// returns its message to the caller and no RPC is sent. For example, rank 2 passes level 3
        /// with 30f. A null return means the request went out.
        /// </summary>
        internal string Spare(Player player) {
            if (!CanChoose(player)) return null;
            string failure;
            if (CompanionRecruitment.Available && !CompanionRecruitment.TryRecruit(_self, player, Mathf.Max(0, _view.GetZDO().GetInt(RankKey, 0)) + 1, 30f, out failure))
                return failure;
            _view.InvokeRPC(SpareRpc, new object[] { player.GetPlayerID(), player.GetPlayerName() });
            return null;
        }
        /// <summary>
        /// Always returns null. The RPC is sent only when CanChoose passes, and the owner checks
        /// the request again.
        /// </summary>
        internal string ExecuteSurrendered(Player player) {
            if (CanChoose(player)) _view.InvokeRPC(ExecuteRpc, new object[] { player.GetPlayerID() });
            return null;
        }
        /// <summary>
        /// 36 is 6 squared, so the player must stand within 6 m. This check runs on the client
        /// side; AuthorizedChoice repeats the distance test on the owner.
        /// </summary>
        private bool CanChoose(Player player) => player != null && !player.IsDead()
            && _self != null && !_self.IsDead() && IsSurrendered
            && (player.transform.position - transform.position).sqrMagnitude <= 36f;
        /// <summary>
        /// The name sent with the RPC is ignored and read from the resolved player instead. Because
        /// the bandit is surrendered, RPC_RecruitOrCommand takes its recruit branch.
        /// </summary>
        private void RPC_SpareSurrendered(long sender, long playerId, string ignoredName) {
            Player player;
            if (_view == null || !_view.IsValid() || !_view.IsOwner() || !IsSurrendered || !AuthorizedChoice(sender, playerId, out player)) return;
            RPC_RecruitOrCommand(sender, playerId, player.GetPlayerName());
        }
        /// <summary>
        /// Resolves the player on this machine, requires them alive and within 6 m, and requires
        /// the RPC sender to own that player's ZDO. This ties the request to the player it names.
        /// </summary>
        private bool AuthorizedChoice(long sender, long playerId, out Player player) {
            player = FindPlayerById(playerId);
            if (player == null || player.IsDead()
                || (player.transform.position - transform.position).sqrMagnitude > 36f) return false;
            var source = player.GetComponent<ZNetView>();
            return source != null && source.IsValid() && source.GetZDO().GetOwner() == sender;
        }
        /// <summary>
        /// The mercy window is cleared first, because otherwise InterceptLethalHit would zero this
        /// hit during the 2.5 seconds after surrender.
        /// </summary>
        private void RPC_ExecuteSurrendered(long sender, long playerId) {
            Player player;
            if (_view == null || !_view.IsValid() || !_view.IsOwner() || !IsSurrendered
                || _self == null || _self.IsDead() || !AuthorizedChoice(sender, playerId, out player)) return;
            _mercyUntil = 0f;
            var hit = new HitData { m_point = _self.GetCenterPoint(), m_blockable = false, m_dodgeable = false };
            // Damage is the greater of 1000 and ten times max health; for example, 300 max health
            // gives 3000. It can be neither blocked nor dodged, and the player is recorded as the
            // attacker.
            hit.m_damage.m_damage = Mathf.Max(1000f, _self.GetMaxHealth() * 10f);
            hit.SetAttacker(player);
            _self.Damage(hit);
        }
        /// <summary>
        /// Returns 0 when the bandit has no owner or the view is invalid.
        /// </summary>
        internal long FollowerOwnerId => _view != null && _view.IsValid() ? _view.GetZDO().GetLong(SlaveOwnerKey, 0L) : 0L;
        public bool CanReactToPlayerEmotes => !IsSurrendered;

        // A surrendered bandit kneels on every synchronized client.
        private void SetSurrenderPose(bool kneeling) {
            // A repeated kneel is skipped. Standing up always re-sends emote_stop, and kneeling
            // first lifts the bandit out of a sit.
            if (_animation == null || kneeling && _kneeling) return;
            _kneeling = kneeling;
            if (kneeling) Sit(false);
            _animation.SetTrigger(kneeling ? "emote_kneel" : "emote_stop");
        }

        /// <summary>
        /// Called on surrender and from RegisterSurrenderRpc for bandits that are already
        /// surrendered or owned. It registers them with CompanionRecruitment at rank plus one,
        /// caches the combat policy, then syncs the follow order.
        /// </summary>
        private void PrepareCompanion() {
            CompanionRecruitment.Prepare(_self,
                Mathf.Max(0, _view.GetZDO().GetInt(RankKey, 0)) + 1, 30f);
            _companionCombat = GetComponent<ICompanionCombatPolicy>();
            SyncCompanionOrder();
        }
        /// <summary>
        /// Checks run in order. Hidden targets are refused. Without defending, MayAutoAttack must
        /// allow attacking. Companion locomotion defers to its policy, and non-followers accept
        /// anything. A follower refuses dead, non-enemy targets or any target while returning, and
        /// refuses while its owner crouches unless it is defending or was hit within 6 seconds.
        /// Otherwise GuildBanditRules.CanDefendFollower decides, using the distance to the owner,
        /// or 0 when the owner is not found.
        /// </summary>
        internal bool AdmitsCombatTarget(Character target, bool defending = false) {
            if (target == null || ActorConcealment.IsHidden(target)) return false;
            bool voluntary = defending || ActorConcealment.MayAutoAttack(_self);
            if (!voluntary) return false;
            if (_companionLocomotion) return _companionCombat != null && _companionCombat.CanEngage(target);
            if (!IsFollower) return true;
            if (target == null || target.IsDead() || !BaseAI.IsEnemy(_self, target)
                || _fallbackReturning) return false;
            var targetAi = target.GetBaseAI();
            // Any AnimalAI counts as passive, and so does a passive-aggressive monster that has no
            // target and is not alerted.
            var passiveAnimal = targetAi is AnimalAI
                || targetAi is MonsterAI passiveMonster && passiveMonster.m_passiveAggresive
                    && passiveMonster.GetTargetCreature() == null && !passiveMonster.IsAlerted();
            bool revealingHit = target == _fallbackAggressor
                && Time.time - _fallbackHitAt < 6f;
            var owner = FindPlayerById(_view.GetZDO().GetLong(SlaveOwnerKey, 0L));
            bool ruleFollowing = _view.GetZDO().GetBool(SlaveFollowKey, true);
            if (!defending && !revealingHit && ruleFollowing && FallbackLeaderCrouching(owner)) return false;
            return GuildBanditRules.CanDefendFollower(passiveAnimal, revealingHit,
                ruleFollowing && owner != null,
                owner != null ? Vector3.Distance(transform.position, owner.transform.position) : 0f);
        }
        /// <summary>
        /// Owner only. It drops the current target once that target has become hidden, and leaves
        /// the alert state as it is.
        /// </summary>
        internal void ReleaseConcealedCombatTarget() {
            if (_view == null || !_view.IsValid() || !_view.IsOwner() || _ai == null) return;
            var current = _ai.GetTargetCreature();
            if (!ActorConcealment.IsHidden(current)) return;
            NpcTargetRequests.ClearIf(_ai, current, NpcAlertChange.Keep);
        }
        /// <summary>
        /// Hysteresis stops flicker at the boundary. Returning starts beyond 12 m and lasts until
        /// within 4.8 m, so at 10 m the flag keeps whatever value it had. It is always false when
        /// the bandit is not following or the owner is not found.
        /// </summary>
        private void UpdateFallbackReturn(Player owner, bool follow) {
            float distance = owner != null ? Vector3.Distance(transform.position, owner.transform.position) : 0f;
            _fallbackReturning = follow && owner != null && (_fallbackReturning ? distance > 4.8f : distance > 12f);
        }
        /// <summary>
        /// The fallback sneak is switched off first, which restores saved speeds before
        /// CompanionRecruitment may take over movement. The returned flag decides which path steers
        /// later ticks.
        /// </summary>
        private void SyncCompanionOrder() {
            if (_view == null || !_view.IsValid() || !_view.IsOwner()) return;
            var zdo = _view.GetZDO();
            SetFallbackSneak(null, false, false);
            _companionLocomotion = CompanionRecruitment.SetFollowOrder(_self,
                zdo.GetLong(SlaveOwnerKey, 0L), zdo.GetBool(SlaveFollowKey, true));
        }
        /// <summary>
        /// Returns 0 when the components or view are missing.
        /// </summary>
        internal int EffectiveRank => _self != null && _view != null && _view.IsValid()
            ? GuildBanditRules.EquipmentRank(_view.GetZDO().GetInt(RankKey, 0), _self.GetLevel()) : 0;
        internal void Equip() {
            // Owner only, and ObjectDB must be loaded because prefabs are looked up by name.
            if (_view == null || !_view.IsValid() || !_view.IsOwner() || _self == null || ObjectDB.instance == null) return;
            // A bandit striking at the instant rank inheritance arrives must not drop the weapon being
            // swung. InAttack is set synchronously in every combat path; the next tick retries.
            if (_self.InAttack() || _self.InDodge() || (GetComponent<GuildBanditSquad>()?.IsCastingRoleMagic ?? false)) return;
            var zdo = _view.GetZDO();
            int r = zdo.GetInt(RankKey, -1);
            // Stops when the rank is unset (-1) or already equipped. Because _equippedRank is only
            // updated at the end, an early return above is retried on the next Update.
            if (r < 0 || _equippedRank == r) return;
            var inv = _self.GetInventory();
            int level = _self.GetLevel();
            int baseRank = GuildBanditRules.EquipmentRank(r, level);
            var squad = GetComponent<GuildBanditSquad>();
            var role = squad?.Role ?? BanditSquadRole.Front;
            // A loadout and combat profile now belong to the battle role, not to
            // whether the member happens to share an inherited equipment rank.
            var items = GuildBanditRules.EquipmentForRole(baseRank, role);
            string weapon = GuildBanditRules.WeaponForRole(baseRank, IdentitySeed(zdo), role);
            bool twoHanded = GuildBanditRules.IsTwoHandedWeapon(weapon);
            // Replace only templates we created; otherwise every rank change
            // would clone a new weapon and exhaust the inventory.
            for (int i = 0; i < _generatedItems.Count; i++) {
                var previous = _generatedItems[i];
                if (previous == null) continue;
                _self.UnequipItem(previous, false);
                inv.RemoveItem(previous);
            }
            _generatedItems.Clear();
            for (int i = 0; i < items.Length; i++) {
                // Slot 4 always takes the chosen weapon. Slot 5 is skipped for two-handed weapons
                // and for roles without shields.
                if (i == 5 && (twoHanded || !GuildBanditSquadRules.UsesShield(role))) continue;
                string id = i == 4 ? weapon : items[i];
                var prefab = ObjectDB.instance.GetItemPrefab(id);
                // When the weapon prefab is missing, casters fall back to StaffFireball and other
                // roles fall back to the table entry.
                if (prefab == null && i == 4)
                    prefab = ObjectDB.instance.GetItemPrefab(GuildBanditSquadRules.IsCaster(role) ? "StaffFireball" : items[i]);
                var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop == null) continue;
                // Each piece is a clone with one item at full durability. Only items the inventory
                // accepted are tracked and, if equipable, equipped.
                var data = drop.m_itemData.Clone();
                data.m_dropPrefab = prefab;
                data.m_stack = 1;
                data.m_durability = data.GetMaxDurability();
                if (inv.AddItem(data)) {
                    _generatedItems.Add(data);
                    if (data.IsEquipable()) _self.EquipItem(data, false);
                }
            }
            // Bow users also get a full stack of ArrowCarapace. It is tracked like the other
            // items, so the next rebuild removes it.
            if (weapon.StartsWith("Bow", StringComparison.Ordinal)) {
                var ammo = ObjectDB.instance.GetItemPrefab("ArrowCarapace");
                var arrow = ammo != null ? ammo.GetComponent<ItemDrop>()?.m_itemData.Clone() : null;
                if (arrow != null) {
                    arrow.m_dropPrefab = ammo;
                    arrow.m_stack = arrow.m_shared.m_maxStackSize;
                    if (inv.AddItem(arrow)) _generatedItems.Add(arrow);
                }
            }
            // The combat profile is rebuilt from the same equipment rank and the martial rank
            // derived from it. Recording _equippedRank afterwards marks this rank as done.
            NpcCombatProfile.Configure(_self, GuildBanditRules.EquipmentRank(r, level),
                GuildBanditRules.MartialRank(GuildBanditRules.EquipmentRank(r, level), level),
                NpcRepertoireSeed.Get(_view));
            _equippedRank = r;
            zdo.Set(GearKey, true);
        }
        /// <summary>
        /// Forces a rebuild even when the stored rank is unchanged, for example after a level-up or
        /// a role change.
        /// </summary>
        internal void EquipForRole() {
            _equippedRank = -1;
            Equip();
        }

        public string GetHoverName() {
            return _self != null ? _self.GetHoverName() : "";
        }

        public float GetHoverOffset() {
            return 0f;
        }

        /// <summary>
        /// A surrendered bandit shows the surrender prompt to everyone. The owner sees order state,
        /// progress, relationship and a hint. Other players see the name with the owner's name in
        /// brackets, and unowned bandits show nothing.
        /// </summary>
        public string GetHoverText() {
            if (_self == null || _self.IsDead() || _view == null || !_view.IsValid()) return "";
            var zdo = _view.GetZDO();
            if (zdo.GetBool(SurrenderedKey, false)) return Tr.Format("bandit_surrender_hover", _self.m_name);
            long owner = zdo.GetLong(SlaveOwnerKey, 0L);
            if (owner != 0L) {
                var local = Player.m_localPlayer;
                if (local != null && local.GetPlayerID() == owner) {
                    string state = zdo.GetBool(SlaveFollowKey, true) ? "bandit_slave_hover_follow" : "bandit_slave_hover_wait";
                    return Tr.Format(state, _self.m_name) + "\n" + ProgressText() + "\n" + RelationshipText() + "\n" + Tr.Get("bandit_respect_hint");
                }
                string ownerName = zdo.GetString(SlaveOwnerNameKey, "");
                return string.IsNullOrEmpty(ownerName) ? _self.m_name : _self.m_name + " (" + ownerName + ")";
            }
            return "";
        }

        /// <summary>
        /// Holding the key does nothing. Any player may open the mercy window on a surrendered
        /// bandit. On the owner's follower, alt opens the window, and a plain use sends RecruitRpc,
        /// which toggles follow and wait.
        /// </summary>
        public bool Interact(Humanoid user, bool hold, bool alt) {
            var player = user as Player;
            if (hold || player == null || _self == null || _self.IsDead() || _view == null || !_view.IsValid()) return false;
            var zdo = _view.GetZDO();
            bool surrendered = zdo.GetBool(SurrenderedKey, false);
            long ownerId = zdo.GetLong(SlaveOwnerKey, 0L);
            if (!surrendered && ownerId == 0L) return false;
            if (!surrendered && ownerId != player.GetPlayerID()) return false;
            if (surrendered) return BanditMercyWindow.Open(this, player);
            if (alt) return BanditMercyWindow.Open(this, player);
            _view.InvokeRPC(RecruitRpc, new object[] { player.GetPlayerID(), player.GetPlayerName() });
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) {
            return false;
        }
        /// <summary>
        /// Maps the weighted pick to a local index, with Watch as the fallback. With a fire, the
        /// sit weight is 0.35; without one, it is 0.15.
        /// </summary>
        internal static int PickLeisure(float roll, bool hasFire) =>
            LeisureIndex(NpcLeisureRules.Pick(roll, hasFire ? LeisureByFire : LeisureNoFire, -1, NpcLeisureActivity.Watch));

        /// <summary>
        /// Only the sit weight changes between the two tables built from this.
        /// </summary>
        private static NpcLeisureOption[] LeisureTable(float sit) => new[] {
            new NpcLeisureOption(NpcLeisureActivity.Watch, 0.20f),
            new NpcLeisureOption(NpcLeisureActivity.Stroll, MealHeal),
            new NpcLeisureOption(NpcLeisureActivity.SitGround, sit),
            new NpcLeisureOption(NpcLeisureActivity.Rest, 0.08f),
            new NpcLeisureOption(NpcLeisureActivity.Gesture, 0.10f),
            new NpcLeisureOption(NpcLeisureActivity.Chat, 1f),
        };
        private static int LeisureIndex(NpcLeisureActivity activity) => activity switch {
            NpcLeisureActivity.Chat => LeisureChat,
            NpcLeisureActivity.Gesture => LeisureGesture,
            NpcLeisureActivity.Rest => LeisureRest,
            NpcLeisureActivity.SitGround => LeisureSit,
            NpcLeisureActivity.Stroll => LeisureStroll,
            _ => LeisureWatch,
        };

        /// <summary>
        /// Starts a new activity when none is running or the current one has expired, and keeps the
        /// AI following _spot. Actions run only once within 1.5 m horizontally.
        /// </summary>
        private void Leisure(Vector3 home, Vector3 fire, Vector3 post, ZDO zdo) {
            if (_leisure < 0 || Time.time >= _leisureUntil) StartLeisure(home, fire, post);
            var distance = _spot.transform.position - transform.position;
            distance.y = 0f;
            bool arrived = distance.sqrMagnitude < 1.5f * 1.5f;
            if (_ai.GetFollowTarget() != _spot) _ai.SetFollowTarget(_spot);
            if (!arrived) return;
            // Sitting and resting sheathe the weapon. A seat by a fire also faces the fire and
            // starts the meal clock.
            if (_leisure is LeisureSit or LeisureRest) NpcWeaponReadiness.Sheathe(_self);
            if (_leisure == LeisureSit) {
                Sit(true);
                if (fire != Vector3.zero) Face(fire);
                if (fire != Vector3.zero) Eat();
            } else if (_leisure == LeisureRest) {
                Rest(true);
            } else if (_leisure == LeisureWatch) {
                // Look outward, away from the camp center.
                Face(transform.position + (transform.position - home));
            }
        }
        /// <summary>
        /// Sitting and resting last 25 to 60 seconds, and other activities last 8 to 20 seconds.
        /// Active pursuits draw the weapon.
        /// </summary>
        void StartLeisure(Vector3 home, Vector3 fire, Vector3 post) {
            // Leaving the post stands up.
            Sit(false); Rest(false);
            _leisure = PickLeisure(UnityEngine.Random.value, fire != Vector3.zero);
            if (_leisure != LeisureSit && _leisure != LeisureRest) NpcWeaponReadiness.EnsureDrawn(_self);
            _leisureUntil = Time.time + ((_leisure == LeisureSit || _leisure == LeisureRest)
                ? UnityEngine.Random.Range(25f, 60f) : UnityEngine.Random.Range(8f, 20f));
            var spot = post;
            // A stroll picks a random point within 9.6 m of home. A seat sits on a circle of
            // radius Ring around the fire. Other activities stay at the post.
            if (_leisure == LeisureStroll) {
                var offset = UnityEngine.Random.insideUnitCircle * 9.6f;
                spot = home + new Vector3(offset.x, 0f, offset.y);
            } else if (_leisure == LeisureSit && fire != Vector3.zero) {
                // The bandit settles into a ring seat around the fire.
                float angle = UnityEngine.Random.Range(0f, 360f) * Mathf.Deg2Rad;
                spot = fire + new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle)) * Ring;
            }
            _spot.transform.position = spot;
            if (_leisure == LeisureGesture || _leisure == LeisureChat) Socialize(_leisure == LeisureChat);
        }
        /// <summary>
        /// With a mate within 8 m, the bandit stays put and faces it. A chat with no mate becomes a
        /// gesture. The gesture trigger always fires, and chatter shows only to a local player
        /// within 30 m while a mate is present.
        /// </summary>
        void Socialize(bool chat) {
            var mate = NearestMate(8f);
            if (mate != null) {
                _spot.transform.position = transform.position;
                Face(mate.transform.position);
            } else if (chat) { _leisure = LeisureGesture; }
            if (_animation != null)
                _animation.SetTrigger(LeisureGestures[UnityEngine.Random.Range(0, LeisureGestures.Length)]);
            if (chat && mate != null && Player.m_localPlayer != null &&
                (Player.m_localPlayer.transform.position - transform.position).sqrMagnitude < 30f * 30f)
                SayBubble(Tr.GetRandom("bandit_idle_chatter"));
        }
        /// <summary>
        /// Returns the closest living GuildBandit other than itself, strictly inside range, or
        /// null. It fills the shared LeisureNearby list.
        /// </summary>
        GuildBandit NearestMate(float range) {
            GuildBandit best = null;
            float bestSqr = range * range;
            // Activity choice must not search the whole loaded neighborhood.
            var chars = LeisureNearby;
            NpcNeighborhood.Gather(transform.position, range, chars);
            for (int i = 0; i < chars.Count; i++) {
                var character = chars[i];
                if (character == null || character == _self || character.IsDead()) continue;
                float sqr = (character.transform.position - transform.position).sqrMagnitude;
                if (sqr >= bestSqr) continue;
                var bandit = character.GetComponent<GuildBandit>();
                if (bandit == null) continue;
                best = bandit; bestSqr = sqr;
            }
            return best;
        }
        /// <summary>
        /// Targets within 0.1 m horizontally are ignored, so a near-zero vector is never
        /// normalized.
        /// </summary>
        void Face(Vector3 at) {
            var dir = at - transform.position;
            dir.y = 0f;
            if (dir.sqrMagnitude > 0.01f) _self.SetLookDir(dir.normalized);
        }
        /// <summary>
        /// Changes posture only when the requested state differs from the current one.
        /// </summary>
        void Rest(bool rest) {
            if (rest == _resting || _animation == null) return;
            _resting = rest;
            if (rest) NpcPosture.Hold(_animation, "emote_relax");
            else NpcPosture.StandUp(_animation);
        }
        void StopLeisure() { _leisure = -1; Rest(false); }
        // A personal name is the identity; the rank leads a spoken line. Only
        // voiced text passes through here, never the overhead hover label.
        internal string SpeakerName(string name) =>
            string.Concat("[", BanditStarProgressionRules.RankName(EffectiveRank + 2), "] ", name);
        // Existing clones read a missing progression value as "not migrated".
        private void MigrateRankScale() {
            // Owner only, and once per ZDO. Health keeps its percentage: at 50% of a 200 maximum
            // that rises to 300 after migration, health becomes 150.
            if (_view == null || !_view.IsValid() || !_view.IsOwner() || _self == null) return;
            var zdo = _view.GetZDO();
            if (zdo.GetBool(RankScaleKey, false)) return;
            float health = _self.GetHealthPercentage();
            int level = BanditStarProgressionRules.MigrateLevel(_self.GetLevel(), zdo.GetInt(RankKey, 0));
            _self.SetLevel(level);
            _self.SetHealth(_self.GetMaxHealth() * health);
            zdo.Set(RankScaleKey, true);
            // Clearing _equippedRank makes the next Update rebuild gear for the new level.
            _equippedRank = -1;
        }
        // Local owner only.
        internal void RecordCombatPractice(Character enemy) {
            // Only the owner's follower gains practice, and only against a live enemy it would
            // itself engage. Level 8 is the cap.
            if (!IsFollower || IsSurrendered || _view == null || !_view.IsValid() || !_view.IsOwner()
                || _self == null || _self.IsDead() || enemy == null || enemy.IsDead()
                || !BaseAI.IsEnemy(_self, enemy) || !AdmitsCombatTarget(enemy, false)
                || ZNet.instance == null) return;
            if (_self.GetLevel() >= 8) return;
            var zdo = _view.GetZDO();
            long now = ZNet.instance.GetTime().Ticks;
            long ready = zdo.GetLong(PracticeReadyKey, 0L);
            if (now < ready) return;
            int currentLevel = _self.GetLevel();
            // 60,000,000 ticks is 6 seconds. The cooldown is set before points are added, so every
            // qualifying call uses it up.
            zdo.Set(PracticeReadyKey, now + 60000000L);
            int experience = zdo.GetInt(StarExperienceKey, 0);
            BanditStarProgressionRules.Add(currentLevel, experience,
                BanditStarProgressionRules.PracticePoints(enemy.GetLevel()),
                out int advancedLevel, out int remaining);
            zdo.Set(StarExperienceKey, remaining, false);
            // On a level-up, health keeps its percentage and gear is rebuilt for the new level.
            if (advancedLevel == currentLevel) return;
            float health = _self.GetHealthPercentage();
            _self.SetLevel(advancedLevel);
            _self.SetHealth(_self.GetMaxHealth() * health);
            EquipForRole();
        }
        /// <summary>
        /// Rebuilt only when level, experience or role changes. Stars show as level minus one, so
        /// level 3 reads 2, and level 8 uses the maximum text.
        /// </summary>
        string ProgressText() {
            var zdo = _view.GetZDO();
            int level = _self.GetLevel();
            int experience = zdo.GetInt(StarExperienceKey, 0);
            int role = (int)(GetComponent<GuildBanditSquad>()?.Role ?? BanditSquadRole.Front);
            if (_progressText == null || level != _progressLevel || experience != _progressExperience
                || role != _progressRole) {
                _progressLevel = level;
                _progressExperience = experience;
                _progressRole = role;
                string roleText = Tr.Get(RoleLabels[Math.Max(0, Math.Min(RoleLabels.Length - 1, role))]);
                _progressText = level >= 8
                    ? Tr.Format("bandit_progress_max", roleText, level - 1, BanditStarProgressionRules.RankName(level))
                    : Tr.Format("bandit_progress", roleText, level - 1, experience, BanditStarProgressionRules.Required(level), BanditStarProgressionRules.RankName(level));
            }
            return _progressText;
        }

        /// <summary>
        /// Reads 0 without ZNet. All relationship deadlines are compared against this tick clock.
        /// </summary>
        private static long RelationshipClock => ZNet.instance != null ? ZNet.instance.GetTime().Ticks : 0L;
        /// <summary>
        /// A stored value is bounded. Otherwise pride comes from the seed mod 101, giving 0 to 100,
        /// and only the owner stores it. The uint cast keeps negative seeds in range: -1 becomes
        /// 4294967295, which gives 67.
        /// </summary>
        private int Pride(ZDO zdo) {
            int saved = zdo.GetInt(PrideKey, -1);
            if (saved >= 0) return BanditRelationshipRules.Bound(saved);
            saved = (int)((uint)IdentitySeed(zdo) % 101u);
            if (_view.IsOwner()) zdo.Set(PrideKey, saved, false);
            return saved;
        }
        // The first surrender decision is remembered for this member.
        private bool ResolveSurrender(ZDO zdo, bool leaderDead) {
            // Non-owners and departed bandits always get false. The first decision is rolled from
            // pride, leader loss and chance, then stored, and later calls reuse it until
            // TickRelationship clears it.
            if (!_view.IsOwner() || zdo.GetBool(DepartedKey, false)) return false;
            int choice = zdo.GetInt(SurrenderChoiceKey, 0);
            if (choice == 0) {
                choice = BanditRelationshipRules.AcceptsSurrender(Pride(zdo), leaderDead,
                    UnityEngine.Random.value) ? 1 : 2;
                zdo.Set(SurrenderChoiceKey, choice, false);
            }
            return choice == 1;
        }
        /// <summary>
        /// At 40 or more, any leave timer is cancelled. A gain while a timer runs pushes it to 120
        /// seconds from now (1,200,000,000 ticks). A drop to 30 or below with no timer starts one
        /// and warns. Between 31 and 39 with no timer, nothing is scheduled.
        /// </summary>
        private void ChangeLoyalty(int points) {
            var zdo = _view.GetZDO();
            int loyalty = BanditRelationshipRules.Change(zdo.GetInt(LoyaltyKey, 60), points);
            zdo.Set(LoyaltyKey, loyalty, false);
            if (loyalty >= 40) {
                zdo.Set(LeaveAtKey, 0L);
            } else if (points > 0 && zdo.GetLong(LeaveAtKey, 0L) != 0L) {
                zdo.Set(LeaveAtKey, RelationshipClock + 1200000000L);
            } else if (loyalty <= 30 && zdo.GetLong(LeaveAtKey, 0L) == 0L) {
                zdo.Set(LeaveAtKey, RelationshipClock + 1200000000L);
                SayBubble(Tr.GetRandom("bandit_loyalty_warning"));
            }
        }
        /// <summary>
        /// When the view is invalid these return the neutral defaults 50 and 60.
        /// </summary>
        internal int PrideScore => _view != null && _view.IsValid() ? Pride(_view.GetZDO()) : 50;
        internal int LoyaltyScore => _view != null && _view.IsValid() ? _view.GetZDO().GetInt(LoyaltyKey, 60) : 60;
        public void HealedBy(Character healer, float restoredHealth) {
            // Owner-side followers only. EarnsHealingCare is told whether the healer is the owner
            // or the bandit itself. The gain of 6 has a 120-second cooldown.
            if (_view == null || !_view.IsValid() || !_view.IsOwner() || !IsFollower
                || !BanditRelationshipRules.EarnsHealingCare(restoredHealth, _self.GetMaxHealth(),
                    healer is Player player && player.GetPlayerID() == FollowerOwnerId,
                    healer == _self)) return;
            var zdo = _view.GetZDO();
            long now = RelationshipClock;
            if (now < zdo.GetLong(HealingReadyKey, 0L)) return;
            zdo.Set(HealingReadyKey, now + 1200000000L);
            ChangeLoyalty(6);
        }
        public void ReportHunger(bool hungry) {
            // Writes hunger only when it changes. Ending hunger also clears any running neglect
            // deadline.
            if (_view == null || !_view.IsValid() || !_view.IsOwner() || !IsFollower) return;
            var zdo = _view.GetZDO();
            if (zdo.GetBool(HungryKey, false) != hungry) zdo.Set(HungryKey, hungry);
            if (!hungry && zdo.GetLong(NeglectAtKey, 0L) != 0L) zdo.Set(NeglectAtKey, 0L);
        }
        private void TickCareNeeds(ZDO zdo) {
            // Runs only while hungry. Being sheltered and idle means the owner is alive within 20
            // m, the bandit has no target and is not alerted, and the owner is not attacking.
            if (!zdo.GetBool(HungryKey, false)) return;
            var owner = FindPlayerById(FollowerOwnerId);
            bool shelteredIdle = owner != null && !owner.IsDead()
                && (owner.transform.position - transform.position).sqrMagnitude <= 20f * 20f
                && _ai.GetTargetCreature() == null && !_ai.IsAlerted() && !owner.InAttack();
            long deadline = zdo.GetLong(NeglectAtKey, 0L);
            long now = RelationshipClock;
            // An old deadline counts only when the previous sample is recent enough for
            // CareWindowContinues; after a longer gap the neglect clock starts over. Ticks are
            // divided by 1e7 to give seconds.
            long before = _lastCareSample > 0L && BanditRelationshipRules.CareWindowContinues(
                (now - _lastCareSample) / 1e7) ? deadline : 0L;
            _lastCareSample = now;
            // Leaving sheltered idle clears the deadline, so neglect is counted only while the
            // owner stays close and calm.
            if (!shelteredIdle) {
                if (deadline != 0L) zdo.Set(NeglectAtKey, 0L);
                return;
            }
            // The first counted tick sets a deadline 300 seconds ahead. Each time it passes,
            // loyalty drops by 2 and the deadline is set again.
            if (before == 0L) zdo.Set(NeglectAtKey, now + 3000000000L);
            else if (now >= before) {
                ChangeLoyalty(-2);
                zdo.Set(NeglectAtKey, now + 3000000000L);
            }
        }
        /// <summary>
        /// Requires the owner within 20 m. Gives 4 loyalty at most once per 120 seconds.
        /// </summary>
        public void AteWithCompany() {
            if (_view == null || !_view.IsValid() || !_view.IsOwner() || !IsFollower) return;
            var owner = FindPlayerById(FollowerOwnerId);
            if (owner == null || (owner.transform.position - transform.position).sqrMagnitude > 20f * 20f) return;
            var zdo = _view.GetZDO();
            long now = RelationshipClock;
            if (now < zdo.GetLong(CareReadyKey, 0L)) return;
            zdo.Set(CareReadyKey, now + 1200000000L);
            ChangeLoyalty(4);
        }
        internal string TreatRespectfully(Player player) {
            // Choice 0 asks for the respect reward.
            if (CanAddressFollower(player)) _view.InvokeRPC(CareRpc, new object[] { player.GetPlayerID(), 0 });
            return null;
        }
        internal string OfferFreedom(Player player) {
            // Choice 1 asks the owner to release the follower.
            if (CanAddressFollower(player)) _view.InvokeRPC(CareRpc, new object[] { player.GetPlayerID(), 1 });
            return null;
        }
        private bool CanAddressFollower(Player player) {
            // Only the bandit's own owner, alive and within 6 m, may address it.
            return player != null && !player.IsDead() && IsFollower
                && FollowerOwnerId == player.GetPlayerID()
                && (player.transform.position - transform.position).sqrMagnitude
                    <= 6f * 6f;
        }
        /// <summary>
        /// Owner side. The named player must be this bandit's owner and must match the sender.
        /// Choice 1 releases the bandit without disappointment, choice 0 gives 5 loyalty at most
        /// once per 120 seconds, and other values are ignored.
        /// </summary>
        private void RPC_Care(long sender, long playerId, int choice) {
            Player player;
            if (_view == null || !_view.IsValid() || !_view.IsOwner() || _self == null ||
                _self.IsDead() || playerId != FollowerOwnerId
                || !AuthorizedChoice(sender, playerId, out player)) return;
            if (choice == 1) { LeaveCompany(player, false); return; }
            if (choice != 0) return;
            var zdo = _view.GetZDO();
            long now = RelationshipClock;
            if (now < zdo.GetLong(RespectReadyKey, 0L)) return;
            zdo.Set(RespectReadyKey, now + 1200000000L);
            ChangeLoyalty(5);
            SayBubble(Tr.GetRandom("bandit_respect_reply"));
        }
        private bool TickRelationship(ZDO zdo) {
            // A departed bandit returns true every tick, which ends Update before any other duty
            // runs.
            if (zdo.GetBool(DepartedKey, false)) { ApplyDeparture(zdo); return true; }
            // Once a free bandit is back above 65% health with no target, its stored surrender
            // decision is cleared, so the next fight rolls again.
            if (zdo.GetInt(SurrenderChoiceKey, 0) != 0 && !IsSurrendered && !IsFollower
                && _self.GetHealthPercentage() >= 0.65f && _ai.GetTargetCreature() == null)
                zdo.Set(SurrenderChoiceKey, 0, false);
            if (!IsFollower) return false;
            TickCareNeeds(zdo);
            long leaveAt = zdo.GetLong(LeaveAtKey, 0L);
            // Leaving needs a running timer that has passed and WantsToLeave agreeing with the
            // current loyalty and pride.
            if (leaveAt <= 0L || RelationshipClock < leaveAt
                || !BanditRelationshipRules.WantsToLeave(zdo.GetInt(LoyaltyKey, 60), Pride(zdo))) return false;
            // Never rip an NPC out of combat, running water, or a leap.
            if (_ai.GetTargetCreature() != null || _ai.IsAlerted() || _self.InAttack()
                || _self.IsSwimming() || !_self.IsOnGround()) return false;
            // Departure needs the owner's position for its direction, so the bandit stays while
            // the owner cannot be found.
            var owner = FindPlayerById(FollowerOwnerId);
            if (owner != null) LeaveCompany(owner, true);
            return zdo.GetBool(DepartedKey, false);
        }
        private void LeaveCompany(Player owner, bool disappointed) {
            // If CompanionRecruitment exists and refuses the release, nothing changes.
            if (CompanionRecruitment.Available && !CompanionRecruitment.Release(_self, FollowerOwnerId)) return;
            var zdo = _view.GetZDO();
            // The departure point lies 30 m from the bandit, directly away from the owner. Within
            // 1 m of the owner, the owner's backward direction is used instead.
            var away = transform.position - owner.transform.position;
            away.y = 0f;
            if (away.sqrMagnitude < 1f) away = -owner.transform.forward;
            zdo.Set(DeparturePointKey, transform.position + away.normalized * 30f);
            // Clears owner, surrender and home, and marks the bandit departed. Its faction is left
            // as it is, because ApplyAllegiance keeps departed bandits on the players' side.
            zdo.Set(DepartedKey, true);
            zdo.Set(SlaveOwnerKey, 0L);
            zdo.Set(SlaveOwnerNameKey, "");
            zdo.Set(SlaveFollowKey, false);
            zdo.Set(SurrenderedKey, false);
            zdo.Set(HomeKey, Vector3.zero);
            _companionLocomotion = false;
            _companionCombat = null;
            CancelCombatTechnique();
            SetSurrenderPose(false);
            Sit(false);
            NpcTargetRequests.Clear(_ai, NpcAlertChange.LowerFlag);
            _ai.SetFollowTarget(null);
            SayBubble(Tr.GetRandom(disappointed ? "bandit_leave_disappointed" : "bandit_leave_free"));
            ApplyDeparture(zdo);
        }
        /// <summary>
        /// Runs once per component instance. With no stored point, it patrols toward its current
        /// position.
        /// </summary>
        private void ApplyDeparture(ZDO zdo) {
            if (_departureApplied) return;
            _ai.SetFollowTarget(null);
            SetDeparturePatrol(_ai, zdo.GetVec3(DeparturePointKey, transform.position));
            _departureApplied = true;
        }
        /// <summary>
        /// Rebuilt only when pride or loyalty changes.
        /// </summary>
        private string RelationshipText() {
            var zdo = _view.GetZDO();
            int pride = Pride(zdo), loyalty = zdo.GetInt(LoyaltyKey, 60);
            if (_relationshipText == null || _relationshipPride != pride
                || _relationshipLoyalty != loyalty) {
                _relationshipPride = pride; _relationshipLoyalty = loyalty;
                _relationshipText = Tr.Format("bandit_relationship", pride, loyalty);
            }
            return _relationshipText;
        }
        private void RegisterRoutine() {
            // Registers once, and needs the foundation's intent service. The two providers are
            // created lazily and reused across enable cycles.
            if (_routineLease != null || _ai == null
                || !PRIRONOR.Foundation.Kernel.MTFoundationPlugin.TryGetNpcIntents(out var service)) return;
            _routine ??= new BanditRoutine(this); _surrenderHold ??= new BanditSurrenderHold(this);
            _routineLease = service.Register(_ai, _routine); _surrenderLease = service.Register(_ai, _surrenderHold);
        }
        private void ReleaseRoutine() {
            _routineLease?.Dispose(); _routineLease = null;
            _surrenderLease?.Dispose(); _surrenderLease = null;
        }
        /// <summary>
        /// Active only while the bandit is surrendered. Entering it cancels any technique, and
        /// every update pins the bandit in place.
        /// </summary>
        private sealed class BanditSurrenderHold : INpcIntentProvider, INpcState {
            private readonly GuildBandit _o; internal BanditSurrenderHold(GuildBandit owner) => _o = owner;
            public NpcIntentKind Kind => NpcIntentKind.ForcedReturn;
            public int Priority => 0;
            public bool CanExecute(NpcContext context) => _o.isActiveAndEnabled && _o._self != null
                && !_o._self.IsDead() && _o.IsSurrendered;
            public INpcState CreateState(NpcContext context) => this;
            public void Enter(NpcContext context) {
                _o.CancelCombatTechnique();
            }
            public bool Update(NpcContext context, float dt) {
                _o.HoldSurrenderInPlace();
                return false;
            }
            public void Exit(NpcContext context) {}
        }
        /// <summary>
        /// Runs only on the owner, once Update releases the hold. Bandits without a home give way
        /// while they hold a target, whereas guards stay in the routine because Guard handles
        /// targets itself.
        /// </summary>
        private sealed class BanditRoutine : INpcIntentProvider, INpcIntentCommitment, INpcControlledState {
            private readonly GuildBandit _o; internal BanditRoutine(GuildBandit owner) => _o = owner;
            public NpcIntentKind Kind => NpcIntentKind.FollowOrPatrol;
            public int Priority => 0;
            public float MinCommitSeconds => 0.4f;
            public bool CanExecute(NpcContext context) => !_o._routineHeld && _o.isActiveAndEnabled && _o._self != null
                && !_o._self.IsDead() && _o._ai != null && _o._view != null && _o._view.IsValid()
                && _o._view.IsOwner() && (_o._routineHome != Vector3.zero
                    || _o._ai.GetTargetCreature() == null); // Owner only, the old guard
            public bool CanContinue(NpcContext context) => CanExecute(context);
            public INpcState CreateState(NpcContext context) => this;
            public void Enter(NpcContext context) {
                _o._nextRoutine = 0f;
            }
            /// <summary>
            /// Drive always reports Vanilla, so control passes through
            /// NpcControlRules.AllowsVanilla.
            /// </summary>
            public bool Update(NpcContext context, float dt) => NpcControlRules.AllowsVanilla(Drive(context, dt));
            public NpcControlMode Drive(NpcContext context, float dt) {
                // Steps the routine at most once per Every seconds, however often the service
                // calls.
                if (Time.time >= _o._nextRoutine) { _o._nextRoutine = Time.time + Every; _o.RoutineStep(_o._view.GetZDO()); }
                return NpcControlMode.Vanilla;
            }
            public void Exit(NpcContext context) {
                // Leaving the routine stands the bandit up and draws its weapon for whatever takes
                // over.
                _o.PrepareCombat();
            }
        }
        private void OnEnable() { GuildFollowerLinks.Add(_self, this); RegisterRoutine(); }
        private void OnDisable() {
            ReleaseRoutine();
            // Restores walk and run speeds before the component goes inactive.
            if (_view != null && _view.IsValid() && _view.IsOwner()) SetFallbackSneak(null, false, false);
            GuildFollowerLinks.Remove(_self, this);
        }
        /// <summary>
        /// UsesCompanionDailyLife follows the owner link, so only followers take part.
        /// </summary>
        public bool RequiresWages => false;
        public bool UsesCompanionDailyLife => IsFollower;
        internal bool IsSurrendered => _view != null && _view.IsValid() && _view.GetZDO().GetBool(SurrenderedKey, false);
        internal bool IsFollower => _view != null && _view.IsValid() && _view.GetZDO().GetLong(SlaveOwnerKey, 0L) != 0L;
        /// <summary>
        /// Absent follow flags read as true, so a new follower follows by default.
        /// </summary>
        internal bool FollowerFollowing => _view != null && _view.IsValid() && _view.GetZDO().GetBool(SlaveFollowKey, true);
        // Some vanilla crouch paths expose a local field independent of its
        // Animator parameter, so query the controller that actually owns that
        // hash.
        private bool FallbackLeaderCrouching(Player owner) {
            // The local player is asked directly. A remote player's crouch is read from their
            // animator, which is cached per player.
            if (owner == null || owner.IsDead()) return false;
            if (owner == Player.m_localPlayer) return owner.IsCrouching();
            if (_fallbackCrouchLeader != owner) {
                _fallbackCrouchLeader = owner;
                _fallbackLeaderAnimator = owner.GetComponentInChildren<Animator>();
            }
            return _fallbackLeaderAnimator != null && _fallbackLeaderAnimator.GetBool(CrouchingHash);
        }
        // Match vanilla's observable sneak state on the owner and on clients.
        private void SetFallbackSneak(Player owner, bool following, bool fighting) {
            // The bandit sneaks only on the fallback path, when following a crouching owner while
            // not fighting or swimming. A null owner always turns sneaking off.
            bool sneak = !_companionLocomotion && following && !fighting && _self != null
                && !_self.IsSwimming() && FallbackLeaderCrouching(owner);
            if (sneak == _fallbackSneaking) {
                // While still sneaking, speed is re-applied each call. Both speeds become max(1,
                // crouch speed times 1.1): a crouch speed of 2 gives 2.2, and 0.8 gives 1.
                if (sneak) _self.m_speed = _self.m_runSpeed = Mathf.Max(1f,
                    owner.m_crouchSpeed * 1.1f);
                return;
            }
            _fallbackSneaking = sneak;
            // The crouching animator bool carries the state to other clients.
            // TryGetFallbackSneakFactor reads it there.
            _animation?.SetBool(CrouchingHash, sneak);
            if (_self == null) return;
            if (sneak) {
                _fallbackWalk = _self.m_speed;
                _fallbackRun = _self.m_runSpeed;
                _self.m_speed = _self.m_runSpeed = Mathf.Max(1f,
                    owner.m_crouchSpeed * 1.1f);
            } else {
                if (_fallbackWalk >= 0f) _self.m_speed = _fallbackWalk;
                if (_fallbackRun >= 0f) _self.m_runSpeed = _fallbackRun;
                _fallbackWalk = _fallbackRun = -1f;
            }
        }
        /// <summary>
        /// The owner reads its own flag, while other clients read the body animator. The leader is
        /// looked up again when the owner id changes, and at most every 0.5 seconds while missing.
        /// The factor is the leader's stealth factor clamped to 0.2 to 1.
        /// </summary>
        internal bool TryGetFallbackSneakFactor(out float factor) {
            factor = 1f;
            if (_companionLocomotion || !IsFollower || !FollowerFollowing || _self == null
                || _self.IsDead() || _self.IsSwimming()) return false;
            bool sneaking = _view.IsOwner()
                ? _fallbackSneaking
                : _fallbackBodyAnimator != null && _fallbackBodyAnimator.GetBool(CrouchingHash);
            if (!sneaking) return false;
            long owner = FollowerOwnerId;
            if (_stealthLeaderId != owner) {
                _stealthLeaderId = owner; _stealthLeader = null; _resolveStealthLeaderAt = 0f;
            }
            if (_stealthLeader == null && Time.time >= _resolveStealthLeaderAt) {
                _resolveStealthLeaderAt = Time.time + 0.5f;
                _stealthLeader = FindPlayerById(owner);
            }
            var leader = _stealthLeader;
            if (leader == null || leader.IsDead()) return false;
            factor = Mathf.Clamp(leader.GetStealthFactor(), 0.2f, 1f);
            return true;
        }
        /// <summary>
        /// Registers the handlers on every client, then prepares companion links for bandits
        /// already surrendered or owned.
        /// </summary>
        private void RegisterSurrenderRpc() {
            if (_view != null && _view.IsValid()) {
                _view.Register<long, string>(RecruitRpc, RPC_RecruitOrCommand);
                _view.Register<long, int>(CareRpc, RPC_Care);
                _view.Register<long>(ExecuteRpc, RPC_ExecuteSurrendered);
                _view.Register<long, string>(SpareRpc, RPC_SpareSurrendered);
                if (IsSurrendered || IsFollower) PrepareCompanion();
            }
        }
        /// <summary>
        /// Static hook for an incoming hit. On a surrendered bandit, damage is zeroed during the
        /// mercy window and otherwise left alone, so an execution lands. Followers and departed
        /// bandits are not affected. Only player or player-faction attackers count.
        /// </summary>
        internal static void InterceptLethalHit(Character victim, HitData hit) {
            if (victim == null || hit == null || victim.IsDead()) return;
            var bandit = victim.GetComponent<GuildBandit>();
            if (bandit == null || bandit._view == null || !bandit._view.IsValid()) return;
            if (bandit.IsSurrendered) {
                if (Time.time < bandit._mercyUntil) hit.m_damage.Modify(0f);
                return;
            }
            if (bandit.IsFollower || bandit._view.GetZDO().GetBool(DepartedKey, false)) return;
            var attacker = hit.GetAttacker();
            if (attacker == null || (attacker.m_faction != Character.Faction.Players && !attacker.IsPlayer())) return;
            float health = victim.GetHealth(), max = victim.GetMaxHealth(), damage = hit.GetTotalDamage();
            if (max <= 0f || health <= 1f) return;
            // The hit must be lethal and health at most 65% of max, with no fighting ally.
            // ResolveSurrender returns false off the owner, so only the owner shortens the hit.
            if (health - damage <= 0f && health / max <= 0.65f
                && !bandit.HasFightingAlly()) {
                if (!bandit.ResolveSurrender(bandit._view.GetZDO(),
                    !bandit.IsLeader && LeaderZdo(bandit._view.GetZDO()) == null)) return;
                // Leaves a real, small health remainder, so the victim stays alive.
                float keep = Mathf.Max(2f, max * 0.12f), final = Mathf.Max(0f, health - keep);
                if (damage > 0f) hit.m_damage.Modify(final / damage);
            }
        }
        /// <summary>
        /// Owner only. A follower remembers its attacker for the 6-second retaliation window and
        /// leaves concealment when it may strike back on its own. Every damaging event then
        /// re-checks surrender.
        /// </summary>
        private void OnBanditDamaged(float damage, Character attacker) {
            if (_view == null || !_view.IsValid() || !_view.IsOwner() || _self == null || _self.IsDead()) return;
            if (damage > 0f && attacker != null && IsFollower) {
                _fallbackAggressor = attacker; _fallbackHitAt = Time.time;
                if (!_companionLocomotion && AdmitsCombatTarget(attacker, true)) ActorConcealment.Reveal(_self);
            }
            var zdo = _view.GetZDO();
            if (CheckShouldSurrender(zdo)) EnterSurrender(zdo);
        }
        private bool CheckShouldSurrender(ZDO zdo) {
            bool wasSurrendered = zdo.GetBool(SurrenderedKey, false);
            bool alreadyFollower = zdo.GetLong(SlaveOwnerKey, 0L) != 0L;
            bool routingLeaderDead = !IsLeader && LeaderZdo(zdo) == null;
            // ResolveSurrender comes last, so the random choice is rolled and stored only when
            // every other condition holds.
            return !zdo.GetBool(DepartedKey, false) && !HasFightingAlly()
                && GuildBanditRules.ShouldSurrender(_self.GetHealth(), _self.GetMaxHealth(),
                    IsLeader, routingLeaderDead, wasSurrendered, alreadyFollower)
                && ResolveSurrender(zdo, routingLeaderDead);
        }
        /// <summary>
        /// Mercy lasts 2.5 seconds and the first repeat plea waits 8 seconds. Clearing home drops
        /// the camp anchor, and ApplyAllegiance moves the bandit to the players' faction.
        /// </summary>
        private void EnterSurrender(ZDO zdo) {
            PrepareCompanion();
            zdo.Set(SurrenderedKey, true);
            zdo.Set(HomeKey, Vector3.zero);
            _mercyUntil = Time.time + 2.5f;
            _nextPleaAt = Time.time + 8f;
            ApplyAllegiance(zdo);
            CancelCombatTechnique();
            if (_ai != null) {
                NpcTargetRequests.Clear(_ai, NpcAlertChange.LowerFlag);
                _ai.SetFollowTarget(null);
                _ai.StopMoving();
            }
            _self.SetMoveDir(Vector3.zero);
            SetSurrenderPose(true);
            FaceNearestPlayer();
            SayBubble(Tr.GetRandom("bandit_surrender_plea"));
        }
        // Surrendered bandits keep their MonsterAI and become the owner's
        // companion under a stable personal name.
        private void ApplyAllegiance(ZDO zdo) {
            // Update runs this on every client, so names and factions match everywhere.
            if (_self == null || zdo == null) return;
            string name = zdo.GetString(PersonalNameKey, "");
            // Only the simulation owner publishes the durable personal alias.
            if (zdo.GetLong(SlaveOwnerKey, 0L) != 0L && _view.IsOwner() && !string.IsNullOrEmpty(name)
                && name.IndexOf('«') < 0) {
                name = CompanionRecruitment.WithAlias(_self, name);
                if (name != zdo.GetString(PersonalNameKey, ""))
                    zdo.Set(PersonalNameKey, name);
            }
            if (!string.IsNullOrEmpty(name)) _self.m_name = name;
            // Turning them is a permanent faction change.
            if ((zdo.GetBool(DepartedKey, false) || zdo.GetBool(SurrenderedKey, false)
                || zdo.GetLong(SlaveOwnerKey, 0L) != 0L) && _self.m_faction != Character.Faction.Players) {
                _self.m_faction = Character.Faction.Players;
                _self.m_group = "Players";
            }
        }
        // Returns true once the surrender/follower duty owns this bandit this tick.
        private bool TickSurrenderOrFollower(ZDO zdo) {
            // May start surrender on this very tick before the surrendered branch below reads the
            // flag.
            if (CheckShouldSurrender(zdo)) EnterSurrender(zdo);
            if (zdo.GetBool(SurrenderedKey, false)) {
                SetFallbackSneak(null, false, false);
                if (_ai != null) {
                    NpcTargetRequests.Clear(_ai, NpcAlertChange.LowerFlag);
                    _ai.SetFollowTarget(null);
                    _ai.StopMoving();
                }
                _self.SetMoveDir(Vector3.zero);
                SetSurrenderPose(true);
                FaceNearestPlayer();
                // A repeat plea comes every 9 to 14 seconds and shows only when this machine's
                // local player is within 14 m.
                if (Time.time >= _nextPleaAt) {
                    _nextPleaAt = Time.time + UnityEngine.Random.Range(9f, 14f);
                    if (Player.m_localPlayer != null &&
                        Vector3.Distance(transform.position, Player.m_localPlayer.transform.position) <= 14f)
                        SayBubble(Tr.GetRandom("bandit_surrender_plea"));
                }
                return true;
            }
            long owner = zdo.GetLong(SlaveOwnerKey, 0L);
            // Unowned bandits hand the tick back to Update.
            if (owner == 0L) {
                SetFallbackSneak(null, false, false);
                return false;
            }
            // On the fallback path, it tries again each tick to hand control to
            // CompanionRecruitment when that system exists.
            if (!_companionLocomotion && CompanionRecruitment.Available) SyncCompanionOrder();
            if (_companionLocomotion) {
                SetFallbackSneak(null, false, false);
                return true;
            }
            Sit(false);
            bool follow = zdo.GetBool(SlaveFollowKey, true);
            var target = ((BaseAI)_ai).GetTargetCreature();
            var ownerPlayer = FindPlayerById(owner);
            UpdateFallbackReturn(ownerPlayer, follow);
            // A current target that this follower would not engage is dropped, keeping the alert
            // state.
            if (target != null && !AdmitsCombatTarget(target, false)) {
                NpcTargetRequests.Clear(_ai, NpcAlertChange.Keep);
                target = null;
            }
            SetFallbackSneak(ownerPlayer, follow, target != null);
            // Idle, nearby followers look for the enemy closest to the owner within 22 m, and
            // raise the alert when they take it.
            if (target == null && ownerPlayer != null && !_fallbackReturning && !_fallbackSneaking
                && ActorConcealment.MayAutoAttack(_self)) {
                Character threat = FindEnemyNear(ownerPlayer.transform.position, 22f);
                if (threat != null) {
                    NpcTargetRequests.Set(_ai, threat, NpcAlertChange.RaiseFlag);
                    target = threat;
                }
            }
            // Following targets the owner only while there is no fight. Waiting sits on a guard
            // spot created at the bandit's own position.
            if (follow) {
                if (target == null && ownerPlayer != null && _ai.GetFollowTarget() != ownerPlayer.gameObject)
                    _ai.SetFollowTarget(ownerPlayer.gameObject);
            } else {
                if (_spot == null) { _spot = new GameObject("MT_BanditServantGuardSpot"); _spot.transform.position = transform.position; }
                if (target == null && _ai.GetFollowTarget() != _spot) _ai.SetFollowTarget(_spot);
            }
            return true;
        }
        private static Player FindPlayerById(long playerId) {
            // Id 0 means no player. Dead players never match, and the local player is checked as
            // well as the player list.
            if (playerId == 0L) return null;
            var players = Player.GetAllPlayers();
            for (int i = 0; i < players.Count; i++) {
                var player = players[i];
                if (player != null && !player.IsDead() && player.GetPlayerID() == playerId) return player;
            }
            return Player.m_localPlayer != null && !Player.m_localPlayer.IsDead() && Player.m_localPlayer.GetPlayerID() == playerId
                ? Player.m_localPlayer : null;
        }
        // A living bandit that is not already surrendered counts as a fighting ally nearby.
        private bool HasFightingAlly() {
            // The explicit distance test drops anything Gather returns beyond 40 m. Surrendered,
            // owned or departed bandits never count as allies.
            const float nearSqr = 40f * 40f;
            NpcNeighborhood.Gather(transform.position, 40f, AllyNearby); var list = AllyNearby;
            for (int i = 0; i < list.Count; i++) {
                var c = list[i];
                if (c == null || c == _self || c.IsDead() || (c.transform.position - transform.position).sqrMagnitude > nearSqr) continue;
                var b = c.GetComponent<GuildBandit>();
                if (b == null || b.IsSurrendered || b.IsFollower) continue;
                var v = b._view;
                if (v != null && v.IsValid() && v.GetZDO().GetBool(DepartedKey, false)) continue;
                return true;
            }
            return false;
        }
        private Character FindEnemyNear(Vector3 center, float radius) {
            // Returns the candidate closest to center, not to this bandit. Candidates must be
            // enemies this bandit would engage, and surrendered or owned bandits are skipped.
            float bestSqr = radius * radius; Character best = null;
            NpcNeighborhood.Gather(center, radius, BanditEnemyNearby); var list = BanditEnemyNearby;
            for (int i = 0; i < list.Count; i++) {
                var candidate = list[i];
                if (candidate == null || candidate == _self || candidate.IsDead()
                    || !BaseAI.IsEnemy(_self, candidate) || !AdmitsCombatTarget(candidate, false)) continue;
                var friendly = candidate.GetComponent<GuildBandit>();
                if (friendly != null && (friendly.IsSurrendered || friendly.IsFollower)) continue;
                float sqr = (candidate.transform.position - center).sqrMagnitude;
                if (sqr >= bestSqr) continue;
                bestSqr = sqr; best = candidate;
            }
            return best;
        }
        private void FaceNearestPlayer() {
            // Uses only this machine's local player, and only within 15 m.
            var player = Player.m_localPlayer;
            if (player == null || player.IsDead()) return;
            var toPlayer = player.transform.position - transform.position; toPlayer.y = 0f;
            if (toPlayer.sqrMagnitude > 0.01f && toPlayer.sqrMagnitude <= 15f * 15f)
                _self.SetLookDir(toPlayer.normalized);
        }
        private void SayBubble(string text) {
            if (string.IsNullOrEmpty(text) || Chat.instance == null || _self == null) return;
            // The bubble shows 1.9 m up, with the rank-prefixed speaker name.
            Chat.instance.SetNpcText(gameObject, Vector3.up * 1.9f, 20f, 6f,
                SpeakerName(_self.m_name), text, false);
        }
        // The owner picks Follow or Wait; the same call recruits an unclaimed
        // surrendered bandit.
        private void RPC_RecruitOrCommand(long sender, long playerId, string playerName) {
            // Owner only, and the sender must match the named player.
            if (_view == null || !_view.IsValid() || !_view.IsOwner() || _self == null || _self.IsDead() || playerId == 0L) return;
            Player player;
            if (!AuthorizedChoice(sender, playerId, out player)) return;
            var zdo = _view.GetZDO();
            if (zdo.GetBool(SurrenderedKey, false)) {
                string identity = zdo.GetString(PersonalNameKey, "");
                // The name is chosen in order: the stored name, CompanionRecruitment.PersonalName,
                // then a seeded pick from the name list. The chosen name is stored for later
                // calls.
                if (string.IsNullOrEmpty(identity)) {
                    identity = CompanionRecruitment.PersonalName(_self);
                    if (string.IsNullOrEmpty(identity)) {
                        string[] names = Tr.GetList("barbarian_names");
                        // Seed -1 with 20 names becomes 4294967295 mod 20, which is index 15.
                        if (names.Length != 0) identity = names[(int)((uint)IdentitySeed(zdo) % (uint)names.Length)];
                    }
                    if (!string.IsNullOrEmpty(identity)) zdo.Set(PersonalNameKey, identity);
                }
                identity = CompanionRecruitment.WithAlias(_self, identity);
                if (!string.IsNullOrEmpty(identity)) { zdo.Set(PersonalNameKey, identity); _self.m_name = identity; }
                // Recruitment resets hunger, neglect and the leave timer, and sets loyalty to 60
                // before the owner link is written.
                zdo.Set(HungryKey, false);
                zdo.Set(NeglectAtKey, 0L);
                zdo.Set(LoyaltyKey, 60, false);
                zdo.Set(LeaveAtKey, 0L);
                zdo.Set(SurrenderedKey, false);
                zdo.Set(SlaveOwnerKey, playerId);
                zdo.Set(SlaveOwnerNameKey, playerName ?? "");
                zdo.Set(SlaveFollowKey, true);
                zdo.Set(HomeKey, Vector3.zero);   // leave any old camp anchor behind for good
                ApplyAllegiance(zdo);
                SetSurrenderPose(false);
                Sit(false);
                _self.Heal(_self.GetMaxHealth(), true);   // recruited bandit shows off fully rested
                if (_animation != null) _animation.SetTrigger("emote_cheer");
                var owner = FindPlayerById(playerId);
                if (owner != null && _ai != null) {
                    NpcTargetRequests.Clear(_ai, NpcAlertChange.LowerFlag);
                    _ai.SetFollowTarget(owner.gameObject);
                }
                SyncCompanionOrder();
                SayBubble(Tr.GetRandom("bandit_slave_recruited"));
                return;
            }
            if (zdo.GetLong(SlaveOwnerKey, 0L) != playerId) return;   // someone else's prisoner: theirs alone
            // Each command flips the stored follow flag, and SyncCompanionOrder decides whether
            // the fallback code below still steers.
            bool nowFollow = !zdo.GetBool(SlaveFollowKey, true);
            zdo.Set(SlaveFollowKey, nowFollow);
            SyncCompanionOrder();
            if (_companionLocomotion) { SayBubble(Tr.Get(nowFollow ? "bandit_slave_order_follow" : "bandit_slave_order_wait")); return; }
            if (nowFollow) {
                var owner = FindPlayerById(playerId);
                if (owner != null && _ai != null) _ai.SetFollowTarget(owner.gameObject);
                SayBubble(Tr.Get("bandit_slave_order_follow"));
            } else {
                // The guard spot moves to wherever the bandit stands when told to wait.
                if (_spot == null) { _spot = new GameObject("MT_BanditServantGuardSpot"); }
                _spot.transform.position = transform.position;
                if (_ai != null) _ai.SetFollowTarget(_spot);
                SayBubble(Tr.Get("bandit_slave_order_wait"));
            }
        }
        /// <summary>
        /// Called every update by BanditSurrenderHold. Clears targets with the alert lowered, drops
        /// the follow target and stops movement.
        /// </summary>
        internal void HoldSurrenderInPlace() {
            if (_ai != null) {
                NpcTargetRequests.Clear(_ai, NpcAlertChange.LowerFlag);
                _ai.SetFollowTarget(null);
                _ai.StopMoving();
            }
            _self.SetMoveDir(Vector3.zero);
        }

        void Awake() {
            // Caches components, and a random first tick within one second keeps bandits from
            // ticking together. The death and damage events feed OnLeaderDeath and surrender
            // checks.
            _view = GetComponent<ZNetView>();
            _ai = GetComponent<MonsterAI>(); _squad = GetComponent<GuildBanditSquad>();
            GuildBanditCombat.Configure(_ai);
            _self = GetComponent<Humanoid>();
            _animation = GetComponent<ZSyncAnimation>();
            _fallbackBodyAnimator = _self != null ? _self.GetComponentInChildren<Animator>() : null;
            _next = Time.time + UnityEngine.Random.Range(0f, Every);
            if (_self != null) {
                _self.m_onDeath += OnLeaderDeath;
                _self.m_onDamaged += OnBanditDamaged;
            }
            RegisterSurrenderRpc();
            NpcTechniqueCasting.Changed += ResetTechnique;
        }
        internal int IdentitySeed(ZDO zdo) {
            // Stable for each ZDO. 0 means unset, so a uid hash of 0 becomes 1. Only the owner
            // stores it, and other clients derive the same value from the uid.
            if (zdo == null) return 0;
            int seed = zdo.GetInt(SeedKey, 0);
            if (seed != 0) return seed;
            seed = zdo.m_uid.GetHashCode();
            if (seed == 0) seed = 1;
            if (_view != null && _view.IsOwner()) zdo.Set(SeedKey, seed, false);
            return seed;
        }
        void Start() {
            // Sets the title from seed and leadership, migrates old level scales, applies
            // allegiance and configures combat. Only the owner equips.
            if (_self == null || _view == null || !_view.IsValid()) return;
            _self.m_name = GuildBanditRules.Title(IdentitySeed(_view.GetZDO()), IsLeader,
                Tr.GetList("barbarian_names"), Tr.GetList(IsLeader
                    ? "barbarian_leader_nicknames" : "barbarian_nicknames"), _self.m_name);
            MigrateRankScale();
            ApplyAllegiance(_view.GetZDO());
            int sourceRank = _view.GetZDO().GetInt(RankKey, 0);
            NpcCombatProfile.Configure(_self, GuildBanditRules.EquipmentRank(sourceRank, _self.GetLevel()),
                GuildBanditRules.MartialRank(GuildBanditRules.EquipmentRank(sourceRank, _self.GetLevel()), _self.GetLevel()),
                NpcRepertoireSeed.Get(_view));
            if (_view.IsOwner()) Equip();
        }
        void OnDestroy() {
            // Unsubscribes from every event and destroys any spot object this bandit created.
            GuildFollowerLinks.Remove(_self, this);
            if (_self != null) { _self.m_onDeath -= OnLeaderDeath; _self.m_onDamaged -= OnBanditDamaged; }
            NpcTechniqueCasting.Changed -= ResetTechnique;
            ResetTechnique();
            if (_spot != null) Destroy(_spot);
        }

        internal static void Setup(GameObject go, int rank, int level, ZDOID leader, float power) {
            // Spawning stops unless BanditEncounterRules.CanSpawn accepts the power.
            if (go == null || !BanditEncounterRules.CanSpawn(power)) return;
            // The rare adventurer Outlaw is always at least a veteran.
            if (go.name.StartsWith("MT_AventureroRenegado", StringComparison.Ordinal))
                rank = Math.Max(2, rank);
            var view = go.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) return;
            var zdo = view.GetZDO();
            // The rank is scaled by power before storage. Setting RankScaleKey skips migration for
            // new spawns. The level starts from at least rank plus 2 before scaling.
            rank = BanditEncounterRules.Rank(rank, power);
            zdo.Set(RankKey, rank, false);
            zdo.Set(RankScaleKey, true);
            if (!leader.IsNone()) zdo.Set(LeaderKey, leader);
            go.GetComponent<Character>()?.SetLevel(BanditEncounterRules.Level(
                Math.Max(level, rank + 2), power));
            go.GetComponent<GuildBandit>()?.Equip();
        }

        /// <summary>
        /// NpcTechniqueCasting.Changed calls this, so the next TryCombatTechnique attaches again.
        /// </summary>
        void ResetTechnique() { _technique?.Dispose(); _technique = null; _techniqueTried = false; }
        internal bool TryCombatTechnique(Character target, float dt) {
            // Owner only. Caster roles never use techniques and cancel any in flight.
            if (_ai == null || _self == null || _self.IsDead()
                || _view == null || !_view.IsValid() || !_view.IsOwner()
                || target == null) return false;
            if (GuildBanditSquadRules.IsCaster(_squad?.Role ?? BanditSquadRole.Front)) {
                CancelCombatTechnique(); return false;
            }
            int equipmentRank = _view.GetZDO().GetInt(RankKey, -1);
            int martialRank = GuildBanditRules.MartialRank(GuildBanditRules.EquipmentRank(equipmentRank, _self.GetLevel()), _self.GetLevel());
            // At martial rank 7 or higher the count is 0, yet casting still goes ahead. Below
            // that, a count of 0 means no techniques.
            int count = martialRank >= 7 ? 0 : GuildNpcRepertoireRules.BanditCount(GuildBanditRules.EquipmentRank(equipmentRank, _self.GetLevel()), IsLeader);
            if (count <= 0 && martialRank < 7) return false;
            // Attaches once per reset and spends the bandit's own mana scaled by martial rank. The
            // repertoire is re-learned on every call.
            if (!_techniqueTried) {
                _techniqueTried = true; _technique = NpcTechniqueCasting.Attach(_self);
                (_technique as INpcTechniqueMana)?.UseOwnMana(martialRank);
            }
            if (_technique == null) return false;
            _technique.Learn(NpcRepertoireSeed.Get(_view), count);
            return _technique.Tick(target, martialRank, dt);
        }
        /// <summary>
        /// Stands up, ends leisure, resets the meal so it can happen again, and draws the weapon.
        /// </summary>
        internal void PrepareCombat() { StopLeisure(); Sit(false); _ate = false; _eatAt = -1f; NpcWeaponReadiness.EnsureDrawn(_self); }
        internal void CancelCombatTechnique() => _technique?.Cancel();

        void Update() {
            // Every client applies allegiance, but only the owner carries on. The first duty that
            // claims the tick returns early.
            if (Time.time < _next) return;
            _next = Time.time + Every;
            if (_view == null || !_view.IsValid() || _self == null || _self.IsDead() || _ai == null) return;
            var zdo = _view.GetZDO();
            ApplyAllegiance(zdo);
            if (!_view.IsOwner()) return;   // only the simulation owner steers the shared group
            if (_equippedRank != zdo.GetInt(RankKey, -1)) Equip();   // late rank inheritance, once
            _routineHeld = true;
            if (TickRelationship(zdo)) return;
            if (TickSurrenderOrFollower(zdo)) return;   // ending/continuing surrender or follower duty owns this tick
            // The routine is released only here. A guard anchor or a target leaves the rest to
            // BanditRoutine or vanilla combat.
            _routineHome = zdo.GetVec3(HomeKey, Vector3.zero); _routineHeld = false;
            if (_routineHome != Vector3.zero) return;
            if (_ai.GetTargetCreature() != null) { PrepareCombat(); return; }
            // Exactly one member owns camp phases and one shared fire.
            if (IsLeader) Decide(zdo);
        }
        /// <summary>
        /// A guard anchor wins. Otherwise bandits camp when the leader's phase is 1 and its fire is
        /// set, and roam in any other case.
        /// </summary>
        private void RoutineStep(ZDO zdo) {
            if (_routineHome != Vector3.zero) { Guard(_routineHome, zdo); return; }
            var leader = IsLeader ? zdo : LeaderZdo(zdo);
            Vector3 inheritedFire = leader != null ? leader.GetVec3(FireAtKey, Vector3.zero) : Vector3.zero;
            if (leader != null && leader.GetInt(PhaseKey, 0) == 1 && inheritedFire != Vector3.zero) {
                Camp(inheritedFire, zdo);
            } else {
                Roam(zdo);
            }
        }

        // Tags a live barbarian with its camp anchor; followers guard around it.
        internal static void SetHome(GameObject go, Vector3 home) => SetHome(go, home, Vector3.zero);
        /// <summary>
        /// A zero fire vector leaves any stored fire untouched.
        /// </summary>
        internal static void SetHome(GameObject go, Vector3 home, Vector3 fire) {
            var view = go != null ? go.GetComponent<ZNetView>() : null;
            if (view == null || !view.IsValid()) return;
            view.GetZDO().Set(HomeKey, home);
            if (fire != Vector3.zero) view.GetZDO().Set(FireAtKey, fire);
        }
        // A camp's standing ground, tagged by a source (the breakout, a future quest event).
        internal static Vector3 HomeOf(Character c) {
            // Returns Vector3.zero for a null character, a missing view or an untagged bandit.
            var view = c != null ? c.GetComponent<ZNetView>() : null;
            return view != null && view.IsValid() ? view.GetZDO().GetVec3(HomeKey, Vector3.zero) : Vector3.zero;
        }
        // Every member ignores hostiles beyond this radius of its home.
        private void Guard(Vector3 home, ZDO zdo) {
            // Targets more than 24 m from home are dropped, keeping the alert state.
            var target = ((BaseAI)_ai).GetTargetCreature();
            const float rangeSqr = 24f * 24f;
            if (target != null && (target.transform.position - home).sqrMagnitude > rangeSqr) {
                NpcTargetRequests.Clear(_ai, NpcAlertChange.Keep);   // bow off stale out-of-range foes
                target = null;
            }
            // Fixed, persistent station per member inside the ring, so the squad stays
            // spread out without converging on one point.
            if (_spot == null) {
                _spot = new GameObject("MT_BanditPost");
                // The angle is the uid hash's absolute value mod 360, in degrees; a hash of 725
                // gives 5 degrees. The radius is Ring with a fire and 6 m without one.
                float angle = (Mathf.Abs(zdo.m_uid.GetHashCode()) % 360) * Mathf.Deg2Rad;
                float ringRadius = zdo.GetVec3(FireAtKey, Vector3.zero) != Vector3.zero ? Ring : 6f;
                _spot.transform.position = home + new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle)) * ringRadius;
            }   // per-member 0–360° offset so the squad spreads out rather than piling together
            var fire = zdo.GetVec3(FireAtKey, Vector3.zero);   // the shared fire, once a leader lights one
            // Fighting or attacking ends leisure at once.
            if (target != null || _self.InAttack()) { Sit(false); StopLeisure(); return; }
            if (_post == Vector3.zero) _post = _spot.transform.position;
            Leisure(home, fire, _post, zdo);
        }

        private static ZDO LeaderZdo(ZDO zdo) {
            // Returns null when no leader is recorded, ZDOMan is missing, or the leader ZDO is not
            // known here.
            var id = zdo.GetZDOID(LeaderKey);
            return !id.IsNone() && ZDOMan.instance != null ? ZDOMan.instance.GetZDO(id) : null;
        }

        // Decide the shared camp's next phase from the world clock. The owner only.
        private void Decide(ZDO zdo) {
            // Falls back to Time.time without ZNet. A missing SinceKey is set to now, so the first
            // phase measures from this call.
            double now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;
            int phase = zdo.GetInt(PhaseKey, 0);
            float since = zdo.GetFloat(SinceKey, -1f);
            if (since < 0f) { since = (float)now; zdo.Set(SinceKey, since); }
            if (((BaseAI)_ai).GetTargetCreature() != null) return;   // never camp mid-fight
            int next = GuildBanditRules.Phase(phase, (float)(now - since), EnvMan.IsNight());
            if (next == phase) return;
            // Phase 1 lights a fire pit 2 m ahead, grounded and sunk 0.2 m. Any failure returns
            // before the phase is written, so the next tick tries again.
            if (next == 1) {
                var p = transform.position + transform.forward * 2f;
                if (!GuildBanditSpawner.Ground(ref p)) return;
                var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("fire_pit") : null;
                if (prefab == null) return;
                var fire = UnityEngine.Object.Instantiate(prefab, p - Vector3.up * 0.2f, Quaternion.identity);   // fire pit sits flush on the ground
                var netView = fire.GetComponent<ZNetView>();
                if (netView == null || !netView.IsValid()) return;
                zdo.Set(FireKey, netView.GetZDO().m_uid);
                zdo.Set(FireAtKey, fire.transform.position);
            } else {
                PutOut(zdo);
            }
            zdo.Set(PhaseKey, next, false);
            zdo.Set(SinceKey, (float)now);
        }

        private static void PutOut(ZDO zdo) {
            // Takes ownership if needed before destroying the fire, then always clears both keys,
            // even when the fire was not found.
            var id = zdo.GetZDOID(FireKey);
            var go = !id.IsNone() && ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
            var view = go != null ? go.GetComponent<ZNetView>() : null;
            if (view != null && view.IsValid()) {
                if (!view.IsOwner())   // a guard's ZDO may be owned by another client
                    view.ClaimOwnership();
                view.Destroy();
            }
            zdo.Set(FireKey, ZDOID.None);
            zdo.Set(FireAtKey, Vector3.zero);
        }

        // Park on a stable per-NPC spot a short ring away from the fire, facing it.
        private void Camp(Vector3 fire, ZDO zdo) {
            // Uses the same uid-based angle as Guard, so each bandit keeps its own seat around the
            // fire.
            float angle = (Mathf.Abs(zdo.m_uid.GetHashCode()) % 360) * Mathf.Deg2Rad;
            Vector3 seat = fire + new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle)) * Ring;
            if (_spot == null)
                _spot = new GameObject("MT_BanditSpot");   // no collider, so MoveAndAvoid never blocks on it
            _spot.transform.position = seat;
            if (_ai.GetFollowTarget() != _spot) _ai.SetFollowTarget(_spot);
            bool busy = ((BaseAI)_ai).GetTargetCreature() != null || _self.InAttack();
            var dist = seat - transform.position; dist.y = 0f;
            // Sits within 1.5 m of the seat unless it is busy fighting. Standing resets nothing,
            // so the meal clock keeps running.
            Sit(dist.sqrMagnitude < 1.5f * 1.5f && !busy);
            if (!_sitting) return;   // keep walking to the spot before settling in
            var toFire = fire - transform.position; toFire.y = 0f;
            if (toFire.sqrMagnitude > 0.01f) _self.SetLookDir(toFire.normalized);
            Eat();
        }

        // Wander between hunts: loiter alone, then revisit a mate's fire.
        private void Roam(ZDO zdo) {
            // Roaming stands the bandit up and resets the meal. Non-leaders with no follow target
            // then follow the leader's loaded instance.
            Sit(false);
            _ate = false;
            _eatAt = -1f;
            if (_spot != null && _ai.GetFollowTarget() == _spot)
                _ai.SetFollowTarget(null);   // release the camp spot, resume the hunt
            if (IsLeader || _ai.GetFollowTarget() != null || ZNetScene.instance == null) return;
            var id = zdo.GetZDOID(LeaderKey);
            var go = id.IsNone() ? null : ZNetScene.instance.FindInstance(id);
            if (go != null) _ai.SetFollowTarget(go);
        }

        void Sit(bool sit) {
            // Changes posture only on a change of state, and only with an animation component.
            if (sit == _sitting || _animation == null) return;
            _sitting = sit;
            if (sit) NpcPosture.Hold(_animation, "emote_sit");
            else NpcPosture.StandUp(_animation);
        }

        // Eat (with the vanilla eat animation) once when the camp is reached.
        void Eat() {
            // The first call starts an 8 to 30 second clock. When it runs out, the bandit stands,
            // eats and heals once by MealHeal, so a 200 maximum heals 50.
            if (_ate) return;
            // Start a short randomized hunger clock on arrival rather than
            // eating instantly — the delay lets the squad form up and hold
            // position before anyone posts, so they don't eat mid-convergence.
            if (_eatAt < 0f) {
                _eatAt = Time.time + UnityEngine.Random.Range(8f, 30f);
                return;
            }
            if (Time.time < _eatAt) return;
            _ate = true;
            Sit(false);   // stand up for the vanilla eat animation
            if (_animation != null) _animation.SetTrigger("eat");
            _self.Heal(_self.GetMaxHealth() * MealHeal, true);
        }

        // The leader's death doubles as a camp reset: the shared camp fire goes
        // too, so a fresh leader always lights a fresh fire.
        internal void OnLeaderDeath() {
            // Only the leader's owner acts. Any other bandit's death leaves the fire alone.
            if (!IsLeader || _view == null || !_view.IsValid() || !_view.IsOwner()) return;
            PutOut(_view.GetZDO());
        }
    }
}
