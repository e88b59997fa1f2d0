/*
 * Wraps one spell id as a power: the role is fixed from the id at construction, and the cooldown
 * follows that role. Score returns zero unless the shared spell execution supports the id and the
 * mana pool can pay its cost. Execute checks the cost again, casts, and charges mana only when the
 * cast succeeds.
 */
using UnityEngine;

namespace PRIRONOR.SevenPowers.Orsted.Powers
{
    /// <summary>One of Orsted's spells, scored by its role and cast through the shared NPC spell execution.</summary>
    public sealed class GodSpell : IOrstedPower
    {
        public string Id { get; }
        public float Cooldown { get { return OrstedArsenalRules.Cooldown(Role); } }
        public OrstedSpellRole Role { get; }

        public GodSpell(string id)
        {
            Id = id;
            Role = OrstedArsenalRules.RoleOf(id);
        }

        public string Name
        {
            get { return Id; }
        }
        public float Recitation { get { return 0f; } }

        /// <summary>
        /// Zero means unusable: no mana pool, an unsupported id, a negative or unaffordable cost,
        /// or an offensive role without sight of the target; the rank bonus is added only to a
        /// positive role score.
        /// </summary>
        public float Score(CombatSituation s)
        {
            if (s.Mana == null || !PRIRONOR.Foundation.Public.Npc.NpcSpellExecution.Supports(Id))
            {
                return 0f;
            }
            float cost = PRIRONOR.Foundation.Public.Npc.NpcSpellExecution.ManaCost(Id);
            if (cost < 0f || !s.Mana.CanSpend(cost))
            {
                return 0f;
            }
            // Support roles can still score when the target is not visible.
            if (!OrstedArsenalRules.IsSupport(Role) && !s.Visible) return 0f;

            float desire = OrstedArsenalRules.Score(Role, s.Distance, s.EnemiesNearTarget,
                s.TargetIsBoss, s.Phase, s.WoundedAllies, s.AllyAfflicted, s.LeaderThreatened, s.SelfHealth);
            if (desire <= 0f) return 0f;
            return desire + OrstedArsenalRules.RankBonus(Id);
        }

        public void Execute(OrstedBrain brain, CombatSituation s)
        {
            var human = brain.Character as Humanoid;
            if (human == null || s.Mana == null)
            {
                return;
            }
            float cost = PRIRONOR.Foundation.Public.Npc.NpcSpellExecution.ManaCost(Id);
            if (cost < 0f || !s.Mana.CanSpend(cost))
            {
                return;
            }
            // Support spells target the threatened leader for Ward when one is set, otherwise
            // Orsted himself; every other role targets s.Target.
            Character subject = OrstedArsenalRules.IsSupport(Role)
                ? (Role == OrstedSpellRole.Ward && s.ThreatenedLeader != null ? s.ThreatenedLeader : human)
                : s.Target;
            if (PRIRONOR.Foundation.Public.Npc.NpcSpellExecution.Cast(human, subject, Id, brain.DamageMultiplier))
                s.Mana.TrySpend(cost);
        }

        public void Resolve(OrstedBrain brain, ref PendingStrike strike) { }
    }
}
