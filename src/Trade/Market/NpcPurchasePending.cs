/*
 * Tracks outstanding NPC purchase requests by id together with their start time. At most 32 may be
 * pending, and any older than 10 seconds counts as timed out. Begin clears stale entries before
 * checking the id, duplicates and capacity. Resolve always removes the entry but reports whether
 * it was still within the timeout.
 */
using System;
using System.Collections.Generic;

namespace PRIRONOR.Trade.Market;

// Bounded wait state for pending NPC purchase requests.
internal sealed class NpcPurchasePending
{
    internal const float TimeoutSeconds = 10f;
    internal const int Capacity = 32;

    private readonly Dictionary<string, float> _started =
        new Dictionary<string, float>(StringComparer.Ordinal);

    internal int Count => _started.Count;

    internal bool Begin(string requestId, float now)
    {
        Expire(now);
        if (!NpcPurchaseLedger.IsValidRequestId(requestId) ||
            _started.ContainsKey(requestId) ||
            _started.Count >= Capacity)
            return false;
        _started[requestId] = now;
        return true;
    }

    /// <summary>
    /// A request exactly 10 seconds old still counts as waiting; Expire uses a strict comparison,
    /// so the boundary is the same.
    /// </summary>
    internal bool IsWaiting(string requestId, float now)
        => requestId != null && _started.TryGetValue(requestId, out float s) &&
           now - s <= TimeoutSeconds;

    internal bool Resolve(string requestId, float now)
    {
        var waiting = IsWaiting(requestId, now);
        if (requestId != null)
            _started.Remove(requestId);
        return waiting;
    }

    /// <summary>
    /// Keys are collected first because the dictionary cannot be changed while it is being
    /// enumerated; the removed ids are returned to the caller.
    /// </summary>
    internal List<string> Expire(float now)
    {
        var expired = new List<string>();
        foreach (var pair in _started)
            if (now - pair.Value > TimeoutSeconds)
                expired.Add(pair.Key);
        for (var i = 0; i < expired.Count; i++)
            _started.Remove(expired[i]);
        return expired;
    }
}
