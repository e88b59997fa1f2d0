/*
 * Runs one companion NPC component through its lifecycle and through a guide mode. On enable,
 * disable and destroy it subscribes or drops damage, death and caster-change handlers, network
 * RPCs and intent providers. It also resolves the leading player and handles death. In guide mode
 * an adventurer with no leader leads a listed party of players to a target and back. The guide's
 * state lives in ZDO keys: AssignGuide writes the contract, OrderGuide updates the order, and
 * GuideTick reads them every half second. GuideTick senses the party, asks GuideTravelRules for
 * the next activity, steers through GuidePoint and LegPoint, and clears the contract with EndGuide
 * once home.
 */
using System;
using System.Collections.Generic;
using PRIRONOR.Companions.Backpack;
using PRIRONOR.Companions.Life;
using PRIRONOR.Foundation.Public.Npc;
using UnityEngine;

namespace PRIRONOR.Companions.Runtime
{
    internal sealed partial class CompanionNpc : MonoBehaviour, ICompanionCombatPolicy
    {
        /// <summary>
        /// Only for an adventurer of this prefab that runs its own brain. A stored name or title is
        /// reused; a missing one is generated from Seed, Rank and Role. It is written back only
        /// when the companion has a leader and this client owns it, so otherwise it is regenerated
        /// from the same seed on each call. The display name is set to the title, not the name.
        /// </summary>
        internal void ApplyIdentityName()
        {
            if (_body != null && IsAdventurer && !ExternalBrain && Zdo != null
                && Utils.GetPrefabName(gameObject) == "MT_Aventurero")
            {
                ZDO zdo = Zdo;
                string name = zdo.GetString(CompanionKeys.Name, string.Empty);
                if (string.IsNullOrEmpty(name))
                {
                    name = AdventurerNames.FullName(Seed, Rank);
                    if (LeaderId != 0L && IsOwner)
                        zdo.Set(CompanionKeys.Name, name);
                }

                string title = zdo.GetString(CompanionKeys.Title, string.Empty);
                if (string.IsNullOrEmpty(title))
                {
                    title = AdventurerNames.GenerateTitle(name, Seed, Role, Rank);
                    if (LeaderId != 0L && IsOwner)
                        zdo.Set(CompanionKeys.Title, title);
                }

                _body.m_name = title;
            }
        }

        private void OnEnable()
        {
            if (_body != null)
            {
                // Removing before adding keeps exactly one damage subscription when the component
                // is enabled again.
                _body.m_onDamaged -= OnConfirmedDamage;
                _body.m_onDamaged += OnConfirmedDamage;
            }
            ApplyIdentityName();
            RegisterRpc();
            NpcSpellCasting.Changed -= RebindSpellCaster;
            NpcSpellCasting.Changed += RebindSpellCaster;
            NpcTechniqueCasting.Changed -= RebindSpellCaster;
            NpcTechniqueCasting.Changed += RebindSpellCaster;
            // Called directly because the Changed events fire only on later changes, not for the
            // current state.
            RebindSpellCaster();
            // Death stays subscribed across disable and enable, so a flag guards it instead of
            // remove-then-add; only OnDestroy unsubscribes it.
            if (_body != null && !_deathSubscribed)
            {
                _body.m_onDeath += OnDeath;
                _deathSubscribed = true;
            }
            RegisterIntents();
        }

        /// <summary>
        /// Drops per-enable state: intents, casters and the damage handler. The death handler and
        /// RPC registrations remain in place.
        /// </summary>
        private void OnDisable()
        {
            if (_body != null)
                _body.m_onDamaged -= OnConfirmedDamage;
            _scoutPointValid = false;
            StopTravelLight();
            _backpack?.SaveTravelTorch();
        NpcSpellCasting.Changed -= RebindSpellCaster;
            NpcTechniqueCasting.Changed -= RebindSpellCaster;
            ReleaseIntents();
            _spellCaster?.Dispose();
            _spellCaster = null;
            _techniqueUser?.Dispose();
            _techniqueUser = null;
        }

