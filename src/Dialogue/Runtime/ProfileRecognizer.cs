/*
 * Maps characters to the phrase table they speak from, and reads their mission group and party
 * leader from zdo values and the companion party service. BiomeNames turns biome values into the
 * lower-case names used as line arguments.
 */
using PRIRONOR.Dialogue.Rules;
using PRIRONOR.Foundation.Kernel;
using PRIRONOR.Foundation.Public.Npc;
using System.Collections.Generic;

namespace PRIRONOR.Dialogue.Runtime
{
    internal static class BiomeNames
    {
        /// <summary>
        /// Filled on demand, so each biome value's name is built once.
        /// </summary>
        private static readonly Dictionary<Heightmap.Biome, string> Names = new Dictionary<Heightmap.Biome, string>();

        internal static string Of(Heightmap.Biome b)
        {
            string name;
            if (!Names.TryGetValue(b, out name))
            {
                Names[b] = name = b.ToString().ToLowerInvariant();
            }
            return name;
        }
    }

    /*
     * Which table a character speaks from, resolved by its prefab name first, then by
     * its name, its companion party and its faction.
     */
    internal static class ProfileRecognizer
    {
        /// <summary>
        /// Exact prefab names. This lookup comes before the guard substring test and the party
        /// check in Of.
        /// </summary>
        private static readonly Dictionary<string, string> ByPrefab = new Dictionary<string, string>
        {
            { "MT_Orsted", OrstedProfile },
            { "MT_Kalman", "maestro" },
            { "MT_Guild_Guard_Infantry", "guardia" },
            { "MT_Guild_Guard_Archer", "guardia" },
            { "MT_Guild_Guard_Captain", "guardia" },
            { "MT_Guild_Master", "maestro" },
        };

        internal const string OrstedProfile = "orsted";

        /// <summary>
        /// Hashed once. MissionGroupOf reads the int stored under this key, and 0 when it is unset.
        /// </summary>
        private static readonly int MissionGroupKey = StringExtensionMethods.GetStableHashCode("mt_grupo_mision");

        /* The mission group written on the character's zdo, 0 when it has none. */
        internal static int MissionGroupOf(Character c)
        {
            ZNetView view = c != null ? c.GetComponent<ZNetView>() : null;
            if (view == null || !view.IsValid())
            {
                return 0;
            }
            return view.GetZDO().GetInt(MissionGroupKey, 0);
        }

        /// <summary>
        /// Order of checks: excluded characters, then the exact prefab table, then any prefab
        /// containing guard in any case, then party members, then humanoids of the Players or
        /// Dverger faction or with an MT_ prefab, which give gen. Anything else gives null. A
        /// listed prefab whose table the selector lacks returns null without falling through.
        /// </summary>
        internal static string Of(Character c, PhraseSelector selector)
        {
            if (c == null || c is Player || c.IsDead() || c.GetBaseAI() == null)
            {
                return null;
            }

            string prefab = Utils.GetPrefabName(c.gameObject);

            string table;
            if (ByPrefab.TryGetValue(prefab, out table))
            {
                /* The catalogue is the authority: a table it does not have is not answered with. */
                return selector.Has(table) ? table : null;
            }

            if (prefab.IndexOf("guard", System.StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "guardia";
            }

            if (LeaderOf(c) != 0)
            {
                return "gen";
            }

            if (c is Humanoid && (c.m_faction == Character.Faction.Players ||
                                  c.m_faction == Character.Faction.Dverger ||
                                  prefab.StartsWith("MT_", System.StringComparison.Ordinal)))
            {
                return "gen";
            }

            return null;
        }

        /// <summary>
        /// 0 means no leader: a null character, no party service, or no leader found.
        /// </summary>
        internal static long LeaderOf(Character c)
        {
            ICompanionPartyService party;
            long leader;
            return c != null && MTFoundationPlugin.TryGetCompanionParty(out party) && party.TryGetLeaderId(c, out leader) ? leader : 0L;
        }
    }
}
