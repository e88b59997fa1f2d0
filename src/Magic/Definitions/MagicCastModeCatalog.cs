/*
 * Maps spell ids to the cast modes each spell allows. Ids are matched case-insensitively, and
 * modes are stored as letter strings. The first request for an id parses its letters into a mode
 * array and caches it in a second dictionary. TryGet returns false for null, empty or unlisted
 * ids, so the caller can fall back to its own rules. SourceLetters exposes the raw letters without
 * parsing. Callers share the cached array instance, so changing an element of it changes what
 * every later lookup returns.
 */
using System;
using System.Collections.Generic;

namespace PRIRONOR.Magic.Definitions;

/// <summary>The cast-mode catalogue, condensed into one source letter per allowed mode.
/// D = Default, I = Instant, H = Hold, C = Clickable. Spells not listed here fall back
/// to the cast-class rules.</summary>
public static class MagicCastModeCatalog
{
    /// <summary>
    /// Letter order is the order of the parsed array, and MagicCastModeRules.Next cycles through
    /// modes in that order. For example, "DIC" yields Default, Instant, OnClick. Entries such as
    /// electric ("DHC") leave out Instant, and esculpir ("DC") allows only Default and OnClick.
    /// </summary>
    private static readonly Dictionary<string, string> Source = new(StringComparer.OrdinalIgnoreCase)
    {
        ["barro_profundo"] = "DIC", ["cortina_vapor"] = "DIC",
        ["electric"] = "DHC",
        ["tormenta_fuego"] = "DIHC", ["lava"] = "DIHC", ["ventisca"] = "DIHC", ["aura_sagrada"] = "DIHC",
        ["bola_fuego"] = "DIHC", ["lluvia_brasas"] = "DIHC", ["pilar_fuego"] = "DIHC",
        ["grieta_ardiente"] = "DIHC", ["muralla_llamas"] = "DIHC", ["explosion"] = "DIHC", ["infierno"] = "DIHC",
        ["sol_negro"] = "DIHC", ["bala_agua"] = "DIHC", ["cascada"] = "DIHC", ["lanza_hielo"] = "DIHC",
        ["cumulonimbus"] = "DIHC", ["nova_hielo"] = "DIHC", ["despejar_cielo"] = "DIHC", ["diluvio"] = "DIHC",
        ["cero_absoluto"] = "DIHC",
        ["curar"] = "DIC", ["curacion_mayor"] = "DIC", ["curacion_area"] = "DIC", ["sueno_reparador"] = "DIC", ["regeneracion"] = "DIC",
        ["curacion_total"] = "DIHC", ["santuario"] = "DIHC", ["renacer"] = "DIHC",
        ["antidoto"] = "DIC", ["purificar"] = "DIC", ["resistencia"] = "DIC", ["purificacion_area"] = "DIC", ["siembra_putrida"] = "DIC", ["bilis_corrosiva"] = "DIC", ["sangre_templada"] = "DIC",
        ["purga_absoluta"] = "DIHC",
        ["paso_atras"] = "DIC", ["piel_piedra"] = "DIC",
        ["escudo_menor"] = "DIC", ["barrera_flechas"] = "DIC", ["destello"] = "DIC", ["escudo_grupo"] = "DIC",
        ["barrera_sagrada"] = "DIHC", ["barrera_reflectante"] = "DIHC", ["sello"] = "DIHC", ["fortaleza_divina"] = "DIHC", ["cupula_inviolable"] = "DIHC",
        ["espiritu_guia"] = "DIC", ["invocar_lobo"] = "DIHC", ["invocar_esqueletos"] = "DIHC", ["espiritus_fuego"] = "DIHC", ["invocar_bestia"] = "DIHC",
        ["invocar_asksvin"] = "DIHC", ["invocar_alce"] = "DIHC", ["llamada_enjambre"] = "DIHC", ["raiz_guardiana"] = "DIHC", ["invocar_golem"] = "DIHC", ["invocar_draken"] = "DIHC", ["invocar_dragon"] = "DIHC",
        ["bala_piedra"] = "DIHC", ["canon_piedra"] = "DIHC", ["pilar_hielo"] = "DIHC", ["pantano"] = "DIC",
        ["muro_tierra"] = "DIC", ["lanzas_tierra"] = "DIHC", ["fortaleza_tierra"] = "DIC", ["terremoto"] = "DIHC",
        ["impulso_viento"] = "DIC", ["encender"] = "DIHC", ["pilar_tierra"] = "DHC", ["esculpir"] = "DC", ["lavar"] = "DIC",
        ["rafaga"] = "DIHC", ["hoja_viento"] = "DIHC", ["lanza_viento"] = "DIHC", ["aligerar"] = "DIC", ["atraer"] = "DIC",
        ["levitar"] = "DIC", ["presion_gravitatoria"] = "DIHC", ["pozo_gravitatorio"] = "DIHC", ["salto_enjambre"] = "DIC", ["peso_cielo"] = "DIHC", ["gravedad_cero"] = "DIHC",
        ["paso_viento"] = "DIC", ["tornado"] = "DIHC", ["cortina_viento"] = "DIC", ["relampago"] = "DHC", ["tormenta_electrica"] = "DIHC", ["huracan"] = "DIHC",
    };

    /// <summary>
    /// Filled lazily by TryGet. It uses the same ignore-case comparer as Source, so "Lava" and
    /// "lava" share one cached entry.
    /// </summary>
    private static readonly Dictionary<string, MagicCastMode[]> Parsed =
        new(StringComparer.OrdinalIgnoreCase);

    public static bool TryGet(string? spellId, out MagicCastMode[]? modes)
    {
        modes = null;
        if (string.IsNullOrEmpty(spellId)) return false;
        // A cache hit returns before Source is consulted, so each id is parsed at most once.
        if (Parsed.TryGetValue(spellId!, out modes)) return true;
        if (!Source.TryGetValue(spellId!, out string? letters)) return false;
        modes = Parse(letters!);
        // The entry is stored under the caller's casing. The comparer makes later lookups in any
        // casing find it.
        Parsed[spellId!] = modes;
        return true;
    }

    /// <summary>
    /// Unlike TryGet, this accepts an empty string; null gives null. It reads Source directly and
    /// never fills the cache.
    /// </summary>
    public static string? SourceLetters(string? spellId) =>
        spellId != null && Source.TryGetValue(spellId, out string? letters) ? letters : null;

    private static MagicCastMode[] Parse(string letters)
    {
        var modes = new List<MagicCastMode>(4);
        // Characters other than D, I, H and C are skipped silently. An empty string therefore
        // yields an empty array.
        foreach (char c in letters)
        {
            switch (c)
            {
                case 'D': modes.Add(MagicCastMode.Default); break;
                case 'I': modes.Add(MagicCastMode.Instant); break;
                case 'H': modes.Add(MagicCastMode.Hold); break;
                case 'C': modes.Add(MagicCastMode.OnClick); break;
            }
        }
        return modes.ToArray();
    }
}
