/*
 * Drives the armor's client-side effects: a night work light on the wearer, and one-shot bursts
 * for toggling, footsteps and landings. MkArmorAmbient builds a disabled point light once and
 * checks night state twice a second while active. Its instances share a static budget, so at most
 * six of these lights are lit at once. MkArmorEffects keeps no state apart from a heavy footstep
 * sound it looks up lazily. Its methods combine camera shake scaled by config values, dust
 * particles whose count, speed and size grow with a strength factor, and optional spawned game
 * prefabs.
 */
using UnityEngine;

namespace PRIRONOR.ArmorMk.Visual
{
    internal sealed class MkArmorAmbient : MonoBehaviour
    {
        /// <summary>
        /// Number of ambient lights currently lit across all instances; SetLight caps it at six.
        /// </summary>
        private static int _lights;
        private Light _light;
        private bool _active;
        /// <summary>
        /// True while this instance holds one of the shared light slots, so that only the holder
        /// gives a slot back.
        /// </summary>
        private bool _ownsLight;
        private float _nextLightUpdate;

        private void Awake()
        {
            // Headless servers never get a light, so _light stays null and Update returns at once.
            if (Jotunn.Managers.GUIManager.IsHeadless()) return;
            GameObject lamp = new GameObject("MT_MkWorkLight");
            lamp.transform.SetParent(transform, false);
            lamp.transform.localPosition = Vector3.up * 1.8f;
            _light = lamp.AddComponent<Light>();
            _light.type = LightType.Point;
            _light.range = 10f;
            _light.intensity = 0.8f;
            _light.color = new Color(1f, 0.88f, 0.55f);
            _light.shadows = LightShadows.None;
            _light.enabled = false;
        }

        internal void SetActive(bool active)
        {
            _active = active;
            // Turning off releases the slot immediately instead of waiting for the next check.
            if (!active) SetLight(false);
        }

        private void Update()
        {
            if (_light == null || Time.time < _nextLightUpdate) return;
            // Night is checked at most every 0.5 s, so after SetActive(true) the light can take up
            // to that long to appear.
            _nextLightUpdate = Time.time + 0.5f;
            bool night = EnvMan.instance != null && EnvMan.IsNight();
            SetLight(_active && night);
        }

        private void SetLight(bool wanted)
        {
            // A slot is taken only when one is free. With six already held, the light stays off
            // until another instance releases one and a later check retries.
            if (wanted && !_ownsLight && _lights < 6) { _lights++; _ownsLight = true; }
            if (!wanted && _ownsLight) { _lights--; _ownsLight = false; }
            // The light shows only when it is both wanted and backed by a held slot.
            if (_light != null) _light.enabled = wanted && _ownsLight;
        }

        /// <summary>
        /// Disabling or destroying the component releases its slot, so the shared count does not
        /// keep a dead light.
        /// </summary>
        private void OnDisable() { SetActive(false); }
        private void OnDestroy() { SetActive(false); }
    }

    internal static class MkArmorEffects
    {
        private static readonly Color DustA = new Color(0.55f, 0.47f, 0.36f, 0.7f);
        private static readonly Color DustB = new Color(0.45f, 0.4f, 0.32f, 0.5f);
        private static GameObject _heavyStep;
        private static bool _searched;

        /// <summary>
        /// Plays the armor toggle effect at the player. The on flag changes only one spark burst
        /// parameter (2.5 versus 3.5). The temporary light is destroyed after 0.4 s, and the extra
        /// hit prefab spawns only when the scene has it.
        /// </summary>
        internal static void Flash(Player player, bool on)
        {
            if (player == null || Jotunn.Managers.GUIManager.IsHeadless()) return;
            Vector3 target = player.transform.position;
            MkParticles.Burst(MkParticles.Kind.Sparks, target + Vector3.up * 1.1f, new Color(0.45f, 0.85f, 1f, 0.9f), new Color(0.8f, 0.95f, 1f, 0.7f), 0.6f, 1.3f, 0.5f, on ? 2.5f : 3.5f, 0.05f, 0.16f, 0.9f, false, 90);
            MkParticles.Burst(MkParticles.Kind.Ring, target + Vector3.up * 0.1f, new Color(0.4f, 0.8f, 1f, 0.6f), new Color(0.6f, 0.9f, 1f, 0.4f), 0.5f, 0.8f, 2f, 3f, 0.2f, 0.35f, 0.3f, true, 40);
            GameObject flash = new GameObject("MT_ArmorMk_Flash");
            Light light = flash.AddComponent<Light>();
            flash.transform.position = target + Vector3.up * 1.2f;
            light.shadows = LightShadows.None;
            light.color = new Color(0.5f, 0.85f, 1f);
            light.range = 6f;
            light.intensity = 3f;
            UnityEngine.Object.Destroy(flash, 0.4f);
            GameObject burst = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("fx_StaffShield_Hit") : null;
            if (burst != null) UnityEngine.Object.Instantiate(burst, target + Vector3.up, Quaternion.identity).transform.localScale *= 1.2f;
        }

