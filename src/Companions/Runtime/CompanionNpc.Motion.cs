/*
 * Runs one companion's per-frame behaviour and the movement, healing and weapon helpers that
 * behaviour uses. Tick is the entry point: it stops for a dead or hostile body, and does party and
 * collision bookkeeping on every client. Only the owning client goes on to health scaling, the
 * external-brain branch or the full travel, life and roam ticks. PassageTick, TryOpenDoorAhead,
 * CloseDoorBehind and LadderDestination share the door and ladder fields to get a stuck companion
 * past doors and up ladders. ChooseWeapon and its finders switch between bow, melee and focus
 * items. The nested provider and state classes feed attending and guiding into the NPC intent
 * system.
 */
using System.Collections.Generic;
using PRIRONOR.Companions.Backpack;
using PRIRONOR.Companions.Localization;
using PRIRONOR.Companions.Life;
using PRIRONOR.Companions.Orders;
using System.Linq;
using UnityEngine;
using PRIRONOR.Foundation.Public.Npc;

namespace PRIRONOR.Companions.Runtime
{
    internal sealed partial class CompanionNpc : MonoBehaviour, PRIRONOR.Foundation.Public.Npc.ICompanionCombatPolicy
    {
        private float _stableSince = -1f;
        private float _bestDistance = float.MaxValue;

        /// <summary>
        /// Treats a retreat toward `away` as blocked in four cases: solid geometry within
        /// ReachHeight at chest height, no ground under the probe point, ground more than 0.3 below
        /// the water level, or lava at the landing spot.
        /// </summary>
        private bool BackBlocked(Vector3 away)
        {
            // The static layer masks start at -1, so every raycasting method calls Masks() before
            // its first cast.
            Masks();
            if (Physics.Raycast(transform.position + Vector3.up, away, ReachHeight, _solidMask)) return true;
            // The probe starts ReachHeight out and 2 units up, then casts 5 units down, so it
            // finds ground from 2 above to 3 below the current height. A deeper drop counts as
            // blocked.
            if (!Physics.Raycast(transform.position + away * ReachHeight + Vector3.up * 2f, Vector3.down, out RaycastHit hit, 5f, _groundMask)) return true;
            return hit.point.y < WaterLevel() - 0.3f || !NoLava(hit.point);
        }

        /// <summary>
        /// Returns true only when it has issued a move this frame, so the caller can skip its own
        /// steering. It leaves the companion alone when the target is closer than 3 units.
        /// </summary>
        private bool GoToWounded(MonsterAI ai, float distanceToTarget)
        {
            if (distanceToTarget < 3f) return false;
            Character ally = MostWounded();
            if (ally == null) return false;
            // Only the horizontal offset counts, so a wounded ally on a ledge above is judged by
            // flat distance.
            Vector3 d = ally.transform.position - transform.position;
            d.y = 0f;
            if (!PRIRONOR.Companions.Orders.CompanionTacticsRules.HealerShouldMove(d.magnitude)) return false;
            // The second argument asks MoveTowards to run.
            ai.MoveTowards(d.normalized, true);
            return true;
        }

        /// <summary>
        /// Picks the lowest health percentage among allies who count as Wounded, or returns null.
        /// The leader is checked only while following and wins ties, because later candidates must
        /// be strictly lower. Example: leader at 0.6 and a companion at 0.4 gives the companion.
        /// </summary>
        private Character MostWounded()
        {
            Character worst = null;
            // A start of 1 means only allies below full health can replace it.
            float lowest = 1f;
            Player leader = Following ? Leader : null;
            if (leader != null && !leader.IsDead() && PRIRONOR.Companions.Orders.CompanionTacticsRules.Wounded(leader.GetHealth(), leader.GetMaxHealth()))
                { worst = leader; lowest = leader.GetHealthPercentage(); }
            var roster = PRIRONOR.Companions.Party.PartyRoster.Instance.Loaded;
            for (int i = 0; i < roster.Count; i++)
            {
                var companion = roster[i];
                // Companions under another leader, dead bodies and this companion itself are
                // skipped.
                if (companion == null || companion == this || companion._body == null || companion._body.IsDead() || companion.LeaderId != LeaderId) continue;
                float percentage = companion._body.GetHealthPercentage();
                if (percentage >= lowest || !PRIRONOR.Companions.Orders.CompanionTacticsRules.Wounded(companion._body.GetHealth(), companion._body.GetMaxHealth())) continue;
                worst = companion._body; lowest = percentage;
            }
            return worst;
        }

        /// <summary>
        /// Set back to -1 by the ladder teleport.
        /// </summary>
        private float _lastDistance = -1f;

