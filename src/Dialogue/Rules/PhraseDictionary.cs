/*
 * Parses catalogued phrase keys into source, situation, optional shade and variant, groups the
 * accepted ones under a source|situation|shade index, and serves them per profile. PhraseSelector
 * builds the dictionary lazily from its key supplier, accepting only sources named by registered
 * profiles, and keeps one PhraseBag per requested index so repeated picks cycle through every
 * variant. Registering a profile or calling Reset discards both the bags and the dictionary, so
 * the next pick rebuilds them. Pick tries the shaded bag first and falls back to the unshaded one.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PRIRONOR.Dialogue.Rules {
  /// <summary>Clave catalogada: dialogo_{fuente}_{situación}[_{acento}][_{n}].
  /// El acento es opcional.</summary>
  public struct PhraseKey {
    public const string Prefix = "dialogo_";
    public string Key, Source, Shade;
    public Situation Situation;
    public int Variant;
    /// <summary>
    /// Example: "dialogo_gen_saludo_tormenta_3" splits into gen, saludo, tormenta, 3 and gives
    /// variant 3 with shade "tormenta"; "dialogo_gen_saludo" gives variant 1 and no shade. A
    /// trailing number counts as a variant only when there are more than two parts, and "_1" or
    /// lower is rejected because the first variant carries no number.
    /// </summary>
    public static bool TryParse(string key, out PhraseKey r, out string reason) {
      r = default(PhraseKey); reason = null;
      if (key == null || !key.StartsWith(Prefix, StringComparison.Ordinal)) { reason = "no dialogo_ prefix"; return false; }
      var parts = key.Substring(Prefix.Length).Split('_');
      if (parts.Length < 2 || parts[0].Length == 0) { reason = "missing source or situation"; return false; }
      Situation situation;
      if (!SituationNames.TryParse(parts[1], out situation)) { reason = "unknown situation '" + parts[1] + "'"; return false; }
      int end = parts.Length, variant = 1, n;
      if (end > 2 && int.TryParse(parts[end - 1], out n)) {
        if (n < 2) { reason = "variant " + n + " (the first has no number)"; return false; }
        variant = n; end--; }
      // Middle parts are joined back with underscores, so a shade may itself contain underscores.
      string shade = end > 2 ? string.Join("_", parts, 2, end - 2) : null;
      r = new PhraseKey { Key = key, Source = parts[0], Situation = situation, Shade = shade, Variant = variant };
      return true;
    }
    /// <summary>
    /// A null shade adds an empty segment, so null and "" share one index, e.g. "gen|27|".
    /// </summary>
    public static string Index(string source, Situation s, string shade) {
      return source + "|" + ((int)s) + "|" + shade;
    }
  }

  /// <summary>Se construye una vez: la tabla agrupada, el total y las
  /// claves rechazadas con su motivo.</summary>
  public sealed class PhraseDictionary {
    private static readonly string[] Empty = new string[0];
    private readonly Dictionary<string, string[]> _index = new Dictionary<string, string[]>(StringComparer.Ordinal);
    private readonly List<string> _rejected = new List<string>();
    public int Total { get; private set; }
    public IList<string> Rejected { get { return _rejected; } }

    /// <summary>
    /// A null validSources accepts every source. Rejected keys are kept with their reason instead
    /// of throwing.
    /// </summary>
    public static PhraseDictionary Build(IEnumerable<string> keys, ICollection<string> validSources) {
      var d = new PhraseDictionary();
      var groups = new Dictionary<string, List<PhraseKey>>(StringComparer.Ordinal);
      foreach (var key in keys) {
        PhraseKey p; string reason;
        if (!PhraseKey.TryParse(key, out p, out reason)) { d._rejected.Add(key + ": " + reason); continue; }
        if (validSources != null && !validSources.Contains(p.Source)) { d._rejected.Add(key + ": source without profile '" + p.Source + "'"); continue; }
        var index = PhraseKey.Index(p.Source, p.Situation, p.Shade);
        List<PhraseKey> group;
        if (!groups.TryGetValue(index, out group)) groups[index] = group = new List<PhraseKey>();
        group.Add(p);
      }
      foreach (var g in groups) {
        // Each group is ordered by variant, so the base phrase comes before _2, _3 and so on.
        // Total counts only accepted keys.
        g.Value.Sort((a, b) => a.Variant.CompareTo(b.Variant));
        var keysInOrder = new string[g.Value.Count];
        for (int i = 0; i < keysInOrder.Length; i++) keysInOrder[i] = g.Value[i].Key;
        d._index[g.Key] = keysInOrder; d.Total += keysInOrder.Length;
      }
      return d;
    }

    public string[] Of(string source, Situation s, string shade) {
      string[] keys;
      return _index.TryGetValue(PhraseKey.Index(source, s, shade), out keys) ? keys : Empty;
    }
    /// <summary>
    /// Sources are concatenated in the given order, so a profile's own phrases precede the generic
    /// ones in the combined array.
    /// </summary>
    public string[] Of(string[] sources, Situation s, string shade) {
      int count = 0;
      for (int i = 0; i < sources.Length; i++) count += Of(sources[i], s, shade).Length;
      if (count == 0) return Empty;
      var grouped = new string[count]; int o = 0;
      for (int i = 0; i < sources.Length; i++) { var part = Of(sources[i], s, shade);
        Array.Copy(part, 0, grouped, o, part.Length); o += part.Length; }
      return grouped;
    }
  }

  /// <summary>De qué fuentes toma sus frases una personalidad. Sin fuentes
  /// explícitas, la propia.</summary>
  public sealed class DialogueProfile {
    public readonly string Id;
    /// <summary>El orden importa: la fuente propia va antes que la del genérico.</summary>
    public readonly string[] Sources;
    public DialogueProfile(string id, params string[] sources) {
      // A null or empty source list falls back to the profile's own id.
      Id = id; Sources = sources != null && sources.Length > 0 ? sources : new[] { id };
    }
  }

  /// <summary>Elige frases por perfil, situación y acento. Cada perfil
  /// registrado (Register) vacía las bolsas y rehace el diccionario.</summary>
  public sealed class PhraseSelector {
    public const string Generic = "gen";
    private readonly Func<System.Collections.Generic.IEnumerable<string>> _keys;
    private PhraseDictionary _dictionary;
    private readonly Dictionary<string, DialogueProfile> _profiles = new Dictionary<string, DialogueProfile>(StringComparer.Ordinal);
    private readonly Dictionary<string, PhraseBag> _bags = new Dictionary<string, PhraseBag>(StringComparer.Ordinal);
    public PhraseSelector(Func<System.Collections.Generic.IEnumerable<string>> keys) {
      _keys = keys;
      Register(new DialogueProfile(Generic));
      Register(new DialogueProfile("orsted"));
      Register(new DialogueProfile("maestro", "maestro", Generic));
      Register(new DialogueProfile("guardia", "guardia", Generic));
    }
    public void Register(DialogueProfile profile) { _profiles[profile.Id] = profile; Reset(); }
    public bool Has(string id) { return id != null && _profiles.ContainsKey(id); }
    /// <summary>
    /// Built on first use after a reset. It calls the key supplier again each time, so keys added
    /// since the last build are picked up.
    /// </summary>
    public PhraseDictionary Dictionary { get {
      if (_dictionary != null) return _dictionary;
      var sources = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
      foreach (var profile in _profiles.Values) foreach (var s in profile.Sources) sources.Add(s);
      _dictionary = PhraseDictionary.Build(_keys(), sources);
      return _dictionary;
    } }

    /// <summary>Con mezcla, el acento se usa tres de cada cinco veces;
    /// si no hay frase con acento, sale la del registro habitual.</summary>
    public string Pick(string profile, Situation s, string shade, float now, bool mix, Func<double> random) {
      // Urgent situations and emotes let a bag reshuffle at once instead of waiting out the
      // no-repeat period.
      bool urgent = DialogueRules.IsUrgent(s) || s == Situation.Emote;
      // With mix, the shade is tried only when random() is at least 0.4, which is three times in
      // five. Without mix, a non-null shade is always tried first. An empty or waiting shaded bag
      // falls through to the plain one.
      if (shade != null && (!mix || random() >= 0.4)) {
        var picked = Bag(profile, s, shade).Draw(now, urgent, random);
        if (picked != null) return picked;
      }
      return Bag(profile, s, null).Draw(now, urgent, random);
    }

    private PhraseBag Bag(string profile, Situation s, string shade) {
      var index = PhraseKey.Index(profile, s, shade);
      PhraseBag bag;
      if (_bags.TryGetValue(index, out bag)) return bag;
      DialogueProfile own;
      // An unknown or null profile draws from the generic profile's sources. The bag is still
      // cached under the requested name.
      if (!_profiles.TryGetValue(profile ?? Generic, out own)) own = _profiles[Generic];
      bag = new PhraseBag(Dictionary.Of(own.Sources, s, shade));
      _bags[index] = bag; return bag;
    }
    /// <summary>
    /// Bags hold the shuffle position and refill time, so clearing them restarts every cycle.
    /// </summary>
    public void Reset() { _bags.Clear(); _dictionary = null; }
  }
}
