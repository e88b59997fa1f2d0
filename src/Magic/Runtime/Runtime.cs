/*
 * Provides an opt-in profiler and an accessor for the character list. Callers wrap work in Measure
 * inside a using block, and disposing the sample adds the elapsed Stopwatch ticks under a name.
 * Counters tally visuals, materials and RPCs. Each EndFrame call counts one frame, and every 10
 * seconds the totals are logged and reset. All of this does nothing while the config switch is
 * off.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using BepInEx.Configuration;
using UnityEngine;

namespace PRIRONOR.Magic.Runtime
{
    internal static class MagicProfiler
    {
        private const float DumpSeconds = 10f;

        private sealed class Entry
        {
            internal long Ticks;
            internal long MaxTicks;
            internal int Calls;
        }

        private static ConfigEntry<bool> _enabled;
        private static readonly Dictionary<string, Entry> Entries = new Dictionary<string, Entry>();
        private static readonly StringBuilder Text = new StringBuilder(512);
        private static float _nextDump;
        private static int _frames;
        private static int _visuals;
        private static int _materials;
        private static int _rpcs;

        internal static bool Enabled => _enabled != null && _enabled.Value;

        internal static void Bind(ConfigFile config)
        {
            _enabled = config.Bind("Debug", "Profiler", false,
                "Logs MT.Magic timings (ms per system), spawned visuals, created materials and sent RPCs every 10 seconds. Leave off while playing.");
        }

        internal static Sample Measure(string name)
        {
            // When disabled, the default Sample has a null name, so its Dispose records nothing
            // and timing costs only the flag check.
            return Enabled ? new Sample(name, Stopwatch.GetTimestamp()) : new Sample();
        }

        internal static void CountVisual()
        {
            if (Enabled) _visuals++;
        }

        internal static void CountMaterial()
        {
            if (Enabled) _materials++;
        }

        internal static void CountRpc()
        {
            if (Enabled) _rpcs++;
        }

        internal static void EndFrame()
        {
            if (!Enabled) return;
            _frames++;
            float now = Time.unscaledTime;
            // The first enabled call only schedules a dump 10 s ahead, so the first report covers
            // a full window.
            if (_nextDump <= 0f)
            {
                _nextDump = now + DumpSeconds;
                return;
            }

            if (now < _nextDump) return;

            Dump(now);
        }

        private static void Record(string name, long start)
        {
            long ticks = Stopwatch.GetTimestamp() - start;
            Entry entry;
            if (!Entries.TryGetValue(name, out entry))
            {
                Entries[name] = entry = new Entry();
            }

            entry.Ticks += ticks;
            ++entry.Calls;
            if (ticks > entry.MaxTicks) entry.MaxTicks = ticks;
        }

        private static void Dump(float now)
        {
            // Converts ticks to milliseconds. The per-frame figure divides a system's total by the
            // frame count, so 5 ms over 500 frames reads 0.010 ms/frame, while max is the longest
            // single call.
            double msPerTick = 1000.0 / Stopwatch.Frequency;
            int frames = Math.Max(1, _frames);
            Text.Length = 0;
            Text.Append("[MT.Magic profiler] ").Append(frames).Append(" frames");
            foreach (KeyValuePair<string, Entry> pair in Entries)
            {
                Entry entry = pair.Value;
                // Entries stay in the dictionary after a reset, so a name with no calls in this
                // window is skipped rather than printed as zeros.
                if (entry.Calls == 0) continue;
                Text.Append("\n  ").Append(pair.Key)
                    .Append(": ")
                    .Append((entry.Ticks * msPerTick / frames).ToString("0.000"))
                    .Append(" ms/frame, max ")
                    .Append((entry.MaxTicks * msPerTick).ToString("0.000"))
                    .Append(" ms, calls ")
                    .Append(entry.Calls);
                entry.Ticks = entry.MaxTicks = 0L;
                entry.Calls = 0;
            }

            // RPC/s divides the count by the fixed 10 s window, not by the actual elapsed time.
            Text.Append("\n  visuals spawned: ").Append(_visuals)
                .Append(", materials created: ").Append(_materials)
                .Append(", RPC/s: ").Append((_rpcs / DumpSeconds).ToString("0.0"));
            UnityEngine.Debug.Log(Text.ToString());
            _frames = _visuals = _materials = _rpcs = 0;
            _nextDump = now + DumpSeconds;
        }

        /// <summary>
        /// A value type, so Measure returns it without a heap allocation.
        /// </summary>
        internal struct Sample : IDisposable
        {
            private readonly string _name;
            private readonly long _start;

            internal Sample(string name, long start) { _name = name; _start = start; }

            public void Dispose() { if (_name != null) Record(_name, _start); }
        }
    }

    internal static class MagicQuery
    {
        /// <summary>
        /// Returns the game's own character list rather than building a new one.
        /// </summary>
        internal static System.Collections.Generic.List<Character> All => Character.GetAllCharacters();
    }
}
