/*
 * Places ground-level gravity ring visuals, once or on repeat. Pulse drops the point to 0.15 m
 * above the ground and plays inward air fronts plus a scorch. The implosion adds converging rocks
 * and an impact sound. SpawnGravityLens creates a host whose Update repeats Pulse every 0.6 s
 * until its duration ends. While the follow transform exists it tracks that transform, otherwise
 * it uses the spawn centre. All entry points do nothing when headless or when slash effects are
 * off.
 */
using Jotunn.Managers;
using PRIRONOR.Visuals;
using PRIRONOR.Weapons.Presentation;
using UnityEngine;

namespace PRIRONOR.Weapons.Clubs;

internal sealed class ClubGravitySphereFx : MonoBehaviour
{
    private static readonly Color Violet = new Color(0.62f, 0.24f, 0.96f, 0.75f);
    private Transform _follow;
    private Vector3 _center;
    private float _radius, _duration, _age, _nextPulse;

    internal static void PlayDescendingSphere(Vector3 center, float radius) => PlayImplosion(center, radius);

    internal static void PlayImplosion(Vector3 center, float radius)
    {
        if (GUIManager.IsHeadless() || !SwordPresentationConfig.SlashEffects) return;
        Pulse(center, radius);
        ClubRockPool.SpawnConvergingRocks(center, radius, 8);
        ClubGuardAudio.PlayGravityImpact(center);
    }

    internal static ClubGravitySphereFx SpawnGravityLens(Vector3 center, float radius, float duration, bool sustained, Transform follow)
    {
        if (GUIManager.IsHeadless() || !SwordPresentationConfig.SlashEffects) return null;
        var host = new GameObject("MT_ClubGravityAirFronts");
        var effect = host.AddComponent<ClubGravitySphereFx>();
        effect._center = center;
        effect._radius = radius;
        effect._duration = duration;
        effect._follow = follow;
        effect._nextPulse = 0.6f;
        Pulse(center, radius);
        return effect;
    }

    private void Update()
    {
        _age += Time.deltaTime;
        if (_age >= _duration) { Destroy(gameObject); return; }
        if (_age < _nextPulse) return;
        // Adding the interval keeps the cadence fixed at 0.6, 1.2, 1.8 s and so on after spawn,
        // which already pulsed at 0.
        _nextPulse += 0.6f;
        Pulse(_follow != null ? _follow.position : _center, _radius);
    }

    internal static void Pulse(Vector3 center, float radius)
    {
        if (GUIManager.IsHeadless() || !SwordPresentationConfig.SlashEffects) return;
        center.y = ClubRockPool.GroundY(center) + 0.15f;
        ClubAirFronts.Radial(center, radius, true, true);
        ClubScorch.Play(center, radius, false);
    }
}
