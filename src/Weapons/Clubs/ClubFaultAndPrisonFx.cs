/*
 * Plays two ground-level club effects: a one-shot fault line and a timed gravity zone. The fault
 * line is a chain of static calls that places paired earth spikes ahead of the caster. The zone
 * spawns a host object carrying this component, whose Update pulses once per second and emits
 * falling motes and sound until its lifetime ends. Both do nothing on a headless instance or when
 * slash effects are turned off.
 */
using System;
using Jotunn.Managers;
using PRIRONOR.Visuals;
using PRIRONOR.Weapons.Presentation;
using UnityEngine;

namespace PRIRONOR.Weapons.Clubs;

internal sealed class ClubFaultAndPrisonFx : MonoBehaviour
{
    private static readonly Color SandyAirTint = new Color(0.86f, 0.72f, 0.45f, 0.92f);
    private static readonly Color VioletAirTint = new Color(0.58f, 0.20f, 0.94f, 0.88f);
    /// <summary>
    /// When set, the zone moves onto this transform every frame before the expiry check.
    /// </summary>
    private Transform _follow;
    private float _age;
    private float _duration;
    private float _radius;
    /// <summary>
    /// Age in seconds at which the next timed pulse fires. It starts at 1 because spawning already
    /// plays the first pulse.
    /// </summary>
    private float _nextPulseTick;
    private ParticleSystem _fallingMotes;

    internal static void PlayGeologicalFault(Vector3 center, Vector3 forward, float radius)
    {
        if (GUIManager.IsHeadless() || !SwordPresentationConfig.SlashEffects) return;
        Vector3 direction = Vector3.ProjectOnPlane(forward, Vector3.up);
        // Flattens the facing direction onto the ground plane. A forward vector that is nearly
        // vertical falls back to world forward, so a near-zero vector is never normalized.
        direction = direction.sqrMagnitude > 0.001f ? direction.normalized : Vector3.forward;
        Vector3 side = Vector3.Cross(Vector3.up, direction).normalized;
        // Fault length scales with radius within fixed bounds, e.g. radius 4 gives 5.8, radius 2
        // gives 4.8 and radius 8 gives 9.5.
        var length = Mathf.Clamp(radius * 1.45f, 4.8f, 9.5f);
        var ground = ClubRockPool.GroundY(center);
        var start = new Vector3(center.x, ground + 0.04f, center.z);
        ClubAirFronts.Radial(start, radius, false, false);
        AirWarp.Burst(start + Vector3.up * 0.75f, direction, length * 0.85f, 0.38f, 68f, 0.85f, SandyAirTint);
        ClubScorch.Play(start, radius * 1.3f, true);
        ClubScorch.Play(start + direction * (length * 0.45f), radius * 1.05f, false);
        // Five rows at t = 0, 0.25, 0.5, 0.75 and 1 run from 20% behind the start to 65% ahead of
        // it. With length 5.8 that is -1.16 to 3.77 m. The row width follows a sine curve, 0.75 at
        // the ends and 1.35 in the middle, so the crack bulges at its centre.
        for (var i = 0; i < 5; i++)
        {
            var t = i / 4f;
            var along = Mathf.Lerp(-length * 0.2f, length * 0.65f, t);
            var width = Mathf.Lerp(0.75f, 1.35f, Mathf.Sin(t * Mathf.PI));
            // side0 takes the values -1 and +1, which puts one spike on each side of the line, 10
            // spikes in all.
            for (var side0 = -1; side0 <= 1; side0 += 2)
            {
                var position = start + direction * along + side * (side0 * width);
                // Each spike is dropped to the ground height at its own spot, so spikes on a slope
                // do not float or sink.
                position.y = ClubRockPool.GroundY(position);
                var height = Mathf.Lerp(0.42f, 0.6f, t);
                var fragmentLength = Mathf.Lerp(1.85f, 2.75f, t);
                SwordEarthSpikeVisual.Create(position, height, fragmentLength, 2.5f, 14f, true);
            }
        }
        ClubRockPool.SpawnChasmRimRocks(start, direction, length, 3.2f);
        ClubEarthFx.Debris(start, radius * 0.75f, 20);
        ClubEarthWaveFx.EmitOchreDust(start, radius * 0.7f, 14, 3.2f);
        ClubGuardAudio.PlayGeologicalFault(start);
    }

