/*
 * Plays the arrival effect for a companion reaching a position. Announce runs on the caller and
 * sends one RPC to every peer with the start point, the end point and an optional comment line.
 * Play is the per-client side: it spawns smoke, sound, a ring of flame particles and an orange
 * light, then has the companion speak. Every spawned object destroys itself after a short time,
 * and the flame material and its texture are built once and shared.
 */
using PRIRONOR.Companions.Localization;
using PRIRONOR.Companions.Party;
using Jotunn.Managers;
using UnityEngine;

namespace PRIRONOR.Companions.Runtime
{
    internal static class CompanionArrival
    {
        internal const string Rpc = "MT_CompanionArrive";
        internal const int Lines = 24;
        /// <summary>
        /// Probability that a requested comment is actually spoken.
        /// </summary>
        private const float CommentChance = 0.9f;

        private static readonly Color Orange = new Color(1f, 0.55f, 0.15f);
        private static Material _flame;
        /// <summary>
        /// Created on first use by FlameMaterial and reused for every later flame.
        /// </summary>
        private static Texture2D _dot;

        internal static void Announce(ZNetView view, Vector3 from, Vector3 to, bool comment)
        {
            if (view == null || !view.IsValid())
                return;
            // Gives a line index from 0 to 999, or -1 for silence. The roll happens here so that
            // every peer receives the same index.
            int line = comment && Random.value <= CommentChance ? Random.Range(0, 1000) : -1;
            // Smoke at the start point is shown only when the start lies more than 100 units from
            // CompanionRetreat.Limbo (10000 is 100 squared) and more than 4 m from the
            // destination.
            bool withFrom = (from - CompanionRetreat.Limbo).sqrMagnitude > 10000f
                && Vector3.Distance(from, to) > 4f;
            view.InvokeRPC(ZNetView.Everybody, Rpc, withFrom, from, to, line);
        }

        /// <summary>
        /// RPC handler side. If the companion is null the effects still play, but nothing is said.
        /// </summary>
        internal static void Play(CompanionNpc companion, bool withFrom, Vector3 from, Vector3 to, int line)
        {
            if (withFrom)
                Smoke(from, 1f);
            Smoke(to, 1f);
            Sound(to);
            Column(to);
            if (companion != null && line >= 0)
                companion.Say(Tr.GetAt("life_travel", line));
        }

        private static void Smoke(Vector3 p, float scale)
        {
            GameObject puff = Game("vfx_odin_despawn", p);
            if (puff != null)
                puff.transform.localScale *= scale;
            // The light sits 1.2 m above the puff.
            Flash(p + Vector3.up * 1.2f, scale);
        }

        private static void Sound(Vector3 p)
        {
            Game("sfx_raven_teleport", p);
            Game("fx_land", p);
        }

        private static GameObject Game(string prefab, Vector3 p)
        {
            // Looks the prefab up in the live scene first and in Jotunn's prefab cache otherwise;
            // if the prefab is missing, the effect is simply skipped.
            GameObject source = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            if (source == null)
                source = PrefabManager.Cache.GetPrefab<GameObject>(prefab);
            if (source == null)
                return null;
            GameObject go = Object.Instantiate(source, p, Quaternion.identity);
            // Camera shake components, including those on inactive children, are disabled and
            // removed so the spawned effect does not shake the camera.
            CamShaker[] shakers = go.GetComponentsInChildren<CamShaker>(true);
            for (int i = 0; i < shakers.Length; i++)
            {
                shakers[i].enabled = false;
                Object.Destroy(shakers[i]);
            }
            // Instantiated copies remove themselves after 10 s.
            Object.Destroy(go, 10f);
            return go;
        }

        private static void Column(Vector3 p)
        {
            var holder = new GameObject("MT_CompanionArrival");
            holder.transform.position = p;
            // Six emitters spaced 60 degrees apart on a 0.55 m circle, at heights of 0.2, 0.8 and
            // 1.4 m chosen by i % 3; e.g. i = 4 sits at 240 degrees and 0.8 m.
            const int hearths = 6;
            for (int i = 0; i < hearths; i++)
            {
                float angle = i * Mathf.PI * 2f / hearths;
                GameObject hearth = new GameObject("p");
                hearth.transform.SetParent(holder.transform, false);
                hearth.transform.localPosition =
                    new Vector3(Mathf.Cos(angle) * 0.55f, 0.2f + (i % 3) * 0.6f, Mathf.Sin(angle) * 0.55f);
                Flame(hearth).Play();
            }
            // With no light, Fade stops emission after 0.8 s. Particles live at most 0.6 s, so all
            // of them are gone by the 1.4 s destroy.
            holder.AddComponent<Fade>().Init(null, 0.8f);
            Object.Destroy(holder, 1.4f);
        }

