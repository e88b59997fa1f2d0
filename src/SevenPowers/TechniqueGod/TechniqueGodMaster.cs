/*
 * Drives the technique god in combat. On each combat tick it publishes its aura and lets the
 * attached technique arsenal act first. Only when the arsenal declines does it choose, by distance
 * and cooldown, between a ranged flying slash and a close ground impact. The arsenal is created in
 * Awake from the Humanoid and disposed in OnDestroy. Both attacks share one collider buffer and
 * clear each slot after reading it. Each use keeps its own set, so a character is damaged at most
 * once per use, and only if it is an enemy of this character.
 */
using UnityEngine;

namespace PRIRONOR.SevenPowers.TechniqueGod
{
    internal sealed class TechniqueGodMaster : HumanPower.HumanPowerMaster
    {
        private Foundation.Public.Npc.INpcTechniqueUser _techniques;
        public override int Rank => 1;
        public override string NameKey => "technique_god_name";
        public override string ChronicleKey => "chronicle_technique_god_defeated";
        protected override bool HasAura => true;
        protected override Color AuraTint => new Color(1f, 0.85f, 0.2f, 0.85f);
        protected override float AuraIntensity => 0.35f;

        protected override void Awake()
        {
            base.Awake();
            // Characters that are not a Humanoid get no arsenal, so _techniques stays null and
            // every tick goes straight to the distance attacks.
            if (Character is Humanoid human)
                _techniques = HumanPower.PowerArsenal.Attach(human, 63, 0.45f);
        }

        protected override void OnDestroy()
        {
            _techniques?.Dispose();
            _techniques = null;
            base.OnDestroy();
        }

        private float _nextFlyingSlash;
        private float _nextStomp;
        /// <summary>
        /// Shared by both attacks; each overlap query fills at most 32 colliders, and any beyond
        /// that are not returned.
        /// </summary>
        private readonly Collider[] _hitBuffer = new Collider[32];

        public override void OnCombatTick(Character target, float dt)
        {
            if (target == null || target.IsDead() || Character == null || Character.IsDead()) return;
            Public.OrstedAuraApi.Publish(Character, true);
            // A true result means the arsenal acted this tick, so the distance attacks wait for a
            // later tick.
            if (_techniques != null && _techniques.Tick(target, 7, dt)) return;
            float now = Time.time;
            // The ranges overlap between 4 and 5 m. At 4.5 m a ready slash wins, and the stomp
            // fires only while the slash is cooling down. Under 4 m only the stomp is possible,
            // and from 22 m on neither attack fires.
            float dist = Vector3.Distance(transform.position, target.transform.position);

            // Orden de prioridades basada en distancia
            if (dist > 4f && dist < 22f && now >= _nextFlyingSlash)
            {
                // Lanza cortes voladores a distancia.
                _nextFlyingSlash = now + 5.5f;
                ExecuteFlyingSlash(target);
            }
            else if (dist <= 5f && now >= _nextStomp)
            {
                // Golpe de Onda Sísmica (Ground Impact) al acercarse.
                _nextStomp = now + 7f;
                ExecuteGroundImpact(target);
            }
        }

        private void ExecuteFlyingSlash(Character target)
        {
            // The direction is flattened to the horizontal plane, so the 18 m path does not tilt
            // toward a target standing above or below.
            Vector3 dir = (target.transform.position - transform.position); dir.y = 0f; dir.Normalize();
            Vector3 start = Orsted.Powers.PowerStrikes.Ground(transform.position);
            Vector3 end = Orsted.Powers.PowerStrikes.Ground(start + dir * 18f);
            Vfx.PowerVfx.Line(start, end, 2.5f, 0.5f); // Mantiene la geometria visible mientras el proyectil reduce la distancia grande.
            Vfx.PowerVfx.Bullet(start + Vector3.up, end + Vector3.up, 50f);
            Orsted.Powers.PowerStrikes.Swing(Character, target);
            // Six spheres of radius 1.8 along the 18 m path, 3 m apart; an enemy touching
            // several spheres is hit only once.
            var struck = new System.Collections.Generic.HashSet<Character>();
            for (int i = 1; i <= 6; i++)
            {
                int count = UnityEngine.Physics.OverlapSphereNonAlloc(Vector3.Lerp(start, end, i / 6f) + Vector3.up, 1.8f, _hitBuffer);
                for (int j = 0; j < count; j++)
                {
                    var character = _hitBuffer[j] != null ? _hitBuffer[j].GetComponentInParent<Character>() : null;
                    // The slot is cleared once read, so the shared buffer holds no collider
                    // reference after the query.
                    _hitBuffer[j] = null;
                    // struck.Add is the last test, so only a living enemy is recorded; it returns
                    // false for one already hit by an earlier sphere.
                    if (character == null || character == Character || character.IsDead() || !BaseAI.IsEnemy(Character, character) || !struck.Add(character)) continue;
                    HitData hit = new HitData { m_point = character.GetCenterPoint(), m_dir = dir, m_pushForce = 90f, m_staggerMultiplier = 2f, m_damage = new HitData.DamageTypes { m_slash = 130f, m_blunt = 60f } };
                    hit.SetAttacker(Character); character.Damage(hit);
                }
            }
        }

        private void ExecuteGroundImpact(Character target)
        {
            Vector3 pos = Orsted.Powers.PowerStrikes.Ground(transform.position);
            
            Vfx.PowerVfx.Circle(pos, 6f, 0.4f);
            Vfx.PowerVfx.Wave(pos + Vector3.up * 0.5f, 6f, true);
            Orsted.Powers.PowerStrikes.Swing(Character, target);
            
            int count = UnityEngine.Physics.OverlapSphereNonAlloc(pos, 6f, _hitBuffer);
            var struck = new System.Collections.Generic.HashSet<Character>();
            for (int i = 0; i < count; i++)
            {
                var other = _hitBuffer[i] != null ? _hitBuffer[i].GetComponentInParent<Character>() : null;
                _hitBuffer[i] = null;
                if (other == null || other == Character || other.IsDead() || !struck.Add(other)) continue;
                if (!BaseAI.IsEnemy(Character, other)) continue;
                
                // The y of 0.3 is set after normalizing, so the knockback points outward and
                // slightly upward; a character exactly at the centre gets a straight-up push.
                Vector3 dir = (other.transform.position - pos).normalized; dir.y = 0.3f;
                HitData hit = new HitData { m_point = other.GetCenterPoint(), m_dir = dir, m_pushForce = 120f, m_staggerMultiplier = 2.5f, m_damage = new HitData.DamageTypes { m_blunt = 150f, m_slash = 40f } };
                hit.SetAttacker(Character);
                other.Damage(hit);
            }
        }
    }
}