        /// <summary>
        /// Repeats the disable cleanup and also drops the death handler. It destroys the helper
        /// point object and removes this companion from the party roster.
        /// </summary>
        private void OnDestroy()
        {
            if (_body != null)
                _body.m_onDamaged -= OnConfirmedDamage;
            NpcSpellCasting.Changed -= RebindSpellCaster;
            NpcTechniqueCasting.Changed -= RebindSpellCaster;
            ReleaseIntents();
            _spellCaster?.Dispose();
            _spellCaster = null;
            _techniqueUser?.Dispose();
            _techniqueUser = null;
            if (_deathSubscribed && _body != null)
            {
                _body.m_onDeath -= OnDeath;
            }
            _deathSubscribed = false;
            if (_point != null)
                UnityEngine.Object.Destroy(_point);
            _point = null;
            Party.PartyRoster.Instance.Remove(this);
        }

        /// <summary>
        /// Rebuilds casters from the current role, job and brain. StaffOnly is changed only for
        /// companions without an external brain. Each old caster is disposed before a new one may
        /// be attached, so at most one of each kind exists. Dead bodies get none.
        /// </summary>
        internal void RebindSpellCaster()
        {
            if (_body != null)
            {
                NpcSpellCastingProfile profile = GetComponent<NpcSpellCastingProfile>()
                    ?? gameObject.AddComponent<NpcSpellCastingProfile>();
                profile.Tank = Role == AdventurerRole.Tank;
                if (!ExternalBrain)
                    profile.StaffOnly = IsRoleCaster;
            }
            _spellCaster?.Dispose();
            _spellCaster = null;
            NpcLevitation.Attach(_body);
            if (_body != null && !_body.IsDead()
                && (Job == CompanionJob.Captain
                    || (IsAdventurer && EquipmentRules.IsMage(Role))))
            {
                _spellCaster = NpcSpellCasting.Attach(_body);
            }
            if (IsAdventurer && !ExternalBrain
                && Utils.GetPrefabName(gameObject) == "MT_Aventurero")
            {
                // The second argument caps at 7 once Rank reaches 6: Rank 4 gives 4, Rank 6 gives
                // 7, Rank 9 gives 7.
                NpcCombatProfile.Configure(_body, Rank, Rank >= 6 ? 7 : Rank, Seed);
            }
            _techniqueUser?.Dispose();
            _techniqueUser = null;
            if (_body != null && !_body.IsDead()
                && NpcRepertoireRules.ReceivesGeneric(IsAdventurer, ExternalBrain)
                && !EquipmentRules.IsMage(Role))
                _techniqueUser = NpcTechniqueCasting.Attach(_body);
            // With no spell caster, a technique user that supports its own mana draws from a pool
            // scaled by Rank.
            if (_spellCaster == null)
                (_techniqueUser as INpcTechniqueMana)?.UseOwnMana(Rank);
        }

        private void RegisterRpc()
        {
            // Registers at most once per component; if the view is not valid yet, the next
            // OnEnable tries again.
            if (_rpcRegistered || _view == null || !_view.IsValid())
            {
                return;
            }
            _view.Register<long, int, long>(OrderRpc, OnOrderRpc);
            _view.Register<float>(StrengthRpc, OnStrengthRpc);
            _view.Register<string, float>(ScoutReportRpc, OnScoutReport);
            _view.Register<ZDOID, float>(AttendRpc, OnAttendRpc);
            _backpack?.RegisterRpc(_view);
            RegisterEvolutionRpc();
            _view.Register("MT_NpcDescanso", OnRetreatRpc);
            _view.Register<bool, Vector3, Vector3, int>(
                "MT_CompanionArrive",
                delegate(long sender, bool farewell, Vector3 from, Vector3 to, int line)
                {
                    CompanionArrival.Play(this, farewell, from, to, line);
                });
            _rpcRegistered = true;
        }

