using HarmonyLib;
using PRIRONOR.Companions.Backpack;
using PRIRONOR.Companions.Life;
using PRIRONOR.Companions.Localization;
using PRIRONOR.Companions.Orders;
using PRIRONOR.Companions.Party;
using PRIRONOR.Companions.World;
using PRIRONOR.Foundation.Public;
using PRIRONOR.Foundation.Public.Npc;
using System;
using System.Collections.Generic;
using UnityEngine;
namespace PRIRONOR.Companions.Runtime {
	internal sealed partial class CompanionNpc : MonoBehaviour, ICompanionCombatPolicy {
// ICompanionCombatPolicy: pursuit gates.
		internal bool CanPursue(Character target, bool defending = false) {
			if (target == null || target.IsDead() || _body == null || ActorConcealment.IsHidden(target) || !BaseAI.IsEnemy(_body, target))
				return false;
			// An unprovoked attack needs leave to auto-attack; defending does not.
			if (!defending && !ActorConcealment.MayAutoAttack(_body))
				return false;
			// A scout only takes on what is close, unless it is the one that hit him.
			if (ScoutActive && target != _lastAggressor && (target.transform.position - transform.position).sqrMagnitude > 36f)
				return false;
			// A hit counts as incoming only for 6 seconds after it lands; later the aggressor is
			// judged like any other target.
			bool incoming = target == _lastAggressor && Time.time - _lastHitAt < 6f;
			// With a leader, leave to hunt comes from that leader's order on this target; without
			// one, from the companion's own MayHunt.
			bool hunt = LeaderId != 0 ? Prey.OrderedToHunt(target, LeaderId) : MayHunt;
			if (!CompanionOrderRules.MayEngagePeaceful(Prey.IsPeaceful(target), ExternalBrain, incoming, hunt))
				return false;
// A target that just proved unreachable is left alone for a while, unless it is close on the same level.
			if (target == _unreachable && Time.time < _unreachableUntil && !CloseOnSameLevel(target))
				return false;
			Vector3 centre;
			float leash;
			// With no centre to leash to there is no distance limit, so every gate above has
			// already been passed.
			if (!TryGetCentre(out centre, out leash))
				return true;
			// Engaged means this target is already the AI's current one, which lets the leash
			// rules keep a fight they would not start.
			bool engaged = _ai != null && _ai.GetTargetCreature() == target;
			if (Anchored && !Following) {
				// Anchored guards a point: pursuit stays near it.
				return !_returning
					&& CompanionOrderRules.CanPursueAnchored(Vector3.Distance(target.transform.position, centre), leash, engaged);
			}
			// While returning to the leader no new pursuit is allowed, even against an incoming
			// attacker.
			if (_returning)
				return false;
			return CompanionOrderRules.CanPursueFollowing(
				Vector3.Distance(transform.position, centre),
				Vector3.Distance(transform.position, target.transform.position),
				Vector3.Distance(target.transform.position, centre),
				Leash,
				incoming,
				engaged);
		}

// Return first, before any combat, and keep a carried target only while it may still be pursued.
		private void UpdateLeashAndTarget(float now) {
			if (_ai == null || _body == null)
				return;
			UpdateWaitPoint();
			Vector3 centre;
			float leash;
			if (!TryGetCentre(out centre, out leash)) {
				_returning = false;
				return;
			}
			bool fighting = InFight(now);

			float distance = Vector3.Distance(transform.position, centre);
			// Following uses a fixed 8 unit anger radius around the leader; guarding or resting
			// uses the anchor's own leash.
			float angerRadius = Following ? 8f : leash;
			// Returning is recomputed from the previous state, so it can latch until the companion
			// is back inside the radius.
			_returning = CompanionOrderRules.Returning(_returning, distance, angerRadius);
			if (Following && _body.IsSwimming())
				_returning = true; // no pursuit while swimming after the leader.

			Character current = _ai.GetTargetCreature();
			if (current != null) {
				// A carried target is dropped as soon as it may no longer be pursued, with the
				// alert level kept.
				if (_returning || !CanPursue(current)) {
					NpcTargetRequests.Clear(_ai, NpcAlertChange.Keep, false);
					current = null;
				}
			}
			// Nothing new is picked while a target is kept or while returning.
			if (current != null || _returning)
				return;

			// In a fight the search widens to at least 32 units, so a leash of 10 searches 32
			// while a leash of 40 stays at 40.
			float spotRadius = fighting ? Mathf.Max(leash, 32f) : leash;
			Character killer = Killer;
			// The killer is tried first and is not subject to the stealth restraint on starting a
			// fight.
			Character found = killer != null && CanPursue(killer) ? killer : null;
			// Scouting, sneaking with the leader or lacking auto-attack leave all count as
			// stealth, which may forbid opening a fight.
			bool stealth = ScoutActive || SneakingNow(fighting) || !ActorConcealment.MayAutoAttack(_body);
			if (found == null && CompanionTacticsRules.MayStartFight(stealth))
				found = NearestEnemy(spotRadius);
			if (found == null && CompanionTacticsRules.MayStartFight(stealth))
				found = AllyTarget();
			if (found == null)
				return;
			NpcTargetRequests.Set(_ai, found, NpcAlertChange.Alert);
// Hysteresis: once it has a target it keeps it through a short break in contact.
			_committedUntil = now + 4f;
		}

// Joins the fight of a nearby comrade under the same leader. CanPursue still governs.
		private Character AllyTarget() {
			List<CompanionNpc> roster = PartyRoster.Instance.Loaded;
			long myLeader = LeaderId;
			Vector3 here = transform.position;
			// Only comrades within 25 units are checked, compared squared as 625 to avoid a square
			// root.
			const float tetherSq = 25f * 25f;
			for (int i = 0; i < roster.Count; i++) {
				CompanionNpc ally = roster[i];
				if (ally == null || ally == this || ally._ai == null || ally._body == null)
					continue;
				// Comrades with a different leader are skipped, and leaderless companions only
				// match other leaderless ones.
				if (ally._body.IsDead() || ally.LeaderId != myLeader)
					continue;
				if ((ally.transform.position - here).sqrMagnitude > tetherSq)
					continue;
				Character foe = ally._ai.GetTargetCreature();
				if (foe != null && !foe.IsDead() && BaseAI.IsEnemy(_body, foe) && CanPursue(foe))
					return foe;
			}
			return null;
		}

