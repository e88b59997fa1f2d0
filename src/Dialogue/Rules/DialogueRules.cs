namespace PRIRONOR.Dialogue.Rules {
  /// <summary>Catálogo, prioridad y elección pura. Unity queda fuera.</summary>
  public static class DialogueRules {
    /// <summary>
    /// Priority 70 and above counts as urgent: it uses the short 2 s gap and ignores chattiness and
    /// the global gap.
    /// </summary>
    public const int Urgent = 70, GroupBypass = 85;
    public const float UrgentGap = 2f, NormalGap = 8f, AmbientSilence = 60f, GroupGap = 4f, GlobalGap = 15f, NoRepeat = 1800f;
    public const float StormWind = 0.7f;
    public static readonly int Total = SituationNames.Count;

    private static SituationDef D(int priority, float cooldown, float chance, bool ambient = false) {
      return new SituationDef { Priority = priority, Cooldown = cooldown, Chance = chance, Ambient = ambient };
    }

    // El catálogo se resuelve al cargar la clase, no por frase hablada.
    public static readonly SituationDef[] Defs = Create();
    /// <summary>
    /// Ties in priority keep the catalogue order, so Order is stable: e.g. 25 at indices 18, 19 and
    /// 32 stays 18, 19, 32. Defs must be built before this line runs.
    /// </summary>
    public static readonly int[] Order = Sort();
    public static readonly int[] TrustThresholds = { 0, 8, 25, 60 };
    // Índices en el orden de SituationNames.
    private static SituationDef[] Create() {
      var d = new SituationDef[SituationNames.Count];
      d[0] = D(100, 5, 1);
      d[1] = D(100, 5, 1);
      d[2] = D(95, AmbientSilence, 1);
      d[3] = D(92, 45, 1);
      d[4] = D(90, 25, 1);
      d[5] = D(GroupBypass, 10, 0.8f);
      d[6] = D(80, 30, .9f);
      d[7] = D(75, 30, .8f);
      d[8] = D(Urgent, 20, .6f);
      d[9] = D(Urgent, AmbientSilence, 1);
      d[10] = D(65, 300, 1);
      d[11] = D(60, AmbientSilence, .5f);
      d[12] = D(50, 40, .25f);
      d[13] = D(45, 30, .2f);
      d[14] = D(45, 40, .35f);
      d[15] = D(40, 30, .8f);
      d[16] = D(35, AmbientSilence, .25f);
      d[17] = D(30, 90, .9f);
      d[18] = D(25, 600, .8f);
      d[19] = D(25, 600, .6f);
      d[20] = D(20, 90, .5f);
      d[21] = D(20, 180, .6f);
      d[22] = D(20, 120, .5f);
      d[23] = D(20, 240, .5f);
      d[24] = D(15, 10, 1);
      d[25] = D(10, 150, .2f, ambient: true);
      d[26] = D(10, 200, .15f, ambient: true);
      d[27] = D(60, 20, .9f);
      d[28] = D(30, 90, StormWind);
      d[29] = D(10, 120, .25f, ambient: true);
      d[30] = D(40, 45, StormWind);
      d[31] = D(62, AmbientSilence, 1);
      d[32] = D(25, 600, .6f);
      d[33] = D(64, AmbientSilence, 1);
      d[34] = D(10, 300, .25f, ambient: true);
      d[35] = D(88, 30, 1);
      d[36] = D(15, 300, .3f, ambient: true);
      d[37] = D(30, 600, .8f);
      d[38] = D(35, 300, .8f);
      d[39] = D(30, 120, StormWind);
      d[40] = D(72, 4, 1);
      d[41] = D(22, 150, .6f);
      d[42] = D(58, 120, .8f);
      d[43] = D(18, 180, .5f);
      d[44] = D(18, 180, .5f);
      d[45] = D(22, 180, StormWind);
      d[46] = D(18, 180, .5f);
      d[47] = D(38, 180, .8f);
      d[48] = D(24, 30, .9f);
      d[49] = D(55, 10, 1);
      return d;
    }

    private static int[] Sort() {
      var k = new int[Defs.Length];
      for (int i = 0; i < k.Length; i++) k[i] = i;
      System.Array.Sort(k, (a, b) => Defs[b].Priority != Defs[a].Priority ? Defs[b].Priority.CompareTo(Defs[a].Priority) : a.CompareTo(b));
      return k;
    }

    /// <summary>
    /// Emote is not urgent by this rule; PhraseSelector.Pick adds it by hand.
    /// </summary>
    public static bool IsUrgent(Situation s) { return Defs[(int)s].Priority >= Urgent; }

    public static int Choose(bool[] active, float[] readyAt, float now, float lastSaid, float lastGlobal, bool inCombat, float chattiness, System.Func<double> random) {
      // Floor of 0.5 so that low chattiness at most doubles the gaps instead of dividing by zero.
      var moreSpeech = System.Math.Max(0.5f, chattiness);
      for (int n = 0; n < Order.Length; n++) {
        int s = Order[n];
        if (!active[s] || now < readyAt[s]) continue;
        var definition = Defs[s];
        bool urgent = definition.Priority >= Urgent;
        if (now - lastSaid < (urgent ? UrgentGap : NormalGap)) continue;
        // Zero chattiness silences every non-urgent line, while urgent ones still pass.
        if (!urgent && chattiness <= 0f || (!urgent && now - lastGlobal < GlobalGap / moreSpeech)) continue;
        // Ambient lines wait for 60 s of silence after either the last line or the last global
        // one, scaled by chattiness; e.g. chattiness 2 gives 30 s. They never play in combat.
        if (definition.Ambient && (inCombat || now - System.Math.Max(lastSaid, lastGlobal) < AmbientSilence / moreSpeech)) continue;
        float chance = urgent ? definition.Chance : System.Math.Min(1f, definition.Chance * chattiness);
        if (random() < chance) {
          readyAt[s] = now + Cooldown(s, chattiness);
          return s;
        }
        // A failed chance roll still pushes the situation back by half its cooldown, so it does
        // not retry on every frame.
        readyAt[s] = now + Cooldown(s, chattiness) * .5f;
      }
      return -1;
    }

    /// <summary>Lo ambiente respeta la vivacidad del jugador.</summary>
    public static float Cooldown(int situation, float chattiness) {
      var definition = Defs[situation];
      // Only ambient cooldowns scale; e.g. 150 s at chattiness 2 becomes 75 s, and at 0.2 it
      // becomes 300 s.
      return definition.Ambient ? definition.Cooldown / System.Math.Max(0.5f, chattiness) : definition.Cooldown;
    }

    /// <summary>Apaga las situaciones por debajo de la prioridad mínima.</summary>
    public static void KeepAtLeast(bool[] active, int minPriority) {
      for (int i = 0; i < active.Length; i++) if (Defs[i].Priority < minPriority) active[i] = false;
    }

    /// <summary>Desbloquea acentos:
    /// 0 conocido, 1 habitual, 2 íntimo, 3 fiel.</summary>
    public static int Trust(int days, int fights, int bosses, int saves) {
      // Weights: a day counts 1, a fight 0.5 and a boss 5. Negatives count as 0. E.g. 4 days, 6
      // fights and 1 boss give 12, which reaches tier 1.
      double weighted = System.Math.Max(0, days)*1.0+System.Math.Max(0, fights)*.5
        +System.Math.Max(0, bosses)*5+System.Math.Max(0, saves);
      int tier = 0;
      for (int i = 1; i < TrustThresholds.Length; i++)
        if (weighted >= TrustThresholds[i]) tier = i;
      return tier;
    }

    /// <summary>Reacción humana a una señal breve.</summary>
    public static float Reaction(bool urgent, double random) {
      double bounded = System.Math.Max(0, System.Math.Min(1, random));
      // Urgent reactions fall between 0.2 and 0.45 s, others between 0.6 and 1.4 s. Random values
      // outside 0..1 are clamped.
      return (float)(urgent ? .2+bounded*.25 : .6+bounded*.8);
    }
    /// <summary>Tiempo en pantalla según la longitud, entre 3 y 7 segundos.
    /// El suelo no se rebaja: un "sí" corto queda a la vista.</summary>
    public static float Duration(int letters) {
      // The clamp starts to matter past 9 letters; e.g. 40 letters give 4.9 s and 80 letters give
      // the 7 s cap.
      return System.Math.Max(3f, System.Math.Min(7f, 2.5f + letters * 0.06f));
    }

    /// <summary>Acento de la voz a bordo: nadando, zarpando o con viento
    /// de tormenta; si no, ninguno.</summary>
    public static string ShipShade(bool setSail, bool speakerSwimming, float wind) {
      if (speakerSwimming) return "nado";
      if (setSail) return "zarpa";
      return wind >= StormWind ? "tormenta" : null;
    }

    /// <summary>Cómo cerró una pelea. 30 = se fue la mano: cae un aliado,
    /// alguien propio a media vida, la pelea se alargó o eran muchos.
    /// 15 = el líder quedó a media vida. 16 = limpia: todos enteros, corta,
    /// unos pocos. -1 = un cierre de en medio: no se dice nada.</summary>
    public static int CombatEnd(bool allyFell, float leaderHealth, float lowestOwnHealth, float seconds, int maxEnemies) {
      if (allyFell) return 30;
      // Checked before the hard-end tests, so a leader at half health returns 15 even in a long
      // fight.
      if (leaderHealth < 0.5f) return 15;
      if (lowestOwnHealth < 0.5f || seconds > 45f || maxEnemies >= 4) return 30;
      // StormWind is reused here as a 0.7 health threshold.
      if (seconds < 30f && maxEnemies <= 2 && lowestOwnHealth > StormWind && leaderHealth > StormWind) return 16;
      return -1;
    }

    /// <summary>Qué pose acompaña a una situación; null si ninguna.</summary>
    public static string Gesture(Situation s) {
      switch (s) {
        case Situation.Reunion: case Situation.Greeting: case Situation.LeaderBack:
          return "wave";
        case Situation.BossDefeated:
          return "cheer";
        case Situation.Follow: case Situation.EndCombat: case Situation.Build: case Situation.NewGear:
          return "thumbsup";
        case Situation.Boss: case Situation.Many: case Situation.Combat:
          return "challenge";
        case Situation.Joke:
          return "laugh";
        case Situation.Reply: case Situation.Memory:
          return "shrug";
        case Situation.Biome: case Situation.Anecdote: case Situation.Dungeon:
          return "point";
        case Situation.Trust:
          return "bow";
        case Situation.Help: case Situation.LeaderHurt:
          return "comehere";
        case Situation.LeaderDied: case Situation.AllyDied: case Situation.EndHard:
          return "despair";
        case Situation.Wait:
          return "nonono";
        default:
          return null;
      }
    }

    /// <summary>Las situaciones de combate, cuyo gesto se hace sin detenerse.</summary>
    public static bool GestureWhileMoving(Situation s) {
      return s == Situation.Combat || s == Situation.Boss || s == Situation.Many;
    }

    /// <summary>Solo detalles de presentación: no pueden formar etiquetas ni saltos.</summary>
    public static string SanitizeArg(string arg) {
      if (string.IsNullOrEmpty(arg)) return string.Empty;
      arg = arg.Replace("<", "").Replace(">", "");
      // Angle brackets are removed before cutting, so the 64-character limit applies to the
      // cleaned text.
      return arg.Length > 64 ? arg.Substring(0, 64) : arg;
    }
  }
}
