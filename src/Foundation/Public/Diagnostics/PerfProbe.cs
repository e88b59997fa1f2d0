namespace PRIRONOR.Foundation.Public.Diagnostics;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text;

/// <summary>
/// Sections named at the place where the cost is paid. Each section accumulates time,
/// calls, the slowest call, allocated memory and gen-0 collections until the next report.
/// </summary>
public static class PerfProbe {
  public static bool Enabled => _enabled;

  // Stopwatch ticks are not seconds on every runtime; only scale into milliseconds for output.
  private static readonly double ToMs = 1000.0 / Stopwatch.Frequency;

  // Id 0 means "disabled" and never touches a collection. Sections get ids on registration.
  private static readonly List<string> Names = new(64) { null };
  private static readonly Dictionary<string, int> ByName = new(StringComparer.Ordinal);

  // Ids for computed names, one slot per distinct type. Registering the name happens once
  // per pairing, not once per write.
  private static readonly List<Dictionary<Type, int>> Groups = new(16) { null };
  private static readonly List<string> GroupNames = new(16) { null };

  /// <summary>
  /// All six arrays are indexed by section id and grow together. They must keep the same length.
  /// </summary>
  private static long[] _ticks = new long[64];
  private static long[] _max = new long[64];
  private static long[] _allocated = new long[64];
  private static int[] _calls = new int[64];
  private static int[] _collections = new int[64];
  private static bool[] _maxHadCollection = new bool[64];

  private static bool _enabled;

  public struct Scope {
    internal int Id;
    internal long Start;
    internal long Memory;
    internal int Collections;
  }

  /// <summary>Stable, unique id for a section. Call once, cache the result.</summary>
  public static int Register(string name) {
    if (string.IsNullOrEmpty(name))
      throw new ArgumentException("A section needs a name.", nameof(name));

    if (ByName.TryGetValue(name, out int existing))
      return existing;

    // Ids are dense and never reused, so the arrays only ever grow.
    int id = Names.Count;
    Names.Add(name);
    ByName.Add(name, id);
    Grow(id + 1);
    return id;
  }

  /// <summary>
  /// Id for a section whose name depends on a type. The full name is built only once per
  /// type, the first time such a section is measured.
  /// </summary>
  public static int RegisterGroup(string name) {
    if (string.IsNullOrEmpty(name))
      throw new ArgumentException("A group needs a name.", nameof(name));

    // This is a linear search, which is fine for a handful of groups. A name that repeats returns
    // its existing id.
    for (int i = 1; i < GroupNames.Count; i++) {
      if (GroupNames[i] == name)
        return i;
    }

    GroupNames.Add(name);
    Groups.Add(new Dictionary<Type, int>());
    return GroupNames.Count - 1;
  }

  /// <summary>
  /// Measures until <see cref="End"/>. An id of zero or less, or a disabled probe, gives an
  /// empty scope, so call sites guard nothing. GC counters are read before and after.
  /// </summary>
  public static Scope Begin(int id) {
    // Zero or negative ids, and a disabled probe, return the default scope. Nothing is measured
    // and nothing is stored.
    if (!_enabled || id <= 0)
      return default;

    return new Scope {
      Id = id,
      Collections = GC.CollectionCount(0),
      Memory = GC.GetTotalMemory(false),
      Start = Stopwatch.GetTimestamp()
    };
  }

  /// <summary>Measures a section whose name is the group plus a type, without ever building that name unless the section is open.</summary>
  public static Scope Begin(int group, Type type) {
    if (!_enabled || group <= 0 || group >= Groups.Count || type == null)
      return default;

    Dictionary<Type, int> byType = Groups[group];
    if (!byType.TryGetValue(type, out int id)) {
      // The full name is built only the first time a type is seen. Later calls for that type use
      // the id cached in the dictionary.
      id = Register(GroupNames[group] + "<" + type.FullName + ">");
      byType.Add(type, id);
    }

    return Begin(id);
  }

  public static void End(Scope scope) {
    if (scope.Id <= 0 || !_enabled)
      return;

    long elapsed = Stopwatch.GetTimestamp() - scope.Start;
    int id = scope.Id;
    // A scope started before the arrays grew could have a larger id than they hold. It is dropped
    // so it cannot index out of range.
    if (id >= _calls.Length)
      return;

    bool collected = GC.CollectionCount(0) != scope.Collections;
    _ticks[id] += elapsed;
    _calls[id]++;

    if (collected) {
      // A gen-0 collection makes the memory delta meaningless, so the max flags it and
      // the allocation total is left out.
      _collections[id]++;
    }
    else {
      long allocated = GC.GetTotalMemory(false) - scope.Memory;
      // A negative delta means memory was freed. It is ignored so that the allocation total only
      // grows.
      if (allocated > 0)
        _allocated[id] += allocated;
    }

    if (elapsed > _max[id]) {
      _max[id] = elapsed;
      _maxHadCollection[id] = collected;
    }
  }

  internal static void SetEnabled(bool enabled) {
    _enabled = enabled;
    // Turning the probe on or off discards any partial interval.
    Reset();
  }

  /// <summary>Writes the buckets since the last dump and starts fresh, so each line is one interval.</summary>
  internal static void AppendReport(StringBuilder text, int frames) {
    int count = Names.Count;
    var order = new List<int>(count);
    for (int id = 1; id < count; id++) {
      if (_calls[id] > 0)
        order.Add(id);
    }

    // Most accumulated time first: the list reads as a budget, not as registration order.
    order.Sort((a, b) => _ticks[b].CompareTo(_ticks[a]));

    for (int i = 0; i < order.Count; i++) {
      int id = order[i];
      // Mean is over frames, so it reads on the same scale as the frame line.
      text.AppendFormat(CultureInfo.InvariantCulture,
        "SECTION {0:F3}ms/frame calls={1} max={2:F3}ms{3} alloc={4:F1}KiB gc-during={5} {6}\n",
        _ticks[id] * ToMs / Math.Max(1, frames), _calls[id], _max[id] * ToMs,
        _maxHadCollection[id] ? " (GC in max)" : "", _allocated[id] / 1024.0, _collections[id], Names[id]);
    }

    Reset();
  }

  internal static void Reset() {
    Array.Clear(_ticks, 0, _ticks.Length);
    Array.Clear(_max, 0, _max.Length);
    Array.Clear(_allocated, 0, _allocated.Length);
    Array.Clear(_calls, 0, _calls.Length);
    Array.Clear(_collections, 0, _collections.Length);
    Array.Clear(_maxHadCollection, 0, _maxHadCollection.Length);
  }

  /// <summary>Name of a section, or null for an unknown id.</summary>
  internal static string NameOf(int id) =>
    id > 0 && id < Names.Count ? Names[id] : null;

  /// <summary>Calls accumulated so far in the current interval. Read before the dump resets it, to say how many times a section ran.</summary>
  internal static int CallsOf(int id) =>
    id > 0 && id < _calls.Length ? _calls[id] : 0;

  private static void Grow(int size) {
    if (size <= _calls.Length)
      return;

    // Capacity at least doubles, so a growth spurt of registrations resizes only a few times. For
    // example, id 64 grows the arrays from 64 to 128.
    int capacity = Math.Max(size, _calls.Length * 2);
    Array.Resize(ref _ticks, capacity);
    Array.Resize(ref _max, capacity);
    Array.Resize(ref _allocated, capacity);
    Array.Resize(ref _calls, capacity);
    Array.Resize(ref _collections, capacity);
    Array.Resize(ref _maxHadCollection, capacity);
  }
}
