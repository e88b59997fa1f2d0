/*
 * Draws short-lived straight cut ribbons from a player to target points. Up to twelve cuts live in
 * a ring buffer, so rapid counters reuse the oldest slot instead of allocating. Play sets a cut's
 * path and starts its ribbon, a travelling air warp and launch audio. Update then ages every
 * active cut, snaps it at its target once the flight time passes, and fades it out. If the last
 * player passed to Play dies or teleports, or the component is disabled or destroyed, all cuts are
 * hidden at once.
 */
using PRIRONOR.Visuals;
using UnityEngine;

namespace PRIRONOR.Weapons.Techniques.Runtime;

internal sealed class StillEdgeCounterVisual : MonoBehaviour
{
    private const int Capacity = 12;
    private const float FlightSeconds = 0.06f;
    private const float FadeSeconds = 0.24f;

    /// <summary>
    /// Slots are filled lazily, so a null entry means that slot has never been played and has no
    /// ribbon yet.
    /// </summary>
    private readonly Cut?[] _cuts = new Cut?[Capacity];
    private Player? _owner;
    private int _next;

    internal void Play(Player player, Vector3 target)
    {
        _owner = player;
        Cut? cut = _cuts[_next];
        if (cut == null)
        {
            cut = new Cut { Ribbon = new Presentation.SwordAirRibbon(transform) };
            _cuts[_next] = cut;
        }
        // The index advances before the length check, so a call whose target is too close still
        // moves the buffer on by one slot.
        _next = (_next + 1) % Capacity;

        Vector3 start = player.GetCenterPoint();
        Vector3 offset = target - start;
        cut.Length = offset.magnitude;
        if (cut.Length < 0.01f)
            return;

        Vector3 direction = offset / cut.Length;
        // Crossing with world up gives a horizontal side axis for the ribbon. A cut pointing
        // straight up or down makes the cross product zero, which is why Vector3.right is used
        // instead.
        Vector3 side = Vector3.Cross(Vector3.up, direction);
        if (side.sqrMagnitude < 0.001f)
            side = Vector3.right;
        side.Normalize();

        cut.Path[0] = start;
        cut.Path[1] = target;
        cut.Distances[0] = 0f;
        cut.Distances[1] = cut.Length;
        cut.Age = 0f;
        cut.Active = true;
        cut.Arrived = false;
        cut.Ribbon.Begin(cut.Path, cut.Distances, 2, side, Vector3.Cross(direction, side).normalized);
        cut.Ribbon.Draw(Mathf.Min(0.15f, cut.Length), 1f, 0f);
        // Speed is length over flight time, so the warp arrives together with the ribbon; a 3 m
        // cut travels at 50 m/s.
        AirWarp.Travel(start, direction, cut.Length, cut.Length / FlightSeconds, 0.7f, 0.9f);
        Presentation.SwordSonicAudio.Launch(start);
    }

    private void Update()
    {
        // Only the most recent player passed to Play is checked, and any of these states hides
        // every cut, not just that player's.
        if (_owner == null || _owner.IsDead() || _owner.IsTeleporting())
        {
            Clear();
            return;
        }

        for (int i = 0; i < _cuts.Length; i++)
        {
            Cut? cut = _cuts[i];
            if (cut == null || !cut.Active)
                continue;

            cut.Age += Time.deltaTime;
            if (!cut.Arrived && cut.Age >= FlightSeconds)
            {
                cut.Arrived = true;
                cut.Ribbon.Snap(cut.Path[1]);
                Presentation.SwordSonicAudio.Snap(cut.Path[1]);
            }

            if (cut.Age >= FlightSeconds + FadeSeconds)
            {
                cut.Ribbon.Hide();
                cut.Active = false;
            }
            else
            {
                // Example: at Age 0.03 s the reach is half the length. At Age 0.18 s the fade is 1
                // - 0.12/0.24 = 0.5, and at 0.30 s the cut is hidden.
                float reach = cut.Length * Mathf.Clamp01(cut.Age / FlightSeconds);
                float fade = 1f - Mathf.Clamp01((cut.Age - FlightSeconds) / FadeSeconds);
                cut.Ribbon.Draw(reach, fade, Time.deltaTime);
            }
        }
    }

    private void Clear()
    {
        for (int i = 0; i < _cuts.Length; i++)
        {
            Cut? cut = _cuts[i];
            if (cut == null)
                continue;
            cut.Ribbon.Hide();
            cut.Active = false;
        }
    }

    private void OnDisable() => Clear();

    private void OnDestroy() => Clear();

    private sealed class Cut
    {
        internal Presentation.SwordAirRibbon Ribbon = null!;
        internal float Age;
        internal float Length;
        internal bool Active;
        internal bool Arrived;
        internal readonly Vector3[] Path = new Vector3[2];
        internal readonly float[] Distances = new float[2];
    }
}
