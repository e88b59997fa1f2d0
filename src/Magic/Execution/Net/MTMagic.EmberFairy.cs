/*
 * Carries fire-fairy combat between peers. Observe sends a sighted hostile to the peer that owns
 * the observing player, so that player's EmberFairyCombat tracks it. Ignite asks the target's
 * owner to apply burn damage. Burn runs on that owner and rechecks caster ownership, the
 * living-flame ZDO value, hostility, range and line of sight, then deals fire damage no more than
 * once per 5.9 seconds per caster.
 */
using System.Collections.Generic;
using PRIRONOR.Magic.Execution.Utility;
using PRIRONOR.Magic.Presentation.Utility;
using UnityEngine;

namespace PRIRONOR.Magic.Execution.Net {
    /// <summary>Per-target fire authority for hostile observations.</summary>
    internal sealed class EmberFairyRpc : MonoBehaviour {
        private const string CombatRpc = "MT_Magic_EmberCombat_v1";
        private const string BurnRpc = "MT_Magic_EmberBurn_v1";
        /// <summary>
        /// Layers that block line of sight in Burn; triggers are ignored in that test.
        /// </summary>
        private static readonly int Walls = LayerMask.GetMask("Default",
            "static_solid", "piece", "terrain", "vehicle");
        /// <summary>
        /// Time.time of each caster's last burn on this target, keyed by caster ZDOID and limited
        /// to 64 casters.
        /// </summary>
        private readonly Dictionary<ZDOID, float> _previous = new Dictionary<ZDOID, float>();
        private ZNetView _view;
        private Character _character;

        private void Awake() {
            _view = GetComponent<ZNetView>();
            _character = GetComponent<Character>();
            if (_view == null || !_view.IsValid()) return;
            _view.Register<ZDOID>(CombatRpc, Combat);
            _view.Register<ZDOID, int>(BurnRpc, Burn);
        }

        /// <summary>
        /// Requires a positive living-flame value on the player's ZDO; the local player tracks the
        /// target directly, and any other player gets an RPC sent to its owner.
        /// </summary>
        internal static void Observe(Player player, Character target) {
            ZNetView view = player != null
                ? player.GetComponent<ZNetView>() : null;
            if (view == null || !view.IsValid() || target == null
                    || view.GetZDO().GetFloat("MT_Magic_LivingFlame", 0f)
                        <= 0f) return;
            if (player == Player.m_localPlayer) {
                EmberFairyCombat.Attach(player).Observe(target);
                return;
            }
            view.InvokeRPC(view.GetZDO().GetOwner(), CombatRpc,
                target.GetZDOID());
        }

        private void Combat(long sender, ZDOID targetId) {
            // Only the owning local player's instance acts, and only if the sender owns the target
            // or owns this player.
            if (_character != Player.m_localPlayer || _view == null
                    || !_view.IsOwner()) return;
            GameObject target = ZNetScene.instance?.FindInstance(targetId);
            ZNetView targetView = target != null
                ? target.GetComponent<ZNetView>() : null;
            if (targetView == null || !targetView.IsValid()
                    || (targetView.GetZDO().GetOwner() != sender
                        && _view.GetZDO().GetOwner() != sender)) return;
            EmberFairyCombat.Attach((Player)_character)
                .Observe(target.GetComponent<Character>());
        }

        /// <summary>
        /// InvokeRPC without a target peer goes to the target view's owner; rank is clamped to 0–6
        /// to pass Burn's check.
        /// </summary>
        internal static void Ignite(Player player, Character target, int rank) {
            ZNetView view = target.GetComponent<ZNetView>();
            if (view != null && view.IsValid())
                view.InvokeRPC(BurnRpc, player.GetZDOID(),
                    Mathf.Clamp(rank, 0, 6));
        }

        private void Burn(long sender, ZDOID casterId, int rank) {
            if (_view == null || !_view.IsValid() || !_view.IsOwner()
                    || rank < 0 || rank > 6) return;
            GameObject source = ZNetScene.instance?.FindInstance(casterId);
            Player caster = source != null
                ? source.GetComponent<Player>() : null;
            ZNetView casterView = caster != null
                ? caster.GetComponent<ZNetView>() : null;
            // Every condition must hold: the sender owns the caster, who is alive, not sneaking
            // and has living flame, is hostile to this character, the target is not already
            // burning, the centers are within 4 m (16 is the squared limit), and no wall lies
            // between them.
            if (casterView == null || !casterView.IsValid()
                    || casterView.GetZDO().GetOwner() != sender || caster.IsDead()
                    || caster.IsSneaking()
                    || casterView.GetZDO().GetFloat("MT_Magic_LivingFlame", 0f)
                        <= 0f
                    || !EmberFairyCombat.Hostile(caster, _character)
                    || _character.GetSEMan().HaveStatusEffect(
                        EmberFairyCombat.Burning)
                    || ((caster.GetCenterPoint() - _character.GetCenterPoint())
                        .sqrMagnitude > 16f
                    || Physics.Linecast(caster.GetCenterPoint(),
                        _character.GetCenterPoint(), Walls,
                        QueryTriggerInteraction.Ignore))) return;
            // Example: a burn at Time.time 10 blocks this caster until 15.9.
            if (_previous.TryGetValue(casterId, out float previous)
                    && Time.time - previous < 5.9f) return;
            // Once 64 casters are recorded, new casters are refused, while known ones keep their
            // timers.
            if (!_previous.ContainsKey(casterId)
                    && _previous.Count >= 64) return;
            _previous[casterId] = Time.time;
            // Made unblockable and undodgeable so the rank's fire damage always reaches Damage.
            HitData hit = new HitData { m_point = _character.GetCenterPoint(),
                m_blockable = false, m_dodgeable = false };
            hit.m_damage.m_fire = Definitions.EmberFairyRules.Fire(rank);
            _character.Damage(hit);
            LivingFlameView.Spark(caster, _character.GetCenterPoint());
        }
    }
}
