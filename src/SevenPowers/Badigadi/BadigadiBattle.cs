using HarmonyLib;
using PRIRONOR.Foundation.Public.Npc;
using PRIRONOR.SevenPowers.Public;
using PRIRONOR.SevenPowers.Orsted.Powers;
using PRIRONOR.SevenPowers.Vfx;
using UnityEngine;

namespace PRIRONOR.SevenPowers.Badigadi
{
    /// <summary>
    /// Badigadi only becomes Badigadi when he is hit back.
    ///
    /// Every incoming blow starts the battle, is thinned by his resistances and
    /// then cut by what his battle mana absorbs; his mana refills over time, faster
    /// in peace. In battle he moves faster and can leap onto ledges to reach his prey.
    /// </summary>
    internal sealed class BadigadiBattle
    {
        /// <summary>
        /// The battle state lives in the networked data, so every peer reads the same value.
        /// </summary>
        internal const string ActiveKey = "mt_badigadi_battle";
        private const string ManaKey = "mt_badigadi_mana";
        /// <summary>
        /// Mana is stored as a value, a timestamp in milliseconds and a rate. The current value is
        /// worked out lazily from these, so no per-frame writes are needed.
        /// </summary>
        private const string TimeKey = "mt_badigadi_mana_time";
        private const string RateKey = "mt_badigadi_mana_regen";

        private readonly BadigadiMaster _master;
        private bool _enraged;
        private bool _leaping;
        private bool _leftGround;
        private float _nextJump;
        private float _jumpUntil;
        /// <summary>
        /// These layers count as solid for leap landings and arc checks.
        /// </summary>
        private static readonly int Walls = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");

        internal BadigadiBattle(BadigadiMaster master) { _master = master; }

        internal bool Active
        {
            get
            {
                // A dead Badigadi is never active, even if the stored flag still says true.
                return _master.Data != null && _master.Data.GetBool(ActiveKey, false)
                    && !_master.Character.IsDead();
            }
        }

        private double Now { get { return ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0.0; } }

        private float Mana
        {
            get
            {
                // A missing timestamp defaults to now, which means zero elapsed time. For example,
                // 1000 stored, 10 s elapsed and a rate of 60 gives 1600, capped at 4000.
                return BadigadiBattleRules.Mana(
                    _master.Data.GetFloat(ManaKey, BadigadiBattleRules.ManaCapacity),
                    Now - _master.Data.GetLong(TimeKey, (long)(Now * 1000)) / 1000.0,
                    _master.Data.GetFloat(RateKey, BadigadiBattleRules.PeaceRegen));
            }
        }

        internal void Enter()
        {
            if (!_master.HasAuthority || _master.Character == null || _master.Character.IsDead()) return;
            // Mana is read before the flag and rate change, so time spent at peace refills at the
            // peace rate.
            float mana = Mana;
            _master.Data.Set(ActiveKey, true);
            OrstedAuraApi.Publish(_master.Character, true);
            ApplySpeed();
            // Storing mana here restarts the clock at the battle rate of 20/s.
            PublishMana(mana, BadigadiBattleRules.ManaRegen);
        }

        internal void Exit()
        {
            if (!_master.HasAuthority || _master.Data == null) return;
            // Mana is read before the switch, so battle time is credited at the battle rate.
            float mana = Mana;
            _master.Data.Set(ActiveKey, false);
            OrstedAuraApi.Clear(_master.Character);
            if (_master.Character != null)
            {
                // These are his peacetime speeds, which differ from the combat walk and run
                // values.
                _master.Character.m_speed = 5f;
                _master.Character.m_runSpeed = 9.5f;
            }
            _leaping = _leftGround = false;
            PublishMana(mana, BadigadiBattleRules.PeaceRegen);
        }

        internal void RefreshSpeed()
        {
            if (!_master.HasAuthority) return;
            // Speed is recomputed only when the rage state flips.
            if (BadigadiRules.Enraged(_master.Character.GetHealthPercentage()) == _enraged) return;
            ApplySpeed();
        }

        private void ApplySpeed()
        {
            _enraged = BadigadiRules.Enraged(_master.Character.GetHealthPercentage());
            // Rage multiplies both speeds by 1.3; for example, a combat run of 12 becomes 15.6.
            float factor = _enraged ? 1.3f : 1.0f;
            _master.Character.m_speed = BadigadiBattleRules.CombatWalk * factor;
            _master.Character.m_runSpeed = BadigadiBattleRules.CombatRun * factor;
        }

