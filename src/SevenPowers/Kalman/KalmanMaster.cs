/*
 * Defines Kalman as a rank-7 HumanPowerMaster. The overrides supply the keys and RPC names that
 * the base class uses for order, leadership, defeat and duel state, plus an orange aura. In combat
 * it publishes the aura every tick and hands the tick to the technique user attached in Awake.
 * Only when there is no technique user does it fall back to its own gravity strike: an area hit
 * around the target, at most every 6 s, at 4 to 16 m range.
 */
using PRIRONOR.Foundation.Public.Npc;
using PRIRONOR.SevenPowers.HumanPower;
using PRIRONOR.SevenPowers.Localization;
using PRIRONOR.SevenPowers.Orsted;
using PRIRONOR.SevenPowers.Orsted.Powers;
using PRIRONOR.SevenPowers.Public;
using PRIRONOR.SevenPowers.Vfx;
using UnityEngine;

namespace PRIRONOR.SevenPowers.Kalman
{
    internal sealed class KalmanIntentBinding : HumanPowerIntentBinding
    {
    }

    internal sealed class KalmanMaster : HumanPowerMaster
    {
        private INpcTechniqueUser _techniques;
        private float _nextGravityStrike;
        /// <summary>
        /// Buffer for the strike's sphere query; only the first 16 colliders are seen.
        /// </summary>
        private readonly Collider[] _hitBuffer = new Collider[16];

        public override int Rank => 7;
        public override string NameKey => "kalman_name";
        public override string ChronicleKey => "chronicle_kalman_defeated";
        public override string OrderKey => "mt_kalman_orden";
        public override string LeaderPlayerKey => "mt_kalman_leader_player_id";
        public override string DefeatedKey => "mt_kalman_vencido";
        public override string DuelPlayerKey => "mt_kalman_duel_player_id";
        public override string DuelLethalKey => "mt_kalman_duel_lethal";
        public override string RequestRpc => "MT_SevenPowers_KalmanOrder";
        public override string StateRpc => "MT_SevenPowers_KalmanFaction";

        protected override bool HasAura => true;
        protected override Color AuraTint => new Color(0.85f, 0.55f, 0.2f, 0.7f);
        protected override float AuraIntensity => 0.25f;

        protected override void Awake()
        {
            base.Awake();
            // A character that is not a Humanoid gets no technique user and relies on the gravity
            // strike instead.
            if (Character is Humanoid human)
                _techniques = PowerArsenal.Attach(human, 20, 0.45f);
        }

        protected override void OnDestroy()
        {
            // The technique user is disposed and dropped before the base teardown runs.
            _techniques?.Dispose();
            _techniques = null;
            base.OnDestroy();
        }

        public override void OnCombatTick(Character target, float dt)
        {
            if (target == null || target.IsDead() || Character == null || Character.IsDead())
                return;
            OrstedAuraApi.Publish(Character, true);

            if (_techniques != null)
            {
                // When techniques exist, the tick is handed over and the gravity strike below
                // never runs.
                _techniques.Tick(target, 5, dt);
                return;
            }
            float now = Time.time;
            float distance = Vector3.Distance(transform.position, target.transform.position);
            // Example: a target at 10 m at time 30, with _nextGravityStrike at 25, triggers a
            // strike and sets the next one to 36. A target at 3 m or 20 m triggers nothing.
            if (distance > 4f && distance < 16f && now >= _nextGravityStrike)
            {
                _nextGravityStrike = now + 6f;
                ExecuteGravityStrike(target);
            }
        }

        private void ExecuteGravityStrike(Character target)
        {
            // The strike is centred on the ground under the target, not on Kalman.
            Vector3 center = PowerStrikes.Ground(target.transform.position);
            PowerVfx.Circle(center, 4.5f, 0.35f);
            PowerVfx.Wave(center + Vector3.up * 0.5f, 4.5f, false);
            PowerStrikes.Swing(Character, target);
            int hits = Physics.OverlapSphereNonAlloc(center, 4.5f, _hitBuffer);
            // struck keeps a character with several colliders from being hit more than once.
            var struck = new System.Collections.Generic.HashSet<Character>();
            for (int i = 0; i < hits; i++)
            {
                Character other = _hitBuffer[i] != null
                    ? _hitBuffer[i].GetComponentInParent<Character>() : null;
                _hitBuffer[i] = null;
                if (other == null || other == Character || other.IsDead()
                    || !BaseAI.IsEnemy(Character, other) || !struck.Add(other)) continue;
                // The direction points from the target toward Kalman with y raised to 0.2, so the
                // push draws targets in toward him.
                Vector3 outward = transform.position - other.transform.position;
                Vector3 direction = outward.normalized;
                direction.y = 0.2f;
                var hit = new HitData
                {
                    m_point = other.GetCenterPoint(),
                    m_dir = direction,
                    m_pushForce = 75f,
                    m_staggerMultiplier = 1.8f,
                    m_damage = new HitData.DamageTypes { m_slash = 110f, m_blunt = 35f }
                };
                // Setting the attacker credits the hit to Kalman.
                hit.SetAttacker(Character);
                other.Damage(hit);
            }
        }
    }
}
