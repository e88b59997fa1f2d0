/*
 * Builds four ground-wave presentations from shared pieces: ground height sampling, air distortion
 * bursts, scorch marks, earth spike visuals, pooled rocks, dust particles and audio cues. Each
 * entry point returns on a headless instance. PlayEarthTear and PlayExpansiveShockwave play their
 * sound before checking the slash-effects setting, so audio still plays with effects off, whereas
 * the landslide and frenzy methods skip their audio too. Input directions are flattened onto the
 * horizontal plane and fall back to world forward when they are near vertical. Each dust helper
 * makes its own host object, destroyed after 1.25–1.45 seconds, with a particle system sized for
 * count + 4 particles.
 */
using Jotunn.Managers;
using PRIRONOR.Visuals;
using PRIRONOR.Weapons.Presentation;
using UnityEngine;

namespace PRIRONOR.Weapons.Clubs;

// Earth wave presentation: tan/ochre rows of rock teeth, sand, pebbles and
// seismic audio cues.
internal static class ClubEarthWaveFx
{
    private static readonly Color SandyAirTint = new(0.86f, 0.72f, 0.45f, 0.92f);
    private static readonly Color SandyDustTint = new(0.86f, 0.73f, 0.46f, 0.62f);

    internal static void PlayEarthTear(Vector3 origin, Vector3 direction, float distance, int pulse)
    {
        if (GUIManager.IsHeadless())
        {
            return;
        }
        // Audio is played at the tear point before the effects check, so it still plays when slash
        // effects are disabled.
        ClubGuardAudio.PlayEarthWave(origin + direction * distance, pulse);
        if (!SwordPresentationConfig.SlashEffects)
        {
            return;
        }

        // A direction that is nearly vertical flattens to almost zero, so world forward is used
        // instead.
        var f = Vector3.ProjectOnPlane(direction, Vector3.up);
        f = f.sqrMagnitude > 0.001f ? f.normalized : Vector3.forward;
        var center = origin + f * distance;
        center.y = ClubRockPool.GroundY(center);

        // The air burst sits 1.3 short of the tear, but never closer than 0.4 to the origin. For
        // example, distance 1 gives max(0.4, -0.3) = 0.4.
        AirWarp.Burst(origin + f * Mathf.Max(0.4f, distance - 1.3f) + Vector3.up * 0.55f, f,
            2.15f, 0.28f, 56f, 0.65f, SandyAirTint);
        ClubScorch.Play(center, 2.3f);

        // Pulse scales the teeth: pulse 0 gives 1.55, pulse 2 gives 1.895, and pulse 4 or above
        // gives 2.24.
        var teethScale = Mathf.Lerp(1.55f, 2.24f, Mathf.Clamp01(pulse * 0.25f));
        for (var row = 0; row < 2; row++)
        {
            // The second row sits 1.25 nearer the origin, with a minimum of 0.8.
            var rowDistance = Mathf.Max(0.8f, distance - row * 1.25f);
            // The count is the length of a 110° arc divided by a spacing of 0.95, clamped to 3–14.
            // For example, rowDistance 4 gives 4 × 1.92 / 0.95 ≈ 8.08, which rounds to 8 teeth.
            var count = Mathf.Clamp(Mathf.RoundToInt(rowDistance * 110f * Mathf.Deg2Rad / 0.95f), 3, 14);
            for (var i = 0; i < count; i++)
            {
                // Teeth are spread evenly from −55° to +55° around the flattened forward.
                var offset = count == 1 ? 0f : ((float)i / (count - 1) - 0.5f) * 110f;
                // The second row is shifted by 55/count degrees so its teeth fall between the
                // first row's, and every tooth gets ±3° of jitter.
                var dir = Quaternion.AngleAxis(offset + (row == 1 ? 55f / count : 0f) +
                    Random.Range(-3f, 3f), Vector3.up) * f;
                var at = origin + dir * (rowDistance + Random.Range(-0.3f, 0.3f));
                at.y = ClubRockPool.GroundY(at);
                var width = Random.Range(0.37f, 0.51f);
                // Second-row teeth are 80% as tall as those in the first row.
                var highness = teethScale * Random.Range(0.8f, 1.1f) * (row == 0 ? 1f : 0.8f);
                SwordEarthSpikeVisual.Create(at, width, highness, 1.55f, 12f, true);
            }
        }
        EmitSandyDust(center, f, 1.25f, 10, 2.6f);
    }