        /// <summary>
        /// Called by the Character patch before damage is applied. Mutating the hit
        /// here is the whole trick - whatever arrives at his health has already been
        /// thinned by his mana, and when the mana runs out he simply takes it.
        /// </summary>
        internal void Defend(HitData hit)
        {
            // Fall damage and non-owners are ignored, so only the owner changes a hit, and only
            // once.
            if (!_master.HasAuthority || hit == null || hit.m_hitType == HitData.HitType.Fall || _master.Character.IsDead()) return;
            Character attacker = hit.GetAttacker();
            // Only a hit from an enemy starts the battle or touches mana.
            if (attacker == null || !BaseAI.IsEnemy(_master.Character, attacker)) return;
            // Being hit is what ends the peace.
            if (!Active) Enter();
            // The resistances apply before absorption; for example, 100 slash becomes 75.
            hit.m_damage.m_blunt *= BadigadiBattleRules.PhysicalTaken;
            hit.m_damage.m_slash *= BadigadiBattleRules.PhysicalTaken;
            hit.m_damage.m_pierce *= BadigadiBattleRules.PhysicalTaken;
            hit.m_damage.m_fire *= BadigadiBattleRules.ElementalTaken;
            hit.m_damage.m_frost *= BadigadiBattleRules.ElementalTaken;
            hit.m_damage.m_lightning *= BadigadiBattleRules.ElementalTaken;
            hit.m_damage.m_poison *= BadigadiBattleRules.ElementalTaken;
            hit.m_damage.m_spirit *= BadigadiBattleRules.ElementalTaken;

            float incoming = hit.m_damage.GetTotalPhysicalDamage() + hit.m_damage.m_fire + hit.m_damage.m_frost
                + hit.m_damage.m_lightning + hit.m_damage.m_poison + hit.m_damage.m_spirit;
            // This second read of Mana comes after Enter may have republished it, so it sees the
            // current value.
            float mana = Mana;
            float spent = BadigadiBattleRules.Spend(mana, incoming);
            // With no mana or no damage, the hit goes through with only the resistances applied.
            if (spent <= 0f || incoming <= 0f) return;
            // What mana cannot pay for, he feels.
            float remaining = Mathf.Clamp01(1f - spent / incoming);
            hit.m_damage.m_blunt *= remaining;
            hit.m_damage.m_slash *= remaining;
            hit.m_damage.m_pierce *= remaining;
            hit.m_damage.m_fire *= remaining;
            hit.m_damage.m_frost *= remaining;
            hit.m_damage.m_lightning *= remaining;
            hit.m_damage.m_poison *= remaining;
            hit.m_damage.m_spirit *= remaining;
            // After a hit, regen continues at the battle rate.
            PublishMana(mana - spent, BadigadiBattleRules.ManaRegen);
        }

        private void PublishMana(float mana, float regen)
        {
            // Only the owner writes, so peers never overwrite one another's mana.
            if (_master.Data == null || !_master.HasAuthority) return;
            _master.Data.Set(ManaKey, mana);
            _master.Data.Set(TimeKey, (long)(Now * 1000));
            _master.Data.Set(RateKey, regen);
            PRIRONOR.Foundation.Public.Npc.NpcVitals.Publish(_master.Character,
                PRIRONOR.Foundation.Public.Npc.NpcVitalKind.Mana, mana,
                BadigadiBattleRules.ManaCapacity, regen);
        }

        internal bool Airborne()
        {
            if (!_leaping) return false;
            // He only counts as airborne once he has actually left the floor. A
            // force puts him off the ground on the very next frame, and accepting
            // that as "arrived" is how a leap is thrown away without ever starting.
            if (!_master.Character.IsOnGround()) _leftGround = true;
            // Landing ends the leap, and so does the deadline, so a leap that never lands cannot
            // stay active forever.
            if ((_leftGround && _master.Character.IsOnGround()) || Time.time >= _jumpUntil) _leaping = false;
            return _leaping;
        }