        private void RegisterIntents()
        {
            // A successful registration always sets either the return lease or the combat lease,
            // so either one means providers are already in place.
            if (_ai == null || _body == null || _returnLease != null || _combatLease != null)
                return;
            INpcIntentService intents;
            if (!Foundation.Kernel.MTFoundationPlugin.TryGetNpcIntents(out intents))
            {
                UnityEngine.Debug.LogWarning("PRIRONOR Companions: Foundation NPC intents unavailable; the companion keeps vanilla MonsterAI.");
                return;
            }
            try
            {
                // A hostile companion gets only the combat provider.
                if (Hostile)
                {
                    _combatLease = intents.Register(_ai, new CombatProvider(this));
                    return;
                }
                _returnLease = intents.Register(_ai, new ReturnProvider(this));
                // Companions with an external brain get no combat, attend, levitate or guide
                // providers.
                if (ExternalBrain)
                {
                    _followLease = intents.Register(_ai, new FollowProvider(this));
                    _restLease = intents.Register(_ai, new RestProvider(this));
                    _lifeLease = intents.Register(_ai, new LifeProvider(this));
                    _boardLease = intents.Register(_ai, new BoardProvider(this));
                }
                else
                {
                    _combatLease = intents.Register(_ai, new CombatProvider(this));
                    _restLease = intents.Register(_ai, new RestProvider(this));
                    _followLease = intents.Register(_ai, new FollowProvider(this));
                    _attendLease = intents.Register(_ai, new AttendProvider(this));
                    _lifeLease = intents.Register(_ai, new LifeProvider(this));
                    _boardLease = intents.Register(_ai, new BoardProvider(this));
                    _levitateLease = intents.Register(_ai, new LevitateProvider(this));
                    _guideLease = intents.Register(_ai, new GuideProvider(this));
                }
            }
            catch (Exception exception)
            {
                // Any failure releases the leases registered so far, so none are left half
                // registered.
                ReleaseIntents();
                UnityEngine.Debug.LogException(exception);
            }
        }

        /// <summary>
        /// Can be called repeatedly, because each lease is null-checked and then cleared. Before
        /// the leases are dropped, it restores swim speed, cancels a running spell and hands back
        /// the follow target. The life goal is ended last.
        /// </summary>
        private void ReleaseIntents()
        {
            RestoreSwimSpeed();
            _attendLease?.Dispose();
            _attendLease = null;
            _spellCaster?.Cancel();
            ReleaseFollowTarget();
            _returnLease?.Dispose();
            _returnLease = null;
            _combatLease?.Dispose();
            _combatLease = null;
            _restLease?.Dispose();
            _restLease = null;
            _followLease?.Dispose();
            _followLease = null;
            _lifeLease?.Dispose();
            _lifeLease = null;
            _boardLease?.Dispose();
            _boardLease = null;
            _levitateLease?.Dispose();
            _levitateLease = null;
            _guideLease?.Dispose();
            _guideLease = null;
            EndGoal(0f);
        }

        /// <summary>
        /// A LeaderId of 0 means no leader. A cached player is reused while its id still matches.
        /// Otherwise players are searched at most every 0.5 seconds, and null is returned between
        /// searches.
        /// </summary>
        internal Player Leader
        {
            get
            {
                long id = LeaderId;
                if (id == 0L)
                {
                    _leader = null;
                    return null;
                }
                if (_leader != null && _leader.GetPlayerID() == id)
                {
                    return _leader;
                }
                _leader = null;
                if (Time.time < _findLeaderAt)
                {
                    return null;
                }
                _findLeaderAt = Time.time + 0.5f;
                List<Player> players = Player.GetAllPlayers();
                for (int i = 0; i < players.Count; i++)
                {
                    if (players[i] != null && players[i].GetPlayerID() == id)
                    {
                        _leader = players[i];
                        break;
                    }
                }
                return _leader;
            }
        }

        internal bool CanBeCommandedBy(Player player)
        {
            return player != null
                && Orders.CompanionOrderRules.CanCommand(LeaderId, player.GetPlayerID());
        }

        /// <summary>
        /// Leader and Id are read before ReleaseIntents changes any state. GuideDied, witnesses and
        /// the backpack drop run only on the owner; NotifyLost runs on every client.
        /// </summary>
        private void OnDeath()
        {
            StopTravelLight();
            _backpack?.SaveTravelTorch();
            long leader = LeaderId;
            long id = Id;
            if (IsOwner && Guiding)
            {
                PRIRONOR.Companions.Public.Travel.CompanionTravelSession.Raise(
                    GuideContract,
                    GuideGeneration,
                    PRIRONOR.Companions.Public.Travel.CompanionTravelFact.GuideDied,
                    this);
            }
            ReleaseIntents();
            if (IsOwner && leader != 0L)
            {
                TellWitnesses(leader);
            }
            if (IsOwner)
            {
                _backpack?.DropOnDeath();
            }
            Party.PartyRoster.Instance.NotifyLost(leader, id);
        }

