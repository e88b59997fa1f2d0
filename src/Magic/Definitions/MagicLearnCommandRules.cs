using System;
using System.Collections.Generic;
namespace PRIRONOR.Magic.Definitions
{
    /// <summary>Developer learn-command argument parsing.</summary>
    public static class MagicLearnCommandRules
    {
        /// <summary>
        /// Order matters: TrySchool casts the array index to MagicSchool, so these names must
        /// follow the enum's order.
        /// </summary>
        static readonly string[] SpanishSchools = { "fuego", "agua", "viento", "tierra", "sanacion", "desintoxicacion", "barreras", "gravedad", "invocacion" };
        public static int Learn(IDictionary<string, string> data, string argument, out bool master)
        {
            master = false;
            if (data == null || string.IsNullOrWhiteSpace(argument)) return -1;
            string text = argument.Trim().ToLowerInvariant();
            bool all = "all" == text || "todos" == text;
            bool masterTarget = "master" == text || "maestro" == text;
            MagicSpellDefinition spell;
            MagicSpellCatalog.TryGet(text, out spell);
            bool hasSpell = spell != null;
            MagicSchool school;
            bool hasSchool = TrySchool(text, out school);
            // A text that is both a spell id and a school name is accepted under both meanings.
            if (!all && !masterTarget && !hasSpell && !hasSchool) return -1;
            // The flag is set only for master/maestro, which, like all, teaches the whole catalog;
            // acting on the flag is left to the caller.
            master = masterTarget;
            int count = 0; foreach (MagicSpellDefinition candidate in MagicSpellCatalog.All)
            {
                // Without all or master, a candidate is kept only if it is the matched spell or,
                // when a school matched, if its primary or secondary school is that school.
                if (!all && !masterTarget && candidate != spell && (!hasSchool || candidate.School != school && candidate.SecondarySchool != school)) continue;
                if (MagicSpellKnowledgeRules.Learn(data, candidate)) count++;
            }
            return count;
        }
        static bool TrySchool(string text, out MagicSchool school)
        {
            for (int i = 0; i < SpanishSchools.Length; i++) if (text == SpanishSchools[i]) { school = (MagicSchool)i; return true; }
            // The extra checks reject numeric text such as "3", which Enum.TryParse would accept,
            // as well as undefined values, so only a full enum name matches.
            return Enum.TryParse(text, true, out school) && Enum.IsDefined(typeof(MagicSchool), school) && string.Equals(text, school.ToString(), StringComparison.OrdinalIgnoreCase);
        }
    }
}