        /// <summary>
        /// Door closing runs before door opening, so a door opened this tick is not judged for
        /// closing until a later tick. A ladder is searched for only after 2 stuck seconds with dy
        /// above 2, and is let go once dy falls below 2.
        /// </summary>
        private void PassageTick(Player leader, float now, float dy)
        {
            CloseDoorBehind(now);
            if (_stuckSeconds >= 1) TryOpenDoorAhead(now, leader);
            if (_ladder != null)
            {
                if (now > _ladderUntil || dy < 2f) _ladder = null;
            }
            if (_ladder == null && _stuckSeconds >= 2 && dy > 2f) _ladder = FindLadder(leader);
            // Each tick with a ladder pushes the deadline to at least one second ahead. The
            // timeout in the check above therefore fires only after a gap of more than a second
            // between ticks.
            if (_ladder != null) _ladderUntil = Mathf.Max(_ladderUntil, now + 1f);
        }

        /// <summary>
        /// Opens only a closed door that the companion can unlock and that sits in the flat
        /// direction of the leader within ReachHeight. It then records the door and time for
        /// CloseDoorBehind and clears the stuck counter.
        /// </summary>
        private void TryOpenDoorAhead(float now, Player leader)
        {
            Masks();
            Vector3 ahead = leader.transform.position - transform.position; ahead.y = 0f;
            // A leader almost straight above or below gives no usable direction.
            if (ahead.sqrMagnitude < 0.01f) return;
            if (!Physics.Raycast(transform.position + Vector3.up, ahead.normalized, out RaycastHit hit, ReachHeight, _solidMask)) return;
            Door door = hit.collider.GetComponentInParent<Door>();
            if (door == null || DoorOpen(door) || !HasKey(door)) return;
            UseDoor(door);
            _openedDoor = door; _openedAt = now; _stuckSeconds = 0;
        }

        /// <summary>
        /// Shuts the remembered door once at least 2 seconds have passed and the companion is at
        /// least 3 units away (squared distance 9). The door is forgotten either way, including
        /// when it cannot be closed.
        /// </summary>
        private void CloseDoorBehind(float now)
        {
            if (_openedDoor == null) return;
            if (now - _openedAt < 2f || (_openedDoor.transform.position - transform.position).sqrMagnitude < 9f) return;
            if (DoorOpen(_openedDoor) && !_openedDoor.m_canNotBeClosed) UseDoor(_openedDoor);
            _openedDoor = null;
        }

        /// <summary>
        /// Reads the shared door state, where 0 means closed. A door with no valid network view
        /// counts as open, so TryOpenDoorAhead leaves it alone.
        /// </summary>
        private static bool DoorOpen(Door door)
        {
            var view = door.GetComponent<ZNetView>();
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            return zdo == null || zdo.GetInt(ZDOVars.s_state) != 0;
        }

        /// <summary>
        /// A door with no key item needs no key. Otherwise the key is matched by its shared item
        /// name in the companion's inventory.
        /// </summary>
        private bool HasKey(Door door)
        {
            if (door.m_keyItem == null) return true;
            Inventory inventory = _body.GetInventory();
            return inventory != null && inventory.HaveItem(door.m_keyItem.m_itemData.m_shared.m_name, true);
        }

        /// <summary>
        /// The RPC flag is true when the companion stands behind the door's forward face, that is,
        /// when its direction from the door has a negative dot with door.forward.
        /// </summary>
        private void UseDoor(Door door)
        {
            var view = door.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) return;
            Vector3 toward = (transform.position - door.transform.position).normalized;
            view.InvokeRPC("UseDoor", Vector3.Dot(door.transform.forward, toward) < 0f);
        }

        /// <summary>
        /// Collects colliders within 15 units on the solid mask and maps each one to a parent
        /// ladder with a target. It keeps the nearest ladder that LadderUseful accepts for the
        /// needed climb. A ladder hit by several colliders is harmless because only a strictly
        /// closer one replaces the best.
        /// </summary>
        private Ladder FindLadder(Player leader)
        {
            Masks();
            Collider[] cs = Physics.OverlapSphere(transform.position, 15f, _solidMask);
            Ladder best = null; float bestDistance = float.MaxValue;
            float leaderY = leader.transform.position.y;
            // Height the companion still has to climb to reach the leader. Positive means the
            // leader is above.
            float wanted = leaderY - transform.position.y;
            for (int i = 0; i < cs.Length; i++)
            {
                Ladder ladder = cs[i].GetComponentInParent<Ladder>();
                if (ladder == null || ladder.m_targetPos == null) continue;
                if (!PRIRONOR.Companions.Orders.CompanionTacticsRules.LadderUseful(wanted, ladder.m_targetPos.position.y, leaderY)) continue;
                float distance = (ladder.transform.position - transform.position).sqrMagnitude;
                if (distance >= bestDistance) continue;
                best = ladder; bestDistance = distance;
            }
            return best;
        }

