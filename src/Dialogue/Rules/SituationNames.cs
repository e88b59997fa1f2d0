/*
 * Maps each Situation to the token used in phrase keys by array position, and maps a token back by
 * linear search. The order of the token array must follow Situation, because casts in both
 * directions rely on it.
 */
namespace PRIRONOR.Dialogue.Rules {
  /// <summary>Tokens de situación en las claves: solo letras, sin guion bajo;
  /// el orden es el de Situation.</summary>
  public static class SituationNames {
    public static int Count { get { return Tokens.Length; } }
    private static readonly string[] Tokens = {
      "seguir", "esperar", "lidermuerto", "aliadomuerto", "huir", "curo", "ayuda", "liderherido", "bebo",
      "jefe", "reencuentro", "muchos", "combate", "baja", "bajalider", "finherido", "fincombate", "bioma",
      "noche", "lluvia", "cansado", "cargado", "nadando", "hoguera", "respuesta", "broma", "anecdota",
      "saludo", "heridoajeno", "ambiente", "finduro", "vuelvelider", "nieve", "confianza",
      "recuerdo", "jefevencido", "construir", "dormir", "mazmorra", "equiponuevo",
      "lanzo", "barco", "orsted", "patrulla", "corro", "cocinar", "pescar", "luto", "llamada", "gesto"
    };
    public static string Token(Situation s) { return Tokens[(int)s]; }
    /// <summary>
    /// Matching is exact and case-sensitive. An unknown token returns false with position 0 as the
    /// out value.
    /// </summary>
    public static bool TryParse(string token, out Situation s) {
      for (int i = 0; i < Tokens.Length; i++)
        if (Tokens[i] == token) { s = (Situation)i; return true; }
      s = Situation.Follow; return false;
    }
  }
}