        private static void Flash(Vector3 p, float scale)
        {
            var flash = new GameObject("MT_CompanionArrivalLight") { transform = { position = p } };
            Light light = flash.AddComponent<Light>();
            light.color = Orange;
            light.range = 7f * scale;
            light.intensity = 3f;
            // Intensity runs from 3 to 0 over 0.6 s, and the object is destroyed at 0.7 s.
            flash.AddComponent<Fade>().Init(light, 0.6f);
            Object.Destroy(flash, 0.7f);
        }

        private static ParticleSystem Flame(GameObject go)
        {
            var ps = go.AddComponent<ParticleSystem>();
            // The new system is stopped and cleared first because main settings such as duration
            // cannot be changed while it plays; Column calls Play once setup is done.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.duration = 1f;
            main.loop = true;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.35f, 0.6f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.1f, 0.35f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.18f, 0.4f);
            main.startColor = new ParticleSystem.MinMaxGradient(
                new Color(1f, 0.55f, 0.1f, 0.9f), new Color(1f, 0.85f, 0.3f, 0.8f));
            // Negative gravity makes the particles rise, and world simulation keeps already
            // emitted particles where they were spawned.
            main.gravityModifier = new ParticleSystem.MinMaxCurve(-0.35f);
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 64;
            var emission = ps.emission;
            emission.rateOverTime = 70f;
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.25f;
            var col = ps.colorOverLifetime;
            col.enabled = true;
            var gradient = new Gradient();
            gradient.SetKeys(
                new GradientColorKey[] { new GradientColorKey(new Color(1f, 0.8f, 0.3f), 0f),
                                         new GradientColorKey(new Color(1f, 0.35f, 0.05f), 1f) },
                new GradientAlphaKey[] { new GradientAlphaKey(0f, 0f),
                                         new GradientAlphaKey(0.9f, 0.15f),
                                         new GradientAlphaKey(0f, 1f) });
            col.color = gradient;
            var size = ps.sizeOverLifetime;
            size.enabled = true;
            size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, 0.3f));
            // All flames share the one cached material.
            go.GetComponent<ParticleSystemRenderer>().sharedMaterial = FlameMaterial();
            return ps;
        }

        private static Material FlameMaterial()
        {
            if (_flame != null)
                return _flame;
            if (_dot == null)
            {
                // Builds a 32x32 soft dot whose alpha is (1 - distance/16) squared. A pixel next
                // to the centre gets about 0.91, and corners, more than 16 pixels away, get 0.
                // HideAndDontSave keeps the texture out of scene saving and unloading.
                _dot = new Texture2D(32, 32, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
                for (int y = 0; y < 32; y++)
                    for (int x = 0; x < 32; x++)
                    {
                        float f = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(16f, 16f)) / 16f;
                        float a = Mathf.Clamp01(1f - f);
                        _dot.SetPixel(x, y, new Color(1f, 1f, 1f, a * a));
                    }
                _dot.Apply();
            }
            // Shader.Find returns null when the additive particle shader is not available, so
            // Sprites/Default is used instead.
            _flame = new Material(Shader.Find("Legacy Shaders/Particles/Additive")
                ?? Shader.Find("Sprites/Default"))
            {
                mainTexture = _dot,
                hideFlags = HideFlags.HideAndDontSave
            };
            return _flame;
        }

        /// <summary>
        /// Runs one of two fades. With a light, it lowers the intensity from 3 to 0 over the
        /// duration. Without one, it waits for the duration and then turns off emission on every
        /// child particle system, once.
        /// </summary>
        private sealed class Fade : MonoBehaviour
        {
            private Light _light;
            private float _duration;
            private float _t;
            private bool _done;

            internal void Init(Light light, float duration) { _light = light; _duration = duration; }

            private void Update()
            {
                _t += Time.deltaTime;
                if (_light != null)
                {
                    // Lerp clamps its factor, so the intensity stays at 0 after the duration until
                    // the object is destroyed.
                    _light.intensity = Mathf.Lerp(3f, 0f, _t / _duration);
                    return;
                }
                if (_done || _t < _duration)
                    return;
                _done = true;
                foreach (ParticleSystem ps in GetComponentsInChildren<ParticleSystem>())
                {
                    var emission = ps.emission;
                    emission.rateOverTime = 0f;
                }
            }
        }
    }
}