        /// <summary>
        /// Returns false only when the ladder is gone or has no target, and clears it in that case.
        /// Otherwise it returns true with either the ladder base as a walk goal or the ladder top
        /// after a teleport.
        /// </summary>
        private bool LadderDestination(out Vector3 destination)
        {
            destination = Vector3.zero;
            if (_ladder == null || _ladder.m_targetPos == null) { _ladder = null; return false; }
            Vector3 ladderPosition = _ladder.transform.position;
            Vector3 flatDistance = ladderPosition - transform.position; flatDistance.y = 0f;
            // The teleport needs ownership because it writes the transform, the rigidbody and the
            // network position. AttendLease is used here as the arrival distance.
            if (flatDistance.magnitude <= AttendLease && IsOwner)
            {
                Vector3 target = _ladder.m_targetPos.position;
                transform.position = target;
                Rigidbody body = ValheimFields.Body(_body);
                // Zeroing the velocity stops momentum from the walk to the ladder carrying the
                // companion off the top.
                if (body != null) { body.position = target; body.linearVelocity = Vector3.zero; }
                Zdo?.SetPosition(target);
                // Clears the ladder, slot reference and stuck tracking so following starts fresh
                // from the new height.
                _ladder = null; _hasSlotRef = false; _stuckSeconds = 0; _lastDistance = -1f;
                destination = target;
                return true;
            }
            destination = ladderPosition;
            return true;
        }

        /// <summary>
        /// Heals a sitting, hurt companion in proportion to the time since the previous call.
        /// Example: max health 200, rate 0.02 per second, regen factor 1 and dt 0.5 give 2 health.
        /// </summary>
        private void RestHealTick(float now)
        {
            // The first call gets dt 0 and later gaps are capped at 1 second, so a long pause
            // cannot produce a burst of healing.
            float dt = _lastRestHeal > 0f ? Mathf.Min(now - _lastRestHeal, 1f) : 0f;
            // The timestamp is updated before the early returns, so time spent standing or at full
            // health never builds up for later.
            _lastRestHeal = now;
            if (_loop != "sit" || _body == null || _body.GetHealth() >= _body.GetMaxHealth()) return;
            // Counts as safe when the spot lies within a heat effect area, checked with radius 5.
            bool safe = EffectArea.IsPointInsideArea(transform.position, EffectArea.Type.Heat, 5f) != null;
            float perSecond = PRIRONOR.Companions.Orders.CompanionTacticsRules.RestHeal(safe, InFight(now));
            if (perSecond <= 0f || dt <= 0f) return;
            _body.Heal(_body.GetMaxHealth() * perSecond * PRIRONOR.Companions.Public.NpcBodyApi.RegenFactorFor(_body, Rank) * dt, false);
        }

        private float _lastMissionCreditAt = -999f;
        private float _jitter = -1f;

        /// <summary>
        /// Extra max health from NpcBodyApi.ExtraFor, refreshed at most every 5 seconds in
        /// ApplyHealth.
        /// </summary>
        internal float BodyBonus => _bodyBonus;

        /// <summary>
        /// Zeroing the check time makes the next ApplyHealth refetch the body bonus at once.
        /// </summary>
        internal void RefreshBody() { _nextBodyCheck = 0f; }

