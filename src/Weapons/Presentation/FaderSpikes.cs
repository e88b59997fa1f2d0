/*
 * Raises an inner and an outer ring of spikes around a point, then scorches the ground beneath
 * them. Bursts are at least 0.08 s apart, and calls inside that gap return false.
 */
using Jotunn.Managers;
using UnityEngine;

namespace PRIRONOR.Weapons.Presentation
{
    /// <summary>
    /// Raises an inner and an outer ring of earth spikes around a point and
    /// scorches the ground beneath them. Bursts are rate-limited.
    /// </summary>
    internal static class FaderSpikes
    {
        private const int MaximumPerBurst = 14;
        private static float _nextAllowed;

        internal static bool Burst(Vector3 center, float radius, int count, float lifetime = 2.8f)
        {
            if (GUIManager.IsHeadless() || !SwordPresentationConfig.SlashEffects || Time.time < _nextAllowed) return false;
            _nextAllowed = Time.time + 0.08f;
            // Worked example: count 2 becomes 6 spikes (2 inner, 4 outer), and count 5 becomes 15,
            // clamped to 14 (4 inner, 10 outer).
            count = Mathf.Clamp(count * 3, 6, MaximumPerBurst);
            // Spike size follows the radius within 0.85–1.3: radius 5 gives 1.
            float span = Mathf.Clamp(radius / 5f, 0.85f, 1.3f);
            float start = Random.value * 360f;
            int inner = count / 3;
            for (int i = 0; i < count; i++)
            {
                bool outer = i >= inner;
                int index = outer ? i - inner : i;
                int total = outer ? count - inner : Mathf.Max(1, inner);
                // The outer ring is turned by half its angular step, so its spikes fall between
                // evenly spaced positions.
                float angle = (start + (outer ? 360f / total * 0.5f : 0f) + index * 360f / total) * Mathf.Deg2Rad;
                float distance = radius * (outer ? Random.Range(0.72f, 0.96f) : Random.Range(0.28f, 0.48f));
                Vector3 point = center + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * distance;
                float height = (outer ? Random.Range(1.5f, 2.1f) : Random.Range(1.9f, 2.6f)) * span;
                SwordEarthSpikeVisual.Create(point, (outer ? 0.38f : 0.5f) * span, height, lifetime, 14f, true, false);
            }
            // The scorch covers 1.25 times the spike radius.
            ClubScorch.Play(center, radius * 1.25f);
            return true;
        }
    }
}
