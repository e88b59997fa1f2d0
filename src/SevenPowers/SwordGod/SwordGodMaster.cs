/*
 * Combat behaviour for the rank 6 master, which wears a tinted aura and adds a dash-and-sweep
 * sword strike. Each combat tick first publishes the aura, then lets the attached technique user
 * act. Only when the technique user does not act that tick does the master consider the Longsword
 * of Light. That strike moves the master just past the target, swings, and hits each enemy around
 * the landing point.
 */
using PRIRONOR.Foundation.Public.Npc;
using PRIRONOR.SevenPowers.HumanPower;
using PRIRONOR.SevenPowers.Orsted.Powers;
using PRIRONOR.SevenPowers.Vfx;
using UnityEngine;

namespace PRIRONOR.SevenPowers.SwordGod
{
    internal sealed class SwordGodMaster : HumanPowerMaster
    {
        public override int Rank => 6;
        public override string NameKey => "sword_god_name";
        public override string ChronicleKey => "chronicle_sword_god_defeated";
        protected override bool HasAura => true;
        protected override Color AuraTint => new Color(0.85f, 0.95f, 1f, 0.85f);
        protected override float AuraIntensity => 0.35f;

        private INpcTechniqueUser _techniques;
        private float _nextLightSword;
        protected override void Awake()
        {
            base.Awake();
            // Techniques are attached only when the body is a Humanoid; otherwise the field stays
            // null and ticks go straight to the sword strike check.
            if (Character is Humanoid body) _techniques = PowerArsenal.Attach(body, 1, 0.45f);
        }
        protected override void OnDestroy()
        {
            _techniques?.Dispose();
            _techniques = null;
            base.OnDestroy();
        }

        /// <summary>
        /// Reused for every strike; at most 16 colliders are read per sweep.
        /// </summary>
        private readonly Collider[] _hitBuffer = new Collider[16];

        public override void OnCombatTick(Character target, float dt)
        {
            if (target == null || target.IsDead() || Character == null || Character.IsDead()) return;
            Public.OrstedAuraApi.Publish(Character, true);
            // A true result means the technique user acted, so the sword strike waits for a later
            // tick.
            if (_techniques != null && _techniques.Tick(target, 7, dt)) return;

            float now = Time.time;
            float distance = Vector3.Distance(transform.position, target.transform.position);
            // Both bounds are exclusive and use full 3D distance: a target 10 m away at time 20
            // triggers the strike, and the next one is allowed at 24.5.
            if (distance > 3f && distance < 14f && now >= _nextLightSword)
            {
                _nextLightSword = now + 4.5f;
                ExecuteLongswordOfLight(target);
            }
        }

        private void ExecuteLongswordOfLight(Character target)
        {
            Vector3 origin = transform.position;
            Vector3 dir = (target.transform.position - origin);
            // Flattened so the dash stays level even when the target stands above or below.
            dir.y = 0f;
            dir.Normalize();
            // espada de luz: dispara na frente do alvo em linha reta, perfura.
            Vector3 endpoint = target.transform.position + dir * 1.5f;
            // Snapped to the ground height when ZoneSystem can provide it; otherwise the target's
            // height is kept.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(endpoint, out float gh)) endpoint.y = gh;

            PowerVfx.Line(origin, endpoint, 2f, 0.25f);
            PowerVfx.Bullet(origin + Vector3.up, endpoint + Vector3.up, 60f);

            // se desloca até o ponto, bate como nos outros mestres e varre um raio em volta do ponto.
            transform.position = endpoint;
            PowerStrikes.Swing(Character, target);
            // The sweep is centred on the landing point, not on the position the master dashed
            // from.
            int n = Physics.OverlapSphereNonAlloc(endpoint, 3.5f, _hitBuffer);
            var struck = new System.Collections.Generic.HashSet<Character>();
            for (int i = 0; i < n; i++)
            {
                Character c = _hitBuffer[i] != null ? _hitBuffer[i].GetComponentInParent<Character>() : null;
                // Clearing each slot as it is read leaves no stale collider references between
                // strikes.
                _hitBuffer[i] = null;
                if (c == null || c == Character || c.IsDead() || !BaseAI.IsEnemy(Character, c) || !struck.Add(c)) continue;
                HitData hit = new HitData
                {
                    m_point = c.GetCenterPoint(), m_dir = dir, m_pushForce = 85f, m_staggerMultiplier = 2f,
                    m_damage = new HitData.DamageTypes { m_slash = 145f, m_pierce = 30f }
                };
                hit.SetAttacker(Character);
                // Every enemy in the radius is hit once, even with several colliders; for example,
                // 145 slash plus 30 pierce.
                c.Damage(hit);
            }
        }
    }
}