        /// <summary>
        /// Each other owned companion of the same leader learns where this one fell and who struck
        /// it last.
        /// </summary>
        private void TellWitnesses(long leader)
        {
            List<CompanionNpc> loaded = Party.PartyRoster.Instance.Loaded;
            for (int i = 0; i < loaded.Count; i++)
            {
                CompanionNpc other = loaded[i];
                if (other != null && other != this && other.IsOwner && other.LeaderId == leader)
                    other.WitnessFall(transform.position, _lastAggressor);
            }
        }

        /// <summary>
        /// Creates the helper object lazily, without a parent; OnDestroy destroys it.
        /// </summary>
        private GameObject Point()
        {
            if (_point == null)
            {
                _point = new GameObject("MT_CompanionPoint");
            }
            return _point;
        }

        /// <summary>
        /// Clears the AI's follow target only while it points at the helper object, so a target set
        /// elsewhere stays.
        /// </summary>
        internal void ReleaseFollowTarget()
        {
            if (_ai != null && _point != null && _ai.GetFollowTarget() == _point)
                _ai.SetFollowTarget(null);
        }

        internal string GuideContract
        {
            // Empty when there is no ZDO, so Guiding is then false.
            get { return Zdo?.GetString(CompanionKeys.GuideContract, string.Empty) ?? string.Empty; }
        }

        internal int GuideGeneration
        {
            get { return Zdo?.GetInt(CompanionKeys.GuideGeneration, 0) ?? 0; }
        }

        internal bool Guiding
        {
            // Guiding needs an adventurer with no leader and a non-empty contract; EndGuide
            // clearing the contract ends it.
            get { return IsAdventurer && LeaderId == 0L && GuideContract.Length > 0; }
        }

        internal Travel.GuideActivity GuideActivityNow
        {
            get
            {
                ZDO zdo = Zdo;
                // Defaults to Gathering both without a ZDO and without a stored value.
                return zdo == null
                    ? Travel.GuideActivity.Gathering
                    : (Travel.GuideActivity)zdo.GetInt(CompanionKeys.GuideActivity, (int)Travel.GuideActivity.Gathering);
            }
        }

        /// <summary>
        /// Owner only, for an unled adventurer. It refuses a second contract while one is active.
        /// Reassigning the same contract updates generation, target, exact flag and participants,
        /// but keeps home, rally, order and activity. A fresh contract sets rally to home and
        /// zeroes order and activity. It also un-anchors the companion and ends any life goal.
        /// </summary>
        internal bool AssignGuide(
            string contract,
            int generation,
            Vector3 home,
            Vector3 target,
            bool exact,
            string participants)
        {
            ZDO zdo = Zdo;
            if (!IsOwner || zdo == null || !IsAdventurer || LeaderId != 0L || string.IsNullOrEmpty(contract))
                return false;
            string current = GuideContract;
            if (current.Length > 0 && current != contract)
                return false;
            bool fresh = current.Length == 0;
            zdo.Set(CompanionKeys.GuideContract, contract);
            zdo.Set(CompanionKeys.GuideGeneration, generation);
            zdo.Set(CompanionKeys.GuideTarget, target);
            zdo.Set(CompanionKeys.GuideExact, exact);
            zdo.Set(CompanionKeys.GuideParticipants, participants ?? string.Empty);
            if (fresh)
            {
                zdo.Set(CompanionKeys.GuideHome, home);
                zdo.Set(CompanionKeys.GuideRally, home);
                zdo.Set(CompanionKeys.GuideOrder, 0);
                zdo.Set(CompanionKeys.GuideActivity, 0);
            }
            zdo.Set(CompanionKeys.Anchored, false);
            if (HasLifeGoal)
                EndGoal(0f);
            _homeReported = false;
            return true;
        }

        internal void OrderGuide(string contract, int generation, Travel.GuideOrder order)
        {
            // An order with an older generation is ignored; one with an equal or newer generation
            // is accepted and raises the stored generation.
            if (!IsOwner || Zdo == null || GuideContract != contract || GuideGeneration > generation)
                return;
            Zdo.Set(CompanionKeys.GuideGeneration, generation);
            Zdo.Set(CompanionKeys.GuideOrder, (int)order);
        }

        /// <summary>
        /// Clearing the contract stops GuideTick. The companion is anchored where it stands instead
        /// of walking back to an older anchor.
        /// </summary>
        private void EndGuide()
        {
            ZDO zdo = Zdo;
            if (zdo == null)
                return;
            zdo.Set(CompanionKeys.GuideContract, string.Empty);
            zdo.Set(CompanionKeys.GuideActivity, (int)Travel.GuideActivity.Free);
            zdo.Set(CompanionKeys.Anchor, transform.position);
            zdo.Set(CompanionKeys.Anchored, true);
            _scoutPointValid = false;
        }

