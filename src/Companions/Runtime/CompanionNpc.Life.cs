/*
 * Runs a companion's movement and daily life while it follows or guards. Boarding picks nearby
 * crewmates and free seats on the leader's ship; guide signals are relayed to party players; pace,
 * swimming and levitation adjust the body's speeds around a leader. LifeTick drives the leisure
 * state machine: it either keeps the current goal through KeepGoal, or picks seats, meals,
 * mourning or ChooseLeisure, and every new goal goes through Begin. Speed and flight baselines use
 * -1 as "not captured", so they are recorded before the first override and written back on
 * restore.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using PRIRONOR.Foundation.Public.Npc;

namespace PRIRONOR.Companions.Runtime
{
    /// <summary>The boarding, ZDO, and life-state parts of <see cref="CompanionNpc"/>.</summary>
    internal sealed partial class CompanionNpc : MonoBehaviour, ICompanionCombatPolicy
    {
        /// <summary>
        /// The contractor's own crew nearby takes the free chairs and deck spots aboard
        /// <paramref name="ship"/>. Rescanned at most every three seconds, and only within
        /// 25 metres of the contractor.
        /// </summary>
        private void TryBoardGuides(Player contractor, Ship ship)
        {
            // Two gates: at most one scan per three seconds, and only within 25 m of the
            // contractor (625 is 25 squared). The timer advances only after both checks pass, so a
            // companion that is too far away checks again on its next call.
            float now = Time.time;
            if (now < _seatSearchAt ||
                (transform.position - contractor.transform.position).sqrMagnitude > 625f) { return; }
            _seatSearchAt = now + 3f;

            // SeatGroup is rebuilt on every scan: up to five matching peers, then this companion,
            // so it holds at most six. A peer counts only if it is owned here, shares the
            // contract, is alive and is within 25 m of the contractor.
            SeatGroup.Clear();
            string contract = GuideContract;
            List<CompanionNpc> peers = Party.PartyRoster.Instance.Loaded;
            for (int i = 0; i < peers.Count && SeatGroup.Count < 5; i++)
            {
                CompanionNpc peer = peers[i];
                if (peer == null || peer == this || !peer.IsOwner || peer.GuideContract != contract ||
                    peer._body == null || peer._body.IsDead() ||
                    (peer.transform.position - contractor.transform.position).sqrMagnitude > 625f) { continue; }
                SeatGroup.Add(peer);
            }
            SeatGroup.Add(this);

            // SeatPoints, SeatAnims and SeatRoots are parallel lists, so index i in each describes
            // the same seat and all three must grow together.
            SeatPoints.Clear();
            SeatAnims.Clear();
            SeatRoots.Clear();
            // Free chairs aboard, except the one the contractor sits in.
            foreach (Chair chair in ship.GetComponentsInChildren<Chair>())
            {
                // Chairs and deck spots share one cap of 24 seats.
                if (SeatPoints.Count >= 24) { break; }
                // 0.64 is 0.8 squared: an attach point within 0.8 m of the contractor is taken as
                // the contractor's own chair and skipped.
                if (chair == null || chair.IsInUse() || chair.m_attachPoint == null ||
                    !Life.ReservationBook.IsFree(chair.m_attachPoint) ||
                    (chair.m_attachPoint.position - contractor.transform.position).sqrMagnitude < 0.64f) { continue; }
                SeatPoints.Add(chair.m_attachPoint);
                // A chair with no attach animation stores an empty string, which keeps the three
                // lists the same length.
                SeatAnims.Add(chair.m_attachAnimation ?? string.Empty);
                SeatRoots.Add(chair.gameObject);
            }
            // Ordinary deck spots count as seats too, so nobody is left standing idle.
            List<Transform> deck = Life.ShipDeck.Spots(ship);
            // Deck spots fill only whatever room the chairs left under the 24 cap.
            for (int i = 0; i < deck.Count && SeatPoints.Count < 24; i++)
            {
                if (deck[i] == null || !Life.ReservationBook.IsFree(deck[i])) { continue; }
                SeatPoints.Add(deck[i]);
                SeatAnims.Add(string.Empty);
                // Deck spots have no chair object, so the ship itself is stored as their root.
                SeatRoots.Add(ship.gameObject);
            }
            ShareSeats(Life.LifeGoal.Deck, ship, now);
        }

        /// <summary>
        /// Shows a new guide signal to a party member within range; the first signal seen
        /// only sets the baseline.
        /// </summary>
        private void ObserveGuideSignal(Player me)
        {
            var z = Zdo;
            if (z == null || me == null || !Guiding) { return; }
            // A signal counts as new when its sequence number differs from the last one seen. A
            // negative _seenSignal means nothing has been read yet.
            int seq = z.GetInt(CompanionKeys.GuideSignalSeq);
            if (seq == _seenSignal) { return; }
            bool first = _seenSignal < 0;
            // The sequence is recorded before the party and range checks. A signal that arrives
            // while the player is out of range is therefore used up and never shown later.
            _seenSignal = seq;
            if (first) { return; }  // a signal from before the anchor is not for this session.
            // Worked case: _seenSignal starts at -1 and seq reads 4, so 4 is stored and the method
            // returns. When seq later reads 5, the party check and the 60 m range check decide
            // whether it is shown.
            ParseParty();
            if (!_partyIds.Contains(me.GetPlayerID()) ||
                Vector3.Distance(me.transform.position, transform.position) > 60f) { return; }
            string key = Travel.GuideSignals.TextKey((Travel.GuideSignal)z.GetInt(CompanionKeys.GuideSignal));
            // An empty text key means this signal has no line to show.
            if (key.Length == 0) { return; }
            string text = Localization.Tr.Get(key);
            Say(text);
            // The same line appears twice: as speech over the companion and as a top-left HUD
            // message prefixed with the companion's hover name.
            me.Message(MessageHud.MessageType.TopLeft, _body.GetHoverName() + ": " + text);
        }

        /// <summary>
        /// Moves the shared follow point only when it has shifted by more than 0.1 m (0.01 is 0.1
        /// squared). The AI's follow target is reset only when it differs, so calling this every
        /// tick costs little.
        /// </summary>
        private void FollowPoint(MonsterAI ai, Vector3 destination)
        {
            GameObject point = Point();
            if ((point.transform.position - destination).sqrMagnitude > 0.01f)
            {
                point.transform.position = destination;
            }
            if (ai.GetFollowTarget() != point)
            {
                ai.SetFollowTarget(point);
            }
        }

        private void SitDown(Vector3 lookAt)
        {
            // The _sitting flag makes repeated calls do nothing until StandUp clears it.
            if (_sitting || _body == null) { return; }
            _sitting = true;
            _body.SetMoveDir(Vector3.zero);
            Vector3 toward = lookAt - transform.position;
            // The look direction is flattened so the body turns only around the vertical axis. A
            // target closer than 0.1 m keeps the current facing.
            toward.y = 0f;
            if (toward.sqrMagnitude > 0.01f)
            {
                _body.SetLookDir(toward.normalized);
            }
            NpcPosture.Hold(_body.GetComponent<ZSyncAnimation>(), "emote_sit");
        }

        private void StandUp()
        {
            if (!_sitting) { return; }
            // The flag clears even when there is no animator, so a later SitDown can still run.
            _sitting = false;
            ZSyncAnimation anim = _body != null ? _body.GetComponent<ZSyncAnimation>() : null;
            if (anim == null) { return; }
            NpcPosture.StandUp(anim);
        }

        /// <summary>
        /// Restores every speed that was captured: leader motion, swim, run and walk. A value of -1
        /// means a speed was never overridden and is left alone. The sentinels are then reset, so
        /// the next override records fresh values, and sneaking is switched off.
        /// </summary>
        private void RestoreSwimSpeed()
        {
            _leaderMotion.Restore(_body);
            if (_baseSwimSpeed >= 0f && _body != null)
            {
                _body.m_swimSpeed = _baseSwimSpeed;
            }
            if (_baseRunSpeed >= 0f && _body != null) { _body.m_runSpeed = _baseRunSpeed; }
            if (_baseWalkSpeed >= 0f && _body != null) { _body.m_speed = _baseWalkSpeed; }
            _baseSwimSpeed = _baseRunSpeed = _baseWalkSpeed = -1f;
            SetSneak(false);
        }

        private void SetSneak(bool sneak)
        {
            // Returns early when the state is unchanged, so the animator parameter is written only
            // on a change.
            if (_body == null || _sneaking == sneak) { return; }
            _sneaking = sneak;
            _body.GetComponent<ZSyncAnimation>()?.SetBool(Crouching, sneak);
        }

        private void MatchLeaderPace(Vector3 destination)
        {
            Player leader = Following ? Leader : null;
            // With no leader, or when not following, all overrides are undone.
            if (_body == null || leader == null) { RestoreSwimSpeed(); return; }
            _leaderMotion.Apply(_body, leader);
            // While swimming, SwimTowards controls speed, so only sneaking is cleared here.
            if (_body.IsSwimming()) { SetSneak(false); return; }
            // Baselines are taken before the first write below, so RestoreSwimSpeed can return to
            // the body's own values.
            if (_baseRunSpeed < 0f) { _baseRunSpeed = _body.m_runSpeed; }
            if (_baseWalkSpeed < 0f) { _baseWalkSpeed = _body.m_speed; }
            float distance = Vector3.Distance(transform.position, destination);
            bool sneak = SneakingNow(InFight(Time.time));
            // _hasSlotRef is cleared only on the tick where the sneak state changes.
            if (sneak != _sneaking) { _hasSlotRef = false; }
            SetSneak(sneak);
            if (sneak)
            {
                // Sneaking sets walk and run to the leader's crouch speed times 1.1, never below
                // 1. A crouch speed of 2 gives 2.2.
                _body.m_speed = _body.m_runSpeed = Mathf.Max(1f, leader.m_crouchSpeed * 1.1f);
                return;
            }
            _body.m_speed = CompanionLeaderMotion.JogSpeed(leader);
            // Catch-up may outrun the leader's own ground speed, more so when far behind.
            Vector3 velocity = leader.GetVelocity();
            velocity.y = 0f;
            // Run speed never drops below the leader's run speed. If the leader's horizontal speed
            // is 6 and the companion is 10 m behind, the floor becomes 7.5; within 8 m it becomes
            // 6.3.
            _body.m_runSpeed = Mathf.Max(
                CompanionLeaderMotion.RunSpeed(leader),
                velocity.magnitude * (distance > 8f ? 1.25f : 1.05f));
        }

        private bool WantsRest()
        {
            // An anchored companion that is not following rests whenever its Resting flag is set.
            // A follower rests only on the ground, near a living leader who sits or lies in bed.
            if (_body == null || _body.IsDead()) { return false; }
            if (Anchored && !Following) { return Resting; }
            if (!Following || !_body.IsOnGround()) { return false; }
            Player leader = Leader;
            if (leader != null && !leader.IsDead() && (leader.IsSitting() || leader.InBed()))
            {
                // The follower must be within 6 m of that leader to rest.
                return Vector3.Distance(transform.position, leader.transform.position) <= 6f;
            }
            return false;
        }

        /// <summary>
        /// Returns true only when it steered the body this tick. A false return tells the caller to
        /// use the normal movement path.
        /// </summary>
        private bool SwimTowards(Vector3 destination)
        {
            Player leader = Following ? Leader : null;
            if (_body == null || leader == null || !_body.IsSwimming())
            {
                // The swim speed is put back, but the baseline stays recorded because the sentinel
                // is not reset here.
                if (_baseSwimSpeed >= 0f && _body != null) { _body.m_swimSpeed = _baseSwimSpeed; }
                return false;
            }
            if (_baseSwimSpeed < 0f) { _baseSwimSpeed = _body.m_swimSpeed; }
            Vector3 toward = destination - transform.position; toward.y = 0f;
            float distance = toward.magnitude;
            // A slightly faster ceiling only for the catch-up moment. The leader's perceived
            // speed remains the goal; this stops a companion permanently trailing.
            Vector3 leaderVelocity = leader.GetVelocity(); leaderVelocity.y = 0f;
            // A swimming leader sets the pace as the larger of its real horizontal speed and its
            // swim speed. A leader on land sets it by swim speed alone.
            float leaderSpeed = leader.IsSwimming()
                ? Mathf.Max(leaderVelocity.magnitude, leader.m_swimSpeed)
                : leader.m_swimSpeed;
            // More than 8 m behind, the pace rises by 30%: a leader swim speed of 3 gives 3.9.
            _body.m_swimSpeed = leaderSpeed * (distance > 8f ? 1.3f : 1f);
            // Within 2 m the move direction is zero, so the companion holds position instead of
            // circling the destination.
            Vector3 desired = distance > 2f ? toward / distance : Vector3.zero;
            if (desired != Vector3.zero && Time.time < _swimDetourUntil)
            {
                // During a detour the heading turns 70 degrees toward the side held in
                // _swimDetourSide, until _swimDetourUntil passes.
                desired = Quaternion.Euler(0f, 70f * _swimDetourSide, 0f) * desired;
            }
            _body.SetMoveDir(desired);
            if (desired != Vector3.zero)
            {
                _body.SetLookDir(desired);
                // Body rotation is limited to the swim turn speed, in degrees per second, scaled
                // by frame time.
                transform.rotation = Quaternion.RotateTowards(
                    transform.rotation, Quaternion.LookRotation(desired),
                    _body.m_swimTurnSpeed * Time.deltaTime);
            }
            return true;
        }

        /// <summary>
        /// Returns only the combat flag. The wider attention flag, which includes leader motion,
        /// attacks, swimming and returning, goes to the leisure clock instead.
        /// </summary>
        private bool SampleFollowerLeisure(Player leader, float now)
        {
            // A 0–8 s stagger is drawn once per companion on first use.
            if (_jitter < 0f) { _jitter = UnityEngine.Random.Range(0f, 8f); }
            // Combat, or an enemy nearby while following, keeps leisure from starting.
            bool combat = InFight(now) || now < _channelUntil ||
                          (_ai != null && _ai.IsAlerted());
            // For a follower, any enemy found within 30 of itself counts as combat even before the
            // AI is alerted.
            if (Following && !combat && NearestEnemy(30f) != null) { combat = true; }
            bool leaderDemandsAttention =
                leader == null || leader.IsDead() || leader.IsTeleporting() || leader.IsSwimming() ||
                leader.InAttack() || leader.IsDrawingBow() || leader.GetVelocity().sqrMagnitude > 0.04f ||
                combat || _returning || _body.IsSwimming();
            // The leader's position is passed to the clock as its seed, falling back to this
            // companion's own position.
            Vector3 seedPosition = leader != null ? leader.transform.position : transform.position;
            _leisureClock.Sample(now, seedPosition.x, seedPosition.y, seedPosition.z,
                leaderDemandsAttention || !Following);
            return combat;
        }

        private bool FollowerLeisureReady(float now)
        {
            // A companion that is not following is always ready. Followers wait on the leisure
            // clock, offset by their own jitter.
            return !Following || _leisureClock.Ready(now, _jitter);
        }

        private bool LeaderLevitating()
        {
            Player leader = Following ? Leader : null;
            return leader != null && !leader.IsDead() && NpcLevitation.IsLevitating(leader);
        }

        private bool WantsLevitation()
        {
            // Swimming rules out levitation. Otherwise the companion levitates while the leader
            // does, or while it is still gliding down.
            return _body != null && !_body.IsDead() && !_body.IsSwimming() &&
                   (LeaderLevitating() || _gliding);
        }

        private void BeginLevitation()
        {
            if (_body == null) { return; }
            // The fly speeds are captured once, on the first levitation. EndLevitation never
            // resets _baseFlySlow, so later flights restore these first values.
            if (_baseFlySlow < 0f)
            {
                _baseFlySlow = _body.m_flySlowSpeed;
                _baseFlyFast = _body.m_flyFastSpeed;
            }
            _flightMoving = false;
            _levitating = true;
            _gliding = false;
            _body.m_flying = true;
            Rigidbody rb = ValheimFields.Body.Invoke(_body);
            if (rb != null)
            {
                // Lifting by 0.4 m and giving an upward speed of 4 gets the body off the ground at
                // the start of flight.
                rb.position += Vector3.up * 0.4f;
                rb.linearVelocity = Vector3.up * 4f;
            }
            NpcLevitation.SetLevitating(_body, true, false);
        }

        private void LevitationTick()
        {
            if (_body == null) { return; }
            // The companion keeps its formation slot beside the leader while in the air.
            MaxAirAltitude.Invoke(_body) = transform.position.y;
            Player leader = Following ? Leader : null;
            bool leaderUp = LeaderLevitating();
            // When the leader stops levitating, the companion switches to gliding, with an 8 s
            // limit.
            if (!leaderUp && !_gliding)
            {
                // Plain air ended: glide to the ground rather than dropping through it.
                _gliding = true;
                _glideUntil = Time.time + 8f;
            }
            if (leaderUp) { _gliding = false; }
            Vector3 destination;
            if (leader != null)
            {
                // The slot is placed on the leader's right and forward axes, so the formation
                // turns with the leader.
                Party.PartyRules.SlotOffset(
                    SlotIndex(), Spacing, out float lateral, out float back);
                destination = leader.transform.position + leader.transform.right * lateral +
                              leader.transform.forward * back;
            }
            else
            {
                destination = transform.position;
            }
            Vector3 toward = destination - transform.position;
            if (_gliding)
            {
                // A glide keeps at most 2 of horizontal pull, applied once the slot is more than 1
                // m away, and a fixed 4 of downward pull. It ends on the ground, in water, or when
                // the 8 s limit runs out.
                toward.y = 0f;
                if (toward.sqrMagnitude > 1f) { toward = toward.normalized * 2f; }
                toward.y = -4f;
                if (_body.IsOnGround() || _body.IsSwimming() || Time.time > _glideUntil)
                {
                    EndLevitation();
                    return;
                }
            }
            else if (toward.magnitude > 60f && leader != null)
            {
                Vector3 jumped = destination;
                // Reveal runs before the jump, so the moved body is visible.
                ActorConcealment.Reveal(_body);
                transform.position = jumped;
                Rigidbody rb = ValheimFields.Body.Invoke(_body);
                if (rb != null)
                {
                    rb.position = jumped;
                    rb.linearVelocity = Vector3.zero;
                }
                Zdo?.SetPosition(jumped);
                return;
            }
            float distance = toward.magnitude;
            Vector3 velocity = leader != null ? leader.GetVelocity() : Vector3.zero;
            // Flight speed is the larger of 1.15 times the leader's speed and 1.5 times the
            // distance, capped at 25; gliding uses a fixed 4. A leader at speed 10 with the slot 4
            // m away gives max(11.5, 6) = 11.5.
            float wanted = _gliding ? 4f
                : Mathf.Clamp(Mathf.Max(velocity.magnitude * 1.15f, distance * 1.5f), 0f, 25f);
            // CompanionFlightRules.Moving takes the previous moving state together with the
            // distance.
            _flightMoving = CompanionFlightRules.Moving(_flightMoving, distance);
            bool moving = _flightMoving;
            // Both fly speeds are set to the same value, never below 0.5.
            _body.m_flySlowSpeed = _body.m_flyFastSpeed = Mathf.Max(0.5f, wanted);
            _body.SetRun(true);
            _body.SetMoveDir(moving ? toward / distance : Vector3.zero);
            Vector3 look = moving && !_gliding ? toward :
                (leader != null ? leader.transform.forward : transform.forward);
            look.y = 0f;
            if (look.sqrMagnitude > 0.01f) { _body.SetLookDir(look.normalized); }
            NpcLevitation.SetLevitating(_body, true, moving && !_gliding);
        }

        private void EndLevitation()
        {
            // If the companion is not levitating, or has no body, only the flags are cleared and
            // the body is left untouched.
            if (!_levitating || _body == null)
            {
                _levitating = _gliding = _flightMoving = false;
                return;
            }
            _levitating = _gliding = _flightMoving = false;
            _body.m_flying = false;
            if (_baseFlySlow >= 0f)
            {
                _body.m_flySlowSpeed = _baseFlySlow;
                _body.m_flyFastSpeed = _baseFlyFast;
            }
            _body.SetMoveDir(Vector3.zero);
            // On landing, the recorded peak height is reset to the current height.
            MaxAirAltitude.Invoke(_body) = transform.position.y;
            NpcLevitation.SetLevitating(_body, false, false);
        }

    }

    /// <summary>The boarding, ZDO, and life-state parts of <see cref="CompanionNpc"/>.</summary>
    internal sealed partial class CompanionNpc
    {
        internal PRIRONOR.Companions.Life.LifeGoal Goal => _goal;
        internal bool HasLifeGoal => _goal != PRIRONOR.Companions.Life.LifeGoal.None;
        internal PRIRONOR.Companions.Life.LifeGoal CurrentGoal => _goal;
        /// <summary>
        /// Hunger reads 0.2 when the key is unset, and 0 when there is no ZDO.
        /// </summary>
        internal float Hunger => Zdo?.GetFloat(CompanionKeys.Hunger, 0.2f) ?? 0f;
        internal int Meat => Zdo?.GetInt(CompanionKeys.Meat, 0) ?? 0;
        /// <summary>
        /// The killer is exposed only while the companion is vengeful.
        /// </summary>
        internal Character Killer => _emotion == PRIRONOR.Companions.Life.Emotion.Vengeful ? _killer : null;
        internal void Say(string line)
        {
            UI.CompanionText.Say(this, line);
        }

        private bool IsGuard => Anchored && !Following && !Resting;

        /// <summary>
        /// Runs in a fixed order: hunger, emotion expiry, leisure sampling and the camp meal review
        /// run first. Then come ship handling, the busy check, keeping the current goal, and only
        /// then the choice of a new goal.
        /// </summary>
        private void LifeTick(float now)
        {
            HungerTick(now);
            if (_emotion != PRIRONOR.Companions.Life.Emotion.Normal &&
                PRIRONOR.Companions.Life.EmotionRules.Expired(_emotionUntil, now))
            {
                _emotion = PRIRONOR.Companions.Life.Emotion.Normal;
                _killer = null;
            }

            Player leader = Following ? Leader : null;
            bool leaderDemandsAttention = SampleFollowerLeisure(leader, now);
            if (leader != null && !leader.IsDead()) { Life.CampMeal.Review(leader, now); }
            Ship aboard = leader != null ? ShipOf(leader) : null;

            // A command aboard claims the body outright: its walking target is the seat it already
            // holds, and the normal leisure/dead-end logic would otherwise end it as "unreachable".
            if (_goal == Life.LifeGoal.Deck)
            {
                // Leaving the ship, or switching ships, ends it.
                if (aboard == null || aboard != _ship || leader == null) { EndGoal(1f); }
                return;
            }
            if (aboard != null)
            {
                // On the leader's ship without a deck goal, boarding is retried every tick and
                // leisure is skipped.
                TryBoard(leader, aboard);
                return;
            }
            if (InFight(now) || leaderDemandsAttention || _returning || _body.IsSwimming())
            {
                if (_goal != Life.LifeGoal.None) { EndGoal(3f); }
                // _lifeFreeAt is pushed at least 3 s ahead, so no leisure starts straight after
                // the disturbance. Clearing _leaderStillSince restarts a guard's stagger.
                _lifeFreeAt = Mathf.Max(_lifeFreeAt, now + 3f);
                _leaderStillSince = -1f;
                return;
            }
            // Vengeance is spent when the fight ends.
            if (_emotion == Life.Emotion.Vengeful)
            {
                // Reaching this line means there is no fight, so AfterFight converts the emotion
                // and gives it a new expiry.
                _emotion = Life.EmotionRules.AfterFight(_emotion);
                _emotionUntil = now + UnreachableIgnoreSeconds;
            }
            // A false return means the goal just ended; a new one may start on a later tick.
            if (_goal != Life.LifeGoal.None && !KeepGoal(now, leader)) { return; }
            if (now < _lifeFreeAt) { return; }

            // Seats take priority over meals and every other leisure goal.
            if (leader != null && TrySeats(leader, now)) { return; }
            // A camp meal gives followers a spot to cook at or to camp by.
            if (Following && Life.CampMeal.TryGetSpot(
                    this, out Vector3 mealSpot, out Vector3 mealLook, out bool mealCook))
            {
                Life.LifeGoal mealGoal = mealCook ? Life.LifeGoal.Cook : Life.LifeGoal.Camp;
                // A meal goal replaces no goal, the other meal goal, or any goal ShouldReplace
                // allows. If the goal already matches, nothing changes, and the method returns
                // either way while a meal spot exists.
                if (_goal != mealGoal && (_goal == Life.LifeGoal.None || _goal == Life.LifeGoal.Camp ||
                                         _goal == Life.LifeGoal.Cook ||
                                         Life.LifePlanRules.ShouldReplace(_goal, mealGoal)))
                {
                    if (_goal != Life.LifeGoal.None) { EndGoal(0f); }
                    // Meal goals are planned for 600 s. KeepGoal's expiry and release checks
                    // exempt them, so they end when the spot goes away.
                    Begin(mealGoal, mealSpot, mealLook, null, 600f, now);
                }
                return;
            }
            // Once the meal spot is gone, a camp or cook goal ends.
            if (_goal == Life.LifeGoal.Camp || _goal == Life.LifeGoal.Cook) { EndGoal(1f); return; }
            if (_goal != Life.LifeGoal.None) { return; }

            // A mourner goes to stand beside the fallen.
            if (_emotion == Life.Emotion.Mourning)
            {
                // The mourner stands 1.8 m from the fallen at a random bearing, facing them. The
                // stay lasts for the emotion's remaining time, but at least 5 s.
                Vector3 near = _fallenAt +
                    Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward * 1.8f;
                Begin(Life.LifeGoal.Mourn, near, _fallenAt, null,
                    Mathf.Max(5f, _emotionUntil - now), now);
                // The emotion is reset here, so mourning starts only once for each death.
                _emotion = Life.Emotion.Normal;
                return;
            }

            ChooseLeisure(leader, now);
        }

        /// <summary>Holds the current activity; a vanished spot, a moved leader, or the clock ends it.</summary>
        private bool KeepGoal(float now, Player leader)
        {
            // The reserved spot is no longer valid: give it up.
            if (_reservation != null && !ReservedStillValid()) { EndGoal(1f); return false; }
            // A chat ends when the partner is gone, no longer points back, or has lost its goal.
            // This keeps both sides of the pair in step.
            if (_goal == Life.LifeGoal.Chat &&
                (_partner == null || _partner._partner != this || !_partner.HasLifeGoal))
            { EndGoal(1f); return false; }
            // A seat or bed goal ends once the leader no longer wants a seat.
            if ((_goal == Life.LifeGoal.Seat || _goal == Life.LifeGoal.Bed) && !LeaderWantsSeat(leader))
            { EndGoal(0.5f); return false; }
            // 6.25 is 2.5 squared. If the leader has moved more than 2.5 m from where it stood
            // when the goal began, a release is scheduled after a random delay. This happens only
            // once per goal, and camp, cook, seat and bed goals are exempt.
            if (Following && leader != null && _goal != Life.LifeGoal.Camp &&
                _goal != Life.LifeGoal.Cook &&
                _goal != Life.LifeGoal.Seat && _goal != Life.LifeGoal.Bed &&
                (leader.transform.position - _leaderStillPos).sqrMagnitude > 6.25f && _releaseAt < 0f)
            { _releaseAt = now + Life.LifePlanRules.ReleaseDelay(UnityEngine.Random.value); }
            // Once scheduled, the release fires when its time comes, even if the leader has walked
            // back.
            if (Following && leader != null &&
                _releaseAt >= 0f && now >= _releaseAt &&
                _goal != Life.LifeGoal.Camp && _goal != Life.LifeGoal.Cook &&
                _goal != Life.LifeGoal.Seat && _goal != Life.LifeGoal.Bed)
            { EndGoal(0f); _leaderStillSince = -1f; return false; }

            // Before the activity clock starts, the companion is still walking to the spot. Every
            // 0.5 s, progress is sampled against the distance left.
            if (!_activityClock.HasStarted)
            {
                if (now >= _nextLifeSample)
                {
                    _nextLifeSample = now + 0.5f;
                    if (!_progress.Sample(Vector3.Distance(transform.position, _goalSpot), 0.5f))
                    {
                        // No progress blocks this goal for DangerCooldown, so ChooseLeisure swaps
                        // it for Solo until the block expires.
                        _blockedGoal = _goal;
                        _blockedUntil = now + DangerCooldown;
                        EndGoal(1f);
                        return false;
                    }
                }
                return true;
            }
            // Camp, cook, seat and bed goals are never ended by the clock.
            if (_activityClock.HasExpired(now) && _goal != Life.LifeGoal.Camp &&
                _goal != Life.LifeGoal.Cook && _goal != Life.LifeGoal.Seat && _goal != Life.LifeGoal.Bed)
            {
                EndGoal(UnityEngine.Random.Range(2f, 6f)); return false;
            }
            // Gestures happen only after the activity has begun.
            if (now >= _nextGesture) { Gesture(now); }
            return true;
        }

        private void ChooseLeisure(Player leader, float now)
        {
            // One stable stagger per companion, so a party does not start all at once.
            if (_jitter < 0f) { _jitter = UnityEngine.Random.Range(0f, 8f); }

            Vector3 activeFrom;
            // The resting rules apply only to a companion that is not following.
            bool resting = Resting && !Following;
            if (Following)
            {
                if (leader == null || leader.IsDead()) { return; }
                Vector3 reference = leader.transform.position;
                if (!FollowerLeisureReady(now)) { return; }
                activeFrom = reference;
            }
            else if (Anchored)
            {
                // A post waits a staggered moment, so several guards do not turn together.
                if (_leaderStillSince < 0f) { _leaderStillSince = now; return; }
                if (now - _leaderStillSince < 1f + _jitter * 0.9f) { return; }
                // A resting guard idles around where it stands; any other guard idles around its
                // anchor.
                activeFrom = resting ? transform.position : AnchorPoint;
            }
            else { return; }

            ScanLeisure(activeFrom, out CraftingStation block, out Fireplace fire, out Pickable berries);
            bool shoreNearby = Shore(activeFrom, out Vector3 shore);
            // Resting companions never look for a chat partner.
            CompanionNpc partner = resting ? null : FindPartner();
            Life.LifeGoal goal = Life.LifePlanRules.ChooseLeisure(
                block != null, fire != null, shoreNearby, partner != null, berries != null,
                IsGuard, resting, UnityEngine.Random.value, GoalScratch);
            // An activity that made no progress is refused until its block expires.
            if (goal == _blockedGoal && now < _blockedUntil) { goal = Life.LifeGoal.Solo; }
            float duration = Life.LifePlanRules.Duration(goal, UnityEngine.Random.value);
            Vector3 facing = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward;

            switch (goal)
            {
                case Life.LifeGoal.Work:
                    _craftAnimation = block.m_useAnimation;
                    // Stands 1.4 m in front of the station and faces it. The station is passed as
                    // the reserved object.
                    Begin(goal, block.transform.position + block.transform.forward * 1.4f,
                        block.transform.position, block, duration, now);
                    break;
                case Life.LifeGoal.Fire:
                    // Stands SeatArrive away from the fire on a random side, facing the fire.
                    Begin(goal, fire.transform.position + facing * SeatArrive,
                        fire.transform.position, fire, duration, now);
                    break;
                case Life.LifeGoal.Fish:
                    Vector3 water = shore - activeFrom; water.y = 0f;
                    // Looks 5 m past the shore, in the direction leading from activeFrom to the
                    // shore. If the two points nearly coincide, a random facing is used.
                    Begin(goal, shore, shore + (water.sqrMagnitude > 0.01f ? water.normalized : facing) * 5f,
                        null, duration, now);
                    break;
                case Life.LifeGoal.Chat:
                    StartChat(partner, duration, now); break;
                case Life.LifeGoal.Gather:
                    // Stands 0.9 m from the bush on the side the companion is coming from, or at a
                    // random side if it is already at the bush.
                    Vector3 out_ = transform.position - berries.transform.position; out_.y = 0f;
                    out_ = out_.sqrMagnitude > 0.01f ? out_.normalized : facing;
                    Begin(goal, berries.transform.position + out_ * 0.9f, berries.transform.position,
                        berries, duration, now);
                    break;
                case Life.LifeGoal.Patrol:
                    // Patrols 4–8 m out at a random bearing and looks 10 m beyond that point.
                    Vector3 far = Ground(activeFrom + facing * UnityEngine.Random.Range(4f, 8f));
                    Begin(goal, far, far + facing * 10f, null, duration, now);
                    break;
                default:
                    // The Solo distance depends on the role: a guard goes 4–7 m, a resting
                    // companion 0.5–2 m, anyone else 2–5 m.
                    float dist = IsGuard ? UnityEngine.Random.Range(4f, 7f)
                        : resting ? UnityEngine.Random.Range(0.5f, 2f)
                        : UnityEngine.Random.Range(2f, 5f);
                    Vector3 spot = Ground(activeFrom + facing * dist);
                    Begin(Life.LifeGoal.Solo, spot, spot + facing, null, duration, now);
                    break;
            }
        }

        private void Begin(Life.LifeGoal goal, Vector3 spot, Vector3 look, UnityEngine.Object reserve,
            float duration, float now)
        {
            // If the reservation fails, the method returns with no state changed, and the
            // companion stays idle until a later tick.
            if (reserve != null)
            {
                _reservation = Life.ReservationBook.TryReserve(reserve);
                if (_reservation == null) { return; }
            }
            _goal = goal;
            _goalSpot = spot;
            _goalLook = look;
            // The progress check can end only an activity that has not begun yet.
            _activityClock.Plan(duration);
            // Clearing _releaseAt, the progress sampler and the sample timer gives the new goal a
            // fresh walking phase.
            _releaseAt = -1f;
            _progress.Reset();
            _nextLifeSample = now + 0.5f;
            Player leader = Following ? Leader : null;
            // The leader's position at the start feeds KeepGoal's 2.5 m moved check.
            if (leader != null) { _leaderStillPos = leader.transform.position; }
        }

        private void StartChat(CompanionNpc partner, float duration, float now)
        {
            Vector3 midpoint = (transform.position + partner.transform.position) * 0.5f;
            Vector3 across = transform.position - partner.transform.position; across.y = 0f;
            // If both companions stand in the same spot, the world's right axis stands in for the
            // missing direction.
            if (across.sqrMagnitude < 0.01f) { across = Vector3.right; }
            across.Normalize();
            // Both stand facing each other across the midpoint.
            Begin(Life.LifeGoal.Chat, midpoint + across * 1.1f,
                partner.transform.position, null, duration, now);
            partner.Begin(Life.LifeGoal.Chat, midpoint - across * 1.1f,
                transform.position, null, duration, now);
            // The partners are linked only after both goals are set. KeepGoal checks this link in
            // both directions.
            _partner = partner;
            partner._partner = this;
        }

        /// <summary>
        /// Returns the first suitable peer in roster order. It must be owned here, share this
        /// leader, be idle and alive, not be busy, resting or swimming, and stand within 10 m (100
        /// is 10 squared).
        /// </summary>
        private CompanionNpc FindPartner()
        {
            List<CompanionNpc> loaded = Party.PartyRoster.Instance.Loaded;
            for (int i = 0; i < loaded.Count; i++)
            {
                CompanionNpc peer = loaded[i];
                if (peer == null || peer == this || !peer.IsOwner || peer.LeaderId != LeaderId ||
                    peer._goal != Life.LifeGoal.None || peer._partner != null ||
                    peer._body == null || peer._body.IsDead() || peer.InFight(Time.time) ||
                    peer.Resting || !peer.UsesDailyLife || !peer.FollowerLeisureReady(Time.time) ||
                    Time.time < peer._lifeFreeAt ||
                    peer._returning || peer._body.IsSwimming() ||
                    (peer.transform.position - transform.position).sqrMagnitude >= 100f) { continue; }
                return peer;
            }
            return null;
        }

        private void HungerTick(float now)
        {
            if (now < _nextHunger) { return; }
            // Runs once per second. Rise is given whether the AI has a target and a step of 1.
            _nextHunger = now + 1f;
            var z = Zdo;
            if (z == null) { return; }
            Character foe = _ai != null ? _ai.GetTargetCreature() : null;
            float level = Life.HungerRules.Rise(Hunger, foe != null, 1f);
            z.Set(CompanionKeys.Hunger, level);
            bool previouslyHungry = _hungry;
            _hungry = Life.HungerRules.IsHungry(_hungry, level);
            // Hunger is reported on the first run, after a leader change, or when the hungry flag
            // flips.
            if (!_careNeedsPublished || _careLeader != LeaderId || previouslyHungry != _hungry)
            {
                _careNeedsPublished = true;
                _careLeader = LeaderId;
                _body?.GetComponent<INpcCareNeedsReceiver>()?.ReportHunger(_hungry);
            }
            // Only targets that Prey.IsGame accepts are remembered as prey.
            if (foe != null && Life.Prey.IsGame(foe)) { _prey = foe; }
            // A hunted animal that dies adds to the companion's meat; a killed one is destroyed as it
            // dies, so a prey whose object is gone counts as dead.
            if (_prey is not null && (_prey == null || _prey.IsDead()))
            {
                z.Set(CompanionKeys.Meat, Life.HungerRules.AddMeat(Meat));
                _prey = null;
            }
        }

        internal bool MayHunt
        {
            get
            {
                // Whether hunting is allowed combines the hungry flag, stored meat and whether the
                // leader's camp meal is relaxed.
                return Life.HungerRules.CanHunt(_hungry, Meat, Life.CampMeal.Relaxed(LeaderId));
            }
        }
    }
}
