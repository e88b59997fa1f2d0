/*
 * Validates NPC spell ids against the spell catalog and runs casts for NPCs. An id is usable only
 * if the catalog has it and it falls into one of five groups: the offensive list here, god spells,
 * summons, god support or support rules. Begin attaches the casting presentation and starts a
 * channeling pose. Cast runs the spell through the executor for its group, then launches the
 * presentation on success or cancels it on failure.
 */
using System;
using System.Linq;
using PRIRONOR.Foundation.Public.Npc;
using PRIRONOR.Magic.Casting;
using PRIRONOR.Magic.Definitions;
using PRIRONOR.Magic.Public;

namespace PRIRONOR.Magic.Npc
{
    internal sealed class ExplicitNpcSpellProvider : INpcSpellExecutionProvider, INpcSpellCatalogProvider
    {
        /// <summary>
        /// Ids here are sent to NpcMagicSpells by the final else branch in Cast.
        /// </summary>
        private static readonly string[] Offensive = { "bala_piedra", "bola_fuego", "lanza_hielo", "bala_agua", "tormenta_fuego", "lanzas_tierra", "explosion", "canon_piedra" };

        /// <summary>
        /// The null check comes first so that a null id never reaches the catalog lookup or the
        /// group checks.
        /// </summary>
        public bool Supports(string id) => id != null && MagicSpellCatalog.TryGet(id, out _) &&
                                           (Offensive.Contains(id) || NpcGodSpells.Supports(id) ||
                                            NpcSummons.Supports(id) || NpcSupportRules.IsGodSupport(id) ||
                                            NpcSupportRules.Find(id) != null);

        /// <summary>
        /// An unsupported or unknown id returns -1 instead of a cost.
        /// </summary>
        public float ManaCost(string id) { return Supports(id) && MagicSpellCatalog.TryGet(id, out MagicSpellDefinition s) ? s.ManaCost : -1f; }
        public bool Begin(Humanoid actor, string id, float duration)
        {
            // The duration is only checked for being finite and positive. It is not passed on to
            // the presentation.
            if (!Supports(id) || duration <= 0f || float.IsNaN(duration) || float.IsInfinity(duration)) return false;
            PRIRONOR.Magic.Public.HumanoidMagicPresentation.Attach(actor);
            return PRIRONOR.Magic.Public.HumanoidMagicPresentation.Begin(actor, id, CastPhase.Channeling);
        }
        public bool Cast(Humanoid actor, Character target, string id, float power)
        {
            if (actor == null || !actor.IsOwner() || actor.IsDead() || !Supports(id) || power <= 0f || float.IsNaN(power) || float.IsInfinity(power)) return false;
            // An actor in the Players faction, or one whose prefab name starts with "MT_", is
            // treated as non-hostile. Only the offensive branch uses this flag.
            bool hostile = actor.m_faction != Character.Faction.Players && !Utils.GetPrefabName(actor.gameObject).StartsWith("MT_", StringComparison.Ordinal);
            bool ok;
            // The branches are checked in order, so an id in more than one group runs through the
            // first matching group. Summons come first, then god support, then god spells.
            if (NpcSummons.Supports(id)) ok = NpcSummons.Cast(actor, id);
            else if (NpcSupportRules.IsGodSupport(id)) ok = NpcSupportSpells.Cast(actor, target ?? actor, id, power);
            else if (NpcGodSpells.Supports(id)) ok = MagicSpellCatalog.TryGet(id, out MagicSpellDefinition god) && NpcGodSpells.Cast(actor, target, god, power);
            else ok = NpcMagicSpells.Cast(actor, target, id, power, hostile);
            // On failure the presentation is cancelled so the channeling pose started by Begin
            // does not stay on the actor.
            if (ok) PRIRONOR.Magic.Public.HumanoidMagicPresentation.Launch(actor, id);
            else PRIRONOR.Magic.Public.HumanoidMagicPresentation.Cancel(actor);
            return ok;
        }
        public void Cancel(Humanoid actor) { PRIRONOR.Magic.Public.HumanoidMagicPresentation.Cancel(actor); }
    }
}