        private void GuideTick(float now)
        {
            // Throttled to one pass every 0.5 seconds.
            if (!Guiding || _body == null || now < _nextGuide)
                return;
            _nextGuide = now + 0.5f;
            ZDO zdo = Zdo;
            Vector3 me = transform.position;
            Vector3 target = zdo.GetVec3(CompanionKeys.GuideTarget, me);
            Vector3 home = zdo.GetVec3(CompanionKeys.GuideHome, me);
            bool exact = zdo.GetBool(CompanionKeys.GuideExact, true);
            Travel.GuideOrder order = (Travel.GuideOrder)zdo.GetInt(CompanionKeys.GuideOrder, 0);
            Travel.GuideActivity activity = GuideActivityNow;
            float laggard = SenseParty(me, now);
            // The stable timer runs while the farthest seen member is within 15 m. It resets when
            // someone is farther, or when nobody is seen and laggard is -1.
            if (laggard >= 0f && laggard <= 15f)
            {
                if (_stableSince < 0f)
                    _stableSince = now;
            }
            else
            {
                _stableSince = -1f;
            }
            // Distances are horizontal only, so height differences do not count.
            Vector3 towardsTarget = target - me;
            towardsTarget.y = 0f;
            Vector3 towardsHome = home - me;
            towardsHome.y = 0f;
            float swimLength;
            bool waterAhead = WaterAhead(me, towardsTarget, out swimLength);
            Travel.GuideSense sense = new Travel.GuideSense
            {
                ToTarget = towardsTarget.magnitude,
                ToHome = towardsHome.magnitude,
                Laggard = laggard,
                ContactLostSeconds = now - _lastContact,
                StableSeconds = _stableSince < 0f ? 0f : now - _stableSince,
                ExactTarget = exact,
                Order = order,
                WaterAhead = waterAhead,
                SwimCrossingSafe = waterAhead && Travel.GuideTravelRules.SwimSafe(swimLength, PartyHasStamina())
            };
            Travel.GuideSignal signal;
            Travel.GuideActivity next = Travel.GuideTravelRules.Next(activity, sense, out signal);
            // On a change of activity, progress tracking and the search probe timer restart, so
            // stuck detection does not carry over.
            if (next != activity)
            {
                zdo.Set(CompanionKeys.GuideActivity, (int)next);
                _progressAt = now;
                _searchProbeAt = now;
                _bestDistance = float.MaxValue;
            }
            // Rally follows the guide only while moving, on land, with the farthest member within
            // 12 m. Regrouping then leads back to the last spot where the party was together.
            if (laggard >= 0f && laggard <= 12f && !_body.IsSwimming() && next == Travel.GuideActivity.Moving)
                zdo.Set(CompanionKeys.GuideRally, me);
            _guidePoint = GuidePoint(next, me, target, home, zdo.GetVec3(CompanionKeys.GuideRally, home), now);

            // A signal from the rules takes precedence. A danger gesture is made only when none is
            // pending, outside a fight, and at most once per DangerCooldown.
            if (signal != Travel.GuideSignal.None)
            {
                GuideGesture(signal, next == Travel.GuideActivity.Returning ? home : target);
            }
            else if (now >= _nextDanger && !InFight(now) && NearestDanger(out Character foeSeen))
            {
                _nextDanger = now + DangerCooldown;
                GuideGesture(Travel.GuideSignal.Danger, foeSeen.transform.position);
            }
            if (Role == AdventurerRole.Explorer)
                GuideUtility(next, me, target, now);
            // Boarding is handled while waiting for a boat, or in any activity unless the order is
            // Return or Farewell.
            if (next == Travel.GuideActivity.WaitingForBoat
                || (order != Travel.GuideOrder.Return && order != Travel.GuideOrder.Farewell))
                GuideBoardTick();
            // _homeReported makes BackHome fire once. EndGuide then clears the contract so later
            // ticks return early.
            if (next == Travel.GuideActivity.Finished && !_homeReported)
            {
                _homeReported = true;
                PRIRONOR.Companions.Public.Travel.CompanionTravelSession.Raise(
                    GuideContract,
                    GuideGeneration,
                    PRIRONOR.Companions.Public.Travel.CompanionTravelFact.BackHome,
                    this);
                EndGuide();
            }
        }