        /// <summary>
        /// The order matters. Leader and party bookkeeping, collision ignores, fury look and guide
        /// signal run on every client. Everything after the ownership check runs only on the owner,
        /// and an external brain gets a shorter path without combat upkeep, scouting, guiding or
        /// roaming.
        /// </summary>
        internal void Tick(float now, Player localPlayer)
        {
            if (_body == null || _body.IsDead()) return;
            if (Hostile) { ApplyHostile(); return; }
            if (localPlayer != null) LeaderTick(now, localPlayer);
            if (now >= _nextCollisions)
            {
                // Collision ignores are redone every 2 seconds, so companions that load later are
                // covered.
                _nextCollisions = now + 2f;
                IgnoreAllyCollisions(localPlayer);
            }
            FuryLook();
            ObserveGuideSignal(localPlayer);
            if (!IsOwner)
            {
                // A client that loses ownership resets its leisure timer and tells the backpack,
                // then does nothing more.
                _leisureClock.Reset();
                _backpack?.OwnershipLost();
                return;
            }
            if (HoldWhileWaking(now)) return;
            CompanionIdentity.Persist(Zdo, IsAdventurer);
            if (IsAdventurer && !ExternalBrain && _publishedCombatRank != Rank)
            {
                // The second argument is the rank, except that ranks 6 and above pass 7. Rank 4
                // gives 4 and rank 6 gives 7. The check before this call republishes only when the
                // rank changes.
                PRIRONOR.Foundation.Public.Npc.NpcCombatProfile.Configure(_body, Rank, Rank >= 6 ? 7 : Rank, Seed);
                _publishedCombatRank = Rank;
            }
            MigrateACurve();
            if (IsAdventurer && _body != null)
            {
                string displayName = _body.m_name;
                // A name that is missing, still a localization key, or the fixed default is
                // replaced by the companion's own identity name.
                if (displayName == null || displayName.StartsWith("$mtcompanions_adventurer_name") || displayName == "Aventurero del Gremio")
                    ApplyIdentityName();
            }
            // An unled, unanchored adventurer that is not guiding is anchored where it stands.
            // Both the anchor position and the flag are written to the shared ZDO.
            if (IsAdventurer && LeaderId == 0L && !Anchored && Zdo != null && !Guiding)
            {
                Zdo.Set(CompanionKeys.Anchor, transform.position);
                Zdo.Set(CompanionKeys.Anchored, true);
            }
            ApplyHealth();
            RankPowersTick(now);
            JoinedTick();
            if (ExternalBrain)
            {
                UpdateLeashAndTarget(now);
                // External brains with daily life run life and rest healing. Without it, any
                // leftover life goal is ended.
                if (UsesDailyLife) { LifeTick(now); RestHealTick(now); }
                else if (HasLifeGoal) EndGoal(0f);
                if (now >= _nextProgress) { _nextProgress = now + 1f; ProgressAndCatchUp(now); }
                _backpack?.OwnerTick(now);
                return;
            }
            (_techniqueUser as PRIRONOR.Foundation.Public.Npc.INpcTechniqueResources)?.MaintainResources(Rank);
            UpdateLeashAndTarget(now);
            ScoutTick(now);
            GuideTick(now);
            bool travelling = Scouting || Guiding || IsAdventurer && PRIRONOR.Companions.World.AdventurerMissionGroup.RequiresTravel(Zdo, transform.position);
            bool busy = InFight(now) || now < _channelUntil || _spellCaster != null && _spellCaster.NeedsSupport();
            // When travel wins, only hunger runs: leisure restarts and any life goal is dropped.
            // Otherwise the full life tick runs.
            if (CompanionNavigationRules.PrioritizeTravel(travelling, busy, _returning, _body.IsSwimming(), _goal, _emotion))
            {
                HungerTick(now);
                _leisureClock.Reset();
                if (HasLifeGoal) EndGoal(0f);
            }
            else LifeTick(now);
            RestHealTick(now);
            RoamTick(now);
            // Progress and catch-up run at most once per second.
            if (now >= _nextProgress) { _nextProgress = now + 1f; ProgressAndCatchUp(now); }
            _backpack?.OwnerTick(now);
        }

        /// <summary>
        /// Runs on each client for its own local player. It keeps that player's roster in line with
        /// whether this companion follows them, and only the leader's client pays wages and
        /// publishes strength.
        /// </summary>
        private void LeaderTick(float now, Player me)
        {
            long id = Id;
            // An Id of 0 cannot be entered in the roster, so nothing is done.
            if (id == 0L) return;
            bool mine = LeaderId == me.GetPlayerID();
            if (mine && Following)
            {
                // If Join fails, the companion is ordered to Guard and the leader sees the
                // party_full message with 4 passed in.
                if (PRIRONOR.Companions.Party.PartyRoster.Instance.Join(me, id)) RegisterForRetreat(now);
                else { RequestOrder(me.GetPlayerID(), CompanionOrder.Guard, id); me.Message(MessageHud.MessageType.Center, PRIRONOR.Companions.Localization.Tr.Get("party_full", 4)); }
            }
            else if (PRIRONOR.Companions.Party.PartyRoster.Instance.Contains(me, id)) PRIRONOR.Companions.Party.PartyRoster.Instance.Leave(me, id);
            if (mine) _backpack?.LeaderWageTick(now, me);
            // Strength is recomputed from world stage, BaseStage and the leader's mastery every 5
            // seconds.
            if (!mine || now < _nextStrength) return;
            _nextStrength = now + 5f;
            PublishStrength(PRIRONOR.Companions.Party.StrengthRules.Factor(CompanionWorld.Stage(), BaseStage, CompanionWorld.Mastery(me)));
        }

