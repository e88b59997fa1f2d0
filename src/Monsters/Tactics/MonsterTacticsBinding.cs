/*
 * Adds tactical melee, aerial and survival behaviour to creatures run by MonsterAI, and steers
 * them through an NPC intent service. Start sorts the creature into a role and removes the
 * component when no role or intelligence tier applies. Otherwise it builds the optional power
 * motors and calls Bind, which registers a combat provider and a retreat provider. While combat is
 * active, its state calls UpdateCombat each tick. That method runs a fixed order of steps: powers,
 * combo chaining, stamina, aerial phases, guard, boost, pounce and jumps, melee defence, instinct,
 * then squad orders. It returns true where it took no action of its own and false where it drove
 * the creature. Boost timers and the guard cue live on the ZDO and only the owning peer writes
 * them. Release undoes the event subscriptions, leases, squad membership and abilities, and runs
 * on disable, destroy and death.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using PRIRONOR.Foundation.Public.Npc;
using PRIRONOR.Monsters.Kernel;
using PRIRONOR.Monsters.MiniBosses;
using PRIRONOR.Monsters.Presentation;
using UnityEngine;
namespace PRIRONOR.Monsters.Tactics;
/// <summary>
/// Unity runs this component's messages after those of components with a lower execution order
/// value.
/// </summary>
[DefaultExecutionOrder(10001)]
public sealed class MonsterTacticsBinding : MonoBehaviour
{
    /// <summary>
    /// Matched against the prefab name in Start. A match sets IsPredator, as does being an agile
    /// beast or a Skulker nature.
    /// </summary>
    private static readonly string[] PredatorPrefixes = { "Wolf", "Fenring", "Ulv", "Lynx", "Asksvin", "Seeker", "Deathsquito", "Warg", "Feral", "Panther", "Cougar", "Tick" };
    /// <summary>
    /// Accessor for Humanoid's private block timer. ReadyGuard zeroes it at the moment a readied
    /// guard turns into a held guard.
    /// </summary>
    private static readonly AccessTools.FieldRef<Humanoid, float> BlockTimer = AccessTools.FieldRefAccess<Humanoid, float>("m_blockTimer");
    /// <summary>
    /// Delegate to BaseAI's non-public HavePath. MoveFormation uses it to reject formation slots
    /// that have no path.
    /// </summary>
    private static readonly Func<BaseAI, Vector3, bool> HavePath = AccessTools.MethodDelegate<Func<BaseAI, Vector3, bool>>(AccessTools.Method(typeof(BaseAI), "HavePath", new[] { typeof(Vector3) }));
    /// <summary>
    /// Layer mask shared by every physics query in the navigation jump, the trajectory sweep and
    /// the ground probes.
    /// </summary>
    private static readonly int NavigationSolid = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
    /// <summary>
    /// One static buffer shared by every instance. ShareHowl, KinCentre and JoinPack each refill it
    /// through NpcNeighborhood.Gather right before reading it, so no method keeps its contents
    /// across calls.
    /// </summary>
    private static readonly List<Character> Nearby = new List<Character>(64);
    /// <summary>
    /// Owns the guard, incoming-attack, pursuit and survival sub-motors that the combat, guard and
    /// instinct steps drive.
    /// </summary>
    private readonly NpcMeleeMotor _motor = new NpcMeleeMotor();
    /// <summary>
    /// Starts at -100 so the first hit or strike is never counted as recent. OnDamaged, for
    /// example, compares now - _lastStrikeAt against 1.5 s.
    /// </summary>
    private float _lastHitAt = -100f;
    private float _lastStrikeAt = -100f;
    internal int SquadIndex = -1;
    /// <summary>
    /// A non-null combat lease means the providers are registered. Bind checks it to avoid
    /// registering twice, and disposing it in Release unregisters the provider.
    /// </summary>
    private IDisposable _combatLease;
    private IDisposable _retreatLease;
    private CombatProvider _combat;
    private RetreatProvider _retreat;
    /// <summary>
    /// Together with _damageSubscribed, this keeps Bind and Release from adding or removing the
    /// event handlers more than once.
    /// </summary>
    private bool _deathSubscribed;
    internal MonsterAI Ai;
    internal Character Character;
    internal Humanoid Humanoid;
    internal CreatureRole Role;
    internal bool AgileBeast;
    internal bool IsPredator;
    /// <summary>
    /// Set in Classify for tamed creatures that NpcAlliedTactics accepts. Only such tamed creatures
    /// keep a role and can run combat.
    /// </summary>
    internal bool Ally;
    private bool _armedHumanoid;
    private MiniBossPowerMotor _power;
    private BeastChargeMotor _charge;
    private ShamanPowerMotor _shaman;
    private MonsterElementalMotor _elemental;
    private MonsterStepMotor _step;
    internal MonsterSquad Squad;
    internal SquadOrder Order;
    internal Vector3 Slot;
    internal float RetreatUntil;
    internal Vector3 RetreatPoint;
    internal bool Retreated;
    internal float CommittedUntil;
    internal float RelayUntil;
    internal float FlankSince;
    /// <summary>
    /// Holds the previous tick's InAttack. A true followed by a false marks a finished strike, and
    /// TickStamina uses the false-to-true edge to charge an attack.
    /// </summary>
    private bool _wasInAttack;
    private int _comboHits;
    private readonly MonsterStamina _stamina = new MonsterStamina();
    /// <summary>
    /// How often TickStamina rereads nearby player level and rebuilds the stamina pool and temper.
    /// The same value is passed with each vitals publish.
    /// </summary>
    private const float PowerRefreshSeconds = 10f;
    private MonsterTemper _temper;
    private float _nextPowerRead;
    private bool _defending;
    private float _playerPower;
    private float _nextLeap;
    private float _nextBackJump;
    private float _nextJumpCheck;
    internal SpeciesAbility Ability => _ability;
    private SpeciesAbility _ability;
    private float _nextBoost;
    /// <summary>
    /// Non-null only while this binding holds a status effect instance it added. BoostActive reads
    /// it.
    /// </summary>
    private StatusEffect _boost;
    private ZNetView _view;
    internal bool BoostActive => _boost != null;
    /// <summary>
    /// A busy motor takes the tick exclusively, checked in the order charge, shaman, power,
    /// elemental, step. When none is busy, each motor gets a chance in the order elemental, step,
    /// charge, shaman, power, and the first one that returns true ends the chain. A pending wind-up
    /// (_guardAt) or a held motor guard blocks all powers. When this returns true, UpdateCombat
    /// lowers the guard and resets the melee motor.
    /// </summary>
    private bool TickPower(Character target, float dt)
    {
        if (_guardAt > 0f || _motor.Guard.Holding(Time.time))
            return false;
        if (_charge != null && _charge.Busy)
            return _charge.Tick(target, dt);
        if (_shaman != null && _shaman.Busy)
            return _shaman.Tick(target);
        if (_power != null && _power.Busy)
            return _power.Tick(target);
        if (_elemental != null && _elemental.Busy)
            return _elemental.Tick(target);
        if (_step != null && _step.Busy)
            return _step.Tick(target);
        return (_elemental?.Tick(target) ?? false) || (_step?.Tick(target) ?? false) || (_charge?.Tick(target, dt) ?? false) || (_shaman?.Tick(target) ?? false) || (_power?.Tick(target) ?? false);
    }
    /// <summary>
    /// Both keys store server time in DateTime ticks on the ZDO, so whichever peer owns the ZDO
    /// reads the same cooldown and active window.
    /// </summary>
    private const string BoostReadyKey = "MT.Monsters.SpeciesBoostReady";
    private const string BoostUntilKey = "MT.Monsters.SpeciesBoostUntil";
    /// <summary>
    /// First restores a boost the ZDO still records as active, then tries to start a new one.
    /// Cooldown, health, distance, attack and stagger rules all gate the new boost. Howl also needs
    /// kin nearby. Turning species abilities off removes the effect and clears its recorded window.
    /// </summary>
    private void TryBoost(float now, float distance)
    {
        if (!MonstersConfig.SpeciesAbilities)
        {
            ClearBoost();
            return;
        }
        // Only the owner reads or writes the boost keys. Non-owners fall back to the local
        // _nextBoost cooldown.
        ZDO authority = _view != null && _view.IsValid() && _view.IsOwner() ? _view.GetZDO() : null;
        // Zero means no network time. Every ZDO-based branch below requires a value above zero.
        long serverTicks = ZNet.instance != null ? ZNet.instance.GetTime().Ticks : 0L;
        SpeciesBoost template = SpeciesBoost.For(_ability);
        long until = authority?.GetLong(BoostUntilKey, 0L) ?? 0L;
        // Reapplies the effect when the ZDO window is still open but this instance holds none. The
        // lifetime is the remaining window capped at 7 s; for example, an end time 3 s ahead gives
        // a ttl of 3.
        if (_boost == null && until > serverTicks && serverTicks > 0L && template != null)
        {
            _boost = Character.GetSEMan().AddStatusEffect(template);
            if (_boost != null)
                _boost.m_ttl = Mathf.Min(7f, (float)TimeSpan.FromTicks(until - serverTicks).TotalSeconds);
        }
        // With a ZDO and network time, the cooldown comes from the ready key. Otherwise it comes
        // from _nextBoost. Either way, SpeciesAbilityRules.CanBoost must also agree.
        if ((authority != null && serverTicks > 0L ? serverTicks < authority.GetLong(BoostReadyKey, 0L) : now < _nextBoost) || !SpeciesAbilityRules.CanBoost(_ability, Character.GetHealth(), Character.GetMaxHealth(), distance, Character.InAttack(), Character.IsStaggering()))
            return;
        if (template == null)
            return;
        // KinCentre needs at least one living creature of the same faction within 25 m.
        if (_ability == SpeciesAbility.Howl && !KinCentre(transform.position, out _))
            return;
        _boost = Character.GetSEMan().AddStatusEffect(template);
        // The local cooldown also applies when no ZDO is available, so the boost still cannot
        // repeat more often than every 20 s.
        _nextBoost = now + 20f;
        if (authority != null && serverTicks > 0L)
        {
            // A tick is 100 ns, so 200,000,000 ticks is 20 s, matching the local cooldown.
            // 70,000,000 ticks is 7 s, matching the restore cap on m_ttl.
            authority.Set(BoostReadyKey, serverTicks + 200000000L);
            authority.Set(BoostUntilKey, serverTicks + 70000000L);
        }
        MonsterFields.TriggerAttackAnimation(Character, Humanoid);
        Ai.m_alertedEffects.Create(transform.position, transform.rotation);
        if (_ability == SpeciesAbility.Howl)
            ShareHowl(template);
    }
    /// <summary>
    /// Gives the howl effect to living, untamed creatures of the same faction within 15 m (225 is
    /// 15 squared) whose ZNetView this peer owns. Creatures that already have an effect with the
    /// same name hash are skipped, so howls do not stack.
    /// </summary>
    private void ShareHowl(SpeciesBoost template)
    {
        Vector3 center = transform.position;
        float range = 15f * 15f; List<Character> nearby = Nearby; NpcNeighborhood.Gather(center, 15f, nearby);
        for (var slot = 0; slot < nearby.Count; slot++)
        {
            Character character = nearby[slot];
            if (character == null || character == Character || character.IsDead() || character.IsTamed() || character.m_faction != Character.m_faction || (character.transform.position - center).sqrMagnitude > range)
                continue;
            ZNetView view = character.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || !view.IsOwner())
                continue;
            SEMan effects = character.GetSEMan();
            if (!effects.HaveStatusEffect(template.NameHash()))
                effects.AddStatusEffect(template);
        }
    }
    private float _nextPounce;
    private float _nextPounceCheck;
    /// <summary>
    /// Checks at most every 0.5 s and fires on about 35% of checks that pass the rules. Only a
    /// successful pounce sets the 7 s cooldown.
    /// </summary>
    private bool TryPounce(float now, Character target, Vector3 pos, Vector3 targetPos, float distance)
    {
        if (!MonstersConfig.SpeciesAbilities || now < _nextPounce || now < _nextPounceCheck)
            return false;
        _nextPounceCheck = now + 0.5f;
        float vertical = targetPos.y - pos.y;
        // Agile beasts that are not armed humanoids are passed as able to pounce, which is the
        // second argument CanPounce receives.
        bool busy = Character.IsStaggering() || !Character.CanMove();
        if (!SpeciesAbilityRules.CanPounce(_ability, _armedHumanoid || !AgileBeast, distance, vertical, Ai.CanSeeTarget(target), busy))
            return false;
        if (UnityEngine.Random.value > 0.35f)
            return false;
        Vector3 direction = targetPos - pos; direction.y = 0f;
        // Gives up when the target is almost straight above or below, because no flat direction
        // can be normalised.
        if (direction.sqrMagnitude < 0.01f)
            return false;
        direction.Normalize();
        float forward = SpeciesAbilityRules.PounceForward(distance);
        MonsterFields.LookAt(Ai, targetPos);
        MonsterFields.TriggerAttackAnimation(Character, Humanoid);
        Character.ForceJump(new Vector3(direction.x * forward, SpeciesAbilityRules.PounceUp(vertical), direction.z * forward), true);
        // Raises the AI's time-since-attacking to just past its minimum attack interval, so that
        // interval does not hold back an attack after landing.
        MonsterFields.TimeSinceAttacking.Invoke(Ai) = Mathf.Max(MonsterFields.TimeSinceAttacking.Invoke(Ai), Ai.m_minAttackInterval + 0.05f);
        _nextPounce = now + 7f;
        return true;
    }
    /// <summary>
    /// Cancels every motor, the guard and the melee motor, then drops the boost. The recorded boost
    /// window is kept when asked, and also whenever the component is disabled or this peer lacks
    /// authority.
    /// </summary>
    private void ClearAbilities(bool preserveBoost = false)
    {
        _power?.Cancel(); _charge?.Cancel(); _shaman?.Cancel(); _elemental?.Cancel(); _step?.Cancel();
        CancelGuard();
        _motor.Reset();
        ClearBoost(preserveBoost || !isActiveAndEnabled || !HasAuthority);
    }
    /// <summary>
    /// Removes the local effect instance. Unless preserveDuration is set, the owner also zeroes the
    /// recorded end time, writing only when it is non-zero so repeated clears leave the ZDO alone.
    /// </summary>
    private void ClearBoost(bool preserveDuration = false)
    {
        if (_boost != null && Character != null)
            Character.GetSEMan().RemoveStatusEffect(_boost);
        _boost = null;
        if (!preserveDuration && _view != null && _view.IsValid() && _view.IsOwner())
        {
            ZDO authority = _view.GetZDO();
            if (authority.GetLong(BoostUntilKey, 0L) != 0L)
                authority.Set(BoostUntilKey, 0L);
        }
    }
    private SurvivalProfile _instinct;
    private float _nextDodge;
    private float _nextReposition;
    private int _punish;
    private bool _fled;
    private bool _damageSubscribed;
    internal AerialPhase Aerial;
    internal int AerialIndex;
    private bool _aerialRanged;
    private bool _withdrew;
    private bool _clockwise;
    private float _phaseSince;
    private float _orbitFor;
    private float _nextAirEvade;
    private Vector3 _airPoint;
    /// <summary>
    /// Returns true to leave the tick to vanilla: during an attack, stagger, immobility or
    /// swimming, during a dive, or when a ranged flyer sees a target within 21 m. Otherwise it
    /// flies itself and returns false. Phases move from Orbit to Dive, from Dive to Recover, and
    /// from the timed phases back to Orbit. Withdraw happens at most once, and Evade responds to
    /// threats.
    /// </summary>
    private bool UpdateAerial(float dt, Character target, bool inAttack, bool struck)
    {
        bool incoming = _motor.Incoming.Started(target);
        if (inAttack || Character.IsStaggering() || !Character.CanMove() || Character.IsSwimming())
            return true;
        float now = Time.time;
        Vector3 pos = transform.position, tp = target.transform.position;
        float distance = Utils.DistanceXZ(pos, tp);
        TryBoost(now, distance);
        // Bearing of this creature as seen from the target, in degrees measured from +z toward +x.
        // A creature due east (+x) of its target gives 90.
        Vector3 away = pos - tp; float bearing = Mathf.Atan2(away.x, away.z) * Mathf.Rad2Deg;
        bool see = Ai.CanSeeTarget(target);
        // _withdrew is passed to ShouldWithdraw, and Withdraw is skipped while already
        // withdrawing.
        if (Aerial != AerialPhase.Withdraw && AerialTacticsRules.ShouldWithdraw(Character.GetHealth(), Character.GetMaxHealth(), _withdrew, IsMiniBoss))
        {
            _withdrew = true;
            Vector3 outward = away; outward.y = 0f;
            // Uses the opposite of this creature's facing when it hovers almost directly over the
            // target.
            outward = outward.sqrMagnitude > 0.01f ? outward.normalized : -transform.forward;
            // Withdraw goal is 20 m beyond the target on the outward line, at 10 m altitude
            // through Above.
            EnterAir(AerialPhase.Withdraw, Above(tp + outward * 20f, tp.y, 10f), now);
        }
        // The 4 s evade cooldown is set whenever a threat is seen, even when the random roll then
        // declines to evade.
        if (Aerial != AerialPhase.Withdraw && Aerial != AerialPhase.Evade && now >= _nextAirEvade && MonstersConfig.SpeciesAbilities)
        {
            bool heavy = NpcIncomingAttack.IsHeavy(target);
            bool threatened = ProjectileThreat(now, out Vector3 roll);
            if (!threatened && AerialTacticsRules.SwingThreat(incoming, see, heavy, distance))
            {
                threatened = true;
                Vector3 flat = away; flat.y = 0f;
                // Perpendicular to the flat away vector, with its sign set by orbit direction. For
                // flat = +z, Cross(up, z) is +x when clockwise and -x otherwise.
                roll = Vector3.Cross(Vector3.up, flat.sqrMagnitude > 0.01f ? flat.normalized : transform.forward) * (_clockwise ? 1f : -1f);
            }
            if (threatened)
            {
                _nextAirEvade = now + 4f;
                if (UnityEngine.Random.value < SurvivalNatureRules.Chance(0.5f, MonstersConfig.Difficulty))
                {
                    // The sidestep target is 5 m along the roll direction and 4 m above the
                    // current height.
                    Vector3 sidestep = pos + roll * 5f; sidestep.y = pos.y + 4f;
                    EnterAir(AerialPhase.Evade, sidestep, now);
                }
            }
        }
        // When DiveOver reports that the dive has ended, punish resets and the orbit direction
        // flips, so each recovery swings to the opposite side.
        if (Aerial == AerialPhase.Dive && AerialTacticsRules.DiveOver(struck, NpcSurvivalRules.Punished(_punish), now - _phaseSince))
        {
            _punish = 0; _clockwise = !_clockwise;
            EnterAir(AerialPhase.Recover, OrbitPoint(AerialTacticsRules.RecoverAngle(bearing, _clockwise), tp), now);
        }
        switch (Aerial)
        {
            case AerialPhase.Recover:
            case AerialPhase.Withdraw:
            case AerialPhase.Evade:
                // Time limits are 6 s for Withdraw, 1.2 s for Evade and 2.5 s for Recover.
                // Reaching the point or running out of time both return the creature to Orbit.
                float cap = Aerial == AerialPhase.Withdraw ? 6f : Aerial == AerialPhase.Evade ? 1.2f : 2.5f;
                if (FlyTo(dt, _airPoint) || now - _phaseSince >= cap)
                    StartOrbit(now);
                return false;
            case AerialPhase.Dive:
                return true;
        }
        if (_aerialRanged)
        {
            // A ranged flyer that is too close swaps orbit direction and recovers outward instead
            // of shooting.
            if (AerialTacticsRules.RangedTooNear(distance))
            {
                _clockwise = !_clockwise;
                EnterAir(AerialPhase.Recover, OrbitPoint(AerialTacticsRules.RecoverAngle(bearing, _clockwise), tp), now);
                return false;
            }
            if (see && distance <= 21f)
                return true;
        }
        else
        {
            // The number of squadmates already diving and the difficulty's attacker cap both feed
            // ShouldDive, so only a limited number of melee flyers dive at once.
            int diving = Squad?.AerialDiving() ?? 0;
            int cap = TacticsRules.Profile(MonstersConfig.Difficulty).MaxAttackers;
            if (AerialTacticsRules.ShouldDive(false, now - _phaseSince, _orbitFor, diving, cap, see))
            {
                Aerial = AerialPhase.Dive;
                _phaseSince = now;
                _punish = 0;
                return true;
            }
        }
        // Count never drops below 1. Together with AerialIndex and the squad's anchor facing, it
        // spreads flyers around the target.
        int count = Squad != null ? Mathf.Max(1, Squad.AerialCount) : 1;
        float facing = Squad != null ? Squad.AnchorFacing : 0f;
        float angle = AerialTacticsRules.OrbitAngle(AerialIndex, count, facing, now - _phaseSince);
        FlyTo(dt, OrbitPoint(angle, tp));
        MonsterFields.LookAt(Ai, tp);
        return false;
    }
    /// <summary>
    /// Each orbit lasts a random time from OrbitSeconds, measured from _phaseSince.
    /// </summary>
    private void StartOrbit(float now)
    {
        Aerial = AerialPhase.Orbit;
        _phaseSince = now;
        _orbitFor = AerialTacticsRules.OrbitSeconds(UnityEngine.Random.value);
    }
    private void EnterAir(AerialPhase phase, Vector3 point, float now)
    {
        Aerial = phase;
        _airPoint = point;
        _phaseSince = now;
    }
    /// <summary>
    /// Radius is 17 m and altitude 7 m for ranged flyers, 7 m and 4 m for the rest. Angle 0 places
    /// the point along +z from the target and 90 along +x.
    /// </summary>
    private Vector3 OrbitPoint(float angle, Vector3 targetPos)
    {
        float radius = _aerialRanged ? 17f : 7f;
        float a = angle * Mathf.Deg2Rad;
        return Above(targetPos + new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a)) * radius,
            targetPos.y, _aerialRanged ? 7f : 4f);
    }
    /// <summary>
    /// Takes the higher of target height plus altitude and ground height plus 60% of altitude. For
    /// example, target y 10, altitude 4 and ground 20 give max(14, 22.4) = 22.4.
    /// </summary>
    private static Vector3 Above(Vector3 flat, float targetY, float altitude)
    {
        // Falls back to the target's height as ground when no ZoneSystem exists.
        float ground = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(flat) : targetY;
        flat.y = Mathf.Max(targetY + altitude, ground + altitude * 0.6f);
        return flat;
    }
    /// <summary>
    /// Makes a grounded creature that can fly take off first. Reports arrival when MoveTo says so
    /// or the creature is within 2 m.
    /// </summary>
    private bool FlyTo(float dt, Vector3 point)
    {
        if (Character.m_flying && !Character.IsFlying())
            Character.TakeOff();
        return MonsterFields.MoveTo(Ai, dt, point, 2f, true)
            || Vector3.Distance(transform.position, point) <= 2f;
    }
    internal MiniBossPowerProfile PowerProfile { get; private set; }
    internal bool HasAuthority => _view != null && _view.IsValid() && _view.IsOwner();
    internal float LastActionAt => Mathf.Max(_lastHitAt, _lastStrikeAt);
    /// <summary>
    /// Skips null characters, players, characters that already have the component, and any whose
    /// BaseAI is not a MonsterAI.
    /// </summary>
    internal static void Attach(Character character)
    {
        if (character == null || character.IsPlayer() || character.GetComponent<MonsterTacticsBinding>() != null)
            return;
        if (!(character.GetComponent<BaseAI>() is MonsterAI))
            return;
        character.gameObject.AddComponent<MonsterTacticsBinding>();
    }
    private void Awake()
    {
        Ai = GetComponent<MonsterAI>(); Character = GetComponent<Character>(); Humanoid = Character as Humanoid;
        _view = GetComponent<ZNetView>();
    }
    /// <summary>
    /// Classify runs first because it sets _armedHumanoid, which Tier and the power profile read. A
    /// creature with no role or with tier 0 loses the component before Bind runs.
    /// </summary>
    private void Start()
    {
        Role = Classify();
        if (Role == CreatureRole.None)
        {
            Destroy(this);
            return;
        }
        if (MonsterIntelligenceRules.Tier(Character.GetLevel(), IsMiniBoss, _armedHumanoid, MonstersConfig.TacticalFromStars) == 0)
        {
            Destroy(this);
            return;
        }
        string prefab = Utils.GetPrefabName(gameObject);
        AgileBeast = TacticsRules.MatchesPrefix(prefab, MonstersConfig.AgileBeastPrefixes);
        _ability = SpeciesAbilityRules.For(prefab, AgileBeast, Role);
        _aerialRanged = AerialTacticsRules.IsRanged(prefab);
        _clockwise = UnityEngine.Random.value < 0.5f;
        CreatureNature nature = SurvivalNatureRules.For(prefab, Role, AgileBeast);
        _instinct = SurvivalNatureRules.Profile(nature);
        _canNavigateJump = MonsterJumpRules.Eligible(prefab, Character.m_flying, nature == CreatureNature.Heavy);
        IsPredator = AgileBeast || nature == CreatureNature.Skulker || TacticsRules.MatchesPrefix(prefab, PredatorPrefixes);
        // Turns off vanilla target circling for every role except archer, support and aerial.
        if (Ai != null && Role != CreatureRole.Archer && Role != CreatureRole.Support && Role != CreatureRole.Aerial)
        {
            Ai.m_circulateWhileCharging = false;
            Ai.m_circleTargetInterval = 0f;
            Ai.m_circleTargetDuration = 0f;
        }
        _ancestral = Humanoid != null && AncestralGuardRules.Eligible(prefab, Character.GetLevel());
        if (_ancestral && GetComponent<AncestralGuardView>() == null)
            gameObject.AddComponent<AncestralGuardView>();
        PowerProfile = MiniBossPowerRules.For(prefab, _armedHumanoid && Role != CreatureRole.Archer && Role != CreatureRole.Support);
        // The power and charge motors are always created. The elemental, step and shaman motors
        // exist only for matching prefabs, so every use of them is null-conditional.
        _power = new MiniBossPowerMotor(this, _view, PowerProfile);
        _charge = new BeastChargeMotor(this, _view);
        MonsterElementalProfile element = MonsterElementalRules.For(prefab);
        if (element != null && Humanoid != null)
            _elemental = new MonsterElementalMotor(this, _view, element);
        if (MonsterStepRules.Family(prefab))
            _step = new MonsterStepMotor(this, _view, prefab);
        if (ShamanPowerRules.IsShaman(prefab))
        {
            _shaman = new ShamanPowerMotor(this, _view);
            if (GetComponent<ShamanPowerView>() == null)
                gameObject.AddComponent<ShamanPowerView>();
        }
        // A random delay of 0 to 1 s before the first pack call, so creatures that spawn together
        // do not all scan on the same tick.
        _nextPackCall = Time.time + UnityEngine.Random.value;
        Bind();
    }
    /// <summary>
    /// Returns None for bosses, tamed non-allies and prefabs starting with "MT_". Otherwise
    /// TacticsRules decides, using whether the creature is wild, whether it is an armed humanoid,
    /// and whether it carries a shield in its left hand or among its default items.
    /// </summary>
    private CreatureRole Classify()
    {
        if (Ai == null || Character == null || Character.IsBoss())
            return CreatureRole.None;
        Ally = Character.IsTamed() && NpcAlliedTactics.Has(Character);
        if (Character.IsTamed() && !Ally)
            return CreatureRole.None;
        string prefab = Utils.GetPrefabName(gameObject);
        if (prefab.StartsWith("MT_", StringComparison.Ordinal))
            return CreatureRole.None;
        bool wild = Character.m_faction != Character.Faction.Players && Character.m_faction != Character.Faction.Dverger && Character.m_faction != Character.Faction.Boss && !MonstersConfig.IsExcluded(prefab);
        bool armedHumanoid = Humanoid != null && TacticsRules.MatchesPrefix(prefab, MonstersConfig.ArmedHumanoidPrefixes);
        _armedHumanoid = armedHumanoid;
        bool shield = false;
        if (armedHumanoid)
        {
            ItemDrop.ItemData left = MonsterFields.LeftItem.Invoke(Humanoid);
            shield = left != null && left.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield;
            if (!shield && Humanoid.m_defaultItems != null)
                for (var slot = 0; slot < Humanoid.m_defaultItems.Length && !shield; slot++)
                {
                    ItemDrop drop = Humanoid.m_defaultItems[slot] != null ? Humanoid.m_defaultItems[slot].GetComponent<ItemDrop>() : null;
                    shield = drop != null && drop.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield;
                }
        }
        return TacticsRules.Classify(prefab, armedHumanoid, shield, Character.m_health, Character.m_flying, wild);
    }
    /// <summary>
    /// Role is still None on the first enable, because Start runs after OnEnable, so Start does the
    /// first Bind. Later re-enables bind again here.
    /// </summary>
    private void OnEnable()
    {
        if (Role != CreatureRole.None && Ai != null)
            Bind();
    }
    /// <summary>
    /// Already bound or dead means nothing to do. Without an intent service the creature stays
    /// unbound until the next enable. Handlers are attached before registration, and if
    /// registration throws, Release unwinds everything.
    /// </summary>
    private void Bind()
    {
        if (_combatLease != null || Character == null || Character.IsDead())
            return;
        if (!PRIRONOR.Foundation.Kernel.MTFoundationPlugin.TryGetNpcIntents(out INpcIntentService service))
            return;
        if (!_deathSubscribed)
        {
            Character.m_onDeath += OnDeath;
            _deathSubscribed = true;
        }
        if (!_damageSubscribed)
        {
            Character.m_onDamaged += OnDamaged;
            _damageSubscribed = true;
        }
        _combat ??= new CombatProvider(this);
        _retreat ??= new RetreatProvider(this);
        try
        {
            _retreatLease = service.Register(Ai, _retreat);
            _combatLease = service.Register(Ai, _combat);
        }
        catch (Exception error)
        {
            Release();
            Debug.LogException(error);
        }
    }
    private void OnDisable() => Release();
    private void OnDestroy()
    {
        Release();
        _charge?.Dispose();
    }
    private void OnDeath() => Release();
    /// <summary>
    /// Can run more than once: the flags and null checks make repeated calls skip work already
    /// undone. The boost window is preserved here.
    /// </summary>
    private void Release()
    {
        if (_deathSubscribed && Character != null)
        {
            Character.m_onDeath -= OnDeath;
            _deathSubscribed = false;
        }
        if (_damageSubscribed && Character != null)
        {
            Character.m_onDamaged -= OnDamaged;
            _damageSubscribed = false;
        }
        ResetNavigation();
        _motor.Reset(Character);
        _comboHits = 0;
        MonsterSquadCoordinator.Leave(this);
        StopBlocking();
        ClearAbilities(true);
        _combatLease?.Dispose();
        _combatLease = null;
        _retreatLease?.Dispose();
        _retreatLease = null;
    }
    internal bool IsMiniBoss => MiniBoss.Of(Character) != null;
    /// <summary>
    /// A dead target counts as no target.
    /// </summary>
    internal Character CurrentTarget()
    {
        Character target = Ai != null ? MonsterFields.Target.Invoke(Ai) : null;
        return target != null && !target.IsDead() ? target : null;
    }
    private void StopBlocking()
    {
        _motor.LowerGuard(Character);
    }
    /// <summary>
    /// Returns true to leave the tick to vanilla and false when this code acted. The order is a
    /// guide to priority: powers, then combo chaining, then aerial handling, then ground-state
    /// checks, guard, boost, pounce, jumps, defence, instinct and squad orders.
    /// </summary>
    private bool UpdateCombat(float dt)
    {
        Character target = CurrentTarget();
        if (target == null)
            return true;
        if (TickPower(target, dt))
        {
            StopBlocking();
            _motor.Reset(Character);
            return false;
        }
        // completedStrike is true only on the first tick after an attack ends.
        bool inAttack = Character.InAttack(), completedStrike = _wasInAttack && !inAttack;
        float now = Time.time; Vector3 position = transform.position, targetPosition = target.transform.position;
        float distance = Utils.DistanceXZ(position, targetPosition);
        int cap = TacticsRules.MaxCombo(IsMiniBoss, Character.GetLevel(), AgileBeast, _armedHumanoid, MonstersConfig.Difficulty);
        TickStamina(now, inAttack);
        // Chains into the humanoid's queued follow-up while the current swing is still playing.
        // The target must be within reach plus 1.15 m (3.15 m with no weapon) and in sight.
        if (inAttack && Humanoid != null && MonsterFields.HaveQueuedChain(Humanoid)
            && ContinuesCombo(cap, target) && distance <= (AttackReach() + 1.15f) && Ai.CanSeeTarget(target))
        {
            CommittedUntil = now + 1.35f; _lastStrikeAt = now;
            MonsterFields.LookAt(Ai, targetPosition);
            if (NpcAttackControl.TryStartChained(Humanoid, target))
            {
                _comboHits++;
                SpendStamina(20f, now); _wasInAttack = true;
                return false;
            }
        }
        // After a finished swing, either starts the next combo hit or breaks the combo.
        if (completedStrike)
        {
            if (ContinuesCombo(cap, target) && distance <= (AttackReach() + 1.15f) && Ai.CanSeeTarget(target))
            {
                _comboHits++;
                CommittedUntil = now + 1.35f;
                if (Humanoid != null)
                {
                    MonsterFields.LookAt(Ai, targetPosition);
                    Humanoid.EquipBestWeapon(target, null, null, null);
                    if (NpcAttackControl.TryStartChained(Humanoid, target))
                    {
                        SpendStamina(20f, now);
                        _lastStrikeAt = now;
                        _wasInAttack = true;
                        return false;
                    }
                    ItemDrop.ItemData weapon = Humanoid.GetCurrentWeapon();
                    float recovery = weapon != null && weapon.m_shared != null ? weapon.m_shared.m_aiAttackInterval : 1.5f;
                    // When no chain starts, writes the weapon's AI attack interval plus 0.05 s
                    // (1.55 s without weapon data, and never below 0.05) into the humanoid's
                    // last-attack field.
                    MonsterFields.LastAttack.Invoke(Humanoid) = Mathf.Max(0.05f, recovery + 0.05f);
                }
                MonsterFields.TimeSinceAttacking.Invoke(Ai) = Mathf.Max(MonsterFields.TimeSinceAttacking.Invoke(Ai),
                    Ai.m_minAttackInterval + 0.05f);
            }
            else
            {
                // A broken combo resets the hit count and the commitment, and opens a 0.9 s relay
                // window.
                _comboHits = 0;
                CommittedUntil = 0f;
                RelayUntil = now + 0.9f;
            }
        }
        if (inAttack)
            _lastStrikeAt = now;
        _wasInAttack = inAttack;

        // Flyers take the aerial path before the ground checks below, which would otherwise send
        // every airborne flyer to vanilla.
        if (Role == CreatureRole.Aerial)
            return UpdateAerial(dt, target, inAttack, completedStrike);

        // Any busy or airborne state drops the guard and the melee motor state and leaves the tick
        // to vanilla.
        if (Character.IsStaggering() || Character.InAttack() || Character.InDodge() || !Character.CanMove() || Character.IsSwimming() || !Character.IsOnGround())
        {
            StopBlocking();
            CancelGuard();
            _motor.Reset();
            return true;
        }
        if (ReadyGuard(target, now, targetPosition, distance))
            return false;
        TryBoost(now, distance);
        if (TryPounce(now, target, position, targetPosition, distance))
            return false;
        if (TryCombatJump(now, target, position, targetPosition, distance))
            return false;

        DifficultyProfile reaction = TacticsRules.Profile(MonstersConfig.Difficulty);
        float reach = AttackReach();
        // The fourth argument turns on backstep tuning for agile beasts and Backstep species, but
        // only when species abilities are enabled.
        NpcMeleeTuning tuning = TacticsRules.Tuning(reaction, Role, AgileBeast,
            MonstersConfig.SpeciesAbilities && (_ability == SpeciesAbility.Backstep || AgileBeast), reach);
        // Low stamina can forbid blocking and sidestepping together. Blocking also needs a
        // humanoid in a role that can block.
        bool macro = MayDefend();
        bool shield = macro && Humanoid != null && TacticsRules.CanBlock(Role);
        bool defending = _motor.TickDefense(Ai, Character, target, dt, ref tuning,
            shield, shield, macro && TacticsRules.CanSidestep(Role, AgileBeast));
        // Stamina is charged only on the tick defence begins.
        NoteDefense(defending, now);
        if (defending)
            return false;
        if (Instinct(dt, target, now, position, targetPosition, reaction))
            return false;

        // Under any squad order other than HoldLine, an open attack opportunity hands the tick to
        // vanilla so the creature can strike.
        if (Order != SquadOrder.None && Order != SquadOrder.HoldLine
            && TacticsRules.HasOpportunity(distance, reach, Ai.CanSeeTarget(target)))
            return true;
        switch (Order)
        {
            case SquadOrder.Hesitate:
                Ai.StopMoving();
                MonsterFields.LookAt(Ai, targetPosition);
                return false;
            case SquadOrder.HoldRing:
                if (Role == CreatureRole.Shield && Humanoid != null && distance <= 5.1f)
                    MonsterFields.Blocking.Invoke(Character) = true;
                return HoldAt(dt, Slot, targetPosition, 0.8f);
            case SquadOrder.HoldLine:
                // HoldLine counts as held when the creature is within 6 m of its slot and at least
                // 6 m from the target. Otherwise it moves to the slot.
                return distance >= 6f && Utils.DistanceXZ(position, Slot) <= 6f
                    || HoldAt(dt, Slot, targetPosition, 1.5f);
            case SquadOrder.Flank:
                // Flankers first reach their slot within 1.5 m, unless already within 2 m of the
                // target, and then pursue.
                if (Utils.DistanceXZ(position, Slot) > 1.5f && distance > 2f)
                    return MoveFormation(dt, Slot, targetPosition, 1f);
                if (NavigationJump(targetPosition, reach))
                    return false;
                if (_motor.TickPursuit(Character, target, tuning))
                    return false;
                return true;
            default:
                if (NavigationJump(targetPosition, reach))
                    return false;
                if (_motor.TickPursuit(Character, target, tuning))
                    return false;
                return true;
        }
    }
    /// <summary>
    /// 2 m when the creature holds no weapon or is not a humanoid.
    /// </summary>
    private float AttackReach()
    {
        ItemDrop.ItemData weapon = Humanoid != null ? Humanoid.GetCurrentWeapon() : null;
        return weapon == null ? 2f : weapon.m_shared.m_aiAttackRange;
    }
    private bool HoldAt(float dt, Vector3 slot, Vector3 lookAt, float tolerance)
    {
        return MoveFormation(dt, slot, lookAt, tolerance);
    }
    /// <summary>
    /// Set to the charge motor's clock when a guard is readied and reset to 0 when the guard is
    /// cancelled.
    /// </summary>
    internal const string GuardCue = "MT.Monsters.GuardReady";
    private bool _ancestral;
    private float _guardAt;
    private Character _lastAttacker;
    /// <summary>
    /// Works in two stages. A 0.35 s wind-up, during which the creature blocks and stands still, is
    /// followed by a 0.65 s guard held by the melee motor. Readying needs the target to be the last
    /// attacker and AncestralGuardRules to agree, and it costs an 8 s reaction cooldown. During
    /// wind-up the guard is cancelled when distance is over 4 m, facing dot is below 0.3 (about
    /// 72.5°), the attack is heavy, or sight is lost.
    /// </summary>
    private bool ReadyGuard(Character target, float now, Vector3 targetPoint, float distance)
    {
        if (!_ancestral || !MonstersConfig.SpeciesAbilities || !MonstersConfig.HumanoidPowers)
        {
            CancelGuard();
            return false;
        }
        bool heavy = NpcIncomingAttack.IsHeavy(target);
        Vector3 toTarget = targetPoint - transform.position; toTarget.y = 0f;
        float facing = toTarget.sqrMagnitude > 0.01f ? Vector3.Dot(transform.forward, toTarget.normalized) : 1f;
        if (_guardAt > 0f)
        {
            if (distance > 4f || facing < 0.3f || (heavy || !Ai.CanSeeTarget(target)))
            {
                CancelGuard();
                return false;
            }
            MonsterFields.Blocking.Invoke(Character) = true; Ai.StopMoving();
            MonsterFields.LookAt(Ai, targetPoint);
            if (now < _guardAt)
                return true;
            _guardAt = 0f;
            _motor.Guard.Begin(Character, Ai, now + 0.65f);
            BlockTimer.Invoke(Humanoid) = 0f;
            return true;
        }
        if (!ReferenceEquals(_lastAttacker, target) || !AncestralGuardRules.CanReady(_punish, now >= _motor.NextReaction, heavy, Ai.CanSeeTarget(target), distance, facing))
            return false;
        _punish = 0; _guardAt = now + 0.35f; _motor.NextReaction = now + 8f;
        _view.GetZDO().Set(GuardCue, BeastChargeMotor.Clock);
        MonsterFields.Blocking.Invoke(Character) = true; Ai.StopMoving();
        return true;
    }
    /// <summary>
    /// The blocking flag drops only when the motor's held guard is not active, so cancelling a
    /// wind-up never cuts short a guard in progress. The owner also clears the cue.
    /// </summary>
    private void CancelGuard()
    {
        if (_guardAt > 0f)
        {
            _guardAt = 0f;
            if (Character != null && Humanoid != null && !_motor.Guard.Active)
                MonsterFields.Blocking.Invoke(Character) = false;
        }
        if (_view != null && _view.IsValid() && _view.IsOwner()
            && _view.GetZDO().GetLong(GuardCue, 0L) != 0L)
            _view.GetZDO().Set(GuardCue, 0L);
    }
    private bool _canNavigateJump;
    private float _navigationSample, _navigationJumpAt, _slotCheck;
    private Vector3 _navigationPosition, _groundSlot;
    private bool _slotValid;
    /// <summary>
    /// Samples position every 0.8 s. The first sample after a reset only records a position. When
    /// Blocked reports a stall, the method needs three things before it jumps: an obstacle ahead
    /// within max(2, 3 × radius), a level landing spot, and a clear ballistic path.
    /// </summary>
    private bool NavigationJump(Vector3 destination, float tolerance)
    {
        float now = Time.time;
        if (!MonstersConfig.ObstacleJumping || !_canNavigateJump || !HasAuthority
            || now < _navigationJumpAt || Character.InAttack() || Character.InDodge()
            || Character.IsStaggering() || Character.IsKnockedBack() || Character.IsSwimming()
            || !Character.IsOnGround() || !Character.CanMove())
            return false;
        Vector3 position = transform.position;
        if (now < _navigationSample)
            return false;
        bool stalled = _navigationSample > 0f
            && MonsterJumpRules.Blocked((position - _navigationPosition).sqrMagnitude, Utils.DistanceXZ(position, destination), tolerance);
        _navigationPosition = position;
        _navigationSample = now + 0.8f;
        if (!stalled)
            return false;

        Vector3 direction = destination - position; direction.y = 0f;
        if (direction.sqrMagnitude < 0.01f)
            return false;
        direction.Normalize();
        float radius = Mathf.Max(0.2f, Character.GetRadius());
        // Probe length is three body radii, with a minimum of 2 m. A radius of 0.5 gives 1.5,
        // which rounds up to 2 m.
        float distance = Mathf.Max(2f, radius * 3f);
        if (!Physics.SphereCast(position + Vector3.up * (radius + 0.15f), radius,
            direction, out _, distance, NavigationSolid, QueryTriggerInteraction.Ignore))
            return false;

        Vector3 landing = position + direction * distance;
        // The landing may be at most 0.65 m higher or 1 m lower. The 0.65 m cap stays below the
        // 1.1 m rise, which keeps the square root in the flight-time formula real.
        if (!GroundPoint(landing, position.y, out landing) || landing.y - position.y > 0.65f
            || position.y - landing.y > 1f)
            return false;

        CapsuleCollider controller = Character.GetCollider();
        float radiusHeight = controller != null ? controller.bounds.size.y : 2f;
        Vector3 start0 = position + Vector3.up * (radius + 0.1f);
        Vector3 start1 = position + Vector3.up * Mathf.Max(radius + 0.1f, radiusHeight - radius);
        // The creature's capsule must fit at the landing point without touching solid layers.
        if (Physics.CheckCapsule(landing + Vector3.up * (radius + 0.1f),
            landing + Vector3.up * Mathf.Max(radius + 0.1f, radiusHeight - radius),
            radius, NavigationSolid, QueryTriggerInteraction.Ignore))
            return false;

        float gravity = Mathf.Max(0.1f, -Physics.gravity.y);
        // Vertical speed needed to rise 1.1 m. With gravity 9.81 this is about 4.65 m/s.
        float clearance = Mathf.Sqrt(2f * gravity * 1.1f);
        // Later root of rise = v·t - g·t²/2, so the creature lands while falling. A flat landing
        // gives about 0.95 s, and a 0.65 m step-up gives about 0.78 s.
        float flightTime = (clearance + Mathf.Sqrt(clearance * clearance - 2f * gravity * (landing.y - position.y))) / gravity;
        Vector3 jump = direction * (distance / flightTime) + Vector3.up * clearance, applied = jump;
        Character.GetSEMan().ApplyStatusEffectJumpMods(ref applied);
        float coupling = 1f; Character.GetSEMan().ApplyStatusEffectSpeedMods(ref coupling, jump);
        // Any jump or speed modifier from status effects would change the computed arc, so the
        // jump is skipped rather than risk a miss.
        if (coupling <= 0f || (applied - jump).sqrMagnitude > 0.001f)
            return false;

        Vector3 previous = Vector3.zero;
        // Sweeps the creature's capsule along the arc in 8 straight segments. Any hit cancels the
        // jump.
        for (var segment = 1; segment <= 8; segment++)
        {
            float time = flightTime * segment / 8f;
            Vector3 lift = jump * time + Vector3.down * (0.5f * gravity * time * time);
            Vector3 delta = lift - previous;
            if (Physics.CapsuleCast(start0 + previous, start1 + previous, radius,
                delta.normalized, delta.magnitude, NavigationSolid, QueryTriggerInteraction.Ignore))
                return false;
            previous = lift;
        }

        Ai.StopMoving();
        ZSyncAnimation animator = Character.GetZAnim();
        // The jump animation trigger is asked for only when the animator has a "jump" trigger
        // parameter.
        Character.ForceJump(jump, animator != null && animator.HasParameter("jump", AnimatorControllerParameterType.Trigger));
        _navigationJumpAt = now + 2.5f;
        return true;
    }
    /// <summary>
    /// Casts down from 3 m above the reference height for 5 m, so surfaces from 3 m above to 2 m
    /// below it count. Rejects slopes steeper than about 45.6° (normal.y &lt; 0.7), points within
    /// 0.2 m of water level, and outdoor points with no heightmap or on lava. On failure, ground
    /// holds the input point.
    /// </summary>
    private static bool GroundPoint(Vector3 point, float height, out Vector3 ground)
    {
        ground = point; point.y = height + 3f;
        if (!Physics.Raycast(point, Vector3.down, out RaycastHit surface, 5f, NavigationSolid, QueryTriggerInteraction.Ignore)
            || surface.normal.y < 0.7f || ZoneSystem.instance == null || surface.point.y <= ZoneSystem.instance.m_waterLevel + 0.2f
            || (!Character.InInterior(surface.point)
                && (Heightmap.FindHeightmap(surface.point) is var terrain && (terrain == null || terrain.IsLava(surface.point, 0.01f)))))
            return false;
        ground = surface.point;
        return true;
    }
    /// <summary>
    /// Slot validity is rechecked every 0.6 s. A slot with no ground or path lets the creature try
    /// a jump toward the target and otherwise hands the tick to vanilla. A valid slot is approached
    /// on foot, or with a jump when stalled, and the creature faces the target once there.
    /// </summary>
    private bool MoveFormation(float dt, Vector3 slot, Vector3 lookAt, float tolerance)
    {
        if (Time.time >= _slotCheck)
        {
            _slotCheck = Time.time + 0.6f;
            _slotValid = GroundPoint(slot, transform.position.y, out _groundSlot) && HavePath(Ai, _groundSlot);
        }
        if (!_slotValid)
        {
            if (NavigationJump(lookAt, AttackReach()))
                return false;
            return true;
        }
        if (NavigationJump(_groundSlot, tolerance))
            return false;
        if (MonsterFields.MoveTo(Ai, dt, _groundSlot, tolerance, true))
            MonsterFields.LookAt(Ai, lookAt);
        return false;
    }
    /// <summary>
    /// Zeroing the sample time makes the next NavigationJump record a fresh position instead of
    /// judging a stall.
    /// </summary>
    private void ResetNavigation()
    {
        _navigationSample = _slotCheck = 0f;
        _slotValid = false;
    }
    /// <summary>
    /// Stamina logic applies only to armed humanoids with strategic stamina on and difficulty not
    /// Off. Otherwise combos use the plain cap and defence is always allowed.
    /// </summary>
    private bool UsesStamina => _armedHumanoid && MonstersConfig.StrategicStamina
        && MonstersConfig.Difficulty != MonsterDifficulty.Off;
    private void TickStamina(float now, bool inAttack)
    {
        if (!UsesStamina)
            return;
        if (now >= _nextPowerRead)
        {
            _nextPowerRead = now + PowerRefreshSeconds;
            float player = _playerPower = MiniBoss.PlayerLevelNear(transform.position);
            _stamina.Configure(MonsterStaminaRules.Max(Character.GetLevel(), IsMiniBoss, player));
            // The temper seed comes from the ZDO id when one exists, otherwise from the Unity
            // instance id.
            int seed = _view != null && _view.IsValid() ? _view.GetZDO().m_uid.GetHashCode() : GetInstanceID();
            _temper = MonsterStaminaRules.Temper(seed, player);
        }
        _stamina.Tick(now);
        // Charges 20 on the tick an attack starts.
        if (inAttack && !_wasInAttack)
            _stamina.Spend(20f, now);
        NpcVitals.Publish(Character, NpcVitalKind.Stamina, _stamina.Current, _stamina.Max, PowerRefreshSeconds);
    }
    private void SpendStamina(float cost, float now)
    {
        if (UsesStamina)
            _stamina.Spend(cost, now);
    }
    /// <summary>
    /// Without stamina, a cap of 3 lets hits 0 and 1 chain on (1 &lt; 3, 2 &lt; 3) and stops at the
    /// third (3 &lt; 3 fails), giving three swings in all.
    /// </summary>
    private bool ContinuesCombo(int baseCap, Character target)
    {
        if (!UsesStamina)
            return _comboHits + 1 < baseCap;
        return MonsterStaminaRules.ContinuesCombo(_temper, _stamina.Current,
            _stamina.Exhausted, _comboHits, baseCap, TargetOpen(target));
    }
    private bool MayDefend()
    {
        return !UsesStamina || MonsterStaminaRules.MayDefend(_stamina.Current, _stamina.Exhausted);
    }
    private void NoteDefense(bool defending, float now)
    {
        if (defending && !_defending)
            SpendStamina(15f, now);
        _defending = defending;
    }
    /// <summary>
    /// Checked every 0.5 s. A back jump comes first: 4 m behind on ground within 1.5 m in height,
    /// launched with 6 m/s horizontal and 4.5 m/s up, on an 8 s cooldown that is set even when no
    /// landing is found. Otherwise a leap-in ends 1.2 m short of the target. Its 9 s cooldown is
    /// set before the 40% roll, and it costs 25 stamina.
    /// </summary>
    private bool TryCombatJump(float now, Character target, Vector3 pos, Vector3 targetPos, float distance)
    {
        if (!UsesStamina || now < _nextJumpCheck)
            return false;
        _nextJumpCheck = now + 0.5f;
        Vector3 toward = targetPos - pos; toward.y = 0f;
        if (toward.sqrMagnitude < 0.01f)
            return false;
        toward.Normalize();
        if (now >= _nextBackJump && MonsterStaminaRules.JumpsBack(_stamina.Current, _stamina.Max,
            _stamina.Exhausted, distance, _comboHits > 0))
        {
            _nextBackJump = now + 8f;
            if (!GroundPoint(pos - toward * 4f, pos.y, out Vector3 landing)
                || Mathf.Abs(landing.y - pos.y) > 1.5f)
                return false;
            MonsterFields.LookAt(Ai, targetPos);
            Character.ForceJump(new Vector3(-toward.x * 6f, 4.5f, -toward.z * 6f), true);
            return true;
        }
        float vertical = targetPos.y - pos.y;
        if (now < _nextLeap || !MonsterStaminaRules.LeapsIn(_temper, _stamina.Current,
            _stamina.Exhausted, distance, vertical, Ai.CanSeeTarget(target),
            TargetOpen(target), _playerPower, Character.GetLevel()))
            return false;
        _nextLeap = now + 9f;
        if (UnityEngine.Random.value > 0.4f
            || !GroundPoint(targetPos - toward * 1.2f, targetPos.y, out Vector3 leap))
            return false;
        float forward = SpeciesAbilityRules.PounceForward(distance);
        MonsterFields.LookAt(Ai, targetPos);
        Character.ForceJump(new Vector3(toward.x * forward, SpeciesAbilityRules.PounceUp(vertical), toward.z * forward), true);
        MonsterFields.TimeSinceAttacking.Invoke(Ai) = Mathf.Max(MonsterFields.TimeSinceAttacking.Invoke(Ai),
            Ai.m_minAttackInterval + 0.05f);
        _stamina.Spend(25f, now);
        return true;
    }
    /// <summary>
    /// Non-player targets count as having full stamina.
    /// </summary>
    private static bool TargetOpen(Character target)
    {
        if (target == null)
            return false;
        float stamina = target is Player player ? player.GetStaminaPercentage() : 1f;
        return MonsterStaminaRules.TargetOpen(target.IsStaggering(), target.InAttack(), stamina);
    }
    private float _nextProjectileCheck;
    /// <summary>
    /// Scans for projectiles at most every 0.12 s. Skipped ticks report no threat and a zero side
    /// vector.
    /// </summary>
    private bool ProjectileThreat(float now, out Vector3 side)
    {
        side = Vector3.zero;
        if (now < _nextProjectileCheck)
            return false;
        _nextProjectileCheck = now + 0.12f;
        return NpcProjectileWatch.TryFindThreat(Character, out side);
    }
    /// <summary>
    /// Whether this creature struck within the last 1.5 s feeds NextPunish along with the previous
    /// hit time. The guard, dive and reposition steps then consume and reset the punish count.
    /// </summary>
    private void OnDamaged(float damage, Character attacker)
    {
        _lastAttacker = attacker;
        float now = Time.time;
        _punish = NpcSurvivalRules.NextPunish(_punish, _lastHitAt, now,
            now - _lastStrikeAt < 1.5f);
        _lastHitAt = now;
    }
    /// <summary>
    /// Runs only with species abilities on. The order is: an ongoing survival move, a single flee
    /// at low health, a projectile dodge on a 2.5 s cooldown, then a 35° side reposition after
    /// punishment on a 5 s cooldown. A hop is used when the species can hop, and a short survival
    /// move otherwise.
    /// </summary>
    private bool Instinct(float dt, Character target, float now, Vector3 pos, Vector3 targetPos,
        DifficultyProfile reaction)
    {
        if (!MonstersConfig.SpeciesAbilities)
            return false;
        if (_motor.Survival.Tick(Ai, Character, dt))
            return true;
        if (RetreatUntil <= now && SurvivalNatureRules.ShouldFlee(_instinct,
            Character.GetHealth(), Character.GetMaxHealth(), _fled, IsMiniBoss))
        {
            _fled = true; Retreated = true;
            // The retreat point is 18 m away from the target and also gets the kin centre when kin
            // exist. Setting RetreatUntil 8 s ahead lets the retreat provider take over.
            RetreatPoint = NpcSurvivalMotor.AwayFrom(pos, targetPos, 18f,
                KinCentre(pos, out Vector3 centre), centre);
            RetreatUntil = now + 8f;
            return true;
        }
        if (now >= _nextDodge && _instinct.ProjectileDodge > 0f && ProjectileThreat(now, out Vector3 side))
        {
            _nextDodge = now + 2.5f;
            if (UnityEngine.Random.value < SurvivalNatureRules.Chance(_instinct.ProjectileDodge, MonstersConfig.Difficulty))
            {
                if (_instinct.CanHop)
                    NpcSurvivalMotor.Hop(Character, side, _instinct.HopSpeed, 4.5f);
                else
                    _motor.Survival.Begin(pos + side * 2.5f, 0.6f);
                return true;
            }
        }
        if (_instinct.Reposition && NpcSurvivalRules.Punished(_punish) && now >= _nextReposition)
        {
            _punish = 0; _nextReposition = now + 5f;
            Vector3 outward = pos - targetPos; outward.y = 0f;
            outward = outward.sqrMagnitude > 0.01f ? outward.normalized : -transform.forward;
            Vector3 angle = Quaternion.Euler(0f, UnityEngine.Random.value < 0.5f ? 35f : -35f, 0f) * outward;
            if (_instinct.CanHop && NpcSurvivalMotor.Hop(Character, angle, _instinct.HopSpeed, 4.5f))
                return true;
            _motor.Survival.Begin(pos + angle * 3.5f, 0.9f);
            return true;
        }
        return false;
    }
    /// <summary>
    /// Averages the positions of living creatures of the same faction within 25 m (625 is 25
    /// squared), tamed ones included. Returns false with a zero centre when none are found.
    /// </summary>
    private bool KinCentre(Vector3 pos, out Vector3 centre)
    {
        centre = Vector3.zero;
        var count = 0;
        List<Character> nearby = Nearby; NpcNeighborhood.Gather(pos, 25f, nearby);
        for (var slot = 0; slot < nearby.Count; slot++)
        {
            Character character = nearby[slot];
            if (character == null || character == Character || character.IsDead() || character.m_faction != Character.m_faction
                || (character.transform.position - pos).sqrMagnitude > 625f)
                continue;
            centre += character.transform.position;
            count++;
        }
        if (count == 0)
            return false;
        centre /= count;
        return true;
    }
    private float _nextPackCall;
    /// <summary>
    /// Throttled to one scan every 1 to 1.3 s, and only the owner scans. Adopts the target of the
    /// first same-faction, untamed neighbour within 20 m that has this component, if the target is
    /// an enemy within 1.25 × max(20, view range). For example, a 30 m view range gives 37.5 m.
    /// </summary>
    internal Character JoinPack()
    {
        float now = Time.time;
        if (now < _nextPackCall || Ai == null || Character == null || Character.IsDead())
            return null;
        _nextPackCall = now + 1f + UnityEngine.Random.value * 0.3f;
        if (_view == null || !_view.IsValid() || !_view.IsOwner())
            return null;
        Vector3 center = transform.position;
        float maxDistance = Mathf.Max(20f, Ai.m_viewRange) * 1.25f;
        List<Character> nearby = Nearby; NpcNeighborhood.Gather(center, 20f, nearby);
        for (var slot = 0; slot < nearby.Count; slot++)
        {
            Character ally = nearby[slot];
            if (ally == null || ally == Character || ally.IsDead() || ally.m_faction != Character.m_faction || ally.IsTamed()
                || (ally.transform.position - center).sqrMagnitude > 400f)
                continue;
            MonsterTacticsBinding binding = ally.GetComponent<MonsterTacticsBinding>();
            Character target = binding != null ? binding.CurrentTarget() : null;
            if (target == null || !BaseAI.IsEnemy(Character, target) || (target.transform.position - center).sqrMagnitude > maxDistance * maxDistance)
                continue;
            NpcTargetRequests.Set(Ai, target, NpcAlertChange.Alert);
            return target;
        }
        return null;
    }
    /// <summary>
    /// Arrival clears RetreatUntil, so the retreat provider stops being executable on the next
    /// check.
    /// </summary>
    private bool UpdateRetreat(float dt)
    {
        if (MonsterFields.MoveTo(Ai, dt, RetreatPoint, 2f, true))
            RetreatUntil = 0f;
        return false;
    }
    /// <summary>
    /// Both provider and sensor. Sense lets an idle, untamed creature pick up a packmate's target,
    /// which then makes CanExecute true. The same state instance is returned every time.
    /// </summary>
    private sealed class CombatProvider : INpcIntentProvider, INpcIntentSensor
    {
        private readonly MonsterTacticsBinding _owner;
        private readonly CombatState _state;
        public CombatProvider(MonsterTacticsBinding owner)
        {
            _owner = owner;
            _state = new CombatState(owner);
        }
        public NpcIntentKind Kind => NpcIntentKind.Combat;

        public int Priority => 0;

        public bool CanExecute(NpcContext context)
        {
            // Tamed creatures can run combat only when flagged as allies.
            return TacticsRules.Profile(MonstersConfig.Difficulty).Enabled
                && (_owner.Ally || !_owner.Character.IsTamed())
                && _owner.CurrentTarget() != null;
        }

        public void Sense(NpcContext context)
        {
            if (!TacticsRules.Profile(MonstersConfig.Difficulty).Enabled || _owner.Character.IsTamed())
                return;
            if (_owner.CurrentTarget() == null)
                _owner.JoinPack();
        }

        public INpcState CreateState(NpcContext context) => _state;
    }

    /// <summary>
    /// Enter and Exit reset navigation, the melee motor and the combo count, so each engagement
    /// starts clean. Drive re-registers squad tracking every tick, which keeps up with target
    /// changes.
    /// </summary>
    private sealed class CombatState : INpcControlledState
    {
        private readonly MonsterTacticsBinding _owner;
        public CombatState(MonsterTacticsBinding owner) => _owner = owner;
        public NpcIntentKind Kind => NpcIntentKind.Combat;
        public void Enter(NpcContext context)
        {
            MonsterSquadCoordinator.Track(_owner, _owner.CurrentTarget());
            _owner.ResetNavigation();
            _owner._motor.Reset();
            _owner._comboHits = 0;
            _owner.StartOrbit(Time.time);
            _owner._elemental?.EnterCombat();
        }

        public bool Update(NpcContext context, float dt)
        {
            return NpcControlRules.AllowsVanilla(Drive(context, dt));
        }
        public NpcControlMode Drive(NpcContext context, float dt)
        {
            MonsterSquadCoordinator.Track(_owner, _owner.CurrentTarget());
            return NpcControlRules.FromUpdateReturn(_owner.UpdateCombat(dt));
        }
        public void Exit(NpcContext context)
        {
            MonsterSquadCoordinator.Leave(_owner);
            _owner.ResetNavigation();
            _owner.StopBlocking();
            _owner.ClearAbilities();
            _owner._motor.Reset(_owner.Character);
            _owner._comboHits = 0;
            // Resets to Orbit so the next engagement starts from orbiting.
            _owner.Aerial = AerialPhase.Orbit;
        }
    }

    /// <summary>
    /// Executes only while RetreatUntil, set by the flee instinct, lies in the future and the
    /// creature is untamed.
    /// </summary>
    private sealed class RetreatProvider : INpcIntentProvider
    {
        private readonly MonsterTacticsBinding _owner;
        private readonly RetreatState _state;
        public RetreatProvider(MonsterTacticsBinding owner)
        {
            _owner = owner;
            _state = new RetreatState(owner);
        }
        public NpcIntentKind Kind => NpcIntentKind.ForcedReturn;

        public int Priority => 0;

        public bool CanExecute(NpcContext context)
        {
            return TacticsRules.Profile(MonstersConfig.Difficulty).Enabled
                && !_owner.Character.IsTamed()
                && _owner.RetreatUntil > Time.time;
        }

        public INpcState CreateState(NpcContext context) => _state;
    }

    private sealed class RetreatState : INpcControlledState
    {
        private readonly MonsterTacticsBinding _owner;
        public RetreatState(MonsterTacticsBinding owner) => _owner = owner;
        public NpcIntentKind Kind => NpcIntentKind.ForcedReturn;
        /// <summary>
        /// Drops any raised guard before the creature runs to its retreat point.
        /// </summary>
        public void Enter(NpcContext context) => _owner.StopBlocking();

        public bool Update(NpcContext context, float dt)
        {
            return NpcControlRules.AllowsVanilla(Drive(context, dt));
        }
        public NpcControlMode Drive(NpcContext context, float dt)
        {
            return NpcControlRules.FromUpdateReturn(_owner.UpdateRetreat(dt));
        }
        public void Exit(NpcContext context) { }
    }
}