		private void UpdateWaitPoint() {
			Player leader = Following ? Leader : null;
			bool gone = Following && (leader == null || leader.IsDead());
			// The wait point is taken once, at the moment the leader is lost, and held until he is
			// back.
			if (gone && !_waitingForLeader)
				_waitPoint = transform.position;
			_waitingForLeader = gone;
		}

// NpcNeighborhood gathers by cell; the distance test below keeps the exact radius.
		private Character NearestEnemy(float radius) {
			NpcNeighborhood.Gather(transform.position, radius, MotionEnemyNearby);
			List<Character> characters = MotionEnemyNearby;
			Character best = null;
			float bestFrom = float.MaxValue;
			float radiusSq = radius * radius;
			Vector3 here = transform.position;
			Player posted = Following ? Leader : null;
			// A vanguard ranks foes by distance from his living leader, so he picks what threatens
			// the leader, not himself.
			Vector3 pickFrom = Posture == CombatPosture.Vanguard
				&& posted != null && !posted.IsDead() ? posted.transform.position : here;

			for (int i = 0; i < characters.Count; i++) {
				Character candidate = characters[i];
				if (candidate == null || candidate == _body || candidate.IsDead() || !BaseAI.IsEnemy(_body, candidate))
					continue;
				// The gather is cell based and may return characters beyond the radius; this keeps
				// the exact circle.
				if ((candidate.transform.position - here).sqrMagnitude >= radiusSq)
					continue;
				float from = (candidate.transform.position - pickFrom).sqrMagnitude;
				// CanPursue runs only for a closer candidate, which keeps the costly gate out of
				// most iterations.
				if (from >= bestFrom || !CanPursue(candidate))
					continue;
				best = candidate;
				bestFrom = from;
			}
			return best;
		}

// Close by and on the same level: worth another try despite the unreachable mark.
		private bool CloseOnSameLevel(Character target) {
			Vector3 flat = target.transform.position - transform.position;
			float height = flat.y;
			flat.y = 0f;
			// Within 4 units flat, compared squared as 16.
			return flat.sqrMagnitude <= 16f
				&& Mathf.Abs(height) < ReachHeight;
		}

// Transient: the mark clears again after a while. Owner-side, like the pursuit gates it steers.
		private void MarkUnreachable(Character target) {
			// Only the owner marks, since only the owner's pursuit gates read the mark.
			if (target == null || !IsOwner)
				return;
			_unreachable = target;
			_unreachableUntil = Time.time + 12f;
			if (_ai != null)
				NpcTargetRequests.ClearIf(_ai, target, NpcAlertChange.Keep);
			// The commitment window is dropped so the target is not held through hysteresis.
			_committedUntil = 0f;
		}

// One attack's reach: the weapon's AI attack range, with a floor.
		private float AttackReach() {
			ItemDrop.ItemData weapon = _body != null ? _body.GetCurrentWeapon() : null;
			if (weapon?.m_shared == null)
				return 2f;
			return Mathf.Max(1.5f, weapon.m_shared.m_aiAttackRange);
		}