        /// <summary>
        /// Rescales max health when the strength factor changes notably or the body bonus moves by
        /// 0.5 or more, keeping the current health percentage. The fallback formula is m_health
        /// times level (at least 1), times the factor, plus the bonus. Example: 100, level 2,
        /// factor 1.5 and bonus 20 give 320.
        /// </summary>
        private void ApplyHealth()
        {
            float factor = HealthFactor;
            float now = Time.time;
            if (now >= _nextBodyCheck) { _nextBodyCheck = now + 5f; _bodyBonus = PRIRONOR.Companions.Public.NpcBodyApi.ExtraFor(_body, Rank); }
            if (!PRIRONOR.Companions.Party.StrengthRules.NotableChange(_appliedHealthFactor, factor) && Mathf.Abs(_appliedBodyBonus - _bodyBonus) < 0.5f) return;
            float percentage = _body.GetHealthPercentage();
            if (!CompanionHealthPatch.Recalculate(_body))
            {
                float raw = (float)_body.m_health * (float)System.Math.Max(1, _body.GetLevel());
                // The early return skips recording the applied values, so the next call tries
                // again.
                if (raw <= 0f) return;
                _body.SetMaxHealth(raw * factor + _bodyBonus);
            }
            _appliedHealthFactor = factor; _appliedBodyBonus = _bodyBonus;
            _body.SetHealth(_body.GetMaxHealth() * percentage);
        }

        /// <summary>
        /// Records the values as applied, so ApplyHealth's change check compares against them.
        /// </summary>
        internal void HealthApplied(float factor) { _appliedHealthFactor = factor; _appliedBodyBonus = _bodyBonus; }

        /// <summary>
        /// Disables physics contact between this body's capsule and the local player and every
        /// loaded roster companion, whatever their leader.
        /// </summary>
        private void IgnoreAllyCollisions(Player me)
        {
            CapsuleCollider mine = ValheimFields.Collider(_body);
            if (mine == null) return;
            CapsuleCollider other = me != null ? ValheimFields.Collider(me) : null;
            if (other != null) Physics.IgnoreCollision(mine, other);
            var roster = PRIRONOR.Companions.Party.PartyRoster.Instance.Loaded;
            for (int i = 0; i < roster.Count; i++)
            {
                var companion = roster[i];
                if (companion == null || companion == this || companion._body == null) continue;
                other = ValheimFields.Collider(companion._body);
                if (other != null) Physics.IgnoreCollision(mine, other);
            }
        }

        private readonly NpcMeleeMotor _combatMotor = new NpcMeleeMotor();

        /// <summary>
        /// Only the owner reveals the body, resets motion and announces the arrival.
        /// </summary>
        internal void OnCircleArrival(Vector3 from, Vector3 destination)
        {
            if (!IsOwner) return;
            ActorConcealment.Reveal(_body);
            ResetMotion();
            CompanionArrival.Announce(_view, from, destination, false);
        }

        private readonly NpcHumanMelee _humanMelee = new NpcHumanMelee();

        private float _baseSwimSpeed = -1f;

        private readonly CompanionLeaderMotion _leaderMotion = new CompanionLeaderMotion();

        private float _baseWalkSpeed = -1f;
        private float _baseRunSpeed = -1f;

        private readonly FollowerLeisureClock _leisureClock = new FollowerLeisureClock();

        private float _baseFlySlow = -1f;
        private float _baseFlyFast = -1f;

        private bool IsRoleCaster => IsAdventurer && PRIRONOR.Companions.Backpack.EquipmentRules.IsMage(Role);