    internal static void PlayLandslideSweep(Vector3 center, float radius, int pulse)
    {
        if (GUIManager.IsHeadless() || !SwordPresentationConfig.SlashEffects)
        {
            return;
        }
        // Face along the nearby local player's heading; otherwise fall back to world forward.
        var player = Player.m_localPlayer;
        // The player's heading is used only within 3 units of the centre, since the squared
        // distance must be under 9.
        var f = player != null && (player.transform.position - center).sqrMagnitude < 9f
            ? Vector3.ProjectOnPlane(player.transform.forward, Vector3.up).normalized
            : Vector3.forward;
        if (f.sqrMagnitude < 0.001f)
        {
            f = Vector3.forward;
        }
        // Even and odd pulses alternate the sweep's rotation sense.
        var direction = pulse % 2 == 0 ? 1f : -1f;
        var groundY = ClubRockPool.GroundY(center);
        var origin = new Vector3(center.x, groundY + 0.08f, center.z);
        // The dome radius is 85% of the input clamped to 2.2–5.5, so radius 4 gives 3.4.
        AirWarp.Dome(origin, Mathf.Clamp(radius * 0.85f, 2.2f, 5.5f), 0.45f, 0.75f);
        AirWarp.Burst(origin + Vector3.up * 0.65f, f, radius * 0.85f, 0.3f, 65f, 0.75f, SandyAirTint);
        ClubScorch.Play(origin, radius * 0.95f);
        ClubEarthFx.Sweep(origin, radius, direction);
        // Five spikes fan from −48° to +48° in 24° steps.
        for (var i = -2; i <= 2; i++)
        {
            var dir = Quaternion.AngleAxis(i * 24f, Vector3.up) * f;
            var at = origin + dir * (radius * Random.Range(0.68f, 0.95f));
            at.y = ClubRockPool.GroundY(at);
            SwordEarthSpikeVisual.Create(at, Random.Range(0.36f, 0.48f), Random.Range(1.55f, 2.25f),
                1.65f, 14f, true);
        }
        ClubRockPool.SpawnRollingFanRocks(origin, f, radius, 7);
        ClubGuardAudio.PlayLandslideSweep(origin, pulse);
    }

