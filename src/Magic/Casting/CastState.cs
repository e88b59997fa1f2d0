/*
 * Holds the local cast's phase and timing plus per-spell cooldowns keyed without regard to case.
 * StartCast and Cancel set the phase, and Tick advances elapsed time and counts cooldowns down.
 * SetCooldown also starts the cooldown of a linked spell. _totalCooldowns keeps each cooldown's
 * starting length, so callers can show remaining against total.
 */
using System;
using System.Collections.Generic;

namespace PRIRONOR.Magic.Casting
{
    public sealed class CastState
    {
        private readonly Dictionary<string, float> _cooldowns = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, float> _totalCooldowns = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Reused on every Tick so counting down allocates nothing.
        /// </summary>
        private readonly List<KeyValuePair<string, float>> _cooldownSnapshot = new List<KeyValuePair<string, float>>(80);
        private readonly List<string> _cooldownsToClear = new List<string>(80);

        public CastPhase Phase { get; private set; }
        public PRIRONOR.Magic.Definitions.MagicSpellDefinition ActiveSpell { get; private set; }
        public float ElapsedTime { get; private set; }
        public float TargetTime { get; private set; }
        /// <summary>
        /// Targets at or below 0.001 read as complete. Elapsed 0.5 with target 2 gives 0.25.
        /// </summary>
        public float Progress => TargetTime > 0.001f ? Math.Min(1f, ElapsedTime / TargetTime) : 1f;

        public void StartCast(PRIRONOR.Magic.Definitions.MagicSpellDefinition spell, CastPhase phase, float duration)
        {
            ActiveSpell = spell;
            Phase = phase;
            ElapsedTime = 0f;
            TargetTime = duration;
        }

        public void Cancel()
        {
            Phase = CastPhase.Idle;
            ActiveSpell = null;
            ElapsedTime = 0f;
            TargetTime = 0f;
        }

        /// Drops all timed state for a new local-player generation.
        public void Reset()
        {
            Cancel();
            _cooldowns.Clear();
            _totalCooldowns.Clear();
            _cooldownSnapshot.Clear();
            _cooldownsToClear.Clear();
        }

        public void Tick(float dt)
        {
            if (Phase != CastPhase.Idle)
            {
                // Elapsed time keeps growing past the target, and Progress caps at 1.
                ElapsedTime += dt;
            }

            if (_cooldowns.Count > 0)
            {
                _cooldownSnapshot.Clear();
                // Values are copied out first because writing to a dictionary while enumerating it
                // throws.
                foreach (var kvp in _cooldowns)
                {
                    _cooldownSnapshot.Add(kvp);
                }

                _cooldownsToClear.Clear();
                for (int i = 0; i < _cooldownSnapshot.Count; i++)
                {
                    var kv = _cooldownSnapshot[i];
                    var key = kv.Key;
                    var next = kv.Value - dt;
                    // A remaining time of 0.1 with dt 0.25 gives −0.15, so the entry is removed.
                    if (next <= 0f)
                    {
                        _cooldownsToClear.Add(key);
                    }
                    else
                    {
                        _cooldowns[key] = next;
                    }
                }

                for (int i = 0; i < _cooldownsToClear.Count; i++)
                {
                    _cooldowns.Remove(_cooldownsToClear[i]);
                }
            }
        }

        public void SetCooldown(string spellId, float duration)
        {
            // Zero or negative durations are ignored and leave any existing cooldown in place.
            if (string.IsNullOrEmpty(spellId) || duration <= 0f) return;
            _cooldowns[spellId] = duration;
            _totalCooldowns[spellId] = duration;
            var linked = Magic.Definitions.MagicCooldownLinks.Linked(spellId);
            // The linked spell gets the same remaining and total time.
            if (linked != null) { _cooldowns[linked] = duration; _totalCooldowns[linked] = duration; }
        }

        public bool IsOnCooldown(string spellId, out float remaining, out float total)
        {
            remaining = 0f;
            total = 0f;
            if (string.IsNullOrEmpty(spellId)) return false;

            // A missing entry leaves remaining at 0 and total at 0.
            if (_cooldowns.TryGetValue(spellId, out remaining) && remaining > 0f)
            {
                _totalCooldowns.TryGetValue(spellId, out total);
                return true;
            }
            return false;
        }
    }
}
