/*
 * Plays a gravity stance field around a nearby character. It follows the local player if within 2
 * m of the spawn point, otherwise the nearest living character within 3 m, otherwise it stays at
 * the spawn point. SpawnOrbit also starts a gravity lens with the same duration and follower, so
 * the two run side by side. The first pulse adds a dome and spikes, and each pulse every second
 * after that adds two opposite air bursts. Every pulse adds scorch, pebbles and sound.
 */
using Jotunn.Managers;
using PRIRONOR.Visuals;
using PRIRONOR.Weapons.Presentation;
using PRIRONOR.Weapons.Runtime;
using UnityEngine;

namespace PRIRONOR.Weapons.Clubs;

internal sealed class ClubOrbitShieldFx : MonoBehaviour
{
    private const float FieldRadius = 3.8f;
    private const float PulseInterval = 1f;
    private static readonly Color VioletAirTint = new Color(0.60f, 0.22f, 0.94f, 0.85f);
    private Transform _follow;
    private Vector3 _fallbackCenter;
    private float _duration, _age, _nextPulse;

    internal static void SpawnOrbit(Vector3 center, float duration)
    {
        if (GUIManager.IsHeadless() || !SwordPresentationConfig.SlashEffects) return;
        var follow = FindNearestActor(center);
        var effect = new GameObject("MT_ClubGravityStanceField") { transform = { position = center } }.AddComponent<ClubOrbitShieldFx>();
        effect._follow = follow;
        effect._fallbackCenter = center;
        // Lifetime is at least 0.5 s, whatever duration is passed in.
        effect._duration = Mathf.Max(0.5f, duration);
        // The first repeat pulse comes just under a second after the initial one.
        effect._nextPulse = 0.95f;
        ClubGravitySphereFx.SpawnGravityLens(center + Vector3.up * 0.95f, FieldRadius, effect._duration, true, follow);
        TriggerGravityPulse(center, true);
    }

    private void Update()
    {
        _age += Time.deltaTime;
        if (_age >= _duration) { Destroy(gameObject); return; }
        // If the follower is destroyed, the field stays at its spawn point until it expires.
        var center = _follow != null ? _follow.position : _fallbackCenter;
        transform.position = center;
        if (_age >= _nextPulse) { _nextPulse += PulseInterval; TriggerGravityPulse(center, false); }
    }

    private static void TriggerGravityPulse(Vector3 center, bool initial)
    {
        var ground = ClubRockPool.GroundY(center);
        var start = new Vector3(center.x, ground + 0.05f, center.z);
        AirWarp.PressureImpact(start, FieldRadius);
        if (initial)
        {
            AirWarp.Dome(start, FieldRadius * 1.05f, 0.48f, 0.85f);
            FaderSpikes.Burst(start, FieldRadius * 0.85f, 2, 1.6f);
        }
        else
        {
            for (var i = 0; i < 2; i++)
            {
                // The two bursts are 180° apart. Their base heading steps by 53° per frame number,
                // so successive pulses point different ways.
                var direction = Quaternion.AngleAxis((Time.frameCount * 53 + i * 180) % 360, Vector3.up) * Vector3.forward;
                AirWarp.Burst(start + Vector3.up * 0.55f, direction, FieldRadius * 0.78f, 0.26f, 80f, 0.72f, VioletAirTint);
            }
        }
        ClubScorch.Play(start, FieldRadius * 0.92f, false);
        ClubRockPool.SpawnPulsePebbles(start, FieldRadius * 0.8f, 6);
        ClubGuardAudio.PlayGravityPulse(start, initial);
    }

    private static Transform FindNearestActor(Vector3 center)
    {
        var player = Player.m_localPlayer;
        // A squared distance of 4 means the local player wins if within 2 m.
        if (player != null && (player.transform.position - center).sqrMagnitude <= 4f) return player.transform;
        var targets = SwordQuery.All;
        Transform anchor = null;
        // Starting best at 9 limits the search to 3 m. When no living character is that close, the
        // method returns null.
        var best = 9f;
        for (var i = 0; i < targets.Count; i++)
        {
            if (targets[i] == null || targets[i].IsDead()) continue;
            var distance = (targets[i].transform.position - center).sqrMagnitude;
            if (distance < best) { best = distance; anchor = targets[i].transform; }
        }
        return anchor;
    }
}