		private void OnConfirmedDamage(float damage, Character attacker) {
			// Zero or negative damage and non-owner instances do not trigger defence.
			if (damage <= 0f || !IsOwner)
				return;
			OnDamagedBy(attacker);
		}

		internal void OnDamagedBy(Character attacker) {
			if (attacker == null || attacker.IsDead() || attacker == _body || _body == null || !BaseAI.IsEnemy(_body, attacker))
				return;
			_lastHitAt = Time.time;
			_lastAggressor = attacker;
			// Recorded even when the companion cannot respond, so CanPursue sees the aggressor as
			// incoming for 6 seconds.
			_committedUntil = Time.time + 6f;
			if (_ai == null || !IsOwner || !CanPursue(attacker, defending: true))
				return;
			ActorConcealment.Reveal(_body);
// A hit overrides the auto-attack restraint: the companion defends itself.
			NpcTargetRequests.Set(_ai, attacker, NpcAlertChange.Alert);
		}

		internal Vector3 Destination() {
			if (Following) {
				Player leader = Leader;
				if (leader == null || leader.IsDead()) {
					// Before the wait point is set he stays put rather than heading for a stale
					// point.
					if (!_waitingForLeader)
						return transform.position;
					return _waitPoint;
				}
// A ladder towards the leader's level comes first.
				if (LadderDestination(out Vector3 ladderFeet))
					return ladderFeet;
				if (ScoutActive && _scoutPointValid && !_returning && !leader.IsTeleporting() && !InFight(Time.time))
					return _scoutPoint;
				Vector3 leaderPos = leader.transform.position;
				// The slot is recomputed only when the leader has moved more than 5 units since
				// the last one or the companion is over 12 units from him; otherwise the cached
				// slot keeps him from jittering.
				if ((_hasSlotRef ? (leaderPos - _slotRef).sqrMagnitude > 25f : true)
					|| (transform.position - leaderPos).sqrMagnitude > 144f) {
					_slotRef = leaderPos;
					_hasSlotRef = true;
					_slotPoint = SlotPoint(leader);
				}
				return _slotPoint;
			}
			if (ScoutActive && _scoutPointValid && !_returning && !InFight(Time.time))
				return _scoutPoint;
// With no anchor he stays where he is.
			return Anchored ? AnchorPoint : transform.position;
		}

// Slot from the local leader's roster; elsewhere from the id.
		private int SlotIndex() {
			Player local = Player.m_localPlayer;
			return local != null && local.GetPlayerID() == LeaderId
				? PartyRoster.Instance.Slot(local, Id)
				: (int)(Id & 3L);
		}

