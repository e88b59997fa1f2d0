/*
 * Runs a shaman's two powers on the peer with authority, and defines the pure rules that both the
 * caster and ShamanEffectRpc check. Each Tick either advances a cast or, at most every 0.4 s,
 * looks for a new one. A cast in progress holds the creature still, facing the aim point, until
 * the impact tick. It then sends the effect to the chosen ally or to each visible enemy in the
 * root area. Starting a cast writes the kind, aim point, ally, cooldown and start tick into the
 * shaman's ZDO, which Send reads later. Cancel drops a cast without sending anything.
 */
using System;
using System.Collections.Generic;
using PRIRONOR.Monsters.Kernel;
using PRIRONOR.Monsters.MiniBosses;
using PRIRONOR.Monsters.Tactics;
using UnityEngine;
namespace PRIRONOR.Monsters.Tactics
{
    /// <summary>Authority-side cast state machine for shaman powers.</summary>
    internal sealed class ShamanPowerMotor
    {
        /// <summary>
        /// Written to the shaman's ZDO when a cast starts; Send reads KindKey and PointKey from
        /// there.
        /// </summary>
        internal const string StartedKey = "PRIRONOR.Monsters.ShamanStarted";
        internal const string KindKey = "PRIRONOR.Monsters.ShamanPower";
        internal const string PointKey = "PRIRONOR.Monsters.ShamanPoint";
        internal const string AllyKey = "PRIRONOR.Monsters.ShamanAlly";
        /// <summary>
        /// Cooldown deadlines in Clock ticks, set when a cast starts.
        /// </summary>
        const string BarkReady = "PRIRONOR.Monsters.BarkReady", RootsReady = "PRIRONOR.Monsters.RootsReady";
        /// <summary>
        /// One scratch list shared by every motor and passed to Gather.
        /// </summary>
        static readonly List<Character> AllyScan = new List<Character>(32);
        readonly MonsterTacticsBinding _binding;
        readonly ZNetView _view;
        Character _enemy, _ally;
        ShamanPower _casting;
        /// <summary>
        /// _started and _impact are Clock ticks, while _recover and _check are Time.time seconds.
        /// </summary>
        long _started, _impact;
        UnityEngine.Vector3 _point;
        float _recover, _check;
        internal bool Busy { get { return _casting != ShamanPower.None || Time.time < _recover; } }
        internal ShamanPowerMotor(MonsterTacticsBinding binding, ZNetView view) { _binding = binding; _view = view; }

        /// <summary>
        /// Returns true while the motor drives the creature this frame (casting, recovering or just
        /// starting), and false to leave the creature to other behaviour.
        /// </summary>
        internal bool Tick(Character enemy)
        {
            Character self = _binding.Character;
            // Any disabling state aborts the cast, so no effect is sent.
            if (!_binding.HasAuthority || !MonstersConfig.SpeciesAbilities || !MonstersConfig.HumanoidPowers
                || enemy == null || enemy.IsDead() || self.IsDead() || self.IsTamed()
                || self.IsStaggering() || self.InDodge() || !self.CanMove() || self.IsSwimming())
            { Cancel(); return false; }
            float now = Time.time;
            if (_casting != ShamanPower.None)
            {
                // Switching targets aborts the cast.
                if (enemy != _enemy) { Cancel(); return false; }
                _binding.Ai.StopMoving(); MonsterFields.LookAt(_binding.Ai, _point);
                if (MiniBossPowerMotor.Clock < _impact) return true;
                ShamanPower power = _casting; _casting = ShamanPower.None;
                // Recovery lasts 0.65 s of Time.time from impact.
                _recover = now + ShamanPowerRules.Recovery;
                // Passes the same start tick stored in StartedKey, so CanReceive times its window
                // from the start of the cast.
                if (power == ShamanPower.Bark)
                { if (_ally != null && !_ally.IsDead()) ShamanEffectRpc.Send(_ally, self, _started); }
                else
                    foreach (Character candidate in Character.GetAllCharacters())
                    {
                        // Roots go to each living enemy that the AI can see within 2.5 m
                        // horizontally and 2 m vertically of the aim point; the receiver checks
                        // again.
                        if (candidate == null || candidate.IsDead() || !BaseAI.IsEnemy(self, candidate)) continue;
                        UnityEngine.Vector3 relative = candidate.transform.position - _point;
                        if (ShamanPowerRules.InRoots(relative.x * relative.x + relative.z * relative.z, relative.y)
                            && _binding.Ai.CanSeeTarget(candidate))
                            ShamanEffectRpc.Send(candidate, self, _started);
                    }
                return true;
            }
            if (now < _recover) { _binding.Ai.StopMoving(); return true; }
            // Never interrupts an attack, and looks for new casts at most every 0.4 s.
            if (self.InAttack() || now < _check) return false;
            _check = now + 0.4f;
            ZDO data = _view.GetZDO(); long clock = MiniBossPowerMotor.Clock;
            // 144 is 12 m squared, the same as Range.
            if (clock <= 0 || !_binding.Ai.CanSeeTarget(enemy)
                || (enemy.transform.position - self.transform.position).sqrMagnitude > 144f) return false;
            // Bark wins whenever it is off cooldown and an ally qualifies. Otherwise the motor
            // casts roots if they are off cooldown and the enemy is grounded.
            _ally = clock >= data.GetLong(BarkReady, 0L) ? FindAlly(self) : null;
            ShamanPower next = _ally != null ? ShamanPower.Bark : clock >= data.GetLong(RootsReady, 0L) && enemy.IsOnGround() ? ShamanPower.Roots : ShamanPower.None;
            if (next == ShamanPower.None) return false;
            _enemy = enemy; _casting = next; _started = clock;
            // Roots aim ahead of the enemy: at 5 m/s the point sits 1.75 m along its path.
            _point = next == ShamanPower.Bark ? _ally.GetCenterPoint() : enemy.transform.position + enemy.GetVelocity() * 0.35f;
            // Example: roots warn for 1.2 s, so impact comes 12,000,000 ticks after the start.
            _impact = clock + (long)(ShamanPowerRules.Warning(next) * TimeSpan.TicksPerSecond);
            data.Set(PointKey, _point);
            data.Set(AllyKey, _ally != null ? _ally.GetZDOID() : ZDOID.None);
            data.Set(KindKey, (int)next);
            // The cooldown runs from the start of the cast (bark 22 s, roots 18 s), whether or not
            // the cast lands.
            data.Set(next == ShamanPower.Bark ? BarkReady : RootsReady, clock + (long)((next == ShamanPower.Bark ? ShamanPowerRules.BarkCooldown : ShamanPowerRules.RootCooldown) * TimeSpan.TicksPerSecond));
            // A nonzero StartedKey marks a cast in flight; Cancel resets it.
            data.Set(StartedKey, clock);
            _binding.Ai.StopMoving();
            // The attack animation and alert effect serve as the visible warning.
            MonsterFields.TriggerAttackAnimation(self, _binding.Humanoid);
            _binding.Ai.m_alertedEffects.Create(self.transform.position, self.transform.rotation, null, 1f, -1, ZDOID.None);
            return true;
        }