        /// <summary>
        /// Equips a focus for caster roles and otherwise picks bow or melee by height, flight,
        /// range and role. It is throttled by WeaponCheckEvery unless preferRanged is set. Example:
        /// an archer with a ground target 10 flat units away wants ranged.
        /// </summary>
        private void ChooseWeapon(Character target, bool preferRanged)
        {
            if (_body == null || target == null || !preferRanged && Time.time < _nextWeaponCheck) return;
            // The timer is reset before the forced-melee and Vanguard exits, so those cases are
            // throttled too.
            _nextWeaponCheck = Time.time + WeaponCheckEvery;
            if (IsRoleCaster) { Equip(FindFocus()); return; }
            Vector3 offset = target.transform.position - transform.position;
            float flat = new Vector2(offset.x, offset.z).magnitude;
            bool archer = Role == PRIRONOR.Companions.Backpack.AdventurerRole.Archer;
            // Height above ReachHeight or a flying target always asks for ranged. Archers also
            // switch beyond 8 flat units.
            bool wantRanged = preferRanged || Mathf.Abs(offset.y) > ReachHeight || target.IsFlying() || archer && flat > 8f;
            bool wantMelee = !wantRanged && (!archer || flat < MeleeUnder);
            bool holdingRanged = IsRanged(_body.GetCurrentWeapon());
            if (_forcedMelee) return;
            if (Posture == PRIRONOR.Companions.Orders.CombatPosture.Vanguard)
            {
                // Vanguard only ever drops a bow for melee and never picks one up.
                if (holdingRanged) Equip(FindWeapon(false));
                return;
            }
            if (wantRanged && !holdingRanged) { Equip(FindWeapon(true)); return; }
            // Offensive mages and healers keep a bow they already hold even when melee is wanted.
            if (wantMelee && holdingRanged && Role != PRIRONOR.Companions.Backpack.AdventurerRole.OffensiveMage && Role != PRIRONOR.Companions.Backpack.AdventurerRole.Healer)
                Equip(FindWeapon(false));
        }

        /// <summary>
        /// Returns true when a usable bow exists and has been equipped. Vanguard posture and caster
        /// roles always return false.
        /// </summary>
        private bool TryShootUnreachable(Character target)
        {
            if (IsRoleCaster) return false;
            ItemDrop.ItemData bow = Posture == PRIRONOR.Companions.Orders.CombatPosture.Vanguard ? null : FindWeapon(true);
            if (bow == null) return false;
            if (_body.GetCurrentWeapon() != bow) Equip(bow);
            return true;
        }

        /// <summary>
        /// Takes the first inventory item that uses elemental or blood magic. With none, Equip gets
        /// null and does nothing.
        /// </summary>
        private ItemDrop.ItemData FindFocus()
        {
            List<ItemDrop.ItemData> items = _body.GetInventory().GetAllItems();
            for (int i = 0; i < items.Count; i++)
            {
                var skill = items[i].m_shared.m_skillType;
                if (skill == Skills.SkillType.ElementalMagic || skill == Skills.SkillType.BloodMagic) return items[i];
            }
            return null;
        }

        private static bool IsRanged(ItemDrop.ItemData item)
        {
            return item != null && item.m_shared != null && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow;
        }

        /// <summary>
        /// Takes the first hand weapon in inventory order whose bow type matches `ranged`. A ranged
        /// weapon also needs matching ammo unless it declares no ammo type.
        /// </summary>
        private ItemDrop.ItemData FindWeapon(bool ranged)
        {
            Inventory inventory = _body.GetInventory();
            if (inventory == null) return null;
            List<ItemDrop.ItemData> items = inventory.GetAllItems();
            for (int i = 0; i < items.Count; i++)
            {
                ItemDrop.ItemData item = items[i];
                if (item == null || item.m_shared == null || !PRIRONOR.Companions.Backpack.CompanionBackpack.IsHandWeapon(item.m_shared.m_itemType) || IsRanged(item) != ranged) continue;
                if (!ranged || string.IsNullOrEmpty(item.m_shared.m_ammoType) || HasAmmo(inventory, item.m_shared.m_ammoType)) return item;
            }
            return null;
        }

        private static bool HasAmmo(Inventory inventory, string ammoType)
        {
            List<ItemDrop.ItemData> items = inventory.GetAllItems();
            for (int i = 0; i < items.Count; i++)
                if (items[i] != null && items[i].m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo && items[i].m_shared.m_ammoType == ammoType) return true;
            return false;
        }

        /// <summary>
        /// Does nothing for null or an item already equipped.
        /// </summary>
        private void Equip(ItemDrop.ItemData weapon)
        {
            if (weapon == null || _body == null || _body.IsItemEquiped(weapon)) return;
            _body.EquipItem(weapon, false);
        }

        /// <summary>
        /// A returning companion never engages.
        /// </summary>
        public bool CanEngage(Character target) => !_returning && CanPursue(target, false);

        internal bool UsesDailyLife => CompanionAutonomyRules.UsesDailyLife(ExternalBrain,
            (_serviceTerms as PRIRONOR.Foundation.Public.Npc.ICompanionDailyLife)?.UsesCompanionDailyLife ?? false, LeaderId != 0L);

        /// <summary>
        /// Only an owned external companion is released. It leaves the roster, gets order 3 from
        /// its leader, drops its intent providers and disables this component.
        /// </summary>
        internal void ReleaseExternal()
        {
            if (!IsOwner || !ExternalBrain) return;
            long leaderId = LeaderId;
            PRIRONOR.Companions.Party.PartyRoster.Instance.NotifyLost(leaderId, Id);
            ApplyOrder(leaderId, 3, Id);
            ReleaseIntents();
            enabled = false;
        }