		private Vector3 SlotPoint(Player leader) {
			Masks();
			PartyRules.SlotOffset(SlotIndex(), SlotSpacing, out float lateral, out float behind);
			Vector3 leaderPos = leader.transform.position;
			Vector3 sample = leaderPos
				+ leader.transform.right * lateral
				+ leader.transform.forward * behind
				+ Vector3.up * 3f;
			// The floor is sampled from 3 units above the slot down 6 units, and must lie within
			// reach height of the leader and off lava.
			if (Physics.Raycast(sample, Vector3.down, out RaycastHit floor, 6f, _groundMask) && Mathf.Abs(floor.point.y - leaderPos.y) < ReachHeight && NoLava(floor.point))
				return floor.point;
			// With no usable floor at the slot, the leader's own position is used, and failing
			// that he stays where he is.
			return NoLava(leaderPos) ? leaderPos : transform.position;
		}

		internal void RequestOrder(long playerId, CompanionOrder order, long proposedId) {
			if (_view == null || !_view.IsValid())
				return;
			if (_view.IsOwner()) {
				// The owner applies the order at once; other clients forward it to the owner by
				// RPC.
				ApplyOrder(playerId, (int)order, proposedId);
				return;
			}
			_view.InvokeRPC(OrderRpc, playerId, (int)order, proposedId);
		}

		private void OnOrderRpc(long sender, long playerId, int order, long proposedId) {
			if (!IsOwner)
				return;
			// Orders are only accepted from the named player's own client.
			if (!OrderSenderAuthorized(sender, playerId))
				return;
			ApplyOrder(playerId, order, proposedId);
			ApplyIdentityName();
		}

		private void ApplyOrder(long playerId, int order, long proposedId) {
			ZDO zdo = Zdo;
			// Invalid orders and orders from a player who may not command this companion change
			// nothing.
			if (zdo == null || !CompanionOrderRules.IsValid(order) || !CompanionOrderRules.CanCommand(zdo.GetLong(CompanionKeys.Leader), playerId))
				return;
// Only the leader may send his own Explorer scouting.
			if (order == (int)CompanionOrder.Explore
				&& (!IsAdventurer || Role != AdventurerRole.Explorer || LeaderId != playerId))
				return;
			zdo.Set(ScoutModeKey, order == (int)CompanionOrder.Explore ? 1 : 0);
			_scoutPointValid = false;
// A new order restarts the scouting clocks.
			_nextScoutScan = _nextScoutPoint = 0f;
			if (zdo.GetLong(CompanionKeys.Id) == 0L)
				zdo.Set(CompanionKeys.Id, proposedId != 0 ? proposedId : PartyRules.NewId(UnityEngine.Random.Range(1, int.MaxValue), DateTime.UtcNow.Ticks));
			switch ((CompanionOrder)order) {
			case CompanionOrder.Follow:
			case CompanionOrder.Explore:
				zdo.Set(CompanionKeys.Leader, playerId);
				zdo.Set(CompanionKeys.Following, true);
				zdo.Set(CompanionKeys.Anchored, false);
				zdo.Set(CompanionKeys.Resting, false);
				ResetMotion();
				ApplyIdentityName();
				break;
			case CompanionOrder.Guard:
			case CompanionOrder.Rest:
				zdo.Set(CompanionKeys.Leader, playerId);
				zdo.Set(CompanionKeys.Following, false);
				// Guard and Rest anchor at the spot where the order is received.
				zdo.Set(CompanionKeys.Anchor, transform.position);
				zdo.Set(CompanionKeys.Anchored, true);
				zdo.Set(CompanionKeys.Resting, order == (int)CompanionOrder.Rest);
				ResetMotion();
				ApplyIdentityName();
				break;
			case CompanionOrder.Dismiss:
				zdo.Set(CompanionKeys.Leader, 0L);
				zdo.Set(CompanionKeys.Following, false);
				zdo.Set(CompanionKeys.Anchor, transform.position);
				zdo.Set(CompanionKeys.Anchored, true);
				zdo.Set(CompanionKeys.Resting, false);
				// A dismissal resets the strength factor to 1.
				zdo.Set(CompanionKeys.Strength, 1f);
				// A discharge clears the pay record and the wage.
				zdo.Set(CompanionKeys.PaidAt, 0L);
				zdo.Set(CompanionKeys.ContractWage, 0);
				_leader = null;
				ResetMotion();
				break;
			case CompanionOrder.Regroup:
				Player caller = Leader;
				// Regroup only acts while following; it changes no stored state.
				if (caller != null && zdo.GetBool(CompanionKeys.Following))
					TryCatchUp(caller, true);
				break;
			}
			PRIRONOR.Foundation.Public.Npc.NpcDecisions.Request(_body);

		}

// The owner applies a strength factor sent by another client.
		private void OnStrengthRpc(long sender, float factor) {
			ZDO zdo = Zdo;
			// A leaderless companion ignores strength sent by others.
			if (zdo == null || !IsOwner || zdo.GetLong(CompanionKeys.Leader) == 0L)
				return;
			zdo.Set(CompanionKeys.Strength, StrengthRules.Sanitize(factor));
		}

