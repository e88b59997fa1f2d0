using System;

namespace PRIRONOR.SevenPowers.Orsted
{
    // Orsted's arsenal and judgement, as pure rules. Role, cooldown, cast time, and the
    // situation the caster reads — the game binds these to whatever it is handed and owns
    // all of the state.
    public static class OrstedArsenalRules
    {
        // The last rank of Orsted's own Seven Powers ladder entry.
        public const int GodRank = 7;

        // Mana is the water itself, not a pool a body happens to own.
        public const float GodMana = 2000f;

        // How soon a strike may repeat, and how far it carries.
        public const float TechniqueCooldown = 3f;
        public const float TechniqueReach = 24f;

        // Every name Orsted is given in canon answers to one of these roles.
        public static OrstedSpellRole RoleOf(string id)
        {
            // Some roles are matched in two places; the order of cases does not matter because
            // every id appears once.
            switch (id)
            {
                case "tormenta_fuego": case "lanzas_tierra":
                    return OrstedSpellRole.Volley;
                case "explosion": case "canon_piedra":
                    return OrstedSpellRole.Siege;
                case "curacion_total": case "curacion_area": case "santuario":
                    return OrstedSpellRole.GroupHeal;
                case "escudo_grupo": case "aura_sagrada": case "barrera_sagrada":
                    return OrstedSpellRole.Ward;
                case "purificacion_area":
                    return OrstedSpellRole.Cleanse;
                case "impacto_astral": case "sol_negro":
                    return OrstedSpellRole.Siege;
                case "haz_abrasador":
                    return OrstedSpellRole.Volley;
                case "renacer":
                    return OrstedSpellRole.GroupHeal;
                case "fortaleza_divina":
                    return OrstedSpellRole.Ward;
                case "purga_absoluta":
                    return OrstedSpellRole.Cleanse;

                case "raiz_guardiana": case "invocar_bestia": case "invocar_draken":
                case "invocar_dragon": case "invocar_golem": case "invocar_lobo":
                case "invocar_alce": case "espiritus_fuego": case "invocar_asksvin":
                case "llamada_enjambre": case "invocar_esqueletos":
                    return OrstedSpellRole.Summon;

                case "cero_absoluto": case "terremoto": case "huracan": case "nova_ignea":
                    return OrstedSpellRole.Nova;

                // Any id not listed, including null, falls back to Bolt, so an unknown name still
                // gets a role with the short technique cooldown.
                default: return OrstedSpellRole.Bolt;
            }
        }

        public static bool IsSupport(OrstedSpellRole role)
        {
            return role == OrstedSpellRole.GroupHeal || role == OrstedSpellRole.Ward
                || role == OrstedSpellRole.Cleanse;
        }

        public static float Cooldown(OrstedSpellRole role)
        {
            switch (role)
            {
                case OrstedSpellRole.Volley:    return 8f;
                case OrstedSpellRole.Siege:     return 16f;
                case OrstedSpellRole.GroupHeal: return 14f;
                case OrstedSpellRole.Ward:      return 30f;
                case OrstedSpellRole.Cleanse:   return 12f;
                case OrstedSpellRole.Nova:      return 30f;
                case OrstedSpellRole.Summon:    return 45f;
                // Bolt, and any role not listed, repeats as fast as a technique strike.
                default:                        return TechniqueCooldown;
            }
        }

        // The canon adjusts how long a recitation takes with how destructive the word is.
        public static float Recitation(OrstedSpellRole role)
        {
            if (role == OrstedSpellRole.Siege)  return 1.5f;
            if (role == OrstedSpellRole.Volley) return 1.1f;
            if (role == OrstedSpellRole.Bolt)   return 0.8f;
            // Heals, wards, cleanses, novas and summons all share the shortest recitation.
            return 0.6f;
        }

        // Mana comes back a little at a time, so Paradox is felt as a wait and not a wall.
        public static float ManaRegen(float max) { return 0.0035f * (max > 0f ? max : 0f); }

        // Situational value of a word. Zero means "not now".
        public static float Score(OrstedSpellRole role, float distance, int enemiesNearTarget,
            bool targetIsBoss, int phase, int woundedAllies, bool allyAfflicted,
            bool leaderThreatened, float selfHealth)
        {
            switch (role)
            {
                case OrstedSpellRole.Bolt:
                    // Bolt covers the band beyond 6 up to 30, so the blade's close score (6 or
                    // nearer) and the bolt never compete below 6.
                    return distance > 6f && distance <= 30f ? 2.6f : 0f;

                case OrstedSpellRole.Volley:
                    // Needs at least two enemies by the target; with 4 nearby the score is 3 + 0.5
                    // * 4 = 5.
                    if (distance <= 8f || distance > 28f || enemiesNearTarget < 2) return 0f;
                    return 3f + 0.5f * enemiesNearTarget;

                case OrstedSpellRole.Siege:
                    // Phase 2 or later only, and then only against a boss or a group of three or
                    // more.
                    if (phase < 2 || distance <= 10f || distance > 30f) return 0f;
                    return targetIsBoss || enemiesNearTarget >= 3 ? 4.5f : 0f;

                case OrstedSpellRole.GroupHeal:
                    // One wounded ally is not enough; with 3 wounded the score is 7.
                    return woundedAllies >= 2 ? 4f + woundedAllies : 0f;

                case OrstedSpellRole.Ward:
                    return leaderThreatened || selfHealth < 0.5f ? 3.5f : 0f;

                case OrstedSpellRole.Cleanse:
                    return allyAfflicted ? 3.2f : 0f;

                case OrstedSpellRole.Summon:
                    if (distance > 30f) return 0f;
                    return phase >= 2 || enemiesNearTarget >= 2 ? 3.3f : 0f;

                case OrstedSpellRole.Nova:
                    // The only close-range role: 9 units or nearer in phase 2 onward; with 2
                    // enemies it scores 5.
                    return phase >= 2 && distance <= 9f ? 4f + 0.5f * enemiesNearTarget : 0f;

                default:
                    return 0f;
            }
        }

        // Higher in the ascent, a word counts a little more — a rank is a reason.
        public static float RankBonus(string id)
        {
            // An id not in SpellIds gets IndexOf -1, so a bonus of -0.05; the first entry gets 0
            // and each later one 0.05 more, up to 1.75 for the last.
            return 0.05f * Array.IndexOf(SpellIds, id);
        }

        // The blade when nothing else fits: it is close or it is nothing.
        public static float TechniqueScore(float distance)
        {
            // Beyond 24 units the blade scores nothing; at 6 or nearer it outranks a bolt's 2.6.
            if (distance > TechniqueReach) return 0f;
            return distance <= 6f ? 2.8f : 2.4f;
        }

        // Every name Orsted is given in canon, in the game's own vocabulary.
        public static readonly string[] SpellIds =
        {
            "bala_agua", "bala_piedra", "bola_fuego", "lanza_hielo",
            "tormenta_fuego", "lanzas_tierra", "explosion", "canon_piedra",
            "curacion_area", "curacion_total", "santuario", "escudo_grupo",
            "barrera_sagrada", "aura_sagrada", "purificacion_area",
            "haz_abrasador", "sol_negro", "impacto_astral", "nova_ignea",
            "cero_absoluto", "huracan", "terremoto", "purga_absoluta",
            "fortaleza_divina", "renacer",
            "invocar_lobo", "espiritus_fuego", "llamada_enjambre",
            "invocar_esqueletos", "raiz_guardiana", "invocar_bestia",
            "invocar_asksvin", "invocar_alce", "invocar_golem",
            "invocar_draken", "invocar_dragon",
        };
    }
}