        /// <summary>
        /// Order 1 means following and 0 means not following.
        /// </summary>
        internal void ApplyExternalOrder(long leaderId, bool following)
        {
            _careNeedsPublished = false;
            ApplyOrder(leaderId, following ? 1 : 0, Id);
        }

        /// <summary>
        /// Reuses the body's existing companion component or adds one, and reconfigures it as an
        /// outlaw. Intents are released first and registered last, so the providers are rebuilt
        /// with the new settings. Caster and technique helpers are disposed, and a backpack gets
        /// 200 starting gold with auto equipment off.
        /// </summary>
        internal static CompanionNpc AttachExternal(Humanoid body, int baseStage, float leash)
        {
            CompanionNpc npc = body.GetComponent<CompanionNpc>() ?? body.gameObject.AddComponent<CompanionNpc>();
            npc.ReleaseIntents();
            npc.ExternalBrain = true;
            npc.Job = PRIRONOR.Companions.Backpack.CompanionJob.Outlaw;
            npc.IsAdventurer = false;
            npc.Mercenary = false;
            npc.BaseStage = baseStage;
            npc.Leash = leash;
            npc._spellCaster?.Dispose();
            npc._spellCaster = null;
            npc._techniqueUser?.Dispose();
            npc._techniqueUser = null;
            PRIRONOR.Companions.Backpack.CompanionBackpack backpack = body.GetComponent<PRIRONOR.Companions.Backpack.CompanionBackpack>() ?? body.gameObject.AddComponent<PRIRONOR.Companions.Backpack.CompanionBackpack>();
            backpack.StartingGold = 200;
            backpack.AutoEquipment = false;
            // Backpack RPCs are registered here only when the companion's RPCs are already
            // registered and it had no backpack before.
            if (npc._backpack == null && npc._rpcRegistered) backpack.RegisterRpc(npc._view);
            npc._backpack = backpack;
            npc.RegisterIntents();
            return npc;
        }

        /// <summary>
        /// Serialized defaults describe an adventurer. AttachExternal overrides Job, Mercenary,
        /// IsAdventurer, BaseStage and Leash.
        /// </summary>
        [UnityEngine.SerializeField] internal PRIRONOR.Companions.Backpack.CompanionJob Job = PRIRONOR.Companions.Backpack.CompanionJob.Adventurer;

        [UnityEngine.SerializeField] internal bool Mercenary = true;
        [UnityEngine.SerializeField] internal bool IsAdventurer = true;
        [UnityEngine.SerializeField] internal int BaseStage = 3;
        [UnityEngine.SerializeField] internal float Leash = 25f;
        [UnityEngine.SerializeField] internal float AnchorRadius = 20f;
        [UnityEngine.SerializeField] internal float Spacing = 2.5f;
        [UnityEngine.SerializeField] internal bool CanJump = true;

        private readonly System.Collections.Generic.List<long> _partyIds = new System.Collections.Generic.List<long>(6);
        private int _seenSignal = -1;

        private float _releaseAt = -1f;
        private float _leaderStillSince = -1f;
        private readonly PRIRONOR.Companions.Life.GoalProgress _progress = new PRIRONOR.Companions.Life.GoalProgress();
        private float _swimDetourSide = 1f;
        private float _appliedHealthFactor = 1f;
        private int _publishedCombatRank = -1;

        /// <summary>
        /// Open-instance delegate to BaseAI's four-argument MoveTo overload. The first parameter is
        /// the BaseAI instance, and true requests virtual dispatch.
        /// </summary>
        private static readonly System.Func<BaseAI, float, Vector3, float, bool, bool> MoveCasterTo =
            HarmonyLib.AccessTools.MethodDelegate<System.Func<BaseAI, float, Vector3, float, bool, bool>>(
                HarmonyLib.AccessTools.Method(typeof(BaseAI), "MoveTo", new[] { typeof(float), typeof(Vector3), typeof(float), typeof(bool) }), null, true);

        /// <summary>
        /// Static scratch lists are shared by every companion instance, so their contents belong
        /// only to the call that filled them.
        /// </summary>
        private static readonly List<Player> GuideParty = new List<Player>(6);
        private static readonly List<Character> GuideDangerNearby = new List<Character>();

