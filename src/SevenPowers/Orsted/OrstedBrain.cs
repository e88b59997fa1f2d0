/*
 * Runs one NPC's combat, support and recruitment, with his order and leader kept in the networked
 * ZDO. Network state gates everything: only the owner, or an instance with no ZNetView, runs
 * TickFrame past its speed restore, and ReadState turns the stored order into a faction. Outside
 * callers drive TickFrame, TickCombat, TickSupport and TickTacticalEye. TickCombat fills a
 * CombatSituation and picks a scored power by index. A power with a recitation is finished later
 * through the pending-strike queue: TickFrame resolves a RecitedCast entry, which calls
 * FinishRecitation with that same index. Mana, speed freezes, counters and re-arming are all timed
 * against Time.time.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using PRIRONOR.SevenPowers.Orsted.Powers;
using UnityEngine;
using PRIRONOR.SevenPowers.Kernel;
using PRIRONOR.SevenPowers.Localization;
using PRIRONOR.SevenPowers.Public;
using PRIRONOR.SevenPowers.Ranking;
using PRIRONOR.SevenPowers.Vfx;
using PRIRONOR.Foundation.Public.Npc;
using PRIRONOR.Foundation.Public.Presentation;

namespace PRIRONOR.SevenPowers.Orsted
{
    /// <summary>
    /// Orsted's mind. The prefab's own `MonsterAI` runs his combat.
    /// This component picks a power and aims the target the AI already has.
    /// </summary>
    public sealed class OrstedBrain : MonoBehaviour, Interactable, Hoverable
    {
        /// <summary>
        /// These ZDO keys carry the state that all peers share. SetHostile writes 0 to the order
        /// key and SetNeutral writes 2. Interact writes the next OrstedOrder as an int, plus the
        /// leader's ZDOID and player id.
        /// </summary>
        const string ZdoOrder        = "mt_pot_orden";
        const string ZdoLeader       = "mt_pot_lider";
        const string ZdoLeaderPlayer = "mt_pot_lider_player_id";

        /// <summary>
        /// The first OwnPowerCount slots of _powers hold his own powers. MaxPending caps how many
        /// delayed strikes can wait at once.
        /// </summary>
        const int OwnPowerCount = 5;
        const int MaxPending = 16;

        bool _attackSeen;
        float _manaTickAt;
        float _manaPublishAt;
        bool _deathSubscribed;
        Player _leader;
        float _resolveLeaderAt;
        const float ResolveLeaderEvery = 0.5f;

        /// <summary>
        /// _powers and _readyAt use the same index. _readyAt[i] is the Time.time at which power i
        /// may be scored again, and 0 means ready at once. That index is also stored as the Step of
        /// a recited cast.
        /// </summary>
        readonly IOrstedPower[] _powers = BuildPowers();
        readonly float[]        _readyAt  = new float[OwnPowerCount + OrstedArsenalRules.SpellIds.Length + 1];
        /// <summary>
        /// This mana pool has a maximum of 2000. It is advanced lazily by the elapsed time since
        /// _manaTickAt, either from TickMana or from ReadArsenal.
        /// </summary>
        readonly OrstedMana     _mana     = new OrstedMana(2000f);
        readonly CombatSituation _situation = new CombatSituation();
        readonly Counterattack  _counter  = new Counterattack();
        /// <summary>
        /// The pending strikes form an unordered array of 16 entries, matching MaxPending. Only the
        /// first _pendingCount entries are live, and a resolved entry is replaced by the last live
        /// one.
        /// </summary>
        readonly PendingStrike[] _pending = new PendingStrike[16];
        int _pendingCount;
        /// <summary>
        /// A value of -1 means no power has been used yet, so no score is damped for repetition.
        /// </summary>
        int _lastPower = -1;
        /// <summary>
        /// These are Time.time deadlines. Their default of 0 means each action is available from
        /// the first tick.
        /// </summary>
        float _nextPower, _nextDodge, _nextGate, _nextDetour, _nextTactic;
        float _nextShield, _lockedUntil, _nextLeaderHeal, _nextSelfHeal;
        /// <summary>
        /// A negative _restoreSpeedAt means no speed freeze is waiting to be undone.
        /// </summary>
        float _recitingUntil, _restoreSpeedAt = -1f;
        static readonly string[] Swords = { "SwordMistwalker", "SwordSilver", "SwordBlackmetal" };
        /// <summary>
        /// A value of -1 means the base speeds have not been captured. Freeze captures them on
        /// demand if Awake could not.
        /// </summary>
        float _walkSpeed = -1f, _runSpeed = -1f;

        /// <summary>
        /// A negative value means the counterattack or the re-arm is not scheduled.
        /// </summary>
        float _counterAt = -1f, _rearmAt = -1f;
        float _leaveAt = -1f;
        Character _counterTarget;
        string _recitingSpell;
        HumanoidActionAnimation _reciteAnimation;
        /// <summary>
        /// The generation returned when the recitation loop began is handed back to Stop. It is
        /// zeroed whenever no loop is being tracked.
        /// </summary>
        int _reciteGeneration;
        /// <summary>
        /// Reposition tries these yaw offsets in order, alternating sides and widening from 40 to
        /// 110 degrees around the line from the target to him.
        /// </summary>
        static readonly float[] DetourAngles = { 40f, -40f, 75f, -75f, 110f, -110f };
        static readonly int BurningHash = "Burning".GetStableHashCode();
        static readonly int PoisonHash = "Poison".GetStableHashCode();
        static readonly int StrengthKey = "mt_npc_fuerza".GetStableHashCode();
        /// <summary>
        /// This field ref reads Character's private m_lastHit. OnDeath uses it to find who dealt
        /// the killing blow.
        /// </summary>
        static readonly AccessTools.FieldRef<Character, HitData> LastHit =
            AccessTools.FieldRefAccess<Character, HitData>("m_lastHit");
        /// <summary>
        /// The layer mask is static and built on the first StepTo, then shared by every instance.
        /// -1 marks it as not yet built.
        /// </summary>
        static int _wallMask = -1;

        /// <summary>
        /// When this flag is set, Tell prints each decision overhead and to the console. Otherwise
        /// Tell returns at once.
        /// </summary>
        public static bool DebugDecisions;
        ZNetView _view;
        Rigidbody _body;
        DragonGate _gate;

        public Character Character { get; private set; }
        public MonsterAI Ai { get; private set; }
        public OrstedPhase Phase { get; private set; }
        public OrstedOrder Order { get; private set; }
        public bool IsAllied => Order != OrstedOrder.Hostile;
        public bool Reciting => Time.time < _recitingUntil;
        public float DamageMultiplier => SevenPowersConfig.OrstedDamageMultiplier;

        internal ZDO Data => Zdo();
        internal ZNetView View => _view;
        public bool IsRecruited => IsAllied && LeaderPlayerId != 0L;

        /// <summary>
        /// This is also true when no ZNetView exists, so a bare instance runs its own logic.
        /// </summary>
        bool HasAuthority => _view == null || (_view.IsValid() && _view.IsOwner());

        /// <summary>
        /// The value is read fresh from the ZDO on each access. It is 0 both when no leader was
        /// stored and when there is no valid view.
        /// </summary>
        public long LeaderPlayerId
        {
            get
            {
                ZDO zdo = Zdo();
                return zdo != null ? zdo.GetLong(ZdoLeaderPlayer, 0L) : 0L;
            }
        }

        /// <summary>
        /// Builds the fixed power layout: slots 0–4 hold his own powers, then one GodSpell per
        /// spell id, and the last slot holds GodTechniques. For example, with three spell ids the
        /// array has 9 slots: spells sit at 5–7 and GodTechniques at 8.
        /// </summary>
        static IOrstedPower[] BuildPowers()
        {
            var powers = new IOrstedPower[OwnPowerCount + OrstedArsenalRules.SpellIds.Length + 1];
            powers[0] = new DragonStrike();
            powers[1] = new FlyingSlash();
            powers[2] = new StoneBullet();
            powers[3] = new QuickStep();
            powers[4] = new DragonGodSword();
            for (int i = 0; i < OrstedArsenalRules.SpellIds.Length; i++)
                powers[OwnPowerCount + i] = new GodSpell(OrstedArsenalRules.SpellIds[i]);
            powers[powers.Length - 1] = new GodTechniques();
            return powers;
        }

        /// <summary>
        /// Caches components and adds a DragonGate if none exists. It widens the AI's sensing and
        /// stops it fleeing, records the base speeds for Freeze and RestoreSpeed, and seeds the
        /// order. It then registers the duel RPCs and configures the merchant identity.
        /// </summary>
        void Awake()
        {
            Character = GetComponent<Character>();
            Ai = GetComponent<MonsterAI>();
            _view = GetComponent<ZNetView>();
            _body = GetComponent<Rigidbody>();
            _gate = GetComponent<DragonGate>() ?? gameObject.AddComponent<DragonGate>();
            OrstedAuraApi.Attach(Character);

            if (Ai != null)
            {
                Ai.m_viewRange = 45f;
                Ai.m_hearRange = 45f;
                Ai.m_alertRange = 40f;
                Ai.m_attackPlayerObjects = false;
                Ai.m_randomMoveInterval = 25f;
                Ai.m_randomMoveRange = 4f;
                Ai.m_randomCircleInterval = 0f;
                Ai.m_fleeIfLowHealth = 0f;
                Ai.m_fleeIfNotAlerted = false;
            }

            if (Character != null)
            {
                Character.m_onDeath += OnDeath;
                _deathSubscribed = true;
                _walkSpeed = Character.m_speed;
                _runSpeed = Character.m_runSpeed;
            }

            ZDO zdo = Zdo();
            // Only the owner writes the default, and only when the key is absent, which is when
            // GetInt returns the -1 fallback. A stored order therefore survives a reload.
            if (zdo != null && _view.IsOwner() && zdo.GetInt(ZdoOrder, -1) < 0)
                zdo.Set(ZdoOrder, 2);
            ReadState();

            // Adding to OrstedDuel.Loaded here is undone in OnDestroy.
            OrstedDuel.Loaded.Add(this);
            if (_view != null && _view.IsValid())
            {
                // A duel end is applied only on the owner. A duel result is handed to OrstedDuel
                // on every peer that receives it.
                _view.Register<bool>("MT_OrstedDuelEnd", (sender, playerWon) =>
                {
                    if (_view.IsOwner()) OrstedDuel.Finish(this, playerWon);
                });
                _view.Register<long, bool>("MT_OrstedDuelResult", (sender, opponent, playerWon) =>
                    OrstedDuel.OnResult(this, opponent, playerWon));
            }

            // The shop opens only while he is allied. The callback ignores which player asks.
            PowersMerchantIdentity.Configure(gameObject, PowersMerchantKind.Collector, player => IsAllied);
        }

        /// <summary>
        /// Unarmed is the phase that keeps hands empty, so a spawn in that phase hides any held
        /// items at once.
        /// </summary>
        void Start()
        {
            if (GetComponent<NpcSheathedFighter>() == null)
                gameObject.AddComponent<NpcSheathedFighter>();
            if (Phase == OrstedPhase.Unarmed && Character is Humanoid humanoid)
                humanoid.HideHandItems(false, true);
        }

        /// <summary>
        /// Full teardown: it unsubscribes from death, cancels a recitation, restores speeds, drops
        /// queued strikes and releases the GodTechniques instance.
        /// </summary>
        void OnDestroy()
        {
            OrstedDuel.Loaded.Remove(this);
            if (_deathSubscribed && Character != null)
                Character.m_onDeath -= OnDeath;
            _deathSubscribed = false;
            CancelRecitation();
            RestoreSpeed();
            _pendingCount = 0;
            for (int i = 0; i < _powers.Length; i++)
                (_powers[i] as GodTechniques)?.Release();
        }

        /// <summary>
        /// Resets transient combat timers and clears the aura, but keeps the death subscription,
        /// which OnDestroy removes.
        /// </summary>
        void OnDisable()
        {
            OrstedAuraApi.Clear(Character);
            _pendingCount = 0;
            _counterAt = _rearmAt = -1f;
            _counterTarget = null;
            _recitingUntil = 0f;
            OrstedPowersApi.Spells?.Cancel(Character);
            RestoreSpeed();
        }

        /// <summary>
        /// Returns null when the view is missing or invalid. Every caller treats null as having no
        /// networked state and backs out.
        /// </summary>
        ZDO Zdo()
        {
            if (_view == null || !_view.IsValid()) return null;
            return _view.GetZDO();
        }

        /// <summary>
        /// Only the order changes here; the stored leader id stays. IsRecruited ignores that id
        /// while he is hostile, because it also requires IsAllied.
        /// </summary>
        internal void SetHostile()
        {
            ZDO zdo = Zdo();
            if (zdo == null) return;
            zdo.Set(ZdoOrder, 0);
            ReadState();
            NpcDecisions.Request(Character);
        }

        /// <summary>
        /// Neutral also clears the leader id, so IsRecruited turns false and a new recruit must
        /// pass Interact's checks again.
        /// </summary>
        internal void SetNeutral()
        {
            ZDO zdo = Zdo();
            if (zdo == null) return;
            zdo.Set(ZdoOrder, 2);
            zdo.Set(ZdoLeaderPlayer, 0L);
            ReadState();
            NpcDecisions.Request(Character);
        }

        /// <summary>
        /// The global key is removed at once, but the object is destroyed five seconds later from
        /// TickDuel.
        /// </summary>
        internal void LeaveForNow()
        {
            _leaveAt = Time.time + 5f;
            ZoneSystem.instance?.RemoveGlobalKey("mt_orsted_aparecido");
        }

        /// <summary>
        /// The despawn check comes first and returns, so a departing instance does no duel work.
        /// Only the owner destroys the view, while _leaveAt is reset on any peer.
        /// </summary>
        void TickDuel(float now)
        {
            if (_leaveAt > 0f && now >= _leaveAt)
            {
                _leaveAt = -1f;
                if (_view != null && _view.IsValid() && _view.IsOwner()) _view.Destroy();
                return;
            }

            if (OrstedDuel.Mode(this) == OrstedDuelMode.None) return;

            long opponentId = OrstedDuel.Opponent(this);
            Player opponent = null;
            List<Player> players = Player.GetAllPlayers();
            for (int i = 0; i < players.Count; i++)
            {
                if (players[i] != null && players[i].GetPlayerID() == opponentId)
                {
                    opponent = players[i];
                    break;
                }
            }

            // The duel ends with playerWon false when the opponent is not among loaded players, is
            // dead, or is more than 60 m away (3600 is 60 squared).
            if (opponent == null || opponent.IsDead()
                || (opponent.transform.position - transform.position).sqrMagnitude > 3600f)
            {
                OrstedDuel.Finish(this, false);
                return;
            }

            // While a duel runs, the AI's target is forced back to the opponent on every frame.
            OrstedAiFields.AssignTarget(Ai, opponent);
        }

        /// <summary>
        /// Recitation, aura and queued strikes are cleared on any death. The ranking and chronicle
        /// are touched only when he dies hostile and the last hit came from a player.
        /// </summary>
        void OnDeath()
        {
            CancelRecitation();
            OrstedAuraApi.Clear(Character);
            _pendingCount = 0;
            if (Order != OrstedOrder.Hostile || Character == null) return;

            HitData hit = LastHit(Character);
            if (hit != null && hit.GetAttacker() is Player killer)
            {
                // The same 2 is passed to PowerRanking.ClaimedByPlayer in Interact and
                // GetHoverText.
                PowerRanking.RegisterDefeat(2, killer);
                SevenPowersChronicle.RecordOnce(killer, "orsted.defeated", "chronicle_orsted_defeated");
            }
        }

        /// <summary>
        /// Runs at most once per second. ReadArsenal also advances mana and moves _manaTickAt, so
        /// elapsed time is never counted twice. For example, a read at t=10.3 followed by this tick
        /// at t=11 adds 0.7 s of regeneration.
        /// </summary>
        void TickMana(float now)
        {
            if (now < _manaPublishAt) return;
            _manaPublishAt = now + 1f;
            if (_manaTickAt > 0f) _mana.Tick(now - _manaTickAt);
            _manaTickAt = now;
            NpcVitals.Publish(Character, NpcVitalKind.Mana, _mana.Current, _mana.Max, OrstedArsenalRules.ManaRegen(_mana.Max));
        }

        /// <summary>
        /// The speed restore runs before the authority check, so a freeze still ends after death or
        /// after ownership moves away. A non-owner then drops its queue, so strikes resolve only on
        /// the owner.
        /// </summary>
        internal void TickFrame(float now)
        {
            if (Character == null) return;
            if (_restoreSpeedAt > 0f && now >= _restoreSpeedAt) RestoreSpeed();
            if (Character.IsDead() || !HasAuthority)
            {
                _pendingCount = 0;
                return;
            }

            TickDuel(now);
            TickMana(now);
            bool hasTarget = Ai != null && Ai.GetTargetCreature() != null;
            OrstedAuraApi.Publish(Character, OrstedCombatRules.ShowsDivineTouki(hasTarget, Character.GetHealthPercentage()));

            // The counter queued by Dodge fires 0.35 s after the dodge, using the target saved at
            // that moment.
            if (_counterAt > 0f && now >= _counterAt) FireCounter();

            if (_rearmAt > 0f && now >= _rearmAt)
            {
                _rearmAt = -1f;
                // Re-arming is skipped if a new recitation has already begun. The next
                // FinishRecitation sets a fresh _rearmAt.
                if (!Reciting) ArmForPhase();
            }

            // The loop walks backwards and swap-removes. The entry moved into slot i comes from a
            // higher index that was already checked, so nothing is skipped. A strike scheduled by
            // Resolve lands above i and waits for the next frame. The strike is copied out before
            // its slot is cleared.
            for (int i = _pendingCount - 1; i >= 0; i--)
            {
                if (now < _pending[i].At) continue;
                PendingStrike strike = _pending[i];
                _pendingCount--;
                _pending[i] = _pending[_pendingCount];
                _pending[_pendingCount] = default(PendingStrike);
                strike.Power?.Resolve(this, ref strike);
            }
        }

        /// <summary>
        /// Once 16 strikes are queued, further ones are dropped silently. The delay is measured
        /// from the current Time.time.
        /// </summary>
        public void Schedule(float delay, IOrstedPower power, int step, Vector3 a, Vector3 b, Character target)
        {
            if (_pendingCount >= MaxPending) return;
            _pending[_pendingCount++] = new PendingStrike
            {
                At = Time.time + delay,
                Power = power,
                Step = step,
                A = a,
                B = b,
                Target = target
            };
        }

        /// <summary>
        /// A missing order key defaults to 2 before clamping. A hostile order joins the Boss
        /// faction; any other order joins Players.
        /// </summary>
        internal void ReadState()
        {
            ZDO zdo = Zdo();
            if (zdo == null || Character == null) return;
            Order = OrstedCombatRules.ClampOrder(zdo.GetInt(ZdoOrder, 2));
            Character.m_faction = Order == OrstedOrder.Hostile ? Character.Faction.Boss : Character.Faction.Players;
        }

        /// <summary>
        /// A cached leader is returned while its id still matches. Otherwise the player list is
        /// scanned at most every 0.5 s, and calls between scans return null even if the leader is
        /// loaded.
        /// </summary>
        public Player ResolveLeader()
        {
            long id = LeaderPlayerId;
            if (id == 0L) return null;
            if (_leader != null && _leader.GetPlayerID() == id) return _leader;

            _leader = null;
            if (Time.time < _resolveLeaderAt) return null;
            _resolveLeaderAt = Time.time + ResolveLeaderEvery;

            List<Player> players = Player.GetAllPlayers();
            for (int i = 0; i < players.Count; i++)
            {
                if (players[i] != null && players[i].GetPlayerID() == id)
                    return _leader = players[i];
            }
            return null;
        }

        void Tell(string what, string why)
        {
            if (!DebugDecisions) return;
            string line = "[P" + OrstedCombatRules.PhaseNumber(Phase) + "] " + what
                + (string.IsNullOrEmpty(why) ? "" : " — " + why);
            Chat.instance?.SetNpcText(gameObject, Vector3.up * 2.6f, 40f, 2.5f, "", line, false);
            Console.instance?.Print("Orsted: " + line);
        }

        /// <summary>
        /// Allied support runs before the busy checks, so healing continues during a recitation.
        /// Allied mode drops targets that are players, on the Players faction or tamed. A blocked
        /// line of sight turns the tick into a reposition instead of an attack.
        /// </summary>
        internal void TickCombat()
        {
            if (Character == null || Character.IsDead() || Ai == null) return;
            UpdatePhase();

            if (IsAllied) TickSupport();

            if (Reciting || Character.IsStaggering() || Character.InAttack() || Character.IsSwimming()) return;

            Character target = Ai.GetTargetCreature();
            if (target == null || target.IsDead()) return;
            if (IsAllied && (target is Player || target.m_faction == Character.Faction.Players || target.IsTamed()))
            {
                OrstedAiFields.ClearTarget(Ai);
                return;
            }

            Read(target);

            if (!_situation.Visible) { Reposition(target); return; }

            // _attackSeen latches on the first frame of a target's swing, so each swing gets one
            // dodge roll. The latch clears once the target stops attacking.
            if (_situation.TargetAttacking && !_attackSeen)
            {
                _attackSeen = true;
                if (_situation.Distance < 4f && Time.time >= _nextDodge
                    && UnityEngine.Random.value < OrstedCombatRules.DodgeChance(_situation.Phase))
                {
                    Dodge();
                    return;
                }
            }

            if (!_situation.TargetAttacking) _attackSeen = false;

            // The gate against ranged attackers is opened independently of the power choice, and
            // the same tick can still go on to use a power.
            if (_situation.TargetRanged && _situation.Phase >= 2
                && _situation.Distance > 6f && Time.time >= _nextGate)
            {
                OpenGate(3f, "ranged attacker");
            }

            if (Time.time < _nextPower) return;

            // Starting from 0 means only powers with a positive score can win. For example, a
            // repeated power scoring 10 becomes 4, and jitter spreads it to 3.4–4.6, so a fresh
            // power scoring 5 (4.25–5.75) usually wins.
            int best = -1;
            float bestScore = 0f;
            for (int i = 0; i < _powers.Length; i++)
            {
                if (Time.time < _readyAt[i]) continue;
                float s = _powers[i].Score(_situation);
                if (s <= 0f) continue;
                if (i == _lastPower) s *= 0.4f;          // avoid repeating the same blow
                s *= UnityEngine.Random.Range(0.85f, 1.15f);
                if (s > bestScore) { bestScore = s; best = i; }
            }

            if (best >= 0) Use(best);
        }

        /// <summary>
        /// Fills the shared CombatSituation that every power's Score and Execute read. Distance is
        /// a full 3D distance, and the target counts as ranged only by the skill of its current
        /// weapon.
        /// </summary>
        void Read(Character target)
        {
            _situation.Self = Character;
            _situation.Target = target;
            _situation.Distance = Vector3.Distance(transform.position, target.transform.position);
            _situation.TargetAttacking = target.InAttack();
            _situation.TargetBlocking = target.IsBlocking();
            _situation.Visible = PowerStrikes.ClearLine(Character.GetEyePoint(), target);
            _situation.Phase = OrstedCombatRules.PhaseNumber(Phase);
            ReadArsenal(target);

            ItemDrop.ItemData weapon = target is Humanoid humanoid ? humanoid.GetCurrentWeapon() : null;
            Skills.SkillType skill = weapon != null ? weapon.m_shared.m_skillType : Skills.SkillType.None;
            _situation.TargetRanged = skill == Skills.SkillType.Bows
                || skill == Skills.SkillType.Crossbows
                || skill == Skills.SkillType.ElementalMagic
                || skill == Skills.SkillType.BloodMagic;
        }

        // Data for Orsted's arsenal: his spellcraft and the positions around him.
        void ReadArsenal(Character target)
        {
            float now = Time.time;
            // This shares _manaTickAt with TickMana, so the mana the powers see is current to this
            // frame.
            if (_manaTickAt > 0f) _mana.Tick(now - _manaTickAt);
            _manaTickAt = now;
            _situation.Mana = _mana;
            _situation.SelfHealth = Character.GetHealthPercentage();
            _situation.TargetIsBoss = target.IsBoss();

            // The counters are reset on every read because the situation object is reused.
            _situation.EnemiesNearTarget = 0;
            _situation.WoundedAllies = 0;
            _situation.AllyAfflicted = false;
            Player leader = IsAllied ? ResolveLeader() : null;
            // A leader counts as threatened only while he is allied, the leader is alive within 22
            // m, and the leader is either below half health or is the target's own AI target.
            _situation.ThreatenedLeader = leader != null && !leader.IsDead()
                && Vector3.Distance(transform.position, leader.transform.position) <= 22f
                && (leader.GetHealthPercentage() < 0.5f || leader == target.GetBaseAI()?.GetTargetCreature())
                ? leader : null;
            _situation.LeaderThreatened = _situation.ThreatenedLeader != null;

            List<Character> all = Character.GetAllCharacters();
            Vector3 mark = target.transform.position;
            Vector3 self = transform.position;
            for (int i = 0; i < all.Count; i++)
            {
                Character c = all[i];
                if (c == null || c.IsDead()) continue;
                // Enemies count when within 6 m of the target (36 is 6 squared). Allies count only
                // while he is allied and only within 20 m of him (400 is 20 squared). He counts
                // among his own allies.
                if (BaseAI.IsEnemy(Character, c))
                {
                    if ((c.transform.position - mark).sqrMagnitude <= 36f) _situation.EnemiesNearTarget++;
                }
                else if (IsAllied && (c == Character || c is Player || c.IsTamed())
                         && (c.transform.position - self).sqrMagnitude <= 400f)
                {
                    if (c.GetHealthPercentage() < 0.5f) _situation.WoundedAllies++;
                    var se = c.GetSEMan();
                    if (se != null && (se.HaveStatusEffect(BurningHash) || se.HaveStatusEffect(PoisonHash)))
                    {
                        _situation.AllyAfflicted = true;
                    }
                }
            }
        }

        /// <summary>
        /// The phase follows health only. Any armed phase draws a sword, and the 4 s gate opens
        /// only on the step from Unarmed straight to DragonGate.
        /// </summary>
        void UpdatePhase()
        {
            OrstedPhase next = OrstedCombatRules.PhaseFor(Character.GetHealthPercentage());
            if (next == Phase) return;

            OrstedPhase previous = Phase;
            Phase = next;
            if (next != OrstedPhase.Unarmed) ArmForPhase();
            if (next == OrstedPhase.DragonGate && previous == OrstedPhase.Unarmed) OpenGate(4f, "phase 2");
            Tell("Phase " + OrstedCombatRules.PhaseNumber(next), "health");
        }

        /// <summary>
        /// Aggression divides every timing. For example, Cooldown 8, Recitation 2 and pace 1.25
        /// give a ready time 6.4 s away, a 1.6 s recitation, and the next power 1.6 + 1.12 = 2.72 s
        /// away.
        /// </summary>
        void Use(int index)
        {
            IOrstedPower power = _powers[index];
            float pace = _situation.Aggression;
            _lastPower = index;
            _readyAt[index] = Time.time + power.Cooldown / pace;
            float recitation = power.Recitation / pace;
            _nextPower = Time.time + recitation + 1.4f / pace;
            PrepareWeapon(power);

            // Instant powers act now and queue nothing. Recited ones freeze him in place and queue
            // a RecitedCast whose Step is this power's index.
            if (recitation <= 0f)
            {
                power.Execute(this, _situation);
                Tell(power.Name, null);
                return;
            }

            Face(_situation.Target.transform.position - transform.position);
            Freeze(recitation);
            _recitingUntil = Time.time + recitation;

            // StoneBullet recites under a fixed spell id, shared spells under their own id, and a
            // GodSpell under its Id. Any other power leaves null, which forces the fallback
            // animation.
            if (power is StoneBullet)
                _recitingSpell = "bala_piedra";
            else if (power is SharedSpellPower shared)
                _recitingSpell = shared.SpellId;
            else
                _recitingSpell = (power as GodSpell)?.Id;

            Humanoid humanoid = Character as Humanoid;
            // When the spell system cannot start the recitation, the loop animation is borrowed
            // from the StaffFireball item's attack, and the recitation visual is drawn at chest
            // height in front of him.
            if (humanoid == null || _recitingSpell == null || !NpcSpellExecution.Begin(humanoid, _recitingSpell, recitation))
            {
                string animation = ObjectDB.instance?.GetItemPrefab("StaffFireball")?.GetComponent<ItemDrop>()
                    ?.m_itemData?.m_shared?.m_attack?.m_attackAnimation;
                if (humanoid != null && !string.IsNullOrEmpty(animation))
                {
                    _reciteAnimation = HumanoidActionAnimation.For(humanoid);
                    if (_reciteAnimation.BeginLoop(animation))
                        _reciteGeneration = _reciteAnimation.Generation;
                }
                PowerVfx.Recite(transform.position,
                    transform.position + transform.forward * 0.6f + Vector3.up * 1.6f, recitation);
            }

            Schedule(recitation, RecitedCast.Instance, index, Vector3.zero, Vector3.zero, _situation.Target);
            Tell("Reciting " + power.Name, null);
        }

        /// <summary>
        /// Called when the queued RecitedCast comes due. A target that died, stopped being an enemy
        /// or lost line of sight cancels the power, and it is not refunded: its cooldown was
        /// already set in Use.
        /// </summary>
        void FinishRecitation(int index, Character target)
        {
            if (target == null || target.IsDead() || Character.IsStaggering() || Character.IsSwimming()
                || !BaseAI.IsEnemy(Character, target))
            {
                CancelRecitation();
                return;
            }

            // The situation is re-read because up to a full recitation has passed since Use filled
            // it.
            Read(target);
            if (!_situation.Visible)
            {
                CancelRecitation();
                Tell(_powers[index].Name, "cancelled: blocked");
                return;
            }

            Face(target.transform.position - transform.position);
            _reciteAnimation?.Stop(_reciteGeneration);
            _reciteGeneration = 0;
            _powers[index].Execute(this, _situation);
            _recitingSpell = null;
            // A sword is drawn again 0.8 s after the cast through _rearmAt, unless another
            // recitation is running by then.
            _rearmAt = Time.time + 0.8f;
        }

        /// <summary>
        /// Speeds are not restored here; a freeze still ends at _restoreSpeedAt in TickFrame.
        /// </summary>
        internal void CancelRecitation()
        {
            if (_recitingSpell != null && Character is Humanoid humanoid)
                NpcSpellExecution.Cancel(humanoid);
            _recitingSpell = null;
            _reciteAnimation?.Stop(_reciteGeneration);
            _reciteGeneration = 0;
            _recitingUntil = 0f;
        }

        /// <summary>
        /// QuickStep leaves the hands as they are. In the Unarmed phase every power empties them
        /// except FlyingSlash and GodTechniques, which draw a sword.
        /// </summary>
        void PrepareWeapon(IOrstedPower power)
        {
            if (!(Character is Humanoid humanoid) || power is QuickStep) return;
            if (Phase == OrstedPhase.Unarmed && !(power is FlyingSlash) && !(power is GodTechniques))
            {
                humanoid.HideHandItems(false, true);
                return;
            }
            EquipSword(humanoid);
        }

        void ArmForPhase()
        {
            if (!(Character is Humanoid humanoid)) return;
            if (Phase == OrstedPhase.Unarmed)
            {
                humanoid.HideHandItems(false, true);
                return;
            }
            EquipSword(humanoid);
        }

        /// <summary>
        /// Any sword already in hand is kept. Otherwise the order of Swords decides, not the
        /// inventory order: with SwordBlackmetal and SwordSilver carried, SwordSilver is equipped.
        /// </summary>
        static void EquipSword(Humanoid h)
        {
            ItemDrop.ItemData current = h.GetCurrentWeapon();
            if (current != null && current.m_shared.m_skillType == Skills.SkillType.Swords) return;

            Inventory inventory = h.GetInventory();
            if (inventory == null) return;

            List<ItemDrop.ItemData> items = inventory.GetAllItems();
            for (int s = 0; s < Swords.Length; s++)
            {
                for (int i = 0; i < items.Count; i++)
                {
                    ItemDrop.ItemData item = items[i];
                    if (item != null && item.m_dropPrefab != null && item.m_dropPrefab.name == Swords[s])
                    {
                        h.EquipItem(item, true);
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Base speeds are captured only while unknown, so a second freeze cannot record 0 as the
        /// base. A later freeze replaces the restore time.
        /// </summary>
        void Freeze(float seconds)
        {
            if (_walkSpeed < 0f)
            {
                _walkSpeed = Character.m_speed;
                _runSpeed = Character.m_runSpeed;
            }
            Character.m_speed = 0f;
            Character.m_runSpeed = 0f;
            _restoreSpeedAt = Time.time + seconds;
        }

        void RestoreSpeed()
        {
            _restoreSpeedAt = -1f;
            if (Character == null || _walkSpeed < 0f) return;
            Character.m_speed = _walkSpeed;
            Character.m_runSpeed = _runSpeed;
        }

        /// <summary>
        /// Steps 4 m to a random side and 1.5 m back from the target, then schedules a counter 0.35
        /// s later against the same target.
        /// </summary>
        void Dodge()
        {
            Vector3 toTarget = _situation.Target.transform.position - transform.position;
            toTarget.y = 0f;
            toTarget.Normalize();
            Vector3 side = Vector3.Cross(Vector3.up, toTarget) * (UnityEngine.Random.value < 0.5f ? -1f : 1f);
            StepTo(transform.position + side * 4f - toTarget * 1.5f);
            _nextDodge = Time.time + 3.5f;
            _counterTarget = _situation.Target;
            _counterAt = Time.time + 0.35f;
            Tell("Dodge", "melee attack");
        }

        /// <summary>
        /// The schedule and target are cleared before the checks, so each dodge yields at most one
        /// counter.
        /// </summary>
        void FireCounter()
        {
            _counterAt = -1f;
            Character target = _counterTarget;
            _counterTarget = null;
            if (target == null || target.IsDead()) return;
            Read(target);
            _counter.Execute(this, _situation);
            Tell(_counter.Name, "after dodging");
        }

        /// <summary>
        /// Every gate opening, from any reason, restarts a shared 14 s cooldown.
        /// </summary>
        void OpenGate(float seconds, string reason)
        {
            _gate.Activate(seconds);
            _nextGate = Time.time + 14f;
            PowerVfx.Gate(transform.position + transform.forward * 1.2f + Vector3.up * 1.2f, transform.rotation, seconds);
            Tell("Dragon Gate", reason);
        }

        /// <summary>
        /// Runs at most every 2.5 s. The radius keeps the current distance within 6–14 m, so a
        /// target 3 m away gives 6 m. The first candidate that lies within 4 m of his height, is
        /// free of lava and has a clear line from 1.6 m up wins.
        /// </summary>
        void Reposition(Character target)
        {
            if (Time.time < _nextDetour || target == null) return;
            _nextDetour = Time.time + 2.5f;

            Vector3 mark = target.transform.position;
            Vector3 away = transform.position - mark;
            away.y = 0f;
            float radius = Mathf.Clamp(away.magnitude, 6f, 14f);
            // When he stands on the target, the spot behind the target is used. The radius was
            // clamped before this, so it is 6 m.
            if (away.sqrMagnitude < 0.01f) away = -target.transform.forward;

            for (int i = 0; i < DetourAngles.Length; i++)
            {
                Vector3 spot = PowerStrikes.Ground(mark + Quaternion.Euler(0f, DetourAngles[i], 0f) * away.normalized * radius);
                if (Mathf.Abs(spot.y - transform.position.y) > 4f) continue;
                if (!PowerStrikes.NoLava(spot)) continue;
                if (!PowerStrikes.ClearLine(spot + Vector3.up * 1.6f, target)) continue;

                StepTo(spot);
                Face(mark - transform.position);
                Tell("Quick Step", "blocked: moves where he sees the target");
                return;
            }
        }

        public void Face(Vector3 dir)
        {
            if (dir.sqrMagnitude > 0.001f)
                Character?.SetLookDir(new Vector3(dir.x, 0f, dir.z).normalized, 0f);
        }

        /// <summary>
        /// Moves him instantly rather than walking. Moves under 0.5 m are ignored (0.25 is 0.5
        /// squared). A wall hit from 1 m up stops him 0.8 m short, and the ground-snapped end is
        /// rejected below water level minus 0.3 or on lava.
        /// </summary>
        public void StepTo(Vector3 destination)
        {
            Vector3 from = transform.position;
            if (Character.IsSwimming()) return;

            Vector3 flat = destination - from;
            flat.y = 0f;
            if (flat.sqrMagnitude < 0.25f) return;

            if (_wallMask < 0)
                _wallMask = LayerMask.GetMask("Default", "static_solid", "piece", "terrain");

            if (Physics.Raycast(from + Vector3.up, flat.normalized, out RaycastHit hit, flat.magnitude, _wallMask))
                destination = from + flat.normalized * Mathf.Max(0f, hit.distance - 0.8f);

            destination = PowerStrikes.Ground(destination);
            if (ZoneSystem.instance != null && destination.y < ZoneSystem.instance.m_waterLevel - 0.3f) return;
            if (!PowerStrikes.NoLava(destination)) return;

            // The path is sampled for lava about once per metre. A distance of 4.2 gives 5 steps,
            // checked at 1/5 through 4/5.
            int steps = Mathf.CeilToInt(Vector3.Distance(from, destination));
            for (int i = 1; i < steps; i++)
            {
                if (!PowerStrikes.NoLava(Vector3.Lerp(from, destination, (float)i / steps))) return;
            }

            // Both the rigidbody and the transform are set, so physics does not pull him back to
            // the old spot.
            if (_body != null) _body.position = destination;
            transform.position = destination;
            Face(destination - from);

            // The trail is drawn only when the techniques API is absent or its Area call returns
            // false.
            if (OrstedPowersApi.Techniques == null
                || !OrstedPowersApi.Techniques.Area(Character, from + Vector3.up, 1f, OrstedAreaShape.Step))
            {
                PowerVfx.Trail(from, destination);
            }
        }

        /// <summary>
        /// Heals the leader at most every 12 s when within 22 m and below half health, burning or
        /// poisoned, and removes those effects. It heals himself at most every 15 s by whatever
        /// amount SelfHealAmount allows.
        /// </summary>
        internal void TickSupport()
        {
            if (!IsAllied || Character == null || Character.IsDead()) return;

            Player leader = ResolveLeader();
            if (leader != null && !leader.IsDead() && Time.time >= _nextLeaderHeal)
            {
                SEMan se = leader.GetSEMan();
                bool burning = se != null && se.HaveStatusEffect(BurningHash);
                bool poisoned = se != null && se.HaveStatusEffect(PoisonHash);
                if ((leader.GetHealthPercentage() < 0.5f || burning || poisoned)
                    && Vector3.Distance(transform.position, leader.transform.position) <= 22f)
                {
                    Face(leader.transform.position - transform.position);
                    Heal(leader, 75f * HealingStrength());
                    // se is non-null here, because burning or poisoned is only true when se
                    // exists.
                    if (burning) se.RemoveStatusEffect(BurningHash, true);
                    if (poisoned) se.RemoveStatusEffect(PoisonHash, true);
                    _nextLeaderHeal = Time.time + 12f;
                    Tell("Healing", "leader hurt");
                }
            }

            if (Time.time < _nextSelfHeal) return;

            bool inCombat = Ai != null && Ai.GetTargetCreature() != null;
            float amount = OrstedCombatRules.SelfHealAmount(Character.GetHealth(), Character.GetMaxHealth(),
                inCombat, 120f * HealingStrength());
            if (amount <= 0f) return;

            // Once past Unarmed, a self heal also opens a 3.5 s gate if the gate cooldown allows.
            if (Phase > OrstedPhase.Unarmed && Time.time >= _nextGate) OpenGate(3.5f, "covers his healing");
            Heal(Character, amount);
            _nextSelfHeal = Time.time + 15f;
            Tell("Divine Healing", "self recovery");
        }

        /// <summary>
        /// The spell path gets the amount divided by 20, so 75 × 2 = 150 becomes 7.5. When the
        /// spell API is absent or refuses, the full amount is healed directly with a wave effect.
        /// </summary>
        void Heal(Character target, float amount)
        {
            if (target == null || target.IsDead()) return;

            if (OrstedPowersApi.Spells == null || !OrstedPowersApi.Spells.Cast("curar", Character, target, amount / 20f))
            {
                target.Heal(amount, true);
                PowerVfx.Wave(PowerStrikes.Ground(target.transform.position) + Vector3.up, 3.2f, false);
            }
            OrstedPowerPresentation.Healed(Character);
        }

        /// <summary>
        /// Reads the stored strength, defaulting to 1. NaN and infinity fall back to 1, and other
        /// values clamp to 1–8, so 0.5 gives 1 and 12 gives 8.
        /// </summary>
        float HealingStrength()
        {
            ZDO zdo = Zdo();
            float strength = zdo != null ? zdo.GetFloat(StrengthKey, 1f) : 1f;
            if (float.IsNaN(strength) || float.IsInfinity(strength)) return 1f;
            return Mathf.Clamp(strength, 1f, 8f);
        }

        /// <summary>
        /// Runs every 0.75 s while allied and not attacking or reciting. It scores hostile
        /// non-player, untamed creatures within 25 m and tracks the nearest one hunting the leader.
        /// </summary>
        internal void TickTacticalEye()
        {
            if (!IsAllied || Ai == null || Time.time < _nextTactic || Character.InAttack() || Reciting) return;
            _nextTactic = Time.time + 0.75f;

            Player leader = ResolveLeader();
            Vector3 self = transform.position;
            Character best = null;
            Character leaderHunter = null;
            float bestScore = 0f;
            float hunterDistance = float.MaxValue;

            List<Character> all = Character.GetAllCharacters();
            for (int i = 0; i < all.Count; i++)
            {
                Character c = all[i];
                if (c == null || c == Character || c.IsDead() || c is Player || c.IsTamed()
                    || !BaseAI.IsEnemy(Character, c))
                    continue;

                float distance = Vector3.Distance(self, c.transform.position);
                if (distance > 25f) continue;

                BaseAI ai = c.GetBaseAI();
                bool huntsLeader = leader != null && ai != null && ai.GetTargetCreature() == leader;
                if (huntsLeader && distance < hunterDistance)
                {
                    leaderHunter = c;
                    hunterDistance = distance;
                }

                bool huntsMe = ai != null && ai.GetTargetCreature() == Character;
                float score = OrstedCombatRules.TacticalScore(distance, huntsLeader, huntsMe,
                    c.IsBoss(), c.GetLevel(), c.GetHealthPercentage());
                if (score > bestScore)
                {
                    bestScore = score;
                    best = c;
                }
            }

            Character current = Ai.GetTargetCreature();
            bool currentValid = current != null && !current.IsDead() && BaseAI.IsEnemy(Character, current)
                && Vector3.Distance(self, current.transform.position) <= 25f;
            bool leaderInDanger = leader != null && leaderHunter != null && leader.GetHealthPercentage() < 0.45f;
            // A valid current target is kept while locked, unless the leader has a hunter and is
            // below 45% health.
            if (currentValid && Time.time < _lockedUntil && !leaderInDanger) return;

            // A switch needs line of sight and locks the new target for 2.5 s. When the best is
            // already the target, the lock is refreshed for 2 s.
            if (best != null && best != current && PowerStrikes.ClearLine(Character.GetEyePoint(), best))
            {
                OrstedAiFields.AssignTarget(Ai, best);
                _lockedUntil = Time.time + 2.5f;
                Tell("Tactical eye", leaderHunter == best ? "hunts his leader" : "best target");
            }
            else if (best != null && best == current)
            {
                _lockedUntil = Time.time + 2f;
            }

            // Below 35% health the leader gets a bodyguard step. He moves to the point 40% of the
            // way from the leader to the nearest hunter, but only if that point is over 3 m away,
            // and at most every 5 s.
            if (leader != null && leaderHunter != null && leader.GetHealthPercentage() < 0.35f
                && Time.time >= _nextShield && !Character.IsSwimming())
            {
                Vector3 cover = Vector3.Lerp(leader.transform.position, leaderHunter.transform.position, 0.4f);
                if (Vector3.Distance(self, cover) > 3f)
                {
                    _nextShield = Time.time + 5f;
                    StepTo(cover);
                    Face(leaderHunter.transform.position - transform.position);
                    Tell("Dragon Shield", "leader badly hurt");
                }
            }
        }

        /// <summary>
        /// Holding does nothing, and alt opens the shop. A plain use checks, in order, another
        /// player's ally, whether he is eligible to be recruited, any running duel, and whether a
        /// next order exists. It then runs the companion recruitment hooks before any ZDO write.
        /// </summary>
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold || !(user is Player player)) return false;

            if (alt) return PowersCommerceApi.TryOpen(player, GetComponent<PowersMerchantIdentity>());

            ZDO zdo = Zdo();
            if (zdo == null) return false;

            SevenPowersChronicle.RecordOnce(player, "orsted.met", "chronicle_orsted_met");

            long leaderId = LeaderPlayerId;
            if (IsAllied && leaderId != 0L && leaderId != player.GetPlayerID())
            {
                Player leader = ResolveLeader();
                player.Message(MessageHud.MessageType.Center,
                    Tr.Get("not_your_ally", new object[] { leader != null ? leader.GetPlayerName() : "?" }), 0, null, false);
                return false;
            }

            // Recruiting a free Orsted needs either a claimed ranking slot or a friendly duel that
            // this player has won.
            if (!IsRecruited && !PowerRanking.ClaimedByPlayer(2) && !OrstedDuel.WonFriendly(player))
            {
                player.Message(MessageHud.MessageType.Center, Tr.Get("duel_needed"), 0, null, false);
                return false;
            }

            if (OrstedDuel.Mode(this) != OrstedDuelMode.None) return false;

            if (!OrstedCombatRules.TryNextOrder(Order, true, out OrstedOrder next))
            {
                player.Message(MessageHud.MessageType.Center, Tr.Get("cannot_recruit"), 0, null, false);
                return false;
            }

            if (CompanionRecruitment.Available)
            {
                if (next == OrstedOrder.Follow
                    && !CompanionRecruitment.TryRecruit(Character, player, 4, 30f, out string reason))
                {
                    if (!string.IsNullOrEmpty(reason))
                        player.Message(MessageHud.MessageType.Center, reason, 0, null, false);
                    return false;
                }
                if (next == OrstedOrder.Guard) CompanionRecruitment.Guard(Character, player);
            }

            // Ownership is claimed before the writes, so the order, the leader's ZDOID and the
            // player id are written by the owner.
            if (!_view.IsOwner()) _view.ClaimOwnership();
            zdo.Set(ZdoOrder, (int)next);
            zdo.Set(ZdoLeader, player.GetZDOID());
            zdo.Set(ZdoLeaderPlayer, player.GetPlayerID());
            _leader = player;
            ReadState();
            NpcDecisions.Request(Character);
            player.Message(MessageHud.MessageType.Center,
                Tr.Get(next == OrstedOrder.Follow ? "cmd_follow" : "cmd_guard"), 0, null, false);
            return true;
        }

        /// <summary>
        /// Items are passed on only while he is allied, and only for players.
        /// </summary>
        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            if (IsAllied && user is Player player)
                return CompanionRecruitment.ReceiveItem(Character, player, item);
            return false;
        }

        /// <summary>
        /// When he is not allied, the recruit prompt appears only once the ranking slot is claimed.
        /// When allied, the text shows the current order.
        /// </summary>
        public string GetHoverText()
        {
            string name = Tr.Get("orsted_name");
            string key = "\n[<color=yellow><b>" + Tr.UseKey() + "</b></color>] ";
            if (!IsAllied)
            {
                if (!PowerRanking.ClaimedByPlayer(2)) return name;
                return name + key + Tr.Get("hover_recruit");
            }

            string order = Tr.Get(Order == OrstedOrder.Follow ? "cmd_follow" : "cmd_guard");
            return Tr.Get("orsted_allied", new object[] { name }) + " — " + order + key + Tr.Get("hover_order");
        }

        public string GetHoverName() => Tr.Get("orsted_name");

        public float GetHoverOffset() => 1.5f;

        /// <summary>
        /// A queue marker rather than a real power. Its Score is 0 and it is not in _powers.
        /// Resolve reads Step as an index into _powers.
        /// </summary>
        sealed class RecitedCast : IOrstedPower
        {
            internal static readonly RecitedCast Instance = new RecitedCast();

            public string Name => "Recited cast";
            public float Cooldown => 0f;
            public float Recitation => 0f;

            public float Score(CombatSituation s) => 0f;

            public void Execute(OrstedBrain brain, CombatSituation s)
            {
            }

            public void Resolve(OrstedBrain brain, ref PendingStrike strike)
            {
                brain.FinishRecitation(strike.Step, strike.Target);
            }
        }
    }
}
