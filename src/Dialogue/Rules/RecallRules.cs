using System.Collections.Generic;

namespace PRIRONOR.Dialogue.Rules {
  /// <summary>Convierte lo vivido en un tema solo cuando hay material para él.
  /// Los jefes se guardan como una lista de texto separada por comas.</summary>
  public static class RecallRules {
    public static void Candidates(int bosses, int days, int saves, int closeCalls, List<string> into) {
      into.Clear();
      if (bosses > 0) into.Add("jefe");
      if (days >= 3) into.Add("dias");
      if (saves >= 3) into.Add("salvo");
      if (closeCalls >= 1) into.Add("casi");
    }
    /// <summary>Lee una lista «jotunn,theelder»: sin repetidos ni vacíos.</summary>
    public static void ReadBosses(string data, List<string> into) {
      into.Clear();
      if (string.IsNullOrEmpty(data)) return;
      // Names are not trimmed, so " x" and "x" are different.
      foreach (var name in data.Split(',')) if (name.Length > 0 && !into.Contains(name)) into.Add(name);
    }
    public static bool AddBoss(List<string> bosses, string name) {
      // Comma-containing names are refused so that the stored list can still be read back.
      if (string.IsNullOrEmpty(name) || name.IndexOf(',') >= 0 || bosses.Contains(name)) return false;
      bosses.Add(name); return true;
    }
  }
}
