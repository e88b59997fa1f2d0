/*
 * Lets eligible monsters cast elemental spells at their target on the authority client. When idle,
 * Tick checks every 0.5 s for four things: the monster qualifies, the ZDO cooldown has passed, the
 * target is an enemy within 24 m with a clear line of fire, and the next spell in the rotation is
 * supported. It then begins a 1.4 s cast and stores a power derived from the profile, nearby
 * player level and monster level. During the cast the monster stands still facing the target, and
 * the spell fires only if range and line of fire still hold. A 1 s recovery follows.
 * MonsterElementalProfile supplies the prefix, base damage, elite flag and spell list.
 */
using System;
using PRIRONOR.Monsters.Kernel;
using PRIRONOR.Monsters.MiniBosses;
using PRIRONOR.Foundation.Public.Npc;
using UnityEngine;

namespace PRIRONOR.Monsters.Tactics
{
    internal sealed class MonsterElementalMotor
    {
        /// <summary>
        /// ZNet tick when the next cast is allowed, read from MiniBossPowerMotor.Clock.
        /// </summary>
        private const string ReadyKey = "MT.Monsters.ElementalReady";
        /// <summary>
        /// Index of the next spell in the profile list, advanced modulo the list length at each
        /// cast start.
        /// </summary>
        private const string NextKey = "MT.Monsters.ElementalNext";
        private readonly MonsterTacticsBinding _binding;
        private readonly ZNetView _view;
        private readonly MonsterElementalProfile _profile;
        private Character _target;
        private string _spell;
        private float _until;
        private float _recover;
        private float _check;
        private float _power;

        /// <summary>
        /// Busy covers both an active cast and the 1 s recovery after it.
        /// </summary>
        internal bool Busy => _spell != null || Time.time < _recover;

        internal MonsterElementalMotor(MonsterTacticsBinding binding, ZNetView view, MonsterElementalProfile profile)
        {
            _binding = binding; _view = view; _profile = profile;
        }

        internal bool Tick(Character target)
        {
            var body = _binding.Character;
            var humanoid = _binding.Humanoid;
            // Any disqualifying state cancels an active cast, which also stops its spell
            // execution.
            if (!_binding.HasAuthority || !MonstersConfig.SpeciesAbilities || !MonstersConfig.ElementalPowers || humanoid == null
                || target == null || target.IsDead() || body.IsDead() || body.IsTamed() || body.IsStaggering()
                || body.InDodge() || !body.CanMove() || body.IsSwimming())
            { Cancel(); return false; }

            float now = Time.time;
            if (_spell != null)
            {
                string expected = _spell;
                // A changed target, lost hostility or withdrawn spell support aborts the cast
                // partway through.
                if (target != _target || !BaseAI.IsEnemy(body, target)
                    || NpcSpellExecution.Supports(expected) == false)
                { Cancel(); return false; }
                _binding.Ai.StopMoving();
                MonsterFields.LookAt(_binding.Ai, target.GetCenterPoint());
                if (now < _until) return true;
                // Range and line of fire are checked again at release, so a target that left range
                // or went behind cover makes the spell cancel instead.
                if (InRange(body, target) && NpcLineOfFire.Clear(body, target)) NpcSpellExecution.Cast(
                    humanoid, target, expected, _power);
                else NpcSpellExecution.Cancel(humanoid);
                _spell = null; _target = null; _recover = now + 1;
                return true;
            }
            if (now < _recover) { _binding.Ai.StopMoving(); return true; }
            // An attack in progress returns before _check is set, so the check is retried on the
            // next tick.
            if (body.InAttack() || now < _check) return false;
            _check = now + 0.5f;
            MiniBoss mini = MiniBoss.Of(body);
            if (MonsterElementalRules.Eligible(_profile, body.GetLevel(), mini != null ? mini.Rank : 0) == false)
                return false;
            long clock = MiniBossPowerMotor.Clock;
            ZDO zdo = _view.GetZDO();
            if (clock <= 0 || clock < zdo.GetLong(ReadyKey) || InRange(body, target) == false
                || BaseAI.IsEnemy(body, target) == false || NpcLineOfFire.Clear(body, target) == false)
                return false;
            int rotation = zdo.GetInt(NextKey);
            // A stored index outside the list resets to 0.
            rotation = rotation < 0 || rotation >= _profile.Spells.Length ? 0 : rotation;
            string next = _profile.Spells[rotation];
            if (NpcSpellExecution.Supports(next) == false) return false;
            // The nearby player level scales both damage and cooldown.
            float pressure = MiniBoss.PlayerLevelNear(body.transform.position);
            // Begin gets the same 1.4 s that _until uses, so the release happens when the cast
            // time ends.
            if (NpcSpellExecution.Begin(humanoid, next, 1.4f) == false) return false;
            _target = target; _spell = next; _until = now + 1.4f;
            _power = MonsterElementalRules.Power(next, MonsterElementalRules.Damage(
                _profile, pressure, body.GetLevel()));
            // The cooldown starts when the cast begins; for example, 10 s becomes 100,000,000
            // ticks.
            zdo.Set(ReadyKey, clock + (long)(MonsterElementalRules.Cooldown(pressure) * TimeSpan.TicksPerSecond));
            zdo.Set(NextKey, (rotation + 1) % _profile.Spells.Length);
            _binding.Ai.StopMoving();
            MonsterFields.LookAt(_binding.Ai, target.GetCenterPoint());
            return true;
        }

        private static bool InRange(Character actor, Character target)
        {
            // 576 is 24 squared, so the range is 24 m, compared without a square root.
            return (target.transform.position - actor.transform.position).sqrMagnitude <= 576f;
        }

        internal void Cancel()
        {
            if (_spell != null) NpcSpellExecution.Cancel(_binding.Humanoid);
            // Recovery is cleared too, so only the 0.5 s check interval gates the next cast.
            _spell = null; _target = null; _recover = 0;
        }

        internal void EnterCombat()
        {
            Cancel();
            // Also cancels spell execution on the humanoid even when this motor had no cast
            // running.
            if (_binding.HasAuthority) NpcSpellExecution.Cancel(_binding.Humanoid);
        }
    }

    public sealed class MonsterElementalProfile
    {
        public readonly string Prefix; public readonly string[] Spells;
        public readonly float Damage; public readonly bool EliteOnly;
        public MonsterElementalProfile(string prefix, float damage, bool eliteOnly, params string[] spells)
        {
            Prefix = prefix; Damage = damage; EliteOnly = eliteOnly; Spells = spells;
        }
    }
}