		internal void PublishStrength(float factor) {
			ZDO zdo = Zdo;
			// Small changes are dropped so that each minor adjustment does not write the ZDO or
			// send an RPC.
			if (zdo == null || !StrengthRules.NotableChange(zdo.GetFloat(CompanionKeys.Strength, 1f), factor))
				return;
			if (IsOwner)
				zdo.Set(CompanionKeys.Strength, StrengthRules.Sanitize(factor));
			else
				_view.InvokeRPC(StrengthRpc, factor);
		}

		private CompanionRankPowers RankPowers => _rankPowers ?? (_rankPowers = new CompanionRankPowers(this));

		internal bool FuryActive => RankPowers.FuryActive;

		internal float FuryFactor => RankPowers.FuryFactor;

		internal float GuardFactor => RankPowers.GuardFactor;

		private void RankPowersTick(float now) {
			RankPowers.Tick(now);
		}

		private void FuryLook() {
			RankPowers.UpdateLook();
		}

		private void ResetReach() {
			_reachTarget = null;
			_reachPhase = 0;
		}

		private bool HandleUnreachable(Character target) {
			if (target == null || _body == null)
				return false;
			float now = Time.time;
			if (target != _reachTarget) {
				_reachTarget = target;
				_reachPhase = 1;
				_reachUntil = now + 8f;
				_nextTaunt = 0f;
				SayReach("npc_reach_lure");
			}
			Vector3 flatToTarget = target.transform.position - transform.position;
			float height = flatToTarget.y;
			flatToTarget.y = 0f;
			// Still out of reach only when the height gap is at least reach height and the weapon
			// cannot reach across it.
			if (Mathf.Abs(height) >= ReachHeight && !NpcPursuitRules.InReach(flatToTarget.magnitude, height, AttackReach())) {
				if (_reachPhase == 1) {
					if (now >= _nextTaunt) {
						Taunt(target);
						_nextTaunt = now + 2f;
					}
					if (now < _reachUntil)
						return BackOff(flatToTarget);
					// Lure over: with a line of sight a mage, or a ranged shot, takes it on from here.
					if (HasLineOfSight(target)) {
						if (Role == AdventurerRole.OffensiveMage || TryShootUnreachable(target)) {
							// Phase 2 gives 12 seconds of ranged attack while the target stays in
							// sight.
							_reachPhase = 2;
							_reachUntil = now + 12f;
							return false;
						}
					}
					GiveUpReach(target);
					return false;
				}
				if (now < _reachUntil && HasLineOfSight(target)) {
					ChooseWeapon(target, true);
					return false;
				}
				GiveUpReach(target);
				return false;
			}
			// Once in reach the lure state stays, but motor steering is reset for normal combat.
			_combatMotor.Reset();
			return false;
		}

