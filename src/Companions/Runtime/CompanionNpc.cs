/*
 * Runs one networked humanoid companion: it holds that companion's per-instance state for
 * following, catch-up, life goals, seating, scouting and combat, and reads its lasting state from
 * the ZDO through the properties below. Only the owning client changes that state, so other
 * clients send requests (experience, challenges, attend requests) as RPCs that the handlers drop
 * unless they run on the owner. Experience moves from a Grant call through an RPC to
 * OnExperienceRpc on the owner, and a rank change is then broadcast to every client through
 * RankUpRpc. Movement recovery uses one path: ProgressAndCatchUp counts stalled calls and, when
 * rules allow, moves the body with TryCatchUp or TryCatchUpAfloat, and both of these go through
 * MoveTo. Awake caches components and joins the party roster, and Start registers the RPC
 * handlers.
 */
using System;
using PRIRONOR.Companions.Backpack;
using PRIRONOR.Companions.Life;
using PRIRONOR.Companions.Localization;
using PRIRONOR.Companions.Orders;
using PRIRONOR.Companions.Party;
using PRIRONOR.Foundation;
using PRIRONOR.Foundation.Public.Npc;
using UnityEngine;

namespace PRIRONOR.Companions.Runtime
{
    internal sealed partial class CompanionNpc : MonoBehaviour, ICompanionCombatPolicy
    {
        /// <summary>
        /// RPC names must be identical on every client, because a handler registered under a name
        /// only receives invocations that use the same string.
        /// </summary>
        const string ExperienceRpc = "mt_av_exp";
        const string RankUpRpc = "mt_av_subio";
        const string HostileRpc = "MT_CompanionHostile";
        const string MissionRpc = "MT_CompanionMission";
        const string RankMissionRpc = "MT_CompanionRankMission";
        Animator _sneakBodyAnimator;
        internal const string AttendRpc = "MT_CompanionAttend";
        /// <summary>
        /// RequestAttend sends this many seconds, and OnAttendRpc rejects anything above 5, so the
        /// lease must stay between 0 and 5.
        /// </summary>
        const float AttendLease = 1.6f;
        /// <summary>
        /// AttendTarget gives up attending when any enemy is within this many metres.
        /// </summary>
        const float AttendEnemyRadius = 15f;
        /// <summary>
        /// Written only on the owner by OnAttendRpc. An _attendUntil of 0 means no attend request
        /// is active.
        /// </summary>
        ZDOID _attendTo;
        float _attendUntil;
        const string OrderRpc = "MT_CompanionOrder";
        ICompanionServiceTerms _serviceTerms;
        ZNetView _view;
        MonsterAI _ai;
        Humanoid _body;
        CompanionBackpack _backpack;
        INpcSpellCaster _spellCaster;
        INpcTechniqueUser _techniqueUser;
        IDisposable _returnLease;
        IDisposable _combatLease;
        IDisposable _restLease;
        IDisposable _followLease;
        IDisposable _lifeLease;
        IDisposable _boardLease;
        IDisposable _attendLease;
        IDisposable _levitateLease;
        bool _rpcRegistered;
        bool _deathSubscribed;
        GameObject _point;
        Player _leader;
        float _findLeaderAt;
        const float GuideEvery = .5f;
        const float ContactRange = 60f;
        const float DangerRange = 25f;
        const float DangerCooldown = 20f;
        const float StuckSeconds = 8f;
        IDisposable _guideLease;
        float _nextGuide;
        float _lastContact;
        float _nextDanger;
        float _progressAt;
        Vector3 _guidePoint;
        int _searchStep;
        int _detour;
        string _partySource;
        bool _homeReported;
        bool _stuckFlag;
        float _nextCourse;
        bool _sitting;
        bool _sneaking;
        const float GlideDownSpeed = 4f;
        const float GlideMaxSeconds = 8f;
        const float FlyTeleportDistance = 60f;
        bool _levitating;
        bool _gliding;
        bool _flightMoving;
        float _glideUntil;
        LifeGoal _goal;
        LifeGoal _blockedGoal;
        Vector3 _goalSpot;
        Vector3 _goalLook;
        Vector3 _leaderStillPos;
        Reservation _reservation;
        CompanionNpc _partner;
        LifeActivityClock _activityClock;
        int _craftAnimation;
        float _nextGesture;
        float _lifeFreeAt;
        float _blockedUntil;
        float _nextLifeSample;
        float _nextHunger;
        float _seatSearchAt;
        bool _hungry;
        Character _prey;
        Emotion _emotion;
        float _emotionUntil;
        Vector3 _fallenAt;
        Character _killer;
        bool _careNeedsPublished;
        long _careLeader;
        const float SeatArrive = 2.2f;
        const float Board = 25f;
        const float SeatRadius = 15f;
        Transform _seat;
        string _seatAnim;
        Ship _ship;
        Collider[] _seatColliders;
        bool _seated;
        float _savedSpeed;
        float _savedRun;
        bool _crafting;
        string _loop;
        string _pendingLoop;
        ItemDrop.ItemData _rod;
        ItemDrop.ItemData _handBefore;
        CompanionTravelLight _travelLight;
        const float SlotMoveThreshold = 5f;
        const float SlotTooFar = 12f;
        const float AggressorMemorySeconds = 6f;
        const float CommitSeconds = 4f;
        const float UnreachableCloseDistance = 4f;
        const float AllyCallRadius = 25f;
        bool _returning;
        bool _waitingForLeader;
        bool _hasSlotRef;
        Vector3 _waitPoint;
        Vector3 _slotRef;
        Vector3 _slotPoint;
        float _committedUntil;
        float _lastHitAt;
        float _nextCatchUp;
        float _nextJump;
        float _lastCombatAt;
        Character _lastAggressor;
        Character _unreachable;
        float _unreachableUntil;
        int _stuckSeconds;
        float _swimDetourUntil;
        bool _atLeader;
        const float ChannelGrace = .6f;
        float _channelUntil;
        CompanionRankPowers _rankPowers;
        const float LureSeconds = 8f;
        const float ShootSeconds = 12f;
        const float LureBackOff = 7f;
        const float TauntEvery = 2f;
        const float UnreachableIgnoreSeconds = 45f;
        const float ReachSayGap = 6f;
        const int ReachLure = 1;
        const int ReachShoot = 2;
        /// <summary>
        /// Static, so one timestamp is shared by every companion instance rather than kept per
        /// companion.
        /// </summary>
        static float _lastReachSay;
        Character _reachTarget;
        int _reachPhase;
        float _reachUntil;
        float _nextTaunt;
        CompanionWake _wake;
        CompanionRoaming _roaming;
        const string ScoutReportRpc = "MT_CompanionScoutReport_v2";
        Vector3 _scoutPoint;
        bool _scoutPointValid;
        int _scoutBearing;
        float _nextScoutScan;
        float _nextScoutPoint;
        float _nextScoutReport;
        float _nextReportDisplay;
        CompanionSurvival _survivalInstinct;
        Player _crouchLeader;
        Animator _crouchAnimator;
        float _corneredSeconds;
        bool _forcedMelee;
        Door _openedDoor;
        float _openedAt;
        Ladder _ladder;
        float _ladderUntil;
        float _lastRestHeal;
        /// <summary>
        /// Each handler's type arguments must match the arguments sent with InvokeRPC: an int for
        /// experience, rank-up and mission, an int and a bool for rank missions, and a long player
        /// ID for hostility.
        /// </summary>
        void RegisterEvolutionRpc()
        {
            _view.Register<int>(ExperienceRpc, OnExperienceRpc);
            _view.Register<int>(RankUpRpc, OnRankUpRpc);
            _view.Register<int>(MissionRpc, OnMissionRpc);
            _view.Register<int, bool>(RankMissionRpc, OnRankMissionRpc);
            _view.Register<long>(HostileRpc, OnHostileRpc);
        }
        /// <summary>
        /// Does nothing for non-adventurers, for non-positive points or when the view is invalid.
        /// The receiving handler ignores the call unless it runs on the owner.
        /// </summary>
        internal void GrantExperience(int points)
        {
            if (!IsAdventurer || points <= 0 || _view == null || !_view.IsValid()) return;
            _view.InvokeRPC(ExperienceRpc, points);
        }
        internal void GrantMissionCredit(int points)
        {
            if (!IsAdventurer || points <= 0 || _view == null || !_view.IsValid()) return;
            _view.InvokeRPC(MissionRpc, points);
        }
        internal void GrantRankMissionCredit(int rankPoints, bool highRiskMerit)
        {
            if (!IsAdventurer || rankPoints <= 0 || _view == null || !_view.IsValid()) return;
            _view.InvokeRPC(RankMissionRpc, rankPoints, highRiskMerit);
        }
        /// <summary>
        /// The credit is gated on the combat time and the time of the last credit.
        /// _lastMissionCreditAt is stamped before the experience is added, so a second credit
        /// inside the same window fails the gate. Merit is written before OnExperienceRpc, which
        /// reads it.
        /// </summary>
        void OnRankMissionRpc(long sender, int rankPoints, bool highRiskMerit)
        {
            if (!IsOwner ||
                !EvolutionRules.EarnsMissionCredit(Time.time, _lastCombatAt, _lastMissionCreditAt))
                return;
            _lastMissionCreditAt = Time.time;
            if (highRiskMerit) Zdo?.Set(CompanionKeys.Merit, true);
            OnExperienceRpc(sender, rankPoints);
        }
        /// <summary>
        /// One-time conversion guarded by the ACurve flag. The flag is set even when the rank does
        /// not use the player curve, so stored experience is converted at most once and never
        /// again.
        /// </summary>
        void MigrateACurve()
        {
            ZDO z = Zdo;
            if (z == null || !IsOwner || !IsAdventurer || z.GetBool(CompanionKeys.ACurve, false))
                return;
            if (EvolutionRules.UsesPlayerCurve(Rank))
                z.Set(CompanionKeys.Experience,
                      EvolutionRules.MigrateAExperience(z.GetInt(CompanionKeys.Experience, 0)), false);
            z.Set(CompanionKeys.ACurve, true);
        }
        void OnMissionRpc(long sender, int points)
        {
            if (!IsOwner ||
                !EvolutionRules.EarnsMissionCredit(Time.time, _lastCombatAt, _lastMissionCreditAt))
                return;
            _lastMissionCreditAt = Time.time;
            OnExperienceRpc(sender, points);
        }
        /// <summary>
        /// Runs MigrateACurve first so that EvolutionRules.Add works on the converted value.
        /// Experience is always stored, but a rank is written and broadcast only when it changes;
        /// for example, if before is 2 and Add returns rank 3, SetRank stores 3 and every client
        /// runs OnRankUpRpc(3).
        /// </summary>
        void OnExperienceRpc(long sender, int points)
        {
            ZDO z = Zdo;
            if (z == null || !IsOwner || !IsAdventurer || points <= 0) return;
            MigrateACurve();
            int before = Rank;
            int rank; int xp;
            EvolutionRules.Add(before, z.GetInt(CompanionKeys.Experience, 0), points,
                               z.GetBool(CompanionKeys.Merit, false), out rank, out xp);
            z.Set(CompanionKeys.Experience, xp, false);
            if (rank == before) return;

            CompanionIdentity.SetRank(z, rank);
            _view.InvokeRPC(ZNetView.Everybody, RankUpRpc, rank);
        }
        /// <summary>
        /// Runs on every client. The bounds check guards the index into StrengthRules.Ranks.
        /// Everyone nearby sees the chat bubble, but only the local player whose ID equals LeaderId
        /// gets the center message.
        /// </summary>
        void OnRankUpRpc(long sender, int rank)
        {
            if (rank < 0 || rank >= StrengthRules.Ranks.Length || _body == null) return;
            string name = StrengthRules.Ranks[rank];
            Chat.instance?.SetNpcText(gameObject, Vector3.up * 2.2f, 25f, 5f,
                _body.GetHoverName(), Tr.Get("say_rankup", name), false);
            Player p = Player.m_localPlayer;
            if (p != null && LeaderId == p.GetPlayerID())
                p.Message(MessageHud.MessageType.Center, Tr.Get("rankup", _body.GetHoverName(), name));
        }
        /// <summary>A challenge turns an adventurer hostile; a non-owner sends the
        /// request to the owning client.</summary>
        internal void Challenge(Player challenger)
        {
            // Returns when the companion is already hostile, so repeated challenges do nothing.
            if (challenger == null || _view == null || !_view.IsValid() || Hostile) return;
            if (IsOwner) BecomeHostile(challenger.GetPlayerID());
            else _view.InvokeRPC(HostileRpc, challenger.GetPlayerID());
        }
        void OnHostileRpc(long sender, long playerId)
        {
            // A copy that is not the owner drops the request. The sender relies on it reaching the
            // owner.
            if (IsOwner) BecomeHostile(playerId);
        }
        /// <summary>
        /// Drops leader and orders and marks the companion hostile. Runs on the
        /// owner; the challenger, when nearby, is set as the first target.
        /// </summary>
        void BecomeHostile(long playerId)
        {
            // The ZDO flags are written before ApplyHostile runs, because ApplyHostile returns
            // early unless Hostile already reads true. Clearing the leader, following, anchored
            // and resting flags ends every standing order at once.
            ZDO z = Zdo;
            if (z == null || !IsAdventurer) return;
            z.Set(CompanionKeys.Leader, 0L);
            z.Set(CompanionKeys.Following, false);
            z.Set(CompanionKeys.Anchored, false);
            z.Set(CompanionKeys.Resting, false);
            z.Set(CompanionKeys.Hostile, true);
            ReleaseIntents();
            ApplyHostile();
            RegisterIntents();
            // Linear search over the current players; when the challenger is not among them, p
            // stays null and no first target is set.
            Player p = null;
            var all = Player.GetAllPlayers();
            for (int i = 0; i < all.Count; i++)
                if (all[i] != null && all[i].GetPlayerID() == playerId) p = all[i];
            if (_ai != null && p != null)
                NpcTargetRequests.Set(_ai, p, NpcAlertChange.Alert);
        }

