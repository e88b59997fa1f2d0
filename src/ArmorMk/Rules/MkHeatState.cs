using UnityEngine;

namespace PRIRONOR.ArmorMk.Rules
{
    /// <summary>
    /// Barrel heat from 0 to 1. Each shot adds 1/attempts; after half a second without a shot the
    /// barrel cools from full in the cooldown seconds. Full heat overheats it until it is cold.
    /// </summary>
    internal sealed class MkHeatState
    {
        private const float CoolDelay = 0.5f;
        private float _lastAdvance = -1f;
        private float _lastShot = -999f;

        internal float Level { get; private set; }
        internal bool IsOverheated { get; private set; }

        internal void Reset()
        {
            Level = 0f;
            IsOverheated = false;
            _lastAdvance = -1f;
            _lastShot = -999f;
        }

        internal void Advance(float now, float cooldown)
        {
            float elapsed = _lastAdvance < 0f ? 0f : now - _lastAdvance;
            _lastAdvance = now;
            if (elapsed <= 0f || now - _lastShot < CoolDelay) return;
            Level = Mathf.Max(0f, Level - elapsed / Mathf.Max(0.01f, cooldown));
            if (Level <= 0f) IsOverheated = false;
        }

        /// <summary>
        /// The shot that fills the barrel still fires; the next one is refused until it cools.
        /// </summary>
        internal bool TryShot(float now, float attempts, float cooldown)
        {
            Advance(now, cooldown);
            if (IsOverheated) return false;
            _lastShot = now;
            Level = Mathf.Min(1f, Level + 1f / Mathf.Max(1f, attempts));
            if (Level >= 1f) IsOverheated = true;
            return true;
        }
    }
}
