/*
 * Base component for timed area spells. Initialize stores the caster, spell, centre and timing,
 * and Update calls the derived Pulse every Interval after an optional delay. The component
 * destroys itself when the duration ends or when the caster is gone, dead or not the local player.
 * Damage applies the shared Hit and counts the cast as useful for progression once per instance.
 */
using PRIRONOR.Magic.Definitions;
using PRIRONOR.Magic.Execution.Vfx;
using PRIRONOR.Magic.Runtime;
using PRIRONOR.Magic.Progression;
using PRIRONOR.Magic.Talents;
using UnityEngine;

namespace PRIRONOR.Magic.Execution.WorldParity
{
    internal abstract class WorldSpellPulse : MonoBehaviour
    {
        protected Player Caster;
        protected MagicSpellDefinition Spell;
        protected MagicCastContext Context;
        protected Vector3 Center;
        protected float Started;
        protected float Ends;
        protected float Interval;
        private float _next;
        private bool _practiced;
        protected readonly HitData Hit = new HitData();
        internal void Initialize(Player caster, MagicSpellDefinition spell, MagicCastContext context, Vector3 center, float duration, float interval, float delay = 0f)
        {
            Caster = caster;
            Spell = spell;
            Context = context;
            Center = center;
            Started = Time.time;
            Ends = Started + duration;
            Interval = interval;
            _next = Started + delay;
            // Only the attacker, skill and tool tier are set on Hit; its damage amounts are not
            // set here.
            Hit.SetAttacker(caster);
            Hit.m_skill = Skills.SkillType.ElementalMagic;
            Hit.m_toolTier = 10;
        }
        protected virtual void Update()
        {
            // Runs only on the caster's own client; anywhere else, the object removes itself on
            // its first frame.
            if (Caster == null || Caster.IsDead() || Caster != Player.m_localPlayer || Time.time >= Ends)
            {
                UnityEngine.Object.Destroy(gameObject);
                return;
            }
            if (Time.time < _next)
            {
                return;
            }
            _next += Interval;
            // Falling more than one interval behind restarts the schedule from now, so a slow
            // frame yields one pulse rather than a burst. Example: with interval 0.5, _next 10.0
            // and a frame at 11.3, _next becomes 10.5, which is already past, so it is set to
            // 11.8.
            if (_next < Time.time)
            {
                _next = Time.time + Interval;
            }
            using (MagicProfiler.Measure("WorldSpellPulse.Pulse"))
            {
                Pulse();
            }
        }
        protected abstract void Pulse();
        protected void Useful(bool confirmed)
        {
            if (!confirmed || _practiced || Caster == null)
            {
                return;
            }
            _practiced = true;
            MagicProgressionRuntime.RecordUsefulCast(Caster, Spell);
        }
        protected bool Damage(Character target, Vector3 direction, bool direct = false)
        {
            if (!MagicFx.IsValidTarget(Caster, target))
            {
                return false;
            }
            Hit.m_point = target.GetCenterPoint();
            Hit.m_dir = direction;
            float before = target.GetHealth();
            // The shared Hit keeps its base damage: the direct multiplier and the global capstone
            // context are undone in finally, even if Damage throws, so later targets are not
            // scaled twice.
            var saved = Hit.m_damage;
            MagicTalentCast savedTalents = MagicTalentCapstone.Current;
            if (direct)
            {
                MagicTalentCapstone.Current = Context.TalentCast;
            }
            try
            {
                if (direct)
                {
                    Hit.m_damage.Modify(MagicTalentCapstone.DirectMultiplier(Caster, Spell));
                }
                target.Damage(Hit);
            }
            finally
            {
                Hit.m_damage = saved;
                MagicTalentCapstone.Current = savedTalents;
            }
            MagicProgressionRuntime.RecordDefeat(Caster, Spell, target);
            // A drop of more than 0.01 health counts as a confirmed hit; targets that lose no
            // health do not mark the cast useful.
            bool confirmed = target.GetHealth() < before - 0.01f;
            Useful(confirmed);
            return confirmed;
        }
        protected static bool Enemy(Player caster, Character target)
        {
            return target != null && target != caster && !target.IsDead() && BaseAI.IsEnemy(caster, target);
        }
        protected bool InRadius(Character c, float radius)
        {
            // The distance is measured in 3D from Center and compared squared, which avoids a
            // square root.
            return Enemy(Caster, c) && (c.transform.position - Center).sqrMagnitude <= radius * radius;
        }
        protected static System.Collections.Generic.List<Character> Characters { get { return MagicQuery.All; } }
        protected virtual void OnDisable() { }
    }

}