        /// <summary>
        /// Picks the nearest visible, living, untamed non-player of the same faction with no active
        /// ward. best starts at 144, so only squared distances under 12 m count.
        /// </summary>
        Character FindAlly(Character self)
        {
            Character found = null; float best = 144f;
            PRIRONOR.Foundation.Public.Npc.NpcNeighborhood.Gather(self.transform.position, ShamanPowerRules.Range, AllyScan);
            for (int i = 0; i < AllyScan.Count; ++i)
            {
                Character candidate = AllyScan[i];
                if (candidate == null || candidate == self || candidate.IsDead() || candidate.IsTamed()
                    || candidate.IsPlayer() || candidate.m_faction != self.m_faction
                    || ShamanEffectRpc.BarkActive(candidate))
                    continue;
                float distance = (candidate.transform.position - self.transform.position).sqrMagnitude;
                if (distance < best && _binding.Ai.CanSeeTarget(candidate)) { best = distance; found = candidate; }
            }
            return found;
        }

        internal void Cancel()
        {
            // Also clears recovery, so the next eligible check may start a cast.
            _casting = ShamanPower.None; _enemy = _ally = null; _recover = 0f;
            // Writes only when this peer is owner and the value is set, which avoids a needless
            // ZDO update.
            if (_view != null && _view.IsValid() && _view.IsOwner() && _view.GetZDO().GetLong(StartedKey, 0L) != 0L)
                _view.GetZDO().Set(StartedKey, 0L);
        }
    }

    /// <summary>Deterministic invariant rules for shaman power effects.</summary>
    public static class ShamanPowerRules
    {
        /// <summary>
        /// Prefab names that IsShaman accepts as shamans.
        /// </summary>
        static readonly string[] Shamans = { "Greydwarf_Shaman", "GoblinShaman" };
        /// <summary>
        /// Distances are in metres and durations in seconds.
        /// </summary>
        public const float Range = 12f, RootRadius = 2.5f, RootWarning = 1.2f, RootSeconds = 2f, RootResistance = 6f,
            RootCooldown = 18f, BarkCapacity = 120f, BarkSeconds = 10f, BarkCooldown = 22f, BarkWarning = 0.65f,
            Recovery = 0.65f, ReflectFraction = 0.25f;

        public static bool IsShaman(string prefab)
        { return TacticsRules.MatchesPrefix(prefab, Shamans); }

        public static float Warning(ShamanPower power)
        { return power == ShamanPower.Roots ? RootWarning : BarkWarning; }

        /// <summary>
        /// A vertical cylinder of radius 2.5 m (6.25 squared) and half-height 2 m; non-finite or
        /// negative input fails.
        /// </summary>
        public static bool InRoots(float squaredDistance, float height)
        {
            return Finite(squaredDistance) && Finite(height) && squaredDistance >= 0f
                && squaredDistance <= RootRadius * RootRadius && Math.Abs(height) <= 2f;
        }

        /// <summary>
        /// Clamps damage to the capacity left: capacity 30 and damage 50 absorb 30. Non-finite
        /// input absorbs nothing.
        /// </summary>
        public static float Absorb(float capacity, float damage)
        {
            return !Finite(capacity) || !Finite(damage) ? 0f : Math.Max(0f, Math.Min(capacity, damage));
        }

        /// <summary>
        /// Reflection needs a melee hit from an enemy with positive physical damage within 4 m (16
        /// squared).
        /// </summary>
        public static bool CanReflect(bool ranged, bool enemy, float physical, float distanceSquared)
        {
            return !ranged && enemy && Finite(physical) && physical > 0f && Finite(distanceSquared) && distanceSquared >= 0f && distanceSquared <= 16f;
        }

        /// <summary>
        /// Accepts a cast only after its warning and for 2 s more; unknown powers or a non-positive
        /// clock fail.
        /// </summary>
        public static bool CanReceive(long now, long started, ShamanPower power)
        {
            if (now <= 0L || started <= 0L || power != ShamanPower.Bark && power != ShamanPower.Roots) return false;
            long warning = (long)(Warning(power) * TimeSpan.TicksPerSecond);
            return now >= started + warning && now <= started + warning + 2L * TimeSpan.TicksPerSecond;
        }

        static bool Finite(float n) { return !float.IsNaN(n) && !float.IsInfinity(n); }
    }
}
