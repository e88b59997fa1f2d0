/*
 * Runs a companion's leisure life: eating and foraging, spotting nearby free stations, lit fires
 * and wild food, taking seats, beds or ship places beside its leader, playing activity emotes,
 * swapping in a fishing rod, and ending a goal. TrySeats and TryBoard each fill the parallel
 * SeatPoints, SeatAnims and SeatRoots lists with candidate spots, GatherGroup fills SeatGroup, and
 * ShareSeats matches the two through a cost matrix and starts each winner's goal. StartActivity
 * then plays the goal's posture and, for seat goals, calls Attach. EndGoal undoes everything
 * through Detach, ClearLifeEmotes, PutRodAway and the reservation. Networked state and animations
 * are written only when IsOwner holds.
 */
using System;
using System.Collections.Generic;
using PRIRONOR.Companions.Life;
using PRIRONOR.Foundation.Public.Npc;
using UnityEngine;

namespace PRIRONOR.Companions.Runtime
{
    internal sealed partial class CompanionNpc : MonoBehaviour, ICompanionCombatPolicy
    {
        /// <summary>
        /// Hunger is written back only when this instance owns a valid ZDO, but the local _hungry
        /// flag is cleared on every instance. The company bonus needs a leader (LeaderId not 0).
        /// Healing scales with max health, so healFraction 0.25 on a 200-health body restores 50.
        /// </summary>
        internal void Eat(float healFraction)
        {
            ZDO zdo = Zdo;
            if (zdo != null && IsOwner)
            {
                zdo.Set(CompanionKeys.Hunger, 0f);
            }
            _hungry = false;
            if (IsOwner)
            {
                _body?.GetComponent<INpcCareNeedsReceiver>()?.ReportHunger(false);
            }
            if (IsOwner && LeaderId != 0L)
            {
                _body?.GetComponent<INpcCareReceiver>()?.AteWithCompany();
            }
            if (_body != null && !_body.IsDead())
            {
                _body.Heal(_body.GetMaxHealth() * healFraction, true);
            }
        }

        /// <summary>
        /// Uses up one piece of meat and clamps at zero, so a count of 0 stays 0. Nothing is
        /// written unless this instance owns the ZDO.
        /// </summary>
        internal void SpendMeat()
        {
            ZDO zdo = Zdo;
            if (zdo != null && IsOwner)
            {
                zdo.Set(CompanionKeys.Meat, Mathf.Max(0, Meat - 1), false);
            }
        }

        /// <summary>
        /// A dead or missing body ignores the fall. Only a Vengeful result from EmotionRules, which
        /// is given the distance to the fall, changes the mood. That mood then lasts 60 seconds and
        /// keeps the place and the killer for later use.
        /// </summary>
        internal void WitnessFall(Vector3 at, Character killer)
        {
            if (_body == null || _body.IsDead())
            {
                return;
            }
            if (EmotionRules.OnAllyFell(Vector3.Distance(transform.position, at)) != Emotion.Vengeful)
            {
                return;
            }
            _emotion = Emotion.Vengeful;
            _emotionUntil = Time.time + 60f;
            _fallenAt = at;
            _killer = killer;
        }

        /// <summary>
        /// One overlap sphere of radius 18 around centre can yield a station, a fire and a forage
        /// target at once, since every collider is tested against all three types. The nearest of
        /// each is judged from the companion's own position, not from centre. Anything already
        /// claimed in ReservationBook is skipped. Each out value is null when nothing qualifies.
        /// </summary>
        private void ScanLeisure(Vector3 centre, out CraftingStation station, out Fireplace fire, out Pickable forage)
        {
            station = null;
            fire = null;
            forage = null;
            float bestStation = float.MaxValue;
            float bestFire = float.MaxValue;
            float bestFood = float.MaxValue;
            // OverlapSphereNonAlloc returns no more hits than the Near buffer holds, so a crowded
            // area can leave out some candidates.
            int found = Physics.OverlapSphereNonAlloc(centre, 18f, Near);
            for (int i = 0; i < found; i++)
            {
                Collider collider = Near[i];
                if (collider == null)
                {
                    continue;
                }
                // GetComponentInParent maps child colliders to their owning object. An object with
                // several colliders is compared more than once, which only repeats the same
                // distance test.
                CraftingStation candidateStation = collider.GetComponentInParent<CraftingStation>();
                if (candidateStation != null && ReservationBook.IsFree(candidateStation))
                {
                    float distance = (candidateStation.transform.position - transform.position).sqrMagnitude;
                    if (distance < bestStation)
                    {
                        bestStation = distance;
                        station = candidateStation;
                    }
                }
                Fireplace candidateFire = collider.GetComponentInParent<Fireplace>();
                if (candidateFire != null && Burning(candidateFire) && ReservationBook.IsFree(candidateFire))
                {
                    float distance = (candidateFire.transform.position - transform.position).sqrMagnitude;
                    if (distance < bestFire)
                    {
                        bestFire = distance;
                        fire = candidateFire;
                    }
                }
                Pickable candidateFood = collider.GetComponentInParent<Pickable>();
                if (candidateFood != null && Edible(candidateFood) && ReservationBook.IsFree(candidateFood))
                {
                    float distance = (candidateFood.transform.position - transform.position).sqrMagnitude;
                    if (distance < bestFood)
                    {
                        bestFood = distance;
                        forage = candidateFood;
                    }
                }
            }
        }