        /// <summary>
        /// Throws Badigadi onto a ledge near his prey. <c>Character.ForceJump</c> lifts
        /// him with 12 up and a forward speed solved from the flight time, so the arc
        /// lands on the spot found ahead of him; the arc is checked in steps and the
        /// leap is called off if anything solid lies in the way.
        /// </summary>
        internal bool TryLeap(Character target)
        {
            // Leap checks run in order, cheapest first. Any single failure means no leap and no
            // cooldown.
            if (!_master.HasAuthority) return false;
            var character = _master.Character;
            if (_leaping || Time.time < _nextJump || target == null || target.IsDead() || character.InAttack()
                || character.IsStaggering() || character.IsSwimming() || !character.IsOnGround()
                || !_master.Ai.CanSeeTarget(target)) return false;
            Vector3 offset = target.transform.position - character.transform.position;
            // The target must be 6 to 14 m away and within 2 m of his height.
            if (!BadigadiBattleRules.Leap(offset.magnitude, offset.y)) return false;
            Vector3 direction = Vector3.ProjectOnPlane(offset, Vector3.up).normalized;
            // How far forward he aims to land.
            float run = Mathf.Clamp(offset.magnitude - 2.37f, 3f, 7f);
            Vector3 eye = character.GetCenterPoint();
            // A downward ray from 2 m above the landing spot, 4 m long, finds a floor within 2 m
            // of his height. The floor must be flat enough (normal.y of at least 0.7), not a
            // moving rigidbody, and not below water.
            if (!Physics.Raycast(character.transform.position + direction * run + Vector3.up * 2f, Vector3.down,
                out RaycastHit ahead, 4f, Walls, QueryTriggerInteraction.Ignore)
                || ahead.normal.y < 0.7f
                || Mathf.Abs(ahead.point.y - character.transform.position.y) > 2f
                || ahead.rigidbody != null
                || ZoneSystem.instance == null || ahead.point.y < ZoneSystem.instance.m_waterLevel) return false;
            float gravity = -Physics.gravity.y;
            // Flight time is solved for the landing height, so the vertical 12 up always ends on
            // that floor.
            float flight = BadigadiBattleRules.Flight(gravity, ahead.point.y - character.transform.position.y);
            // Leaps that cannot be solved, or that would take longer than 4 s in the air, are
            // rejected.
            if (flight <= 0f || flight > 4f) return false;
            // Walk the arc in ten steps; anything solid in the way calls the leap off.
            Vector3 impulse = direction * (run / flight) + Vector3.up * 12f;
            // The arc is traced from his centre point, not his feet, with a sphere slightly
            // narrower than his body.
            Vector3 point = eye;
            for (int i = 1; i <= 10; i++)
            {
                float time = flight * i / 10f;
                Vector3 next = eye + impulse * time + Vector3.down * (0.5f * gravity * time * time);
                Vector3 stride = next - point;
                if (Physics.SphereCast(point, character.GetRadius() * 0.85f, stride.normalized, out _,
                    stride.magnitude, Walls, QueryTriggerInteraction.Ignore)) return false;
                point = next;
            }
            // He stops walking first, so AI movement does not fight the forced jump.
            _master.Ai.StopMoving();
            character.SetLookDir(direction);
            character.ForceJump(impulse, true);
            _nextJump = Time.time + BadigadiBattleRules.JumpCooldown;
            _leaping = true;
            _leftGround = false;
            // The extra 0.5 s gives the landing check time to fire before the deadline does.
            _jumpUntil = Time.time + flight + 0.5f;
            return true;
        }
    }

    internal static class BadigadiBattleRules
    {
        // 4,000 mana, 20/sec while battling, 60/sec resting.
        internal const float ManaCapacity = 4000f;
        /// <summary>
        /// These rates are mana per second: battle and peace, respectively.
        /// </summary>
        internal const float ManaRegen = 20f;
        internal const float PeaceRegen = 60f;
        internal const float PhysicalTaken = 0.75f;
        internal const float ElementalTaken = 0.75f;
        internal const float Absorption = 0.30f;
        /// <summary>
        /// Health regen is a share of max health per second: 0.05% in combat and 3% at peace.
        /// </summary>
        internal const float RegenCombat = 0.0005f;
        internal const float RegenPeace = 0.03f;
        internal const float ReviveSeconds = 8f;
        internal const float ReviveHealth = 0.01f;

        // The revive blast: reach, damage, push and chop.
        internal const float BlastRadius = 3.5f;
        internal const float BlastForward = 1.8f;
        internal const float BlastDamage = 0.6f;
        internal const float BlastPush = 260f;
        internal const float BlastChop = 400f;
        // The tool tier of the blast's chop damage.
        internal const int BlastToolTier = 10;

        // Badigadi's own pace.
        internal const float CombatWalk = 7.0f;
        internal const float CombatRun = 12.0f;
        internal const float AttackInterval = 0.7f;
        internal const float AttackSpeed = 1.35f;

        // The leap.
        internal const float JumpUp = 12f;
        internal const float JumpForward = 7f;
        internal const float JumpCooldown = 6f;

        internal const float AuraAppearance = 1.0f;

