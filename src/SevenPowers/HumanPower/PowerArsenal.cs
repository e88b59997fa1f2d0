using System;
using System.Collections.Generic;
using PRIRONOR.Foundation.Public.Npc;
using PRIRONOR.SevenPowers.Orsted;
using UnityEngine;

namespace PRIRONOR.SevenPowers.HumanPower
{
    /// <summary>
    /// The part of a god's fight that is not his melee: the battery of combat
    /// techniques and Orsted's spells.
    /// </summary>
    internal static class PowerArsenal
    {
        /// <summary>Seconds between one god technique and the next.</summary>
        internal const float ComboPace = 0.45f;

        /// <summary>
        /// Attaches the technique layer to a humanoid body and, where the layer
        /// supports it, restricts it to the given schools at the given pace.
        /// </summary>
        internal static INpcTechniqueUser Attach(Character body, int schools, float pace = ComboPace)
        {
            // Only a Humanoid can carry techniques; any other body gives a null user, and callers
            // must handle that.
            var humanoid = body as Humanoid;
            var user = humanoid != null ? NpcTechniqueCasting.Attach(humanoid) : null;
            // The school restriction is optional: a layer that does not implement the school
            // interface stays unrestricted, and the pace is ignored.
            if (user is INpcTechniqueSchoolUser restrictable) restrictable.Restrict(schools, pace);
            // Returns null when the body is not humanoid or the layer declines to attach.
            return user;
        }

        /// The rank passed to the technique layer when a god casts.
        internal const int GodRank = 7;
    }

    /// <summary>
    /// Orsted's spell selection, shared by the masters that use his arsenal.
    /// The roles and their cooldowns live in <see cref="OrstedArsenalRules"/>;
    /// this is the part that picks a spell the moment is right for and drains the
    /// caster's mana doing it.
    /// </summary>
    internal sealed class PowerSpellbook
    {
        /// <summary>
        /// Per-spell time at which that spell may be cast again; a spell missing from the map is
        /// ready.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, float> _readyAt = new System.Collections.Generic.Dictionary<string, float>();
        /// <summary>
        /// Reused on every tick so candidate collection does not allocate.
        /// </summary>
        private readonly System.Collections.Generic.List<string> _choices = new System.Collections.Generic.List<string>();
        private readonly float _maxMana;
        private readonly float _regen;
        private float _mana;
        private float _nextCast;
        private readonly float _gap;

        internal PowerSpellbook(float maxMana, float gap)
        {
            // A new spellbook starts with a full pool.
            _maxMana = _mana = maxMana;
            // Regen is four times the rate Orsted's rules give for this pool size.
            _regen = PRIRONOR.SevenPowers.Orsted.OrstedArsenalRules.ManaRegen(maxMana) * 4f;
            _gap = gap;
        }

        /// <summary>
        /// Returns true only when a spell was actually cast this call.
        /// </summary>
        internal bool Tick(Humanoid caster, Character target, float power, float dt)
        {
            // Mana refills before the guard clauses, so it rises on every call even when no cast
            // is possible. It never exceeds the maximum.
            _mana = Mathf.Min(_maxMana, _mana + _regen * dt);
            // Only the owning instance casts; other peers just keep their mana value moving.
            if (caster == null || target == null || !caster.IsOwner() || Time.time < _nextCast) return false;
            float distance = Vector3.Distance(caster.transform.position, target.transform.position);
            float health = caster.GetHealthPercentage();
            _choices.Clear();
            foreach (string id in PRIRONOR.SevenPowers.Orsted.OrstedArsenalRules.SpellIds)
            {
                var role = PRIRONOR.SevenPowers.Orsted.OrstedArsenalRules.RoleOf(id);
                if (!Fits(role, distance, health)) continue;
                // A spell still on its own cooldown is skipped even when its role fits.
                if (_readyAt.TryGetValue(id, out float ready) && Time.time < ready) continue;
                if (!PRIRONOR.Foundation.Public.Npc.NpcSpellExecution.Supports(id)) continue;
                float cost = PRIRONOR.Foundation.Public.Npc.NpcSpellExecution.ManaCost(id);
                // A negative cost is treated as unusable, and a spell the current pool cannot pay
                // for is skipped.
                if (cost < 0f || cost > _mana) continue;
                _choices.Add(id);
            }
            // If nothing fits, the global gap is not started, so the next tick tries again at
            // once.
            if (_choices.Count == 0) return false;
            // The choice is uniform among all candidates that fit; roles are not weighted.
            string spell = _choices[UnityEngine.Random.Range(0, _choices.Count)];
            var chosen = PRIRONOR.SevenPowers.Orsted.OrstedArsenalRules.RoleOf(spell);
            // Support and summon spells are cast on the caster himself. Every other role is cast
            // on the target.
            Character spellTarget = PRIRONOR.SevenPowers.Orsted.OrstedArsenalRules.IsSupport(chosen)
                || chosen == PRIRONOR.SevenPowers.Orsted.OrstedSpellRole.Summon ? caster : target;
            // A failed cast costs no mana and starts no cooldown.
            if (!PRIRONOR.Foundation.Public.Npc.NpcSpellExecution.Cast(caster, spellTarget, spell, power)) return false;
            _mana -= PRIRONOR.Foundation.Public.Npc.NpcSpellExecution.ManaCost(spell);
            // The cooldown is 60% of the role's cooldown; for example, a 5 s role becomes ready
            // again after 3 s.
            _readyAt[spell] = Time.time + PRIRONOR.SevenPowers.Orsted.OrstedArsenalRules.Cooldown(chosen) * 0.6f;
            // The gap spaces out any two casts, whatever spells they are.
            _nextCast = Time.time + _gap;
            return true;
        }

        /// <summary>
        /// Whether a role is worth casting at this range and health - a lightning
        /// volley a face away, a nova with nobody on him, a heal in a calm moment.
        /// </summary>
        private static bool Fits(PRIRONOR.SevenPowers.Orsted.OrstedSpellRole role, float distance, float health)
        {
            // The distance bands overlap on purpose. At 8 m, for example, Bolt, Volley, Nova and
            // Summon all qualify.
            switch (role)
            {
                case PRIRONOR.SevenPowers.Orsted.OrstedSpellRole.Bolt:   return distance <= 22f;
                case PRIRONOR.SevenPowers.Orsted.OrstedSpellRole.Volley: return distance >= 5f && distance <= 26f;
                case PRIRONOR.SevenPowers.Orsted.OrstedSpellRole.Siege:  return distance >= 9f && distance <= 34f;
                case PRIRONOR.SevenPowers.Orsted.OrstedSpellRole.Nova:   return distance <= 9f;
                case PRIRONOR.SevenPowers.Orsted.OrstedSpellRole.Summon: return distance <= 30f;
                // Health is a fraction from 0 to 1, so a group heal only fits below half health.
                case PRIRONOR.SevenPowers.Orsted.OrstedSpellRole.GroupHeal: return health < 0.5f;
                case PRIRONOR.SevenPowers.Orsted.OrstedSpellRole.Ward:   return health < 0.7f;
                // Any other role counts as a light support spell and is allowed below 90% health.
                default: return health < 0.9f;
            }
        }
    }
}