        /// <summary>
        /// The cast to UnityEngine.Object lets Unity's overloaded equality treat a destroyed key as
        /// null, which ends the reservation. A fire must still be burning.
        /// </summary>
        private bool ReservedStillValid()
        {
            object key = _reservation.Key;
            if (key as UnityEngine.Object == null)
            {
                return false;
            }
            Fireplace fire = key as Fireplace;
            if (fire != null)
            {
                return Burning(fire);
            }
            // A food key stays valid once the activity has begun even if it is already picked,
            // since Forage picks it during the activity. Before that it must still be pickable.
            // Keys of any other type stay valid while they exist.
            Pickable food = key as Pickable;
            return food == null
                || _activityClock.HasStarted
                || food.CanBePicked();
        }

        /// <summary>
        /// Food is edible only when its network view is valid, it can be picked now, and its item
        /// prefab is a Consumable. Anything under a Plant or a Piece is excluded.
        /// </summary>
        private static bool Edible(Pickable pickable)
        {
            ZNetView view = pickable.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || !pickable.CanBePicked() || pickable.m_itemPrefab == null)
            {
                return false;
            }
            if (pickable.GetComponentInParent<Plant>() != null || pickable.GetComponentInParent<Piece>() != null)
            {
                return false;
            }
            ItemDrop item = pickable.m_itemPrefab.GetComponent<ItemDrop>();
            return item != null && item.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable;
        }

        /// <summary>
        /// Picks the reserved pickable and lowers hunger by 0.15, clamped at zero, so a hunger of
        /// 0.1 becomes 0. Nothing happens if the reservation is not a pickable or the pickable can
        /// no longer be picked.
        /// </summary>
        private void Forage()
        {
            Pickable pickable = _reservation != null ? _reservation.Key as Pickable : null;
            if (pickable == null || !pickable.CanBePicked())
            {
                return;
            }
            pickable.SetPicked(true);
            ZDO zdo = Zdo;
            if (zdo != null && IsOwner)
            {
                // The pickable is picked on every instance, but the hunger write is limited to the
                // owner of the ZDO.
                zdo.Set(CompanionKeys.Hunger, Mathf.Max(0f, Hunger - 0.15f));
            }
            _body?.GetComponent<ZSyncAnimation>()?.SetTrigger("eat");
        }

        /// <summary>
        /// Accepts null. A fire counts only with a valid network view.
        /// </summary>
        private static bool Burning(Fireplace fire)
        {
            ZNetView view = fire != null ? fire.GetComponent<ZNetView>() : null;
            return view != null && view.IsValid() && fire.IsBurning();
        }

