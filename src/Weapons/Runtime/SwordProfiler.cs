/*
 * Collects wall-clock timings per name, plus counts of spawned visuals, created materials and sent
 * RPCs, and logs them in one summary per ten-second interval. Measure hands out a disposable
 * Sample whose Dispose feeds Record. EndFrame is meant to run once per frame: it counts frames and
 * calls Dump when the interval has passed. Dump writes the summary and zeroes every total. All
 * state is static and held in a plain Dictionary, so calls belong on a single thread.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using BepInEx.Configuration;
using UnityEngine;

namespace PRIRONOR.Weapons.Runtime
{
    /// <summary>Small debug-only timing accumulator. It writes one summary every ten seconds while the
    /// explicit diagnostic config is enabled, so normal play pays at most an inexpensive disabled flag check.</summary>
    internal static class SwordProfiler
    {
        private const float DumpSeconds = 10f;
        /// <summary>
        /// Null until Bind runs. Enabled reads false in that case, so every hook is a no-op before
        /// configuration.
        /// </summary>
        private static ConfigEntry<bool> _enabled;
        /// <summary>
        /// Entries are never removed; Dump zeroes their totals, and the zero-call skip keeps names
        /// that stopped being measured out of later logs.
        /// </summary>
        private static readonly Dictionary<string, Entry> Entries = new Dictionary<string, Entry>();
        private static readonly StringBuilder Text = new StringBuilder(512);
        private static float _nextDump;
        private static int _frames, _visuals, _materials, _rpcs;
        internal static bool Enabled { get { return _enabled != null && _enabled.Value; } }

        internal static void Bind(ConfigFile config)
        {
            _enabled = config.Bind("Debug", "Profiler", false, "Logs PRIRONOR.Sword timings (ms per system), spawned visuals, created materials and sent RPCs every 10 seconds. Leave off while playing.");
        }

        /// <summary>
        /// When disabled, this returns a default Sample whose null name makes Dispose do nothing.
        /// Whether a sample records is decided here, so turning the profiler off inside a using
        /// block still records that sample.
        /// </summary>
        internal static Sample Measure(string name)
        {
            return Enabled ? new Sample(name, Stopwatch.GetTimestamp()) : default(Sample);
        }

        internal static void CountVisual() { if (Enabled) _visuals++; }
        internal static void CountMaterial() { if (Enabled) _materials++; }
        internal static void CountRpc() { if (Enabled) _rpcs++; }

        internal static void EndFrame()
        {
            if (!Enabled) return;
            _frames++;
            float now = Time.unscaledTime;
            // The first frame after enabling only schedules a dump ten seconds ahead, so the first
            // report covers a full interval.
            if (_nextDump <= 0f) { _nextDump = now + DumpSeconds; return; }
            if (now < _nextDump) return;
            Dump(now);
        }

        /// <summary>
        /// Adds the Stopwatch ticks since start to the name's total and call count, and keeps the
        /// longest single sample as the max.
        /// </summary>
        private static void Record(string name, long start)
        {
            long elapsed = Stopwatch.GetTimestamp() - start;
            Entry entry;
            if (!Entries.TryGetValue(name, out entry)) Entries[name] = entry = new Entry();
            entry.Ticks += elapsed;
            entry.Calls++;
            if (elapsed > entry.MaxTicks) entry.MaxTicks = elapsed;
        }

        private static void Dump(float now)
        {
            // With a 10,000,000 Hz Stopwatch, toMs is 0.0001, so 5,000,000 ticks over 500 frames
            // logs 1.000 ms/frame.
            double toMs = 1000.0 / Stopwatch.Frequency;
            // Clamped to 1 so a dump after zero counted frames cannot divide by zero.
            int frames = System.Math.Max(1, _frames);
            Text.Length = 0;
            Text.Append("[PRIRONOR.Sword profiler] ").Append(frames).Append(" frames");
            foreach (KeyValuePair<string, Entry> pair in Entries)
            {
                Entry entry = pair.Value;
                if (entry.Calls == 0) continue;
                Text.Append("\n  ").Append(pair.Key).Append(": ")
                    .Append((entry.Ticks * toMs / frames).ToString("0.000")).Append(" ms/frame, max ")
                    .Append((entry.MaxTicks * toMs).ToString("0.000")).Append(" ms, calls ").Append(entry.Calls);
                entry.Ticks = entry.MaxTicks = 0L;
                entry.Calls = 0;
            }
            Text.Append("\n  visuals spawned: ").Append(_visuals).Append(", materials created: ").Append(_materials)
                .Append(", RPC/s: ").Append((_rpcs / DumpSeconds).ToString("0.0"));
            UnityEngine.Debug.Log(Text.ToString());
            _visuals = _materials = _rpcs = _frames = 0;
            _nextDump = now + DumpSeconds;
        }

        private sealed class Entry
        {
            internal long Ticks;
            internal long MaxTicks;
            internal int Calls;
        }

        internal struct Sample : System.IDisposable
        {
            private readonly string _name;
            private readonly long _start;
            internal Sample(string name, long start) { _name = name; _start = start; }
            public void Dispose() { if (_name != null) Record(_name, _start); }
        }
    }
}