		private void GiveUpReach(Character target) {
			SayReach("npc_reach_giveup");
			MarkUnreachable(target);
			// Overrides the 12 second mark set by MarkUnreachable with the configured ignore time.
			_unreachableUntil = Time.time + UnreachableIgnoreSeconds;
			ResetReach();
			_combatMotor.Reset();
		}

// Steps back from the target with the weapon kept, or holds and faces it.
		private bool BackOff(Vector3 flatToTarget) {
			float flat = flatToTarget.magnitude;
			// Beyond 7 units flat, or when he cannot move or is mid-attack, he only faces the
			// target.
			if (flat >= 7f || !_body.CanMove() || _body.InAttack()) {
				_body.SetMoveDir(Vector3.zero);
				FaceFlat(flatToTarget);
				return true;
			}
			Vector3 away = flat > 0.01f ? -flatToTarget / flat : -transform.forward;
			// Fanned by id so companions do not stack onto one retreat line.
			float fan = ((Id & 3L) - 1.5f) * 25f;
			away = Quaternion.Euler(0f, fan, 0f) * away;
			_body.SetMoveDir(away);
			_body.SetLookDir(-away);
			_body.SetRun(false);
			return true;
		}

		private void FaceFlat(Vector3 dir) {
			if (dir.sqrMagnitude > 0.01f)
				_body.SetLookDir(dir.normalized);
		}

// Draws a monster's attention: a taunt event and noise around the companion.
		private void Taunt(Character target) {
			// Only monsters are taunted.
			if (target.GetComponent<MonsterAI>() == null)
				return;
			TauntedDescent.Send(target, _body);
			_body.AddNoise(30f);
		}

// From the eyes to the target's centre, blocked by solid geometry.
		private bool HasLineOfSight(Character target) {
			Masks();
			Vector3 from = _body.GetEyePoint();
			Vector3 to = target.GetCenterPoint();
			return !Physics.Linecast(from, to, _solidMask);
		}

		private void SayReach(string key) {
			// Reach lines are spoken at most once every 6 seconds.
			if (Time.time - _lastReachSay < 6f)
				return;
			_lastReachSay = Time.time;
			Say(Tr.Get(key));
		}

		private CompanionWake Wake => _wake ?? (_wake = new CompanionWake(this));

		private void OnRetreatRpc(long sender) {
			if (IsOwner && Following)
				GoToRetreat();
		}

		internal void GoToRetreat() {
			Wake.GoToRetreat();
		}

		private bool HoldWhileWaking(float now) {
			return Wake.HoldWhileWaking(now);
		}

		private void RegisterForRetreat(float now) {
			Wake.RegisterForRetreat(now);
		}

		private CompanionRoaming Roaming => _roaming ?? (_roaming = new CompanionRoaming(this));

		internal bool FreeRoamer => Roaming.IsFreeRoamer;

		private void RoamTick(float now) {
			Roaming.Tick(now);
		}

// The Explorer's scouting order, given while following his leader.
		internal bool Scouting => IsAdventurer && Role == AdventurerRole.Explorer && Following
			&& Zdo != null && Zdo.GetInt(ScoutModeKey) == 1;

// A leaderless Explorer outside any mission group scouts on his own.
		private bool FreeScout => IsAdventurer && Role == AdventurerRole.Explorer
			&& LeaderId == 0L && !Resting && !Guiding
			&& Zdo != null && Zdo.GetInt(AdventurerMissionGroups.GroupKey) == 0;