        /// <summary>
        /// Looks for a dry standing point with deeper water beyond it. It tries 12 bearings 30
        /// degrees apart, and on each bearing the distances 3, 6, 9, 12 and 15. The loop order is
        /// bearing first, so the first hit is the one with the smallest bearing, not the nearest.
        /// </summary>
        private static bool Shore(Vector3 centre, out Vector3 point)
        {
            point = Vector3.zero;
            ZoneSystem zones = ZoneSystem.instance;
            if (zones == null)
            {
                return false;
            }
            float water = zones.m_waterLevel;
            for (int bearing = 0; bearing < 12; bearing++)
            {
                Vector3 direction = Quaternion.Euler(0f, bearing * 30f, 0f) * Vector3.forward;
                for (float distance = 3f; distance <= 15f; distance += 3f)
                {
                    Vector3 candidate = centre + direction * distance;
                    float ground = zones.GetGroundHeight(candidate);
                    // A candidate needs ground between 0.2 and 2.5 above the water level. The
                    // ground 3 units farther along the same bearing must sit below water minus
                    // ChannelGrace. With water at 30, ground at 31 passes, and the point beyond
                    // must be under 30 - ChannelGrace.
                    if (ground <= water + 0.2f || ground > water + 2.5f || zones.GetGroundHeight(candidate + direction * 3f) >= water - ChannelGrace)
                    {
                        continue;
                    }
                    candidate.y = ground;
                    point = candidate;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Snaps p to the terrain only where the terrain rises more than 0.2 above the water level.
        /// Over water, or with no ZoneSystem, the original height is kept.
        /// </summary>
        private static Vector3 Ground(Vector3 p)
        {
            ZoneSystem zones = ZoneSystem.instance;
            if (zones == null)
            {
                return p;
            }
            float ground = zones.GetGroundHeight(p);
            if (ground > zones.m_waterLevel + 0.2f)
            {
                p.y = ground;
            }
            return p;
        }

        /// <summary>
        /// The leader wants seats when in bed, or when attached and sitting, but never while on a
        /// ship. Ships are handled by TryBoard instead.
        /// </summary>
        private static bool LeaderWantsSeat(Player l)
        {
            if (l == null || l.IsDead())
            {
                return false;
            }
            return (l.InBed() || (l.IsAttached() && l.IsSitting())) && ShipOf(l) == null;
        }

        /// <summary>
        /// Standing on a deck is enough. Being attached to a ship counts only for the local player,
        /// because GetLocalShip is used. For any other player that case yields null.
        /// </summary>
        private static Ship ShipOf(Player leader)
        {
            if (leader == null)
            {
                return null;
            }
            Ship standing = leader.GetStandingOnShip();
            if (standing != null)
            {
                return standing;
            }
            return leader.IsAttachedToShip() && leader == Player.m_localPlayer ? Ship.GetLocalShip() : null;
        }

        /// <summary>
        /// Returns true at once if this companion already holds a seat or bed goal. Otherwise
        /// searches at most once every 3 seconds and never while swimming. The timer is set before
        /// the scan, so a failed search also waits. Beds or chairs are gathered depending on
        /// whether the leader is in bed. The result is whether this companion itself received the
        /// target goal.
        /// </summary>
        private bool TrySeats(Player leader, float now)
        {
            if (!LeaderWantsSeat(leader))
            {
                return false;
            }
            if (_goal == LifeGoal.Seat || _goal == LifeGoal.Bed)
            {
                return true;
            }
            if (now < _seatSearchAt || _body.IsSwimming())
            {
                return false;
            }
            _seatSearchAt = now + 3f;
            bool bed = leader.InBed();
            LifeGoal target = bed ? LifeGoal.Bed : LifeGoal.Seat;
            GatherGroup(leader, target, 30f);
            SeatPoints.Clear();
            SeatAnims.Clear();
            SeatRoots.Clear();
            Vector3 centre = leader.transform.position;
            int found = Physics.OverlapSphereNonAlloc(centre, 15f, Near);
            // Stops at 24 spots, so a large hall can leave out some seats.
            for (int i = 0; i < found && SeatPoints.Count < 24; i++)
            {
                if (Near[i] == null)
                {
                    continue;
                }
                Transform point = null;
                string anim = null;
                GameObject root = null;
                if (bed)
                {
                    Bed candidate = Near[i].GetComponentInParent<Bed>();
                    if (candidate != null)
                    {
                        point = candidate.m_spawnPoint;
                        anim = "attach_bed";
                        root = candidate.gameObject;
                    }
                }
                else
                {
                    Chair candidate = Near[i].GetComponentInParent<Chair>();
                    if (candidate != null && !candidate.m_inShip && !candidate.IsInUse())
                    {
                        point = candidate.m_attachPoint;
                        // A chair with no attach animation of its own falls back to
                        // "attach_chair".
                        anim = string.IsNullOrEmpty(candidate.m_attachAnimation) ? "attach_chair" : candidate.m_attachAnimation;
                        root = candidate.gameObject;
                    }
                }
                // The Contains check drops the same seat when it is reached through several
                // colliders of one piece.
                if (point == null || !ReservationBook.IsFree(point) || SeatPoints.Contains(point))
                {
                    continue;
                }
                // 0.64 is 0.8 squared, so any seat within 0.8 m of the leader, the one the leader
                // occupies, is left out.
                if ((point.position - centre).sqrMagnitude < 0.64f)
                {
                    continue;
                }
                SeatPoints.Add(point);
                SeatAnims.Add(anim);
                SeatRoots.Add(root);
            }
            ShareSeats(target, null, now);
            return _goal == target;
        }

        /// <summary>
        /// Runs at most every 3 seconds, and only when this companion is within 25 m of the leader
        /// (625 is 25 squared). Group members come from the same 25 m.
        /// </summary>
        private void TryBoard(Player leader, Ship ship)
        {
            float now = Time.time;
            if (now < _seatSearchAt || (transform.position - leader.transform.position).sqrMagnitude > 625f)
            {
                return;
            }
            _seatSearchAt = now + 3f;
            GatherGroup(leader, LifeGoal.Deck, 25f);
            SeatPoints.Clear();
            SeatAnims.Clear();
            SeatRoots.Clear();
            // Chairs aboard are collected before bare deck spots, so with the cap of 24 they fill
            // first. A chair with no animation name gets an empty string and is then costed like a
            // deck spot.
            foreach (Chair chair in ship.GetComponentsInChildren<Chair>())
            {
                if (SeatPoints.Count >= 24)
                {
                    break;
                }
                if (chair == null || chair.IsInUse() || chair.m_attachPoint == null || !ReservationBook.IsFree(chair.m_attachPoint))
                {
                    continue;
                }
                if ((chair.m_attachPoint.position - leader.transform.position).sqrMagnitude < 0.64f)
                {
                    continue;
                }
                SeatPoints.Add(chair.m_attachPoint);
                SeatAnims.Add(chair.m_attachAnimation ?? string.Empty);
                SeatRoots.Add(chair.gameObject);
            }
            List<Transform> spots = ShipDeck.Spots(ship);
            for (int i = 0; i < spots.Count && SeatPoints.Count < 24; i++)
            {
                if (spots[i] != null && ReservationBook.IsFree(spots[i]))
                {
                    SeatPoints.Add(spots[i]);
                    SeatAnims.Add(string.Empty);
                    SeatRoots.Add(ship.gameObject);
                }
            }
            ShareSeats(LifeGoal.Deck, ship, now);
        }

        /// <summary>
        /// Collects up to 5 other companions, then always appends this one, so the group has at
        /// most 6 members. A candidate must be owned here, following this leader, alive, not
        /// fighting and within radius. Its current goal must also be one LifePlanRules allows the
        /// target to replace.
        /// </summary>
        private void GatherGroup(Player leader, LifeGoal target, float radius)
        {
            SeatGroup.Clear();
            List<CompanionNpc> roster = Companions.Party.PartyRoster.Instance.Loaded;
            long leaderId = leader.GetPlayerID();
            for (int i = 0; i < roster.Count && SeatGroup.Count < 5; i++)
            {
                CompanionNpc candidate = roster[i];
                if (candidate == null || candidate == this || !candidate.IsOwner || !candidate.Following || candidate.LeaderId != leaderId || candidate._body == null || candidate._body.IsDead() || !LifePlanRules.ShouldReplace(candidate._goal, target) || candidate.InFight(Time.time))
                {
                    continue;
                }
                if ((candidate.transform.position - leader.transform.position).sqrMagnitude > radius * radius)
                {
                    continue;
                }
                SeatGroup.Add(candidate);
            }
            SeatGroup.Add(this);
        }

        /// <summary>
        /// Rows of the cost matrix are group members and columns are spots. The cost is the squared
        /// distance, plus 400 for an animation-less spot when boarding, so a chair 5 m away (25)
        /// beats a deck spot 1 m away (1 + 400). SeatAssignmentRules.Assign gives each row a
        /// column, or a negative number for none.
        /// </summary>
        private void ShareSeats(LifeGoal target, Ship ship, float now)
        {
            if (SeatPoints.Count == 0)
            {
                return;
            }
            float[,] costs = new float[SeatGroup.Count, SeatPoints.Count];
            for (int npc = 0; npc < SeatGroup.Count; npc++)
            {
                for (int spot = 0; spot < SeatPoints.Count; spot++)
                {
                    costs[npc, spot] = (SeatPoints[spot].position - SeatGroup[npc].transform.position).sqrMagnitude
                        + (target == LifeGoal.Deck && SeatAnims[spot].Length == 0 ? 400f : 0f);
                }
            }
            int[] assignments = SeatAssignmentRules.Assign(costs);
            for (int npc = 0; npc < SeatGroup.Count; npc++)
            {
                if (assignments[npc] < 0)
                {
                    continue;
                }
                CompanionNpc follower = SeatGroup[npc];
                // Any current goal is ended with no cooldown so Begin can start the seat goal at
                // once.
                if (follower._goal != LifeGoal.None)
                {
                    follower.EndGoal(0f);
                }
                follower.Begin(target, SeatPoints[assignments[npc]].position, SeatPoints[assignments[npc]].position + SeatPoints[assignments[npc]].forward, SeatPoints[assignments[npc]], 3600f, now);
                // Begin may not set the goal, so seat data is stored only when the goal matches.
                if (follower._goal == target)
                {
                    follower._seat = SeatPoints[assignments[npc]];
                    follower._seatAnim = SeatAnims[assignments[npc]];
                    follower._seatColliders = SeatRoots[assignments[npc]] != null ? SeatRoots[assignments[npc]].GetComponentsInChildren<Collider>() : null;
                    // Aboard a ship the follower is moved straight onto its spot and the activity
                    // starts at once, with no walk across the moving deck.
                    if (ship != null)
                    {
                        follower._ship = ship;
                        follower.transform.position = follower._seat.position;
                        follower.StartActivity(now);
                    }
                }
            }
        }
        /// <summary>
        /// Guarded by _seated, so a second call does nothing. Walking and run speeds are saved for
        /// Detach and set to zero. Bed goals also sheathe the weapon. Collisions with the seat's
        /// own colliders are turned off, then HoldSeat pins the body in place.
        /// </summary>
        private void Attach()
        {
            if (_seated || _seat == null || _body == null)
            {
                return;
            }
            _seated = true;
            _savedSpeed = _body.m_speed;
            _savedRun = _body.m_runSpeed;
            _body.m_speed = 0f;
            _body.m_runSpeed = 0f;
            if (_goal == LifeGoal.Bed)
            {
                NpcWeaponReadiness.Sheathe(_body);
            }
            IgnoreSeat(true);
            if (!string.IsNullOrEmpty(_seatAnim) && IsOwner)
            {
                _body.GetComponent<ZSyncAnimation>()?.SetBool(_seatAnim, true);
            }
            HoldSeat();
        }

        /// <summary>
        /// Pins the body to the seat's position and rotation, turns off gravity, and clears
        /// velocities and move direction so physics cannot push it away.
        /// </summary>
        private void HoldSeat()
        {
            if (!_seated || _seat == null)
            {
                return;
            }
            transform.position = _seat.position;
            transform.rotation = _seat.rotation;
            Rigidbody body = ValheimFields.Body.Invoke(_body);
            if (body != null)
            {
                body.useGravity = false;
                body.linearVelocity = Vector3.zero;
                body.angularVelocity = Vector3.zero;
            }
            _body.SetMoveDir(Vector3.zero);
        }

        /// <summary>
        /// _seated is cleared even when the body is gone. The body is lifted 0.5 m. Off a ship it
        /// also steps ChannelGrace along the seat's forward direction; on a ship it does not.
        /// Speeds come from the values Attach saved, so Detach is only meaningful after Attach.
        /// </summary>
        private void Detach()
        {
            _seated = false;
            if (_body == null)
            {
                return;
            }
            if (!string.IsNullOrEmpty(_seatAnim) && IsOwner)
            {
                _body.GetComponent<ZSyncAnimation>()?.SetBool(_seatAnim, false);
            }
            if (_seat != null)
            {
                transform.position = _seat.position + Vector3.up * 0.5f
                    + (_ship != null ? Vector3.zero : _seat.forward * ChannelGrace);
            }
            Rigidbody body = ValheimFields.Body.Invoke(_body);
            if (body != null)
            {
                body.useGravity = true;
            }
            IgnoreSeat(false);
            _body.m_speed = _savedSpeed;
            _body.m_runSpeed = _savedRun;
        }

        /// <summary>
        /// Toggles collision between the companion's capsule and every collider found under the
        /// seat's root. Null entries are skipped.
        /// </summary>
        private void IgnoreSeat(bool ignore)
        {
            CapsuleCollider self = ValheimFields.Collider.Invoke(_body);
            if (self == null || _seatColliders == null)
            {
                return;
            }
            for (int i = 0; i < _seatColliders.Length; i++)
            {
                if (_seatColliders[i] != null)
                {
                    Physics.IgnoreCollision(self, _seatColliders[i], ignore);
                }
            }
        }

        /// <summary>
        /// Hands both the full distance and the vertical offset to CompanionNavigationRules, which
        /// decides arrival against radius.
        /// </summary>
        private bool HasReachedActivity(Vector3 spot, float radius)
        {
            Vector3 offset = spot - transform.position;
            return CompanionNavigationRules.HasArrived(offset.magnitude, offset.y, radius);
        }

        /// <summary>
        /// _activityClock.TryStart lets this run once per goal. Travel light, follow target and
        /// movement are stopped first so the posture is not overridden.
        /// </summary>
        private void StartActivity(float now)
        {
            if (_goal == LifeGoal.None || _body == null || !_activityClock.TryStart(now))
            {
                return;
            }
            StopTravelLight();
            ReleaseFollowTarget();
            _body.SetMoveDir(Vector3.zero);
            if (IsOwner)
            {
                switch (_goal)
                {
                    case LifeGoal.Chat:
                        CompanionFacts.Publish(_body, NpcFactKind.Chat);
                        break;
                    case LifeGoal.Cook:
                        CompanionFacts.Publish(_body, NpcFactKind.Cook);
                        break;
                    case LifeGoal.Fish:
                        CompanionFacts.Publish(_body, NpcFactKind.Fish);
                        break;
                    case LifeGoal.Mourn:
                        CompanionFacts.Publish(_body, NpcFactKind.Mourn);
                        break;
                    case LifeGoal.Patrol:
                        CompanionFacts.Publish(_body, NpcFactKind.Patrol);
                        break;
                }
            }
            Face(_goalLook);
            // Restful goals sheathe weapons. A guard at a fire keeps its weapon drawn.
            if (IsOwner && (_goal == LifeGoal.Camp || _goal == LifeGoal.Seat || _goal == LifeGoal.Deck || _goal == LifeGoal.Mourn || (_goal == LifeGoal.Fire && !IsGuard)))
            {
                NpcWeaponReadiness.Sheathe(_body);
            }

            switch (_goal)
            {
                case LifeGoal.Work:
                    if (IsOwner)
                    {
                        _body.GetComponent<ZSyncAnimation>()?.SetInt("crafting", _craftAnimation);
                        _crafting = true;
                    }
                    break;
                case LifeGoal.Fire:
                    if (IsGuard)
                    {
                        One("challenge");
                    }
                    else
                    {
                        Loop(UnityEngine.Random.value < 0.5f ? "kneel" : "sit");
                    }
                    break;
                case LifeGoal.Fish:
                    TakeRod();
                    Loop("sit");
                    break;
                case LifeGoal.Chat:
                    if (_partner != null)
                    {
                        Face(_partner.transform.position);
                    }
                    break;
                case LifeGoal.Mourn:
                    Loop("kneel");
                    break;
                case LifeGoal.Camp:
                    Loop("sit");
                    break;
                // Gather returns early with its first gesture 2.5 s away, so foraging follows soon
                // after kneeling. Every other goal waits 6 to 14 seconds.
                case LifeGoal.Gather:
                    Loop("kneel");
                    _nextGesture = now + 2.5f;
                    return;
                case LifeGoal.Solo:
                    // Guards always challenge. Resting companions sit half the time and otherwise
                    // split evenly between rest and relax. All others pick from EmoteRules.Solo.
                    string emote = IsGuard ? "challenge"
                        : Resting ? UnityEngine.Random.value < 0.5f ? "sit" : UnityEngine.Random.value < 0.5f ? "rest" : "relax"
                        : EmoteRules.Pick(EmoteRules.Solo, UnityEngine.Random.value);
                    One(emote);
                    break;
                case LifeGoal.Seat:
                case LifeGoal.Bed:
                case LifeGoal.Deck:
                    Attach();
                    break;
            }
            _nextGesture = now + UnityEngine.Random.Range(6f, 14f);
        }

        /// <summary>
        /// The default next gesture of 8 to 16 s may be shortened by a case below. A pending loop
        /// is restored before anything else, which is how a fishing cheer returns to sitting 2.5 s
        /// later.
        /// </summary>
        private void Gesture(float now)
        {
            _nextGesture = now + UnityEngine.Random.Range(8f, 16f);
            if (_pendingLoop != null)
            {
                Loop(_pendingLoop);
                _pendingLoop = null;
                return;
            }
            switch (_goal)
            {
                case LifeGoal.Fish:
                    if (UnityEngine.Random.value < 0.35f)
                    {
                        Loop(null);
                        One(UnityEngine.Random.value < 0.5f ? "cheer" : "thumbsup");
                        _pendingLoop = "sit";
                        _nextGesture = now + 2.5f;
                    }
                    break;
                case LifeGoal.Fire:
                    if (!IsGuard && UnityEngine.Random.value < 0.3f)
                    {
                        One("toast");
                    }
                    break;
                case LifeGoal.Chat:
                    if (_partner != null)
                    {
                        Face(_partner.transform.position);
                        One(EmoteRules.Pick(EmoteRules.Chat, UnityEngine.Random.value));
                    }
                    _nextGesture = now + UnityEngine.Random.Range(3f, 6f);
                    break;
                // Looks roughly away from the anchor, within 70 degrees either side. Within 0.5 m
                // of the anchor (0.25 is 0.5 squared) it uses the current facing instead.
                case LifeGoal.Patrol:
                    Vector3 turn = transform.position - AnchorPoint;
                    turn.y = 0f;
                    if (turn.sqrMagnitude < 0.25f)
                    {
                        turn = transform.forward;
                    }
                    Face(transform.position + Quaternion.Euler(0f, UnityEngine.Random.Range(-70f, 70f), 0f) * turn.normalized * 10f);
                    _nextGesture = now + UnityEngine.Random.Range(3f, 7f);
                    break;
                case LifeGoal.Solo:
                    if (_loop == null)
                    {
                        One(EmoteRules.Pick(EmoteRules.Solo, UnityEngine.Random.value));
                    }
                    break;
                // The kneel loop is cleared before Forage, so only the first gesture of a gather
                // activity forages.
                case LifeGoal.Gather:
                    if (_loop != null)
                    {
                        Loop(null);
                        Forage();
                    }
                    break;
            }
        }

        /// <summary>
        /// Targets closer than 0.1 m horizontally (0.01 is 0.1 squared) are ignored, so no
        /// zero-length direction is normalised.
        /// </summary>
        private void Face(Vector3 p)
        {
            Vector3 d = p - transform.position;
            d.y = 0f;
            if (d.sqrMagnitude < 0.01f || _body == null)
            {
                return;
            }
            _body.SetLookDir(d.normalized, 0f);
        }

        /// <summary>
        /// Caches the "emote_" trigger name per emote in Triggers so the string is built once.
        /// </summary>
        private static string TriggerOf(string emote)
        {
            string trigger;
            if (!Triggers.TryGetValue(emote, out trigger))
            {
                Triggers[emote] = trigger = "emote_" + emote;
            }
            return trigger;
        }

        /// <summary>
        /// Any running loop is cleared first, which also drops crafting and pending loops. _loop is
        /// set on every instance, but animation is sent only by the owner. "sit" is held through
        /// NpcPosture rather than a one-off trigger. Loop(null) just clears.
        /// </summary>
        private void Loop(string emote)
        {
            if (_loop != null)
            {
                ClearLifeEmotes();
            }
            _loop = emote;
            if (emote == null || !IsOwner)
            {
                return;
            }
            ZSyncAnimation sync = _body.GetComponent<ZSyncAnimation>();
            if (sync == null)
            {
                return;
            }
            if (emote == "sit")
            {
                NpcPosture.Hold(sync, "emote_sit");
                return;
            }
            sync.SetTrigger(TriggerOf(emote));
        }

        /// <summary>
        /// Emotes that EmoteRules marks as loops go through Loop so they are tracked and later
        /// cleared. Others fire once, on the owner only.
        /// </summary>
        private void One(string emote)
        {
            if (EmoteRules.IsLoop(emote))
            {
                Loop(emote);
            }
            else if (IsOwner)
            {
                _body.GetComponent<ZSyncAnimation>()?.SetTrigger(TriggerOf(emote));
            }
        }

        /// <summary>
        /// Local state is always cleared. Animation resets are sent only when something was running
        /// and this instance owns the body, which avoids redundant network traffic.
        /// </summary>
        private void ClearLifeEmotes()
        {
            bool changed = _loop != null || _crafting || _pendingLoop != null;
            _loop = null;
            _pendingLoop = null;
            _crafting = false;
            if (!changed || !IsOwner || _body == null)
            {
                return;
            }
            ZSyncAnimation sync = _body.GetComponent<ZSyncAnimation>();
            if (sync == null)
            {
                return;
            }
            NpcPosture.ClearHeld(sync);
            sync.SetInt("crafting", 0);
            NpcPosture.Stop(sync);
        }

        /// <summary>
        /// Adds a fresh clone of the FishingRod prefab item and equips it. If the inventory refuses
        /// the clone, nothing changes. The previous weapon is remembered unless it is the unarmed
        /// weapon, so PutRodAway can restore it.
        /// </summary>
        private void TakeRod()
        {
            if (_rod != null || _body == null || !IsOwner)
            {
                return;
            }
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("FishingRod") : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            Inventory inventory = _body.GetInventory();
            if (drop == null || inventory == null)
            {
                return;
            }
            ItemDrop.ItemData rod = drop.m_itemData.Clone();
            rod.m_dropPrefab = prefab;
            ItemDrop.ItemData hand = _body.GetCurrentWeapon();
            if (!inventory.AddItem(rod))
            {
                return;
            }
            _handBefore = hand != null && (_body.m_unarmedWeapon == null || hand != _body.m_unarmedWeapon.m_itemData) ? hand : null;
            _body.EquipItem(rod, false);
            _rod = rod;
        }

        /// <summary>
        /// The fields are cleared before any check, so a second call does nothing. The rod is
        /// unequipped and removed, and the earlier weapon is re-equipped only if it is still in the
        /// inventory.
        /// </summary>
        private void PutRodAway()
        {
            ItemDrop.ItemData rod = _rod;
            ItemDrop.ItemData before = _handBefore;
            _rod = _handBefore = null;
            if (rod == null || _body == null || !IsOwner)
            {
                return;
            }
            Inventory inventory = _body.GetInventory();
            _body.UnequipItem(rod, false);
            inventory?.RemoveItem(rod);
            if (before != null && inventory != null && inventory.ContainsItem(before))
            {
                _body.EquipItem(before, false);
            }
        }

        /// <summary>
        /// _goal is always set to None. The cleanup and cooldown run only when something was
        /// active. Cooldown uses Max, so it can extend the idle window but never shorten it.
        /// </summary>
        internal void EndGoal(float cooldown)
        {
            bool changed = _goal != LifeGoal.None || _reservation != null || _seated
                || _rod != null || _loop != null || _crafting || _partner != null;
            _goal = LifeGoal.None;
            if (!changed)
            {
                return;
            }
            if (_seated)
            {
                Detach();
            }
            ClearLifeEmotes();
            PutRodAway();
            _reservation?.Dispose();
            _reservation = null;
            CompanionNpc other = _partner;
            _partner = null;
            // A chat partner is ended too, with a 1 s cooldown. Its back link is cleared first, so
            // its own EndGoal does not call back here.
            if (other != null && other._partner == this)
            {
                other._partner = null;
                other.EndGoal(1f);
            }
            _seat = null;
            _ship = null;
            _seatColliders = null;
            _activityClock.Reset();
            _releaseAt = -1f;
            _lifeFreeAt = Mathf.Max(_lifeFreeAt, Time.time + cooldown);
        }

        private void UpdateTravelLight(bool activityAllows, float dt)
        {
            TravelLight.Update(activityAllows, dt);
        }

        internal void StopTravelLight()
        {
            TravelLight.Stop();
        }

        /// <summary>
        /// Created on first use and then reused.
        /// </summary>
        private CompanionTravelLight TravelLight => _travelLight ?? (_travelLight = new CompanionTravelLight(this));
        internal bool Channeling(float now)
        {
            return now < _channelUntil;
        }

        internal void ResetMotion()
        {
            _leisureClock.Reset();
            _returning = false;
            _waitingForLeader = false;
            _hasSlotRef = false;
            _stuckSeconds = 0;
            _lastDistance = -1f;
            _atLeader = false;
        }

        /// <summary>
        /// Counts as fighting while the AI has a target creature, while the body is attacking, or
        /// until _committedUntil passes.
        /// </summary>
        internal bool InFight(float now)
        {
            return (_ai != null && _ai.GetTargetCreature() != null) || (_body != null && _body.InAttack()) || now < _committedUntil;
        }

        internal bool IsReturning => _returning;

        /// <summary>
        /// Following uses the leader's position, or with no living leader the wait point (if
        /// waiting) or its own position. Guiding centres on itself with radius 12. Anchored uses
        /// the anchor, optionally with AnchorRadius, and a leaderless adventurer that is not
        /// resting gets at least 40. Otherwise it returns false with its own position and the Leash
        /// radius.
        /// </summary>
        private bool TryGetCentre(out Vector3 centre, out float radius)
        {
            radius = Leash;
            if (Following)
            {
                Player leader = Leader;
                if (leader == null || leader.IsDead())
                {
                    centre = _waitingForLeader ? _waitPoint : transform.position;
                    return true;
                }
                centre = leader.transform.position;
                return true;
            }
            if (Guiding)
            {
                centre = transform.position;
                radius = 12f;
                return true;
            }
            if (Anchored)
            {
                centre = AnchorPoint;
                if (AnchorRadius > 0f)
                {
                    radius = AnchorRadius;
                }
                if (IsAdventurer && LeaderId == 0L && !Resting)
                {
                    radius = Mathf.Max(radius, 40f);
                }
                return true;
            }
            centre = transform.position;
            return false;
        }
    }
}
