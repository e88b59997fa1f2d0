/*
 * Collects the progress bars reported during one frame into a fixed three-slot list sorted by
 * descending priority, with progress clamped to 0..1. A report for a new frame number discards the
 * previous frame's bars, so reporters must report again every frame. Count and TryGet answer only
 * for the frame last reported.
 */
using System;

namespace PRIRONOR.Foundation.Presentation;

// Capped at three bars per frame; a contribution that ranks below the third is dropped, never queued.
public sealed class ReticleBarRules
{
    public const int MaxBars = 3;

    private readonly int[] _priority = new int[MaxBars];
    private readonly float[] _progress = new float[MaxBars];
    private readonly float[] _r = new float[MaxBars];
    private readonly float[] _g = new float[MaxBars];
    private readonly float[] _b = new float[MaxBars];
    private int _frame = -1;
    private int _count;

    public void Report(int frame, int priority, float progress, float r, float g, float b)
    {
        if (float.IsNaN(progress) || float.IsInfinity(progress)) return;
        if (frame != _frame) { _frame = frame; _count = 0; }

        // Higher priority nearer the root; ties keep the earlier report.
        int insert = _count;
        while (insert > 0 && _priority[insert - 1] < priority) insert--;
        // A report ranked below three higher-or-equal bars walks back only to slot 3 and ends
        // here.
        if (insert >= MaxBars) return;
        // When the list is full, the shift starts at the last slot, so that bar is overwritten;
        // example: priorities [5,3] plus a report of 4 move 3 to slot 2, giving [5,4,3].
        for (int i = _count < MaxBars ? _count : MaxBars - 1; i > insert; i--)
        {
            _priority[i] = _priority[i - 1];
            _progress[i] = _progress[i - 1];
            _r[i] = _r[i - 1];
            _g[i] = _g[i - 1];
            _b[i] = _b[i - 1];
        }
        _priority[insert] = priority;
        // NaN and infinity were rejected above; other values clamp, so 1.4 is stored as 1.
        _progress[insert] = progress < 0f ? 0f : progress > 1f ? 1f : progress;
        _r[insert] = r;
        _g[insert] = g;
        _b[insert] = b;
        if (_count < MaxBars) _count++;
    }

    public int Count(int frame) => frame == _frame ? _count : 0;

    public bool TryGet(int frame, int index, out float progress, out float r, out float g, out float b)
    {
        bool current = frame == _frame && index >= 0 && index < _count;
        // On a stale frame or a bad index, the out values hold slot 0's old data; only the return
        // value says whether they are valid.
        int i = current ? index : 0;
        progress = _progress[i];
        r = _r[i];
        g = _g[i];
        b = _b[i];
        return current;
    }

    // Single-bar form for callers that want the nearest bar.
    public bool TryGet(int frame, out float progress, out float r, out float g, out float b)
        => TryGet(frame, 0, out progress, out r, out g, out b);

    public void Clear()
    {
        // With the count at zero, Count returns 0 until the next Report.
        _frame = -1;
        _count = 0;
    }
}
