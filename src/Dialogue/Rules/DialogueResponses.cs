using System;
using System.Collections.Generic;

namespace PRIRONOR.Dialogue.Rules {
  /// <summary>Qué hace el compañero cuando el jugador le hace una animación:
  /// un gesto y el acento de la frase con que contesta.</summary>
  public sealed class EmoteResponse {
    public readonly string Gesture;
    public readonly string Shade;
    public readonly string GestureTrigger;
    public readonly string PhraseShade;
    public EmoteResponse(string gesture, string shade, string phraseShade = null) {
      // Without its own phrase shade, the response reuses the gesture shade.
      Gesture = gesture; Shade = shade; PhraseShade = phraseShade ?? shade;
      // The animation trigger is always "emote_" followed by the gesture name.
      GestureTrigger = "emote_" + gesture;
    }
  }
  /// <summary>Regla pura: de la animación del jugador a la respuesta.</summary>
  public static class EmoteResponseRules {
    /// <summary>Respuesta para una animación sin entrada propia.</summary>
    private static readonly EmoteResponse Curious = new EmoteResponse("shrug", "curious");
    /// <summary>Respuesta a un gesto de afecto entre dos de modelo 0.</summary>
    private static readonly EmoteResponse Comrade = new EmoteResponse("nonono", "comrade");
    /// <summary>Respuesta a un gesto de afecto que no se devuelve.</summary>
    private static readonly EmoteResponse Reserved = new EmoteResponse("shrug", "reserved");
    private static readonly Dictionary<string, EmoteResponse> Responses = new Dictionary<string, EmoteResponse> {
      { "wave", new EmoteResponse("wave","greeting","wave") }, { "sit", new EmoteResponse("thumbsup","agree","sit") },
      { "bow", new EmoteResponse("bow","respect","bow") }, { "cheer", new EmoteResponse("cheer","celebrate","cheer") },
      { "dance", new EmoteResponse("cheer","celebrate","dance") },
      { "laugh", new EmoteResponse("laugh","amused","laugh") }, { "thumbsup", new EmoteResponse("thumbsup","agree","thumbsup") },
      { "nonono", new EmoteResponse("shrug","disagree","nonono") },
      { "despair", new EmoteResponse("comehere","comfort","despair") }, { "cry", new EmoteResponse("comehere","comfort","cry") },
      { "cower", new EmoteResponse("comehere","comfort","cower") },
      { "challenge", new EmoteResponse("flex","brave","challenge") }, { "flex", new EmoteResponse("thumbsup","brave","flex") },
      { "roar", new EmoteResponse("cheer","brave","roar") },
      { "point", new EmoteResponse("thumbsup","agree","point") }, { "comehere", new EmoteResponse("wave","greeting","comehere") },
      { "blowkiss", new EmoteResponse("blowkiss","affectionate","blowkiss") }, { "loveyou", new EmoteResponse("blowkiss","affectionate","loveyou") },
      { "headbang", new EmoteResponse("cheer","celebrate","headbang") }, { "kneel", new EmoteResponse("bow","respect","kneel") },
      { "shrug", new EmoteResponse("shrug","curious","shrug") }, { "relax", new EmoteResponse("thumbsup","agree","relax") },
      { "toast", new EmoteResponse("cheer","celebrate","toast") },
      { "rest", new EmoteResponse("thumbsup","agree","rest") }, { "vibe", new EmoteResponse("cheer","celebrate","vibe") },
    };

    public const float Range = 12f;
    /// <summary>Enfriamiento por compañero: frena disparos repetidos de la
    /// misma animación sin estorbar el uso normal.</summary>
    public const float Cooldown = 10f;
    public static bool MayReturnAffection(int npcModel, int playerModel) {
      bool bothHuman = (npcModel == 0 || npcModel == 1) && (playerModel == 0 || playerModel == 1);
      // Only models 0 and 1 count, and they must differ; unknown models (-1) never qualify.
      return bothHuman && npcModel != playerModel;
    }
    public static EmoteResponse For(string emote) {
      // With models -1, affection emotes always return Reserved.
      return For(emote, -1, -1);
    }
    /// <summary>Un beso o un «te quiero» solo se devuelve entre modelos
    /// 0 y 1 distintos; si no, la respuesta es Comrade entre dos de
    /// modelo 0 y Reserved en el resto.</summary>
    public static EmoteResponse For(string emote, int npcModel, int playerModel) {
      if (string.IsNullOrEmpty(emote)) return null;
      // Affection emotes are checked before the table lookup, so their table entries only apply
      // when the models qualify.
      if ((emote == "blowkiss" || emote == "loveyou")
          && !MayReturnAffection(npcModel, playerModel))
        return npcModel == 0 && playerModel == 0 ? Comrade : Reserved;
      EmoteResponse response;
      // Unknown emotes fall back to Curious; only null or empty return null.
      return Responses.TryGetValue(emote, out response) ? response : Curious;
    }
  }
}