    internal static void PlayGravityPrisonZone(Vector3 center, float radius, float duration, Transform follow = null)
    {
        if (GUIManager.IsHeadless() || !SwordPresentationConfig.SlashEffects) return;
        var ground = ClubRockPool.GroundY(center);
        var start = new Vector3(center.x, ground + 0.05f, center.z);
        // Radius is held to 2.5–25 and lifetime to 1.5–8 s. The six ring spikes below also live at
        // most 3 s.
        var size = Mathf.Clamp(radius, 2.5f, 25f);
        var live = Mathf.Clamp(duration, 1.5f, 8f);
        ClubScorch.Play(start, size * 1.15f, false);
        ClubGuardAudio.PlayGravityPressureZone(start);
        for (var i = 0; i < 6; i++)
        {
            // Six spikes sit 60° apart on a ring at 92% of the zone size.
            var angle = i * 60f * Mathf.Deg2Rad;
            var direction = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
            var position = start + direction * (size * 0.92f);
            position.y = ClubRockPool.GroundY(position);
            SwordEarthSpikeVisual.Create(position, UnityEngine.Random.Range(0.38f, 0.52f), UnityEngine.Random.Range(1.65f, 2.35f), Mathf.Min(live, 3f), 12f);
        }
        // The host object owns this component, and Update destroys it once its age reaches the
        // clamped lifetime.
        var host = new GameObject("MT_ClubGravityPressureZone");
        host.transform.position = start;
        var effect = host.AddComponent<ClubFaultAndPrisonFx>();
        effect._follow = follow;
        effect._duration = live;
        effect._radius = size;
        effect._nextPulseTick = 1f;
        effect._fallingMotes = SwordVisualResources.Particles(host.transform, new Color(0.58f, 0.24f, 0.92f, 0.68f), 0.55f, 0.15f, 40, 1.4f);
        effect.EmitDownwardGravityMotes(12);
        ClubGravitySphereFx.Pulse(start, size);
    }

    private void Update()
    {
        _age += Time.deltaTime;
        if (_follow != null) transform.position = _follow.position;
        // The follow target is applied before the expiry check, so the object is in place on its
        // last frame.
        if (_age >= _duration) { Destroy(gameObject); return; }
        if (_age >= _nextPulseTick)
        {
            // Adding 1 instead of resetting to the current age keeps a fixed one-second cadence.
            // After a long frame, the missed pulses fire one per frame until the timer catches up.
            _nextPulseTick += 1f;
            var center = transform.position;
            ClubGravitySphereFx.Pulse(center, _radius);
            EmitDownwardGravityMotes(10);
            ClubGuardAudio.PlayGravityPulse(center, false);
        }
    }

    private void EmitDownwardGravityMotes(int count)
    {
        if (_fallingMotes == null) return;
        var center = transform.position;
        for (var i = 0; i < count; i++)
        {
            // Motes start at random points within 88% of the radius, 1.2–2.4 m up, and fall at
            // 2.6–4.8 m/s. Each call emits one particle.
            var offset = UnityEngine.Random.insideUnitCircle * (_radius * 0.88f);
            var source = center + new Vector3(offset.x, UnityEngine.Random.Range(1.2f, 2.4f), offset.y);
            var velocity = new Vector3(0f, UnityEngine.Random.Range(-4.8f, -2.6f), 0f);
            SwordVisualResources.Emit(_fallingMotes, source, velocity, 1);
        }
    }
}