        /// <summary>
        /// Returns the horizontal distance of the farthest listed living player within 60 m, or -1
        /// if none. Players beyond 10 m must also be in line of sight. It refills GuideParty, which
        /// PartyHasStamina and GuideBoardTick read later in the same tick. Example: members seen at
        /// 8 m and 40 m give 40.
        /// </summary>
        private float SenseParty(Vector3 me, float now)
        {
            ParseParty();
            GuideParty.Clear();
            List<Player> players = Player.GetAllPlayers();
            float laggard = -1f;
            for (int i = 0; i < players.Count; i++)
            {
                Player player = players[i];
                if (player == null || player.IsDead() || !_partyIds.Contains(player.GetPlayerID()))
                    continue;
                Vector3 delta = player.transform.position - me;
                delta.y = 0f;
                float distance = delta.magnitude;
                if (distance > 60f)
                    continue;
                if (distance > 10f && !HasLineOfSight(player))
                    continue;
                GuideParty.Add(player);
                if (distance > laggard)
                    laggard = distance;
            }
            if (laggard >= 0f)
                _lastContact = now;
            return laggard;
        }

        private void ParseParty()
        {
            // Reparses only when the stored string differs from the cached one.
            string source = Zdo?.GetString(CompanionKeys.GuideParticipants, string.Empty) ?? string.Empty;
            if (ReferenceEquals(source, _partySource) || source == _partySource)
                return;
            _partySource = source;
            _partyIds.Clear();
            string[] ids = source.Split(',');
            // Reads comma-separated ids in invariant culture; text that does not parse and zero
            // ids are skipped. It stops once 6 ids are held.
            for (int i = 0; i < ids.Length && _partyIds.Count < 6; i++)
            {
                long id;
                if (long.TryParse(
                        ids[i],
                        System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture,
                        out id) && id != 0L)
                    _partyIds.Add(id);
            }
        }