        /// <summary>Health regained over dt, a share of max health per second.
        /// Non-finite or non-positive inputs give zero.</summary>
        internal static float Regen(float maxHealth, bool combat, float dt)
        {
            // Bad or non-positive inputs give no regen rather than NaN health.
            if (!Finite(maxHealth) || !Finite(dt) || maxHealth <= 0f || dt <= 0f) return 0f;
            return maxHealth * (combat ? RegenCombat : RegenPeace) * dt;
        }

        /// <summary>Whether a value is a steppable number - neither NaN nor unbounded.</summary>
        internal static bool Finite(float n)
        {
            return !float.IsNaN(n) && !float.IsInfinity(n);
        }

        /// <summary>Current mana after refilling at the elapsed time's rate.
        /// Non-finite or negative inputs are treated as full mana, no time and no rate.</summary>
        internal static float Mana(float current, double elapsed, float rate)
        {
            // Corrupt stored mana counts as full, and a negative stored value counts as 0.
            if (!Finite(current)) current = ManaCapacity;
            if (double.IsNaN(elapsed) || double.IsInfinity(elapsed) || elapsed < 0d) elapsed = 0d;
            if (!Finite(rate) || rate < 0f) rate = 0f;
            // The calculation is done in double so a long elapsed time does not lose precision
            // before the cap.
            return (float)System.Math.Min(ManaCapacity, System.Math.Max(0f, current) + elapsed * rate);
        }

        /// <summary>What a hit does to mana: a share of the damage, never below zero.</summary>
        internal static float Spend(float mana, float damage)
        {
            if (!Finite(mana) || !Finite(damage)) return 0f;
            // A hit spends 30% of its damage from mana, but never more than the mana there is; for
            // example, 80 damage with 100 mana spends 24.
            return (float)System.Math.Max(0f, System.Math.Min(
                System.Math.Max(0f, mana), System.Math.Max(0f, damage) * Absorption));
        }

        /// <summary>Whether a target is worth the throw: far enough to need it.</summary>
        internal static bool Leap(float distance, float height)
        {
            // Both the distance and the height limits are inclusive.
            return Finite(distance) && Finite(height) && distance >= 6f && distance <= 14f && System.Math.Abs(height) <= 2f;
        }

        /// <summary>The airtime of an upward throw. Only the positive root is physical - the
        /// other one is the moment he would have to have landed before he left.</summary>
        internal static float Flight(float gravity, float height)
        {
            if (!Finite(gravity) || gravity < 0.1f || !Finite(height)) return 0f;
            // This solves 12t - g t^2/2 = h for t. For example, with g = 9.81 and h = 0, t = 24 /
            // 9.81, about 2.45 s.
            float discriminant = 144f - 2f * gravity * height;
            // A non-positive discriminant means the 12 upward speed cannot reach that height, so 0
            // is returned as "no flight".
            return discriminant <= 0f ? 0f : (12f + (float)System.Math.Sqrt(discriminant)) / gravity;
        }
    }

    /// <summary>Hands every damage RPC on Badigadi's owner to his battle first.</summary>
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class BadigadiDefensePatch
    {
        private static void Prefix(Character __instance, HitData hit, bool __runOriginal)
        {
            // This skips hits that another prefix has already cancelled, and hits on non-owners,
            // so Defend runs once, on the owner.
            if (!__runOriginal || !__instance.IsOwner()) return;
            var master = __instance.GetComponent<BadigadiMaster>();
            if (master != null) master.Battle.Defend(hit);
        }
    }

    /// <summary>Speeds up Badigadi's attack animations while he is battling.</summary>
    [HarmonyPatch(typeof(CharacterAnimEvent), "Speed")]
    internal static class BadigadiPunchClock
    {
        private static readonly AccessTools.FieldRef<CharacterAnimEvent, Character> Actor =
            AccessTools.FieldRefAccess<CharacterAnimEvent, Character>("m_character");

        /// <summary>
        /// This runs for every character's animation events; only a battling Badigadi mid-attack is
        /// changed.
        /// </summary>
        private static void Prefix(CharacterAnimEvent __instance, ref float speedScale)
        {
            Character actor = Actor(__instance);
            BadigadiMaster master = actor != null ? actor.GetComponent<BadigadiMaster>() : null;
            bool battling = master != null && (master.Battle?.Active ?? false);
            // A scale near zero (a pause) is left alone, so it is never turned into motion.
            if (battling && actor.InAttack() && speedScale > 0.01f)
                speedScale *= BadigadiBattleRules.AttackSpeed;
        }
    }
}
