/*
 * Times Character.Awake together with the other patches on it, because its prefix runs first and
 * its postfix runs last, and queues a warning line for any spawn that takes 40 ms or more. Report
 * allows each phase-and-prefab key at most once per 30 seconds of real time and holds no more than
 * 32 lines. Flush writes the queued lines as warnings and empties the queue, and Clear resets both
 * collections.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace PRIRONOR.Foundation.Lifecycle;

internal static class EntitySpawnTiming
{
    private static readonly Dictionary<string, float> Reported = new();
    private static readonly List<string> Pending = new();
    private static readonly BepInEx.Logging.ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("PRIRONOR.SpawnTiming");

    internal static void Report(string phase, GameObject instance, long started)
    {
        // Converts Stopwatch ticks to milliseconds; for example, 400000 ticks at a frequency of
        // 10000000 give exactly 40 ms, which is just enough to be reported.
        double ms = (Stopwatch.GetTimestamp() - started) * 1000.0 / Stopwatch.Frequency;
        if (ms < 40 || instance == null) { return; }
        string key = phase + ":" + Utils.GetPrefabName(instance);
        float now = Time.realtimeSinceStartup;
        if (Reported.TryGetValue(key, out float last) && now - last < 30f) { return; }
        // Once 128 keys are stored, the whole map is wiped rather than trimmed, so throttling
        // starts over for every key.
        if (Reported.Count >= 128) { Reported.Clear(); }
        Reported[key] = now;
        // Lines past the 32nd are dropped, but the key still counts as reported, so that prefab
        // stays quiet for the next 30 seconds.
        if (Pending.Count < 32) { Pending.Add(key + " took " + ms.ToString("F1", CultureInfo.InvariantCulture) + " ms"); }
    }

    internal static void Flush()
    {
        if (Pending.Count == 0) { return; }
        for (int i = 0; i < Pending.Count; i++)
        {
            Log.LogWarning("[PRIRONOR spawn timing] " + Pending[i] + " (vanilla + installed patches).");
        }
        Pending.Clear();
    }

    internal static void Clear() { Reported.Clear(); Pending.Clear(); }
}

[HarmonyPatch(typeof(Character), "Awake")]
internal static class CharacterSpawnTimingPatch
{
    [HarmonyPriority(Priority.First)]
    private static void Prefix(out long __state) => __state = Stopwatch.GetTimestamp();

    [HarmonyPriority(Priority.Last)]
    private static void Postfix(Character __instance, long __state)
        => EntitySpawnTiming.Report("Character.Awake", __instance.gameObject, __state);
}