		private bool ScoutActive => Scouting || FreeScout;

// The scout's tick: only the owner scans; reports reach the leader by RPC.
		private void ScoutTick(float now) {
			if (!ScoutActive || _body == null || now < _nextScoutScan)
				return;
			// Scans run every 1.5 seconds.
			_nextScoutScan = now + 1.5f;
			Player leader = Following ? Leader : null;
			if (!(FreeScout
				? !InFight(now) && !_returning && !_body.IsSwimming()
				: ExplorerRules.MayScout(Following, leader != null && !leader.IsDead() && !leader.IsTeleporting(),
					InFight(now), _returning, _body.IsSwimming()))) {
				_scoutPointValid = false;
				return;
			}

// A new probe point every few seconds, on safe ground in plain view.
			if (now >= _nextScoutPoint) {
				_nextScoutPoint = now + 6f;
				_scoutPointValid = false;
				Vector3 anchorPoint = leader != null ? leader.transform.position : AnchorPoint;
				Vector3 fwd = leader != null ? leader.transform.forward : transform.forward;
				fwd.y = 0f;
				if (fwd.sqrMagnitude < 0.01f)
					fwd = Vector3.forward;
				Vector3 probe = anchorPoint
					+ Quaternion.Euler(0f, ExplorerRules.Bearing(_scoutBearing++), 0f) * fwd.normalized * 14f;
				Masks();
				if (Physics.Raycast(probe + Vector3.up * 4f, Vector3.down, out RaycastHit probeFloor,
					8f, _groundMask)
					&& ExplorerRules.SafeHeight(probeFloor.point.y, anchorPoint.y, WaterLevel())
					&& NoLava(probeFloor.point)
					&& !Physics.Linecast(transform.position + Vector3.up, probeFloor.point + Vector3.up, _solidMask)) {
					_scoutPoint = probeFloor.point;
					_scoutPointValid = true;
				}
			}

// Report the nearest hostile in view ahead to the leader.
			if (leader == null || now < _nextScoutReport)
				return;
			NpcNeighborhood.Gather(transform.position, 28f, ScoutNearby);
			List<Character> characters = ScoutNearby;
			Character threat = null;
			float nearest = 28f;
			for (int i = 0; i < characters.Count; i++) {
				Character candidate = characters[i];
				if (candidate == null || candidate == _body || candidate.IsDead() || !BaseAI.IsEnemy(_body, candidate) || Prey.IsPeaceful(candidate))
					continue;
				float distance = Vector3.Distance(transform.position, candidate.transform.position);
				if (distance >= nearest)
					continue;
				Vector3 toward = candidate.transform.position - transform.position;
				toward.y = 0f;
			// Only foes roughly ahead count, where the dot with forward is at least 0.15.
			if (Vector3.Dot(transform.forward, toward.normalized) < 0.15f)
					continue;
				if (!HasLineOfSight(candidate))
					continue;
				threat = candidate;
				nearest = distance;
			}
			if (threat == null)
				return;
			_nextScoutReport = now + DangerCooldown;
			// The report goes only to the leader's owning client.
			_view.InvokeRPC(leader.GetOwner(), ScoutReportRpc, threat.m_name, nearest);
		}

// SCOUT. The report counts only if the sender is this companion's owner and the local player is his leader.
		private void OnScoutReport(long sender, string threat, float distance) {
			Player me = Player.m_localPlayer;
			// The sender, threat name and distance are checked before display, since they arrive
			// from another client.
			if (_view == null || _body == null || Zdo == null || sender != Zdo.GetOwner() || me == null
				|| me.IsDead() || me.GetPlayerID() != LeaderId || !Scouting || threat == null
				|| threat.Length > 100 || float.IsNaN(distance)
				|| float.IsInfinity(distance) || distance < 0f || distance > 28f
				|| Time.time < _nextReportDisplay)
				return;
			_nextReportDisplay = Time.time + DangerCooldown;
			string creature = global::Localization.instance != null ? global::Localization.instance.Localize(threat) : threat;
			me.Message(MessageHud.MessageType.TopLeft, Tr.Get("scout_report", _body.GetHoverName(), creature, Mathf.CeilToInt(distance)));
		}

// The owner's view of who may give an order: the player's own client, or the peer whose character is that player.
		private bool OrderSenderAuthorized(long sender, long playerId) {
			List<Player> players = Player.GetAllPlayers();
			for (int i = 0; i < players.Count; i++)
				if (players[i].GetPlayerID() == playerId && players[i].GetOwner() == sender)
					return true;
			ZNetPeer peer = ZNet.instance != null ? ZNet.instance.GetPeer(sender) : null;
			ZDO character = peer != null ? ZDOMan.instance?.GetZDO(peer.m_characterID) : null;
			// Falls back to the peer's character ZDO for a player not loaded on this client.
			return character != null && character.GetLong(ZDOVars.s_playerID, 0L) == playerId;
		}

