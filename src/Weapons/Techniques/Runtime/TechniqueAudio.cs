/*
 * Plays technique sound effects by spawning short-lived copies of existing sound prefabs at a
 * position. Ready resolves one prefab per profile from Names and a pool of swing sounds, once per
 * ZNetScene instance. Play, Burst and SlashBurst then spawn from those caches, using coroutines on
 * the plugin instance for delayed repeats. Missing sounds fall back to a swing sound, except
 * thunder, which stays silent.
 */
using System.Collections;
using System.Collections.Generic;
using Jotunn.Managers;
using PRIRONOR.Weapons.Kernel;
using PRIRONOR.Weapons.Presentation;
using UnityEngine;

namespace PRIRONOR.Weapons.Techniques.Runtime
{
    internal static class TechniqueAudio
    {
        /// <summary>
        /// Profile numbers index both Names and Prefabs, so their order must match the rows below.
        /// </summary>
        internal const int Air = 0, Break = 1, Thunder = 2, Ice = 3, Life = 4, Fire = 5;
        private static ZNetScene _scene;
        /// <summary>
        /// Each row lists prefab names in order of preference; the first found wins.
        /// </summary>
        private static readonly string[][] Names =
        {
            new[] {"sfx_sword_swing", "sfx_atgeir_attack", "sfx_sledge_swing"},
            new[] {"sfx_metal_blocked", "sfx_sword_hit", "sfx_sword_swing"},
            new[] {"sfx_staff_lightning_fire", "sfx_weapons_lightning_impact", "sfx_lightning", "sfx_thunder"},
            new[] {"sfx_dragon_ice_hit", "sfx_sword_hit", "sfx_sword_swing"},
            new[] {"sfx_Potion_health_medium", "sfx_Potion_stamina_medium", "sfx_sword_swing"},
            new[] {"sfx_goblinbrute_alerted", "sfx_dverger_vo_attack", "sfx_sword_swing"},
        };
        private static readonly GameObject[] Prefabs = new GameObject[6];
        private static readonly List<GameObject> Swings = new List<GameObject>();
        internal static void Play(Vector3 position, int profile = Air)
        {
            if (!SwordPresentationConfig.AbilitySounds || !Ready() ||
                profile < 0 || profile >= Names.Length) return;
            Spawn(Prefabs[profile], position);
        }
        internal static void Burst(Vector3 position, int profile, int count, float seconds)
        {
            if (!SwordPresentationConfig.AbilitySounds || !Ready() ||
                profile < 0 || profile >= Names.Length) return;
            // Count is clamped to 1..8. The first sound plays now and the rest are spread over at
            // most 2 seconds.
            count = Mathf.Clamp(count, 1, 8);
            Spawn(Prefabs[profile], position);
            MonoBehaviour host = Runner();
            // Repeats are scheduled only for more than one sound, which also keeps Repeat from
            // dividing by zero.
            if (count > 1 && host != null)
                host.StartCoroutine(Repeat(Prefabs[profile], position, count,
                                           Mathf.Clamp(seconds, 0f, 2f)));
        }
        internal static void SlashBurst(Humanoid player, int count, float seconds)
        {
            // Slashes draw from the swing pool, so nothing plays when no swing prefab exists.
            if (!SwordPresentationConfig.WhirlSound || player == null || !Ready() ||
                Swings.Count == 0) return;
            MonoBehaviour host = Runner();
            if (host != null) host.StartCoroutine(Slashes(player, count, seconds));
        }
        internal static void Posture(string id, Vector3 position)
        {
            if (id == "bleeding_edge") Play(position, Air);
            else if (id == "flow") Burst(position, Air, 3, .3f);
            else if (id == "last_stand") Play(position, Fire);
        }
        private static MonoBehaviour Runner()
        {
            return MTSwordPlugin.Current;
        }
        private static bool Ready()
        {
            if (GUIManager.IsHeadless() || ZNetScene.instance == null) return false;
            // The cache holds until the scene instance changes, and is then rebuilt in full.
            if (_scene == ZNetScene.instance) return true;
            _scene = ZNetScene.instance;
            for (int i = 0; i < Names.Length; i++)
            {
                Prefabs[i] = null;
                for (int j = 0; j < Names[i].Length && Prefabs[i] == null; j++)
                {
                    // Exact-name lookup avoids Unity's fuzzy partial-name
                    // resolution. Thunder is the only profile allowed to fall
                    // back to Jotunn's non-fuzzy cache after the scene misses.
                    Prefabs[i] = _scene.GetPrefab(Names[i][j]);
                    if (i == 2 && Prefabs[i] == null)
                        Prefabs[i] = PrefabManager.Cache.GetPrefab<GameObject>(Names[i][j]);
                }
            }

            Swings.Clear();
            List<GameObject> common = new List<GameObject>();
            // Swing pool: prefabs starting with "sfx_" and containing "swing", keeping the sword
            // ones when any exist.
            foreach (GameObject prefab in _scene.m_prefabs)
            {
                if (prefab == null || !prefab.name.StartsWith("sfx_") ||
                    !prefab.name.Contains("swing")) continue;
                (prefab.name.Contains("sword") ? Swings : common).Add(prefab);
            }
            if (Swings.Count == 0) Swings.AddRange(common);

            // Keep a mechanical backup strictly swing-derived.  An absent
            // thunder prefab remains silent rather than playing a different sound.
            for (int i = 0; i < Prefabs.Length; i++)
                if (i != Thunder && Prefabs[i] == null && Swings.Count > 0)
                    Prefabs[i] = Swings[0];
            if (Prefabs[Thunder] == null)
                Debug.LogWarning("[PRIRONOR.Weapons] No lightning sound prefab found; " +
                                 "refusing unrelated weapon/creature audio.");

            // Ready reports true even when some prefabs stayed null; Spawn skips those.
            return true;
        }
        private static IEnumerator Repeat(GameObject prefab, Vector3 position,
                                          int count, float seconds)
        {
            // Repeats are evenly spaced: count 3 over .3 s waits .15 s between sounds.
            float step = seconds / (count - 1); WaitForSeconds wait = new WaitForSeconds(step);
            for (int i = 1; i < count; i++) { yield return wait; Spawn(prefab, position); }
        }
        private static IEnumerator Slashes(Humanoid player, int count, float seconds)
        {
            float step = count > 1 ? seconds / (count - 1) : 0f;
            WaitForSeconds wait = new WaitForSeconds(step);
            for (int i = 0; i < count; i++)
            {
                if (player == null || player.IsDead()) yield break;
                // Sounds circle the player at 1.2 units out and 1.1 up, spaced 360/count degrees
                // apart: count 4 places them at 0, 90, 180 and 270.
                float a = i * (360f / Mathf.Max(1, count)) * Mathf.Deg2Rad;
                Vector3 p = player.transform.position + Vector3.up * 1.1f +
                            new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * 1.2f;
                Spawn(Swings[Random.Range(0, Swings.Count)], p);
                // With a single slash the step is 0 and no wait is made.
                if (step > 0) yield return wait;
            }
        }
        private static void Spawn(GameObject prefab, Vector3 position)
        {
            if (prefab == null) return;
            bool prior = ZNetView.m_forceDisableInit;
            // While the prefab is instantiated, its ZNetView skips network setup. The previous
            // flag value is restored even if Instantiate throws.
            ZNetView.m_forceDisableInit = true;
            GameObject o;
            try { o = Object.Instantiate(prefab, position, Quaternion.identity); }
            finally { ZNetView.m_forceDisableInit = prior; }
            // Each copy is destroyed after 5 seconds.
            Object.Destroy(o, 5f);
        }
    }
}
