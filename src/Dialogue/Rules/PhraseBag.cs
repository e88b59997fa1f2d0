using System;

namespace PRIRONOR.Dialogue.Rules {
  /// <summary>Una de cada vez; al agotarse, todas antes de repetir.
  /// La repetición espera 30 min; lo urgente no espera.</summary>
  public sealed class PhraseBag {
    private readonly string[] _keys;
    private int _index;
    private string _last;
    private float _filledAt = float.MinValue;
    public int Count { get { return _keys.Length; } }
    public PhraseBag(string[] keys) {
      // The bag clones its keys, so shuffling never reorders the dictionary's array.
      _keys = keys != null ? (string[])keys.Clone() : new string[0];
      // The index starts past the end so the first draw shuffles.
      _index = _keys.Length;
    }
    public string Draw(float now, bool canRepeat, Func<double> random) {
      if (_keys.Length == 0) return null;
      if (_index >= _keys.Length) {
        // A non-urgent bag that ran out within 30 min of its last refill gives nothing rather than
        // repeating.
        if (!canRepeat && _filledAt != float.MinValue && now - _filledAt < DialogueRules.NoRepeat) return null;
        // Fisher-Yates sobre el orden; la que cierra el ciclo no
        // regresa a abrirlo.
        for (int i = _keys.Length - 1; i > 0; i--) {
          // The clamp keeps j below i+1 even if random() returns 1.
          int j = (int)(Math.Max(0, Math.Min(0.999999, random())) * (i + 1));
          string swap = _keys[i]; _keys[i] = _keys[j]; _keys[j] = swap; }
        // If the new cycle would open with the line that closed the last one, it is swapped to the
        // end.
        if (_keys.Length > 1 && _keys[0] == _last) { string swap = _keys[0];
          _keys[0] = _keys[_keys.Length - 1]; _keys[_keys.Length - 1] = swap; }
        _index = 0; _filledAt = now; }
      return _last = _keys[_index++];
    }
  }
}