		private CompanionSurvival Survival => _survivalInstinct
			?? (_survivalInstinct = new CompanionSurvival(this, _combatMotor));

		// True when the survival instinct moved this body this tick.
		private bool SurvivalTick(MonsterAI ai, Character target, float dt, NpcMeleeTuning tuning) {
			return Survival.Tick(ai, target, dt, tuning);
		}

		private void ResetSurvival() {
			Survival.Reset();
		}

// The local leader is asked directly; another client's leader is read from his animator, cached per leader.
		private bool LeaderCrouching(Player leader) {
			if (leader == null)
				return false;
			if (leader == Player.m_localPlayer)
				return leader.IsCrouching();
			// The animator lookup is cached and redone only when the leader changes.
			if (_crouchLeader != leader) {
				_crouchLeader = leader;
				_crouchAnimator = leader.GetComponentInChildren<Animator>();
			}
			return _crouchAnimator != null && _crouchAnimator.GetBool(CrouchingHash);
		}

		private bool SneakingNow(bool fighting) {
			Player leader = Following ? Leader : null;
			return leader != null && !leader.IsDead() && CompanionTacticsRules.Sneak(LeaderCrouching(leader), fighting);
		}

		private float SlotSpacing => _sneaking ? Spacing * ChannelGrace : Spacing;

		private CombatPosture Posture => CompanionTacticsRules.Posture(IsAdventurer ? (int)Role : -1);

		private bool RoleTactics(MonsterAI ai, Character target, float dt) {
			if (ai == null || _body == null || target == null)
				return false;
			CombatPosture posture = Posture;
			Vector3 flatToTarget = target.transform.position - transform.position;
			flatToTarget.y = 0f;
			float flat = flatToTarget.magnitude;
			switch (posture) {
			case CombatPosture.Vanguard:
// The tank steps between the leader and a foe closing on him, while still out of weapon reach.
				Player leader = Following ? Leader : null;
				// Once the foe is within weapon reach plus 1 he fights instead of intercepting.
				if (leader == null || leader.IsDead() || flat <= AttackReach() + 1f)
					return false;
				Vector3 foe = target.transform.position;
				float leaderDistance = Vector3.Distance(leader.transform.position, foe);
				if (!CompanionTacticsRules.TankShouldIntercept(flat, leaderDistance))
					return false;
				Vector3 away = leader.transform.position - foe;
				away.y = 0f;
				// The guard point sits 2 units from the foe, on the leader's side.
				Vector3 guard = foe + (away.sqrMagnitude > 0.01f ? away.normalized : Vector3.zero)
					* 2f;
				Vector3 push = guard - transform.position;
				push.y = 0f;
				// Within 1 unit of the guard point he stops steering and lets normal combat run.
				if (push.sqrMagnitude < 1f)
					return false;
				ai.MoveTowards(push.normalized, true);
				return true;
			case CombatPosture.Support:
			case CombatPosture.Ranged:
				if (posture == CombatPosture.Support && GoToWounded(ai, flat))
					return true;
				Vector3 backAway = flat > 0.01f ? -flatToTarget / flat : -transform.forward;
// With no room behind, a short cornered spell turns to melee.
				bool backBlocked = BackBlocked(backAway);
				// The cornered time grows only while the foe is under 5 units and the way back is
				// blocked, and resets otherwise.
				_corneredSeconds = flat < 5f && backBlocked
					? _corneredSeconds + dt
					: 0f;
// A caster has no melee weapon to turn to.
				_forcedMelee = !IsRoleCaster && CompanionTacticsRules.ForcedMelee(posture, flat, _corneredSeconds);
				if (_forcedMelee) {
					Equip(FindWeapon(false));
					return false;
				}
				// Support also backs off by the Ranged rule.
				if (!CompanionTacticsRules.ShouldBackOff(CombatPosture.Ranged, flat, backBlocked))
					return false;
				ai.MoveTowards(backAway, true);
				return true;
			default:
				return false;
			}
		}

		private void ResetTactics() {
			_corneredSeconds = 0f;
			_forcedMelee = false;
		}
	}
}