        /// <summary>
        /// Only the local player's stamina is checked: it fails when the local player is in the
        /// party below half stamina.
        /// </summary>
        private static bool PartyHasStamina()
        {
            for (int i = 0; i < GuideParty.Count; i++)
            {
                if (GuideParty[i] == Player.m_localPlayer && GuideParty[i].GetStaminaPercentage() < 0.5f)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Walks the horizontal line to the target in 5 m steps, up to 80 m, comparing ground to
        /// water level minus ChannelGrace. Flooding must start within 15 m, and any failed height
        /// query gives false. Example: gap 50, flooded at 10, 15 and 20, dry at 25 gives length 15.
        /// Water up to the last sample gives MaxValue.
        /// </summary>
        private static bool WaterAhead(Vector3 me, Vector3 toTarget, out float length)
        {
            length = 0f;
            float gap = toTarget.magnitude;
            if (gap < 2f || ZoneSystem.instance == null)
                return false;
            Vector3 directionToTarget = toTarget / gap;
            float water = WaterLevel() - ChannelGrace;
            float start = -1f;
            for (float offset = 5f; offset <= Mathf.Min(gap, 80f); offset += 5f)
            {
                Vector3 sample = me + directionToTarget * offset;
                float ground;
                if (!ZoneSystem.instance.GetGroundHeight(sample, out ground))
                    return false;
                bool flooded = ground < water;
                if (flooded && start < 0f)
                {
                    if (offset > 15f)
                        return false;
                    start = offset;
                }
                else if (!flooded && start >= 0f)
                {
                    length = offset - start;
                    return true;
                }
            }
            if (start < 0f)
                return false;
            length = float.MaxValue;
            return true;
        }

        /// <summary>
        /// Time the search probe last advanced; reset on each change of activity.
        /// </summary>
        private float _searchProbeAt;

        private Vector3 GuidePoint(
            Travel.GuideActivity activity,
            Vector3 me,
            Vector3 target,
            Vector3 home,
            Vector3 rally,
            float now)
        {
            // Gathering, waiting, finished and any other activity hold position by returning the
            // guide's own spot.
            switch (activity)
            {
                case Travel.GuideActivity.Moving:
                    return LegPoint(me, target, now);
                case Travel.GuideActivity.Searching:
                    float lateral;
                    float forward;
                    Travel.GuideTravelRules.SearchOffset(_searchStep, out lateral, out forward);
                    Vector3 probe = new Vector3(
                        target.x + lateral,
                        me.y,
                        target.z + forward);
                    Vector3 delta = probe - me;
                    delta.y = 0f;
                    // The search moves to the next offset once within 6 m of the probe (36
                    // squared) or after 30 seconds.
                    if (delta.sqrMagnitude < 36f || now - _searchProbeAt > 30f)
                    {
                        _searchStep++;
                        _progressAt = now;
                        _searchProbeAt = now;
                    }
                    return LegPoint(me, probe, now);
                case Travel.GuideActivity.Regrouping:
                    return LegPoint(me, rally, now);
                case Travel.GuideActivity.Returning:
                    return LegPoint(me, home, now);
                default:
                    return me;
            }
        }

        /// <summary>
        /// Returns a ground point part of the way toward goal. Progress counts only when distance
        /// beats the best by more than 1 m. After 8 seconds without it, the detour flips sides and
        /// grows, jumps if possible, and sets the stuck flag. _detour runs 0, -1, 1, -2, 2, -3, 3
        /// and beyond, clamped to ±3 steps of 35° (up to 105°).
        /// </summary>
        private Vector3 LegPoint(Vector3 me, Vector3 goal, float now)
        {
            Vector3 toGoal = goal - me;
            toGoal.y = 0f;
            float distance = toGoal.magnitude;
            if (distance < 0.5f)
                return goal;
            if (distance < _bestDistance - 1f)
            {
                _bestDistance = distance;
                _progressAt = now;
            }
            else if (now - _progressAt > 8f)
            {
                _detour = _detour >= 0 ? -(_detour + 1) : -_detour;
                _progressAt = now;
                _bestDistance = distance;
                if (CanJump && _body.IsOnGround())
                    _body.Jump(false);
                _stuckFlag = true;
            }
            Vector3 direction = Quaternion.Euler(0f, Mathf.Clamp(_detour, -3, 3) * 35f, 0f)
                                * (toGoal / distance);
            // The step covers the fraction of the distance that LegFraction gives for that
            // distance.
            Vector3 step = me + direction * distance * Travel.GuideTravelRules.LegFraction(distance);
            // Masks() runs before _groundMask is used in the raycast.
            Masks();
            RaycastHit hit;
            // Casts from 30 m above the step down 60 m. The hit is used unless it is lava;
            // otherwise the raw step is returned.
            if (Physics.Raycast(step + Vector3.up * 30f, Vector3.down, out hit, 60f, _groundMask)
                && NoLava(hit.point))
                return hit.point;
            return step;
        }

        private void GuideUtility(
            Travel.GuideActivity activity,
            Vector3 me,
            Vector3 target,
            float now)
        {
            INpcUtilityCaster caster = _spellCaster as INpcUtilityCaster;
            // Needs a caster with utility spells, and does nothing while the life goal is Deck.
            if (caster == null || _goal == LifeGoal.Deck)
                return;
            int stage = CompanionWorld.Stage();
            bool danger = NearestDanger(out Character foe)
                          && Vector3.Distance(me, foe.transform.position) < 10f;
            // Escaping needs a foe within 10 m and health below 35%; a fight counts only at 35% or
            // more. LightActive is always false here.
            Travel.ExplorerSituation situation = new Travel.ExplorerSituation
            {
                Activity = activity,
                Escaping = danger && _body.GetHealthPercentage() < 0.35f,
                Stuck = _stuckFlag,
                LightActive = false,
                InFight = InFight(now) && _body.GetHealthPercentage() >= 0.35f,
                Mana = caster.ManaFraction(stage)
            };
            NpcUtility gesture = Travel.ExplorerActionPolicy.Choose(
                situation,
                caster.Ready(NpcUtility.Impulse, stage),
                caster.Ready(NpcUtility.WindSteps, stage),
                caster.Ready(NpcUtility.Lighten, stage));
            if (gesture == NpcUtility.None)
                return;
            // When escaping, the heading points away from the foe; otherwise toward the current
            // guide point.
            Vector3 heading = situation.Escaping && danger
                ? me - foe.transform.position
                : _guidePoint - me;
            heading.y = 0f;
            if (gesture == NpcUtility.Impulse && !SafeLanding(me, heading))
                return;
            // A spell that succeeds clears the stuck flag that LegPoint set.
            if (caster.TryUse(gesture, heading, stage))
                _stuckFlag = false;
        }

        /// <summary>
        /// Checks a spot 10 m along dir: ground must lie above water, within 6 m of the current
        /// height, and free of lava. A near-zero direction fails.
        /// </summary>
        private static bool SafeLanding(Vector3 me, Vector3 dir)
        {
            if (dir.sqrMagnitude < 0.01f || ZoneSystem.instance == null)
                return false;
            Vector3 landing = me + dir.normalized * 10f;
            float ground;
            return ZoneSystem.instance.GetGroundHeight(landing, out ground)
                   && ground > WaterLevel()
                   && Mathf.Abs(ground - me.y) < 6f
                   && NoLava(landing);
        }

        /// <summary>
        /// The radius shrinks to each accepted distance, so the result is the nearest visible,
        /// hostile, non-peaceful character within 25 m.
        /// </summary>
        private bool NearestDanger(out Character danger)
        {
            danger = null;
            float radius = 25f;
            NpcNeighborhood.Gather(transform.position, radius, GuideDangerNearby);
            for (int i = 0; i < GuideDangerNearby.Count; i++)
            {
                Character monster = GuideDangerNearby[i];
                if (monster == null || monster == _body || monster.IsDead())
                    continue;
                if (!BaseAI.IsEnemy(_body, monster) || Prey.IsPeaceful(monster))
                    continue;
                float distance = Vector3.Distance(transform.position, monster.transform.position);
                if (distance >= radius || !HasLineOfSight(monster))
                    continue;
                radius = distance;
                danger = monster;
            }
            return danger != null;
        }

        private void GuideGesture(Travel.GuideSignal signal, Vector3 towards)
        {
            Vector3 heading = towards - transform.position;
            heading.y = 0f;
            if (heading.sqrMagnitude > 0.01f)
                _body.SetLookDir(heading.normalized, 0f);
            // An empty clip name means no emote is played.
            string clip = Travel.GuideSignals.Emote(signal);
            if (clip.Length > 0)
                _body.GetComponent<ZSyncAnimation>()?.SetTrigger(clip);
            ZDO zdo = Zdo;
            zdo.Set(CompanionKeys.GuideSignal, (int)signal);
            // Increasing the sequence changes the ZDO even when the same signal repeats.
            zdo.Set(CompanionKeys.GuideSignalSeq, zdo.GetInt(CompanionKeys.GuideSignalSeq, 0) + 1);
        }

        /// <summary>
        /// On deck, the goal ends once no party member shares this ship; otherwise course warnings
        /// run. Off deck, it tries boarding toward the first party member found on a ship.
        /// </summary>
        private void GuideBoardTick()
        {
            if (_goal == LifeGoal.Deck)
            {
                bool stillAboard = false;
                for (int i = 0; i < GuideParty.Count; i++)
                {
                    if (_ship != null && ShipOf(GuideParty[i]) == _ship)
                        stillAboard = true;
                }
                if (!stillAboard)
                {
                    EndGoal(1f);
                    return;
                }
                CourseWarning();
                return;
            }
            if (GuideParty.Count == 0)
                return;
            for (int i = 0; i < GuideParty.Count; i++)
            {
                Ship ship = ShipOf(GuideParty[i]);
                if (ship == null)
                    continue;
                TryBoardGuides(GuideParty[i], ship);
                break;
            }
        }

        /// <summary>
        /// Needs the ship moving faster than 2 m/s (squared speed 4). The 30-second cooldown starts
        /// only after that check passes. A Direction gesture is made when the heading differs from
        /// the target bearing by more than 60°.
        /// </summary>
        private void CourseWarning()
        {
            float now = Time.time;
            if (_ship == null || now < _nextCourse)
                return;
            Vector3 velocity = _ship.GetComponent<Rigidbody>() != null
                ? _ship.GetComponent<Rigidbody>().linearVelocity
                : Vector3.zero;
            velocity.y = 0f;
            Vector3 target = Zdo.GetVec3(CompanionKeys.GuideTarget, transform.position);
            Vector3 towards = target - transform.position;
            towards.y = 0f;
            if (velocity.sqrMagnitude < 4f || towards.sqrMagnitude < 1f)
                return;
            _nextCourse = now + 30f;
            if (Vector3.Angle(velocity, towards) > 60f)
                GuideGesture(Travel.GuideSignal.Direction, transform.position + towards);
        }
    }
}