    internal static void PlayExpansiveShockwave(Vector3 center, float radius)
    {
        if (GUIManager.IsHeadless())
        {
            return;
        }
        // The rock-break sound comes before the effects check, so it plays even when slash effects
        // are disabled.
        ClubGuardAudio.PlaySeismicRockBreak(center);
        if (!SwordPresentationConfig.SlashEffects)
        {
            return;
        }
        var groundY = ClubRockPool.GroundY(center);
        var origin = new Vector3(center.x, groundY + 0.05f, center.z);
        ClubAirFronts.Radial(origin, radius);
        ClubScorch.Play(origin, radius * 1.1f);
        ClubShockRing.Play(origin, radius, 0.72f, 2);
        // Eight spikes sit every 45° with ±8° of jitter, at 78–96% of the radius.
        for (var i = 0; i < 8; i++)
        {
            var angle = (i * 45f + Random.Range(-8f, 8f)) * Mathf.Deg2Rad;
            var at = origin + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) *
                (radius * Random.Range(0.78f, 0.96f));
            at.y = ClubRockPool.GroundY(at);
            SwordEarthSpikeVisual.Create(at, Random.Range(0.42f, 0.56f), Random.Range(1.85f, 2.65f),
                2.1f, 14f, true);
        }
        ClubRockPool.SpawnRingJumpRocks(origin, radius * 0.92f, 0.65f, 10);
        EmitOchrePerimeterRing(origin, radius * 0.82f, 24);
    }

    internal static void PlaySeismicFrenzyPulse(Vector3 center, Vector3 forward, float radius)
    {
        if (GUIManager.IsHeadless() || !SwordPresentationConfig.SlashEffects)
        {
            return;
        }
        var f = Vector3.ProjectOnPlane(forward, Vector3.up);
        f = f.sqrMagnitude > 0.001f ? f.normalized : Vector3.forward;
        var groundY = ClubRockPool.GroundY(center);
        var origin = new Vector3(center.x, groundY + 0.05f, center.z);
        // The pulse stays close to the centre: any input radius is clamped to 2–3.2.
        var closeRadius = Mathf.Clamp(radius, 2f, 3.2f);
        ClubAirFronts.Radial(origin, closeRadius);
        AirWarp.Burst(origin + Vector3.up * 0.6f, f, closeRadius * 0.85f, 0.25f, 52f, 0.68f, SandyAirTint);
        ClubScorch.Play(origin, closeRadius * 0.95f);
        ClubShockRing.Play(origin, closeRadius, 0.36f, 1);
        // Three spikes are placed at −30°, 0° and +30° from forward.
        for (var i = -1; i <= 1; i++)
        {
            var dir = Quaternion.AngleAxis(i * 30f, Vector3.up) * f;
            var at = origin + dir * (closeRadius * Random.Range(0.55f, 0.85f));
            at.y = ClubRockPool.GroundY(at);
            SwordEarthSpikeVisual.Create(at, Random.Range(0.34f, 0.46f), Random.Range(1.45f, 2.1f),
                1.5f, 12f, true);
        }
        ClubRockPool.SpawnPulsePebbles(origin, closeRadius * 0.85f, 5);
        EmitOchreDust(origin, closeRadius * 0.45f, 7, 1.9f);
        ClubGuardAudio.PlaySeismicFrenzy(origin);
    }

    private static void EmitSandyDust(Vector3 center, Vector3 forward, float radius, int count, float speed)
    {
        var host = new GameObject("MT_ClubSandyDust");
        Object.Destroy(host, 1.25f);
        var ps = SwordVisualResources.Particles(host.transform, SandyDustTint, 0.58f, 0.46f,
            count + 4, 0.2f);
        for (var i = 0; i < count; i++)
        {
            var offset = Random.insideUnitCircle * radius;
            var at = center + new Vector3(offset.x, Random.Range(0.08f, 0.35f), offset.y);
            // Normalizing before scaling makes the speed independent of the offset length, and the
            // forward term biases the dust along the tear.
            var drift = (forward * 0.65f + new Vector3(offset.x, Random.Range(0.25f, 0.75f), offset.y)).normalized *
                Random.Range(0.8f, speed);
            SwordVisualResources.Emit(ps, at, drift);
        }
    }

    // Ochre dust puffs rising from a disc around the centre.
    internal static void EmitOchreDust(Vector3 center, float radius, int count, float speed)
    {
        var host = new GameObject("MT_ClubOchreDust");
        Object.Destroy(host, 1.35f);
        var ps = SwordVisualResources.Particles(host.transform, ClubRockPool.OchreDustColor, 0.55f, 0.42f,
            count + 4, 0.35f);
        for (var i = 0; i < count; i++)
        {
            // Puffs rise from random points in the disc and drift outward and up at 0.6 up to
            // speed.
            var offset = Random.insideUnitCircle * radius;
            var at = center + new Vector3(offset.x, Random.Range(0.05f, 0.25f), offset.y);
            var drift = new Vector3(offset.x, Random.Range(0.35f, 0.95f), offset.y).normalized *
                Random.Range(0.6f, speed);
            SwordVisualResources.Emit(ps, at, drift);
        }
    }

    // Ochre dust thrown outward around the shockwave's perimeter.
    private static void EmitOchrePerimeterRing(Vector3 center, float radius, int count)
    {
        var host = new GameObject("MT_ClubOchreRingDust");
        Object.Destroy(host, 1.45f);
        var ps = SwordVisualResources.Particles(host.transform, ClubRockPool.OchreDustColor, 0.62f, 0.48f,
            count + 4, 0.25f);
        for (var i = 0; i < count; i++)
        {
            // Puffs are spaced 360/count degrees apart with ±5° jitter, so count 24 gives 15°
            // steps.
            var angle = (i * (360f / count) + Random.Range(-5f, 5f)) * Mathf.Deg2Rad;
            var direction = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
            // Each puff starts at 45–70% of the radius and is thrown outward at 3.2–4.8 with a
            // slight lift.
            var at = center + direction * (radius * Random.Range(0.45f, 0.7f)) + Vector3.up * 0.1f;
            var drift = direction * Random.Range(3.2f, 4.8f) + Vector3.up * Random.Range(0.4f, 1.1f);
            SwordVisualResources.Emit(ps, at, drift);
        }
    }
}