        private static readonly int Crouching = ZSyncAnimation.GetHash("crouching");
        /// <summary>
        /// Gives read and write access to Character's m_maxAirAltitude field through Harmony.
        /// </summary>
        private static readonly HarmonyLib.AccessTools.FieldRef<Character, float> MaxAirAltitude =
            HarmonyLib.AccessTools.FieldRefAccess<Character, float>("m_maxAirAltitude");

        private static readonly List<LifeGoal> GoalScratch = new List<LifeGoal>(8);
        private static readonly Collider[] Near = new Collider[96];
        private static readonly List<CompanionNpc> SeatGroup = new List<CompanionNpc>(6);
        private static readonly List<Transform> SeatPoints = new List<Transform>(24);
        private static readonly System.Collections.Generic.List<string> SeatAnims = new System.Collections.Generic.List<string>(24);
        private static readonly List<GameObject> SeatRoots = new List<GameObject>(24);
        private static readonly Dictionary<string, string> Triggers = new Dictionary<string, string>();

        /// <summary>
        /// Every mask starts at -1.
        /// </summary>
        private static int _groundMask = -1, _solidMask = -1, _clearanceMask = -1;

        private static readonly List<Character> MotionEnemyNearby = new List<Character>();
        /// <summary>
        /// A stable hash of the key name, so every client gets the same value.
        /// </summary>
        internal static readonly int ScoutModeKey = StringExtensionMethods.GetStableHashCode("mt_scout_mode_v2");
        private static readonly List<Character> ScoutNearby = new List<Character>();
        private static readonly int CrouchingHash = ZSyncAnimation.GetHash("crouching");

        /// <summary>
        /// Offers an Alert intent with priority 5 whenever AttendTarget returns someone.
        /// </summary>
        private sealed class AttendProvider : INpcIntentProvider
        {
            private readonly CompanionNpc _o;

            internal AttendProvider(CompanionNpc owner) { _o = owner; }

            public NpcIntentKind Kind => NpcIntentKind.Alert;

            public int Priority => 5;

            public bool CanExecute(NpcContext context) => _o.AttendTarget() != null;

            public INpcState CreateState(NpcContext context) => new AttendState(_o);
        }

        private sealed class AttendState : INpcState
        {
            private readonly CompanionNpc _o;

            internal AttendState(CompanionNpc owner) { _o = owner; }

            public NpcIntentKind Kind => NpcIntentKind.Alert;

            public void Enter(NpcContext context)
            {
                // Clearing the follow target keeps the AI from walking off while attending.
                if (context.Ai != null && context.Ai.GetFollowTarget() != null) context.Ai.SetFollowTarget(null);
            }

            /// <summary>
            /// Returns true once the target or body is gone. Otherwise it stops movement, turns to
            /// face the target horizontally, and returns false.
            /// </summary>
            public bool Update(NpcContext context, float dt)
            {
                Character target = _o.AttendTarget();
                Humanoid body = _o._body;
                if (target == null || body == null) return true;
                body.SetMoveDir(Vector3.zero);
                Vector3 toward = target.transform.position - _o.transform.position;
                toward.y = 0f;
                if (toward.sqrMagnitude > 0.01f) body.SetLookDir(toward.normalized, 0f);
                return false;
            }

            public void Exit(NpcContext context) { }
        }

        private sealed class GuideProvider : INpcIntentProvider
        {
            private readonly CompanionNpc _o;

            internal GuideProvider(CompanionNpc owner) { _o = owner; }

            public NpcIntentKind Kind => NpcIntentKind.FollowOrPatrol;

            /// <summary>
            /// Offered while guiding with a live body, except when the life goal is Deck.
            /// </summary>
            public int Priority => 15;

            public bool CanExecute(NpcContext context) =>
                _o._body != null && !_o._body.IsDead() && _o.Guiding && _o._goal != LifeGoal.Deck;

            public INpcState CreateState(NpcContext context) => new GuideState(_o);
        }

        private sealed partial class GuideState : INpcControlledState, INpcState
        {
            private readonly CompanionNpc _o;

            internal GuideState(CompanionNpc owner) { _o = owner; }

            public NpcIntentKind Kind => NpcIntentKind.FollowOrPatrol;

            public void Enter(NpcContext context)
            {
                // Standing up first, then saving the start point in _guidePoint, so guiding begins
                // from where the companion was.
                _o.StandUp();
                _o._guidePoint = _o.transform.position;
            }

            /// <summary>
            /// Drive does the guiding work, and NpcControlRules.AllowsVanilla turns its result into
            /// this state's return value.
            /// </summary>
            public bool Update(NpcContext context, float dt) => NpcControlRules.AllowsVanilla(Drive(context, dt));
        }
    }
}
