/*
 * Picks the journal detail text for a spell by its id. Three ids map straight to their own
 * describers through an ordinal, case-sensitive table. Any other id falls through an ordered chain
 * of rule checks (projectile, fire area, support, generic area), and the first check that claims
 * the id supplies the text.
 */
using System;
using System.Collections.Generic;
using PRIRONOR.Foundation.Public.Actions;
using PRIRONOR.Magic.Definitions;

namespace PRIRONOR.Magic.Kernel
{
    internal static class MagicJournalSpellDetails
    {
        private static readonly Dictionary<string, Func<Player, MagicSpellDefinition, ActionUsage, string>> Details =
            new Dictionary<string, Func<Player, MagicSpellDefinition, ActionUsage, string>>(StringComparer.Ordinal)
            {
                {"destello", FlashJournalDetails.Describe},
                {"bola_fuego", FireballJournalDetails.Describe},
                {"pilar_tierra", EarthPillarJournalDetails.Describe}
            };

        internal static string Describe(Player player, MagicSpellDefinition spell, ActionUsage usage)
        {
            Func<Player, MagicSpellDefinition, ActionUsage, string> detail;
            // The table is checked first, so these three ids keep their own describers even if a
            // later rule set also contains them.
            if (Details.TryGetValue(spell.Id, out detail))
            {
                return detail(player, spell, usage);
            }
            if (ProjectileSpellRules.Contains(spell.Id)) return ProjectileJournalDetails.Describe(player, spell, usage);
            if (FireAreaSpellRules.Contains(spell.Id)) return FireAreaJournalDetails.Describe(player, spell, usage);
            if (SupportJournalDetails.Handles(spell.Id)) return SupportJournalDetails.Describe(player, spell, usage);
            // If nothing claims the id, the result is null, and callers must handle having no
            // detail text.
            return AreaSpellJournalDetails.Contains(spell.Id) ? AreaSpellJournalDetails.Describe(player, spell, usage) : null;
        }
    }
}
