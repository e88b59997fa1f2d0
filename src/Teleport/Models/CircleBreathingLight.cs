/*
 * Makes a light pulse slowly, and brighten and widen when the local player stands within 8 units.
 * Awake caches the light, a random phase and the light's starting range. Update rebuilds intensity
 * and range from these every frame, scaled by the shared circle glow value.
 */
using UnityEngine;
using PRIRONOR.Teleport.Travel;

namespace PRIRONOR.Teleport.Models
{
    internal sealed class CircleBreathingLight : MonoBehaviour
    {
        private Light _light;
        private float _phase;
        private float _range;

        private void Awake()
        {
            _light = GetComponent<Light>();
            _phase = UnityEngine.Random.value * 6f;
            if (_light != null) _range = _light.range;
        }

        private void Update()
        {
            if (_light == null) return;
            Player player = Player.m_localPlayer;
            float strength = player != null
                && (player.transform.position - transform.position).sqrMagnitude < 64f
                    ? VoidTravelPresentation.CircleGlow
                    : 0f;
            // With strength 0 the intensity swings between 1.4 and 3.0; at strength 1 it is five
            // times that (7 to 15) and the range is 1.8 times the cached one.
            _light.intensity = (2.2f + 0.8f * Mathf.Sin(Time.time * 1.2f + _phase)) * (1f + 4f * strength);
            _light.range = _range * (1f + 0.8f * strength);
        }
    }
}
