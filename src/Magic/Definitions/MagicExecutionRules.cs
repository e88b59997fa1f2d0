/*
 * Tells whether a spell id has an effect implementation. An id qualifies if it appears in
 * PortedEffects or is one of two extra ids checked directly in HasExecutor. Lookups use
 * Array.IndexOf with default string equality, which is case-sensitive, unlike the ignore-case
 * dictionary in MagicCastModeCatalog.
 */
using System;

namespace PRIRONOR.Magic.Definitions;

public static class MagicExecutionRules
{
    /// <summary>
    /// The array is readonly only as a field, so its elements can still be replaced by any caller.
    /// Each lookup searches it linearly. Some ids here, such as chronosphere and vinculo_vital,
    /// have no catalogue entry, so their modes come from the cast-class rules.
    /// </summary>
    public static readonly string[] PortedEffects =
        {
            "estasis_hielo", "presa_gravitatoria", "chronosphere",
            "antorcha_viva", "repulsion", "mover_objeto", "vinculo_vital", "fertilidad", "transfusion", "hada_sanadora",
            "remolino_fuego", "fosa_lanzas", "prision_hielo", "lluvia_sanadora",
            "despejar_cielo", "diluvio", "cero_absoluto",
            "bola_fuego", "encender", "pilar_fuego", "lluvia_brasas", "grieta_ardiente", "muralla_llamas", "explosion", "infierno",
            "sol_negro", "impacto_astral", "haz_abrasador", "nova_ignea", "metralla_hielo",
            "tormenta_fuego", "lava", "lavar", "bala_agua", "cascada", "lanza_hielo", "pilar_hielo", "cortina_vapor", "barro_profundo", "nova_hielo", "cumulonimbus", "ventisca",
            "rafaga", "impulso_viento", "hoja_viento", "lanza_viento", "paso_viento", "paso_atras", "electric", "tornado", "cortina_viento", "relampago", "tormenta_electrica", "huracan",
            "bala_piedra", "pantano", "pilar_tierra", "muro_tierra", "esculpir", "lanzas_tierra", "piel_piedra", "canon_piedra", "fortaleza_tierra", "terremoto",
            "aligerar", "atraer", "levitar", "presion_gravitatoria", "pozo_gravitatorio", "salto_enjambre", "peso_cielo", "gravedad_cero",
            "curar", "curacion_mayor", "curacion_area", "sueno_reparador", "regeneracion", "curacion_total", "aura_sagrada", "santuario", "renacer",
            "antidoto", "purificar", "resistencia", "purificacion_area", "siembra_putrida", "bilis_corrosiva", "sangre_templada", "purga_absoluta",
            "escudo_menor", "barrera_flechas", "destello", "perturbar_magia", "escudo_grupo", "barrera_sagrada", "barrera_reflectante", "sello", "fortaleza_divina", "cupula_inviolable",
            "espiritu_guia", "invocar_lobo", "invocar_esqueletos", "espiritus_fuego", "invocar_bestia", "invocar_asksvin", "invocar_alce", "llamada_enjambre", "raiz_guardiana",
            "invocar_golem", "invocar_draken", "invocar_dragon"
        };

    public static bool HasPortedEffect(string? spellId) =>
        !string.IsNullOrEmpty(spellId) && Array.IndexOf(PortedEffects, spellId!)>=0;

    /// <summary>
    /// earth_decoy and water_mirage count as executable without being listed. A null spell is never
    /// executable.
    /// </summary>
    public static bool HasExecutor(MagicSpellDefinition? spell) =>
        spell != null && (HasPortedEffect(spell.Id) ||
                          spell.Id == "earth_decoy" || spell.Id == "water_mirage");
}