        /// <summary>
        /// Idempotent. The faction does not survive a reload and is restored
        /// from the ZDO when the instance is recreated.
        /// </summary>
        internal void ApplyHostile()
        {
            // The faction check makes repeat calls do nothing, which lets this run both from
            // BecomeHostile and when an instance is recreated from a ZDO that is already hostile.
            if (_body == null || !Hostile || _body.m_faction == Character.Faction.ForestMonsters) return;
            _body.m_faction = Character.Faction.ForestMonsters;
            // Keeps the hostile AI from going after player-built objects once it joins the monster
            // faction.
            if (_ai != null) _ai.m_attackPlayerObjects = false;
            ReleaseIntents();
            RegisterIntents();
        }
        /// <summary>
        /// The owner reads its own _sneaking flag, while other clients read the crouch bool from
        /// the animator. The factor follows the leader's stealth but is clamped to between 0.2 and
        /// 1; for example, a leader stealth of 0.05 gives 0.2.
        /// </summary>
        internal bool TryGetSneakFactor(out float factor)
        {
            factor = 1f;
            if (!Following || _body == null || _body.IsDead() || _body.IsSwimming()) return false;
            bool crouched = IsOwner
                ? _sneaking
                : _sneakBodyAnimator != null && _sneakBodyAnimator.GetBool(CrouchingHash);
            if (!crouched) return false;
            Player leader = Leader;
            if (leader == null || leader.IsDead()) return false;
            factor = Mathf.Clamp(leader.GetStealthFactor(), .2f, 1f);
            return true;
        }
        /// <summary>
        /// Sends straight to the ZDO owner. Passing attend as false sends 0 seconds, which clears
        /// the request on the owner.
        /// </summary>
        internal void RequestAttend(Player listener, bool attend)
        {
            if (listener == null || _view == null || !_view.IsValid()) return;
            _view.InvokeRPC(_view.GetZDO().GetOwner(), AttendRpc,
                listener.GetZDOID(), attend ? AttendLease : 0f);
        }
        void OnAttendRpc(long sender, ZDOID listener, float seconds)
        {
            // NaN fails every comparison, so it is rejected on its own line. The other checks
            // limit a lease to 0 to 5 seconds.
            if (!IsOwner || float.IsNaN(seconds) || seconds < 0f || seconds > 5f) return;
            _attendTo = listener;
            _attendUntil = seconds > 0f ? Time.time + seconds : 0f;
            NpcDecisions.Request(_body);
        }
        /// <summary>
        /// Returns null once the lease has expired, when the listener instance cannot be found or
        /// is dead, or when the companion is fighting or has an enemy within AttendEnemyRadius.
        /// </summary>
        Character AttendTarget()
        {
            if (Time.time >= _attendUntil || ZNetScene.instance == null || _body == null || _body.IsDead())
                return null;
            GameObject go = ZNetScene.instance.FindInstance(_attendTo);
            Character listener = go != null ? go.GetComponent<Character>() : null;
            if (listener == null || listener.IsDead() || InFight(Time.time) ||
                NearestEnemy(AttendEnemyRadius) != null)
                return null;
            return listener;
        }
        /// <summary>
        /// Stops when the target is gone or when the caster is staggering or off the ground. It
        /// moves when the target is over 24 m away, or over 8 m away and unseen, and holds position
        /// otherwise. For example, an unseen target at 10 m gives a move with 7 instead of 20. The
        /// squared distances avoid a square root.
        /// </summary>
        void PositionCaster(MonsterAI ai, Character target, float dt)
        {
            if (target == null || target.IsDead() || _body.IsStaggering() || !_body.IsOnGround())
            {
                ai.StopMoving();
                return;
            }
            Vector3 toTarget = target.transform.position - transform.position;
            bool seen = ai.CanSeeTarget(target);
            if (toTarget.sqrMagnitude > 24f * 24f || (!seen && toTarget.sqrMagnitude > 8f * 8f))
            {
                MoveCasterTo(ai, dt, target.transform.position, seen ? 20f : 7f, true);
                return;
            }
            ai.StopMoving();
        }
        /// <summary>
        /// Counts consecutive calls in which the companion is behind the leader without closing in,
        /// and uses that count to choose a sideways swim, a jump or a catch-up move.
        /// </summary>
        void ProgressAndCatchUp(float now)
        {
            Player leader = Following ? Leader : null;
            // Resets so that a later follow starts from a clean count; -1 marks that there is no
            // previous distance yet.
            if (leader == null || leader.IsDead() || _body == null)
            {
                _stuckSeconds = 0;
                _lastDistance = -1f;
                return;
            }
            float distance = Vector3.Distance(transform.position, leader.transform.position);
            // A scout working a valid point within 20 m of the leader, out of combat, is not
            // counted as stuck.
            if (Scouting && _scoutPointValid && !_returning && distance < 20f && !InFight(now))
            {
                _stuckSeconds = 0;
                _lastDistance = distance;
                return;
            }
            float rise = leader.transform.position.y - transform.position.y;
            // The leader counts as still below 0.5 m/s, because the squared speed is compared to
            // 0.25.
            bool leaderStill = leader.GetVelocity().sqrMagnitude < .25f;
            if (CompanionOrderRules.RecoveryBlockedByChannel(now, _channelUntil))
            {
                _stuckSeconds = 0;
                _lastDistance = distance;
                return;
            }
            // The previous _atLeader is passed back into Arrived, and the result can only be true
            // while the leader stands still.
            _atLeader = leaderStill && CompanionOrderRules.Arrived(_atLeader, distance, rise,
                                                                   _body.IsSwimming(), _body.IsOnGround());
            if (_atLeader)
            {
                _stuckSeconds = 0;
                _lastDistance = distance;
            }
            else
            {
                // Behind means over 4.5 m away, or over 2.2 m of height difference at over 2.5 m,
                // or swimming at over 4 m while the leader is not. The count grows only when the
                // distance has not shrunk by at least 0.4 m since the last call; for example, 10
                // then 9.7 counts, because 9.7 > 9.6, while 10 then 9.5 resets it.
                bool behind = distance > 4.5f
                    || (Mathf.Abs(rise) > 2.2f && distance > 2.5f)
                    || (_body.IsSwimming() && !leader.IsSwimming() && distance > 4f);
                _stuckSeconds = behind && _lastDistance >= 0f && distance > _lastDistance - .4f
                    ? _stuckSeconds + 1 : 0;
                _lastDistance = distance;
                // After 3 stalled calls while swimming, the detour side flips for 2.5 s. It cannot
                // flip again until 1 s after that detour ends.
                if (_body.IsSwimming() && _stuckSeconds >= 3 && now >= _swimDetourUntil + 1f)
                {
                    _swimDetourSide = -_swimDetourSide;
                    _swimDetourUntil = now + 2.5f;
                }
                // Jumps after 2 stalled calls, at most once every 2 s, and only when the ground 2
                // m ahead is not lava.
                if (_stuckSeconds >= 2 && CanJump && now >= _nextJump && _body.IsOnGround() &&
                    NoLava(transform.position + transform.forward * 2f))
                {
                    _body.Jump(false);
                    _nextJump = now + 2f;
                }
            }
            PassageTick(leader, now, rise);
            // No catch-up happens while the leader is teleporting or in a height transition that
            // the rule detects.
            if (CompanionOrderRules.CatchUpBlockedByTransition(leader.IsTeleporting(),
                    leader.transform.position.y, transform.position.y))
                return;
            // A height gap needs over 2.8 m of vertical difference at over 6 m away. Stranded
            // afloat means the companion swims more than 5 m away while the leader is on land.
            bool heightGap = Mathf.Abs(rise) > 2.8f && distance > 6f;
            bool strandedAfloat = _body.IsSwimming() && !leader.IsSwimming() && distance > 5f;
            // When both are swimming and 12 calls have stalled, the afloat catch-up runs directly
            // and ShouldCatchUp is not consulted.
            if (_body.IsSwimming() && leader.IsSwimming() && _stuckSeconds >= 12 &&
                now >= _nextCatchUp && !InFight(now))
            {
                TryCatchUpAfloat(leader);
                return;
            }
            if (CompanionOrderRules.ShouldCatchUp(distance, InFight(now), _stuckSeconds,
                    now < _nextCatchUp, heightGap, strandedAfloat))
            {
                if (leader.IsSwimming()) TryCatchUpAfloat(leader);
                else TryCatchUp(leader, false);
            }
        }
        /// <summary>
        /// force skips the channel block, and !force is passed on as MoveTo's comment flag. Nothing
        /// moves if no clear spot is found near the leader.
        /// </summary>
        internal void TryCatchUp(Player leader, bool force)
        {
            if (!IsOwner || leader == null || !LeaderStable(leader)) return;
            if (!force && CompanionOrderRules.RecoveryBlockedByChannel(Time.time, _channelUntil)) return;
            Vector3 spot;
            if (!FindSpot(leader, SlotIndex(), out spot)) return;
            MoveTo(spot, !force);
        }
        /// <summary>
        /// Tries four consecutive slots around the leader, with no ground raycast because the spot
        /// is on water. It takes the first slot whose capsule, from 0.2 to 1.4 m high with radius
        /// 0.4, is clear and not over lava, and gives up silently when all four are blocked.
        /// </summary>
        void TryCatchUpAfloat(Player leader)
        {
            if (!IsOwner || leader == null) return;
            Masks();
            Vector3 origin = leader.transform.position;
            for (int i = 0; i < 4; i++)
            {
                float right, forward;
                PartyRules.SlotOffset(SlotIndex() + i, Spacing, out right, out forward);
                Vector3 spot = origin + leader.transform.right * right + leader.transform.forward * forward;
                if (!Physics.CheckCapsule(spot + Vector3.up * .2f, spot + Vector3.up * 1.4f, .4f, _clearanceMask) &&
                    NoLava(spot))
                {
                    MoveTo(spot, true);
                    return;
                }
            }
        }
        /// <summary>
        /// Sets the transform, the rigidbody and the ZDO position, so physics and other clients all
        /// see the jump, and zeroes velocity so the body does not carry old momentum. It also
        /// resets stuck tracking and the slot reference, and delays the next catch-up by 8 s.
        /// </summary>
        void MoveTo(Vector3 spot, bool comment)
        {
            ActorConcealment.Reveal(_body);
            Vector3 from = transform.position;
            transform.position = spot;
            Rigidbody rb = _body != null ? ValheimFields.Body(_body) : null;
            if (rb != null)
            {
                rb.position = spot;
                rb.linearVelocity = Vector3.zero;
            }
            Zdo?.SetPosition(spot);
            _stuckSeconds = 0;
            _lastDistance = -1f;
            _hasSlotRef = false;
            _swimDetourUntil = 0f;
            _nextCatchUp = Time.time + 8f;
            CompanionArrival.Announce(_view, from, spot, comment);
        }
        /// <summary>
        /// The local leader is judged by its own state flags. A remote leader instead needs a 1.1 m
        /// downward ray from 0.5 m above its feet to hit solid ground no lower than 0.2 m under the
        /// water level. Vehicles are left out of the solid mask, so a leader standing only on a
        /// vehicle is not stable.
        /// </summary>
        internal bool LeaderStable(Player leader)
        {
            if (!NoLava(leader.transform.position)) return false;
            if (leader == Player.m_localPlayer)
                return leader.IsOnGround() && !leader.IsSwimming() && !leader.IsAttached() && !leader.IsTeleporting();
            Masks();
            RaycastHit hit;
            return Physics.Raycast(leader.transform.position + Vector3.up * .5f, Vector3.down, out hit, 1.1f, _solidMask)
                && hit.point.y > WaterLevel() - .2f;
        }
        /// <summary>
        /// Tries slots slot to slot+3 with a 10 m ray cast from 4 m above. A hit is rejected if it
        /// is more than 2.5 m above or below the leader, steeper than about 53 degrees (normal.y
        /// under 0.6), more than 0.2 m below water, or lava. The capsule from 0.6 to 1.7 m above
        /// the feet must then be clear. On failure the spot is the companion's own position and the
        /// method returns false.
        /// </summary>
        bool FindSpot(Player leader, int slot, out Vector3 spot)
        {
            Masks();
            Vector3 origin = leader.transform.position;
            Vector3 right = leader.transform.right;
            Vector3 forward = leader.transform.forward;
            float water = WaterLevel();
            for (int i = 0; i < 4; i++)
            {
                float x, z;
                PartyRules.SlotOffset(slot + i, Spacing, out x, out z);
                RaycastHit hit;
                if (!Physics.Raycast(origin + right * x + forward * z + Vector3.up * 4f, Vector3.down,
                                     out hit, 10f, _groundMask))
                    continue;
                if (Mathf.Abs(hit.point.y - origin.y) > 2.5f || hit.normal.y < .6f ||
                    hit.point.y < water - .2f || !NoLava(hit.point))
                    continue;
                Vector3 feet = hit.point + Vector3.up * .1f;
                if (!Physics.CheckCapsule(feet + Vector3.up * .6f, feet + Vector3.up * 1.7f, .4f, _clearanceMask))
                {
                    spot = feet;
                    return true;
                }
            }
            spot = transform.position;
            return false;
        }
        /// <summary>
        /// Computed once and shared as static state, and a negative _groundMask counts as not yet
        /// computed. Only the clearance mask includes characters, so spots taken by creatures are
        /// rejected.
        /// </summary>
        static void Masks()
        {
            if (_groundMask >= 0) return;
            _groundMask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece", "vehicle");
            _solidMask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece");
            _clearanceMask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece", "vehicle",
                                               "character", "character_net");
        }
        /// <summary>
        /// Falls back to 30 when no ZoneSystem instance exists.
        /// </summary>
        static float WaterLevel() => ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
        /// <summary>
        /// Interior points always pass. A point without a heightmap returns false, so it is treated
        /// like lava.
        /// </summary>
        internal static bool NoLava(Vector3 point)
        {
            if (Character.InInterior(point)) return true;
            Heightmap map = Heightmap.FindHeightmap(point);
            return map != null && !map.IsLava(point, .01f);
        }
        const string StrengthRpc = "MT_NpcFuerza";
        const float StrengthEvery = 5f;
        const float CollisionsEvery = 2f;
        const float ProgressEvery = 1f;
        float _nextStrength;
        float _nextCollisions;
        float _nextProgress;
        float _bodyBonus;
        float _appliedBodyBonus;
        float _nextBodyCheck;
        const float BodyCheckEvery = 5f;
        const float WeaponCheckEvery = .75f;
        const float RangedFrom = 8f;
        const float MeleeUnder = 3.5f;
        const float ReachHeight = 2.5f;
        float _nextWeaponCheck;
        [SerializeField] internal bool ExternalBrain;
        /// <summary>Stamps the moment a leader is taken and clears it when there is none.</summary>
        void JoinedTick()
        {
            // Stamps the join time once when a leader appears and clears it when the leader is
            // gone. Math.Max keeps the stamp at least 1, because 0 means unmarked; a clock reading
            // of 0.4 is cast to 0 and stored as 1.
            ZDO z = Zdo;
            if (z == null) return;
            bool marked = z.GetLong(CompanionKeys.JoinedAt, 0L) != 0L;
            if (LeaderId != 0L && !marked)
                z.Set(CompanionKeys.JoinedAt, Math.Max(1L, (long)CompanionWorld.Now()));
            else if (LeaderId == 0L && marked)
                z.Set(CompanionKeys.JoinedAt, 0L);
        }
        /// <summary>Full days together, or -1 when not managed. Prefers the hiring stamp.</summary>
        internal int DaysTogether()
        {
            // Uses the hiring stamp when there is one and the join stamp otherwise. It returns -1
            // when there is no leader or no stamp. For example, with a 1200 s day and 3000 s
            // elapsed it returns 2, and a clock behind the stamp gives 0.
            ZDO z = Zdo;
            if (z == null || LeaderId == 0L) return -1;
            long at = z.GetLong(CompanionKeys.HiredAt, 0L);
            if (at == 0L) at = z.GetLong(CompanionKeys.JoinedAt, 0L);
            float day = CompanionWorld.DaySeconds();
            return at != 0L ? Math.Max(0, (int)((CompanionWorld.Now() - at) / day)) : -1;
        }
        /// <summary>
        /// These properties read the ZDO each time and fall back to their defaults while the view
        /// is missing or invalid.
        /// </summary>
        internal int Experience => Zdo?.GetInt(CompanionKeys.Experience, 0) ?? 0;
        internal bool Hostile => Zdo?.GetBool(CompanionKeys.Hostile, false) ?? false;
        internal bool OwnRecruitment => _serviceTerms != null;
        internal bool RequiresWages => Mercenary && (_serviceTerms == null || _serviceTerms.RequiresWages);
        internal Humanoid Body => _body;
        internal MonsterAI Ai => _ai;
        internal CompanionBackpack Backpack => _backpack;
        internal bool IsOwner => _view != null && _view.IsValid() && _view.IsOwner();
        internal ZDO Zdo => _view != null && _view.IsValid() ? _view.GetZDO() : null;
        internal long Id => Zdo?.GetLong(CompanionKeys.Id, 0L) ?? 0L;
        internal long LeaderId => Zdo?.GetLong(CompanionKeys.Leader, 0L) ?? 0L;
        internal bool Following => Zdo?.GetBool(CompanionKeys.Following, false) ?? false;
        internal bool Anchored => Zdo?.GetBool(CompanionKeys.Anchored, false) ?? false;
        internal bool Resting => Zdo?.GetBool(CompanionKeys.Resting, false) ?? false;
        internal Vector3 AnchorPoint => Zdo?.GetVec3(CompanionKeys.Anchor, transform.position) ?? transform.position;
        /// <summary>
        /// The stored strength defaults to 1 and passes through StrengthRules.Sanitize before use.
        /// </summary>
        internal float Strength => StrengthRules.Sanitize(Zdo?.GetFloat(CompanionKeys.Strength, 1f) ?? 1f);
        internal int Seed => CompanionIdentity.Seed(Zdo);
        /// <summary>
        /// Non-adventurers always report -1.
        /// </summary>
        internal int Rank => IsAdventurer ? CompanionIdentity.Rank(Zdo) : -1;
        internal int ShownRank
            => StrengthRules.ShownRank(IsAdventurer, Rank,
                _body != null ? _body.GetComponent<NpcCombatProfile>()?.BodyRank ?? -1 : -1);
        /// <summary>
        /// The stored role defaults to 0 for the Master job and -1 otherwise, and ResolveRole then
        /// uses the seed.
        /// </summary>
        internal AdventurerRole Role
            => EquipmentRules.ResolveRole(
                Zdo?.GetInt(CompanionKeys.Role, Job == CompanionJob.Master ? 0 : -1) ?? -1, Seed);
        /// <summary>
        /// Strength counts only while the companion has a leader. For example, strength 1.5, rank
        /// power 1.2 and role health 1.1 give 1.98, and with no leader the strength term is 1.
        /// </summary>
        internal float HealthFactor
            => ((LeaderId != 0L ? Strength : 1f) * RankPower
                * (IsAdventurer ? EquipmentRules.RoleHealth(Role) : 1f));
        /// <summary>
        /// Built the same way as HealthFactor, with role damage in place of role health and
        /// FuryFactor as one more multiplier.
        /// </summary>
        internal float DamageFactor
            => ((LeaderId != 0L ? Strength : 1f) * RankPower
                * (IsAdventurer ? EquipmentRules.RoleDamage(Role) : 1f)
                * FuryFactor);
        float RankPower => IsAdventurer ? StrengthRules.RankPowerOf(Rank) : 1f;
        /// <summary>
        /// Caches sibling components once. The animator is found in the body's children, so it is
        /// null when there is no Humanoid.
        /// </summary>
        void Awake()
        {
            _serviceTerms = GetComponent<ICompanionServiceTerms>();
            _view = GetComponent<ZNetView>();
            _ai = GetComponent<MonsterAI>();
            _body = GetComponent<Humanoid>();
            _sneakBodyAnimator = _body != null ? _body.GetComponentInChildren<Animator>() : null;
            _backpack = GetComponent<CompanionBackpack>();
            // Allows the AI to path through water and lets the body swim.
            if (_ai != null)
            {
                _ai.m_avoidWater = false;
                _body.m_canSwim = true;
                // Avoid lava, skip lava targets and flee if already there.
                _ai.m_avoidLava = true; _ai.m_skipLavaTargets = true; _ai.m_avoidLavaFlee = true;
            }
            // Every instance joins the shared party roster as soon as it wakes, before Start
            // registers its RPCs.
            PartyRoster.Instance.Add(this);
        }
        /// <summary>
        /// RPC handlers are registered here and not in Awake, and the identity name is applied
        /// after them.
        /// </summary>
        void Start()
        {
            RegisterRpc();
            ApplyIdentityName();
        }
    }
}