        internal static void Step(Vector3 position, float strength)
        {
            // A strength above 1 counts as a landing and uses the landing shake setting; a setting
            // of 0 turns shake off. Example: strength 0.5 gives (int)(14*0.5)=7 dust particles at
            // speed 0.75 and size 0.35.
            float shake = strength > 1f ? Configuration.ArmorMkConfig.LandingShake.Value : Configuration.ArmorMkConfig.FootstepShake.Value;
            if (shake > 0f) GameCamera.instance?.AddShake(position, 12f, shake * strength, false);
            Dust(position, strength, 14, 1.5f, 0.7f, 1.1f, 0.4f);
            // Only strengths above 2 add the rock hit prefab, scaled up by half.
            if (strength <= 2f) return;
            GameObject burst = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("vfx_RockHit") : null;
            if (burst != null) UnityEngine.Object.Instantiate(burst, position, Quaternion.identity).transform.localScale *= 1.5f;
        }

        internal static void Landing(Vector3 position, float k, bool worn)
        {
            // Shake grows with k: k=1 gives three times the configured landing shake.
            if (Configuration.ArmorMkConfig.LandingShake.Value > 0f)
                GameCamera.instance?.AddShake(position, 12f, Configuration.ArmorMkConfig.LandingShake.Value * (1f + k * 2f), false);
            // k=1 gives a dust strength of 0.6, so (int)(18*0.6)=10 particles.
            Dust(position, 0.25f + k * 0.35f, 18, 2f, 0.8f, 1.2f, 0.5f);
            if (worn) HeavySound(position);
        }

        internal static void SmallLanding(Vector3 position)
        {
            if (Configuration.ArmorMkConfig.FootstepShake.Value > 0f)
                GameCamera.instance?.AddShake(position, 12f, Configuration.ArmorMkConfig.FootstepShake.Value * 0.8f, false);
        }

        private static void Dust(Vector3 position, float strength, int count, float speed, float size, float life, float radius)
        {
            // Strength scales speed, size and count together. The count is truncated, so a
            // strength below 1/count emits no particles.
            MkParticles.Burst(MkParticles.Kind.Dust, position + Vector3.up * 0.1f, DustA, DustB, 0.6f, life, 0.5f, speed * strength, 0.3f, size * strength, radius, true, (int)(count * strength));
        }

        private static void HeavySound(Vector3 position)
        {
            // The search runs once, the first time a scene exists. If nothing matches, _heavyStep
            // stays null and no sound is ever played.
            if (!_searched && ZNetScene.instance != null)
            {
                _searched = true;
                // Phrases are tried in order. The first sfx_ prefab whose lowercase name contains
                // every word of a phrase wins, so earlier phrases take priority.
                string[][] words = { new[] { "footstep" }, new[] { "foot", "grass" }, new[] { "foot", "dirt" }, new[] { "troll", "foot" }, new[] { "troll", "step" }, new[] { "golem", "step" } };
                for (int phrase = 0; phrase < words.Length && _heavyStep == null; phrase++)
                {
                    foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
                    {
                        // The sfx_ prefix check is case-sensitive and runs before the name is
                        // lowercased.
                        if (prefab == null || !prefab.name.StartsWith("sfx_")) continue;
                        string name = prefab.name.ToLowerInvariant();
                        bool matches = true;
                        foreach (string word in words[phrase]) if (!name.Contains(word)) { matches = false; break; }
                        if (!matches) continue;
                        _heavyStep = prefab;
                        break;
                    }
                }
            }
            if (_heavyStep != null) UnityEngine.Object.Instantiate(_heavyStep, position, Quaternion.identity);
        }
    }
}
