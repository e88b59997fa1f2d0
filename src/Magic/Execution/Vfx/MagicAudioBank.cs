/*
 * Builds mono 44100 Hz audio clips from code and caches them for charge and shot playback.
 * AudioClip is reached through reflection, so when the type cannot be resolved nothing is built
 * and lookups return null. Preload fills the charge array (index 1 stone, 2 to 5 fire variants)
 * and the shot dictionary once. Shot triggers that lazily, while Charge only reads what already
 * exists. The campfire clip is borrowed from scene prefabs and searched again whenever the scene
 * instance changes. Clear destroys the generated clips and resets every flag, so a later Preload
 * rebuilds them.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace PRIRONOR.Magic.Execution.Vfx
{
    /// <summary>Procedurally generated charge and shot sounds.</summary>
    internal static class MagicAudioBank
    {
        /// <summary>
        /// Null when the audio module type cannot be resolved; Preload returns early in that case,
        /// so the Create methods below are only reached after this check passes.
        /// </summary>
        private static readonly Type ClipType = Type.GetType("UnityEngine.AudioClip, UnityEngine.AudioModule");
        /// <summary>
        /// Indexed by charge kind; Charge rejects kind 0, and slot 6 is never filled because kind 6
        /// resolves to the campfire clip instead.
        /// </summary>
        private static readonly object[] ChargeClips = new object[7];
        /// <summary>
        /// Keyed by shot kind: 2, 5 to 12 and RepulsionShot (16); any other kind is absent, and
        /// Shot returns null for it.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<int, object> ShotClips =
            new System.Collections.Generic.Dictionary<int, object>();
        /// <summary>
        /// Shot kind for the repulsion pressure sound, one above the 0 to 15 range the shot config
        /// entries allow.
        /// </summary>
        internal const int RepulsionShot = 16;
        private static bool _preloaded;
        /// <summary>
        /// _campfire is the borrowed clip and _fireScene the scene instance it was searched in; a
        /// mismatch with the current instance triggers a fresh search.
        /// </summary>
        private static object _campfire;
        private static ZNetScene _fireScene;

        internal static void Preload()
        {
            if (ClipType == null || ElementalVfxRpc.Headless) return;
            // Runs before the _preloaded check, so a new scene refreshes the campfire clip even
            // after the generated clips exist.
            if (ZNetScene.instance != null && _fireScene != ZNetScene.instance) Campfire();
            if (_preloaded) return;
            ChargeClips[1] = CreateRock(1);
            // Charge kinds 2 to 5 map to fire variants 1 to 4; for example, kind 3 builds variant
            // 2, the crackling one.
            for (int i = 2; i <= 5; i++) ChargeClips[i] = CreateFire(i - 1);
            ShotClips[2] = CreateShot(2);
            // Shot kinds 1, 3, 4 and 13 to 15 are not built here, because MagicShotAudio plays
            // those from game assets.
            for (int i = 5; i <= 12; i++) ShotClips[i] = CreateShot(i);
            ShotClips[RepulsionShot] = CreateRepulsion();
            _preloaded = true;
        }

        internal static object Charge(int kind)
        {
            // Kind 6 yields the campfire clip when one was found, falling back to fire variant 1
            // in slot 2; kinds outside 1 to 6 give null. Nothing is built here, so before Preload
            // every kind returns null except kind 6 with a found campfire.
            return kind > 0 && kind < ChargeClips.Length ? kind == 6 ? (_campfire ?? ChargeClips[2]) : ChargeClips[kind] : null;
        }

        internal static object Shot(int kind)
        {
            // Builds the clips on first use; later calls only refresh the campfire when the scene
            // changed.
            Preload();
            object clip;
            // On a miss TryGetValue leaves clip null, so unknown kinds return null.
            return ShotClips.TryGetValue(kind, out clip) ? clip : clip;
        }

        internal static object Campfire()
        {
            if (ZNetScene.instance == null) return null;
            // The result is cached per scene instance, including a failed search: _fireScene is
            // set before searching, so a scene with no fire clip is not searched again.
            if (_fireScene == ZNetScene.instance) return _campfire;
            _fireScene = ZNetScene.instance; _campfire = null;
            // Looked up by name; when the field is missing, the ZSFX pass is skipped and only
            // AudioSource clips are tried.
            FieldInfo field = typeof(ZSFX).GetField("m_audioClips");
            Type source = Type.GetType("UnityEngine.AudioSource, UnityEngine.AudioModule");
            // Searched in this order, and the first prefab that yields a clip wins. On each
            // prefab, the first ZSFX clip is preferred over any AudioSource clip.
            string[] fires = { "fire_pit", "hearth", "bonfire", "piece_brazierfloor01" };
            for (int i = 0; i < fires.Length; i++)
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(fires[i]);
                if (prefab == null) continue;
                foreach (ZSFX fx in prefab.GetComponentsInChildren<ZSFX>(true))
                {
                    if (field != null && field.GetValue(fx) is Array clips && clips.Length > 0 && clips.GetValue(0) != null)
                        return _campfire = clips.GetValue(0);
                }
                if (source != null) foreach (Component aud in prefab.GetComponentsInChildren(source, true))
                {
                    object clip = source.GetProperty("clip")?.GetValue(aud, null);
                    if (clip != null) return _campfire = clip;
                }
            }
            return null;
        }

        internal static void Clear()
        {
            for (int i = 0; i < ChargeClips.Length; i++)
            {
                // Generated clips are Unity objects that are not freed by dropping the reference,
                // so each is destroyed explicitly.
                var c = ChargeClips[i] as UnityEngine.Object; if (c != null) UnityEngine.Object.Destroy(c);
                ChargeClips[i] = null;
            }
            foreach (var c in ShotClips.Values) { var u = c as UnityEngine.Object; if (u != null) UnityEngine.Object.Destroy(u); }
            // The campfire reference is dropped without Destroy because that clip belongs to a
            // scene prefab; resetting _preloaded lets the next Preload rebuild everything.
            ShotClips.Clear(); _campfire = null; _fireScene = null; _preloaded = false;
        }

        /// <summary>
        /// Synthesizes one second (44100 samples) of fire hum. raw and smooth are two chained
        /// one-pole low-pass filters with a 0.05 step that turn white noise into a rumble. The
        /// fixed seed makes every call produce the same samples.
        /// </summary>
        private static object CreateFire(int variant)
        {
            const int Rate = 44100;
            float[] samples = new float[Rate];
            System.Random random = new System.Random(23);
            float raw = 0f, smooth = 0f;
            for (int i = 0; i < samples.Length; i++)
            {
                float seconds = i / (float)Rate;
                float noise = (float)(random.NextDouble() * 2.0 - 1.0);
                raw += (noise - raw) * 0.05f;
                smooth += (raw - smooth) * 0.05f;
                // The product of 3 Hz and 5 Hz sines swings between -1 and 1, so flicker ranges
                // from 0.4 to 1.0.
                float flicker = 0.7f + 0.3f * Mathf.Sin(2f * Mathf.PI * 3f * seconds) * Mathf.Sin(2f * Mathf.PI * 5f * seconds);
                // Variant 2 pops on about 1.2% of samples (about 529 per second), the others on
                // about 0.15% (about 66 per second), with amplitude up to 1.5.
                float crackle = variant == 2 ? 0.012f : 0.0015f;
                float pop = random.NextDouble() < crackle ? (float)(random.NextDouble() * 2.0 - 1.0) * 1.5f : 0f;
                // Variant 2 is filtered noise with pops. Variant 3 adds the high-passed residue
                // noise - raw as hiss. Variant 4 is a 180 Hz sine modulated at 7 Hz plus a 360 Hz
                // overtone over the rumble. Any other variant (1) is the rumble at higher gain
                // with pops.
                samples[i] = variant == 2
                    ? (smooth * 2.5f * flicker + pop) * 0.6f
                    : variant == 3
                        ? ((noise - raw) * 0.35f + smooth * 1.5f) * (0.9f + 0.1f * flicker) * 0.6f
                        : variant == 4
                            ? (Mathf.Sin(2f * Mathf.PI * 180f * seconds + 2f * Mathf.Sin(2f * Mathf.PI * 7f * seconds)) * 0.35f
                                + Mathf.Sin(2f * Mathf.PI * 360f * seconds) * 0.12f + smooth * 2f * flicker) * 0.55f
                            : (smooth * 5f * flicker + pop) * 0.55f;
            }
            // AudioClip.Create(name, lengthSamples, channels, frequency, stream) called through
            // reflection gives a mono, non-streamed clip sized to the sample count; SetData then
            // writes the samples from offset 0.
            MethodInfo create = ClipType.GetMethod("Create", new[] { typeof(string), typeof(int), typeof(int), typeof(int), typeof(bool) });
            object clip = create.Invoke(null, new object[] { "MT_ZumbidoFuego" + variant, samples.Length, 1, Rate, false });
            ClipType.GetMethod("SetData", new[] { typeof(float[]), typeof(int) })?.Invoke(clip, new object[] { samples, 0 });
            return clip;
        }

        /// <summary>
        /// Builds a decaying shot whose length depends on kind: 0.7 s for 6, 0.6 s for 9, 0.55 s
        /// for 11, 0.3 s for 7, 0.25 s for 10, and 0.45 s otherwise. For example, kind 9 gives
        /// 44100 × 0.6 = 26460 samples. t runs from 0 to 1 over the clip, so every shape below
        /// scales with its length.
        /// </summary>
        private static object CreateShot(int kind)
        {
            const float Rate = 44100f;
            float seconds = kind == 11 ? 0.55f : kind == 10 ? 0.25f : kind == 9 ? 0.6f : kind == 7 ? 0.3f : kind == 6 ? 0.7f : 0.45f;
            int count = (int)(Rate * seconds);
            float[] samples = new float[count];
            System.Random random = new System.Random(11);
            float hiss = 0f, tone = 0f, ramble = 0f, dusk = 0f;
            for (int i = 0; i < count; i++)
            {
                float t = i / (float)count, noise = (float)(random.NextDouble() * 2.0 - 1.0);
                // The filter step falls from 0.45 to 0.04 across the clip, so hiss and tone start
                // bright and grow duller.
                float exposure = Mathf.Lerp(0.45f, 0.04f, t);
                hiss += (noise - hiss) * exposure;
                tone += (hiss - tone) * exposure;
                // Rises linearly to 1 by t = 0.04, then decays as (1 - t)^1.6; for example, about
                // 0.33 at t = 0.5.
                float envelope = Mathf.Min(1f, t * 25f) * Mathf.Pow(1f - t, 1.6f);
                float s = i / Rate;
                if (kind == 5)
                {
                    // Kind 5 filters hiss a second time with a 0.06 step and adds pops of up to 3
                    // that shrink toward the end.
                    hiss += (noise - hiss) * 0.06f;
                    float pop = random.NextDouble() < 0.004 ? (float)(random.NextDouble() * 2.0 - 1.0) * 3f : 0f;
                    samples[i] = (hiss * 3f + pop * (1f - t)) * envelope * 1.4f;
                }
                else if (kind == 6)
                {
                    // Three partials at 1760, 2637 and 3520 Hz, weighted 1, 0.6 and 0.4, decaying
                    // as e^(-6t) after an attack that reaches full level at t = 0.0125.
                    float bell = Mathf.Sin(2f * Mathf.PI * 1760f * s) + 0.6f * Mathf.Sin(2f * Mathf.PI * 2637f * s) + 0.4f * Mathf.Sin(2f * Mathf.PI * 3520f * s);
                    samples[i] = (bell * 0.35f + (noise - hiss) * 0.15f) * Mathf.Exp(-t * 6f) * Mathf.Min(1f, t * 80f);
                }
                else if (kind == 7)
                {
                    // Pitch slides from 140 Hz down to 45 Hz under a fast e^(-7t) decay.
                    float freq = Mathf.Lerp(140f, 45f, t);
                    samples[i] = (Mathf.Sin(2f * Mathf.PI * freq * s) * 0.9f + hiss * 1.2f) * Mathf.Exp(-t * 7f) * Mathf.Min(1f, t * 200f);
                }
                else if (kind == 8)
                {
                    // A square wave swept from 2400 Hz to 300 Hz, with noise that fades linearly
                    // over the clip.
                    float freq = Mathf.Lerp(2400f, 300f, t);
                    float square = Mathf.Sign(Mathf.Sin(2f * Mathf.PI * freq * s));
                    samples[i] = (square * 0.25f + noise * 0.25f * (1f - t)) * envelope;
                }
                else
                {
                    // Kinds 2 and 9 to 12 share a swept tone: frequency moves from 'from' toward
                    // 'by', q scales a slow noise bed, and yt is the sweep position.
                    float from = 950f, by = 220f, q = 2.5f, yt = t;
                    if (kind == 9) { from = 600f; by = 110f; q = 3.0f; }
                    else if (kind == 10) { from = 1500f; by = 600f; q = 1.5f; }
                    else if (kind == 11) yt = t < 0.4f ? t / 0.4f : (t - 0.4f) / 0.6f;
                    else if (kind == 12) q = 0f;
                    float freq = Mathf.Lerp(from, by, Mathf.Pow(yt, 0.7f));
                    // Phase is accumulated per sample, so the changing frequency stays continuous
                    // without waveform jumps.
                    ramble += 2f * Mathf.PI * freq / Rate;
                    float phase = Mathf.Sin(ramble) + 0.3f * Mathf.Sin(ramble * 2f);
                    dusk += (noise - dusk) * 0.015f;
                    // A half-sine window over yt that reaches zero at yt ≈ 0.87 and stays there;
                    // it is squared below, so the sound swells and fades.
                    float enter = Mathf.Sin(Mathf.PI * Mathf.Min(1f, yt * 1.15f));
                    // Quiets the first whoosh: 0.6 before squaring, 0.36 after.
                    if (kind == 11 && t < 0.4f) enter *= 0.6f;
                    samples[i] = (phase * 0.42f + dusk * q) * enter * enter;
                }
            }
            MethodInfo create = ClipType.GetMethod("Create", new[] { typeof(string), typeof(int), typeof(int), typeof(int), typeof(bool) });
            object clip = create.Invoke(null, new object[] { "MT_Disparo" + kind, count, 1, 44100, false });
            ClipType.GetMethod("SetData", new[] { typeof(float[]), typeof(int) })?.Invoke(clip, new object[] { samples, 0 });
            return clip;
        }

        private static object CreateRepulsion()
        {
            // The samples come from RepulsionSoundRules and are wrapped as a 44100 Hz mono clip
            // like the others.
            float[] samples = PRIRONOR.Magic.Definitions.RepulsionSoundRules.CreateSamples();
            MethodInfo create = ClipType.GetMethod("Create", new[] { typeof(string), typeof(int), typeof(int), typeof(int), typeof(bool) });
            object clip = create.Invoke(null, new object[] {
                "MT_RepulsionPressure", samples.Length, 1, 44100, false
            });
            ClipType.GetMethod("SetData", new[] { typeof(float[]), typeof(int) })?
                .Invoke(clip, new object[] { samples, 0 });
            return clip;
        }

        /// <summary>
        /// One second of stone hum: noise low-passed with a 0.08 step plus a 110 Hz sine, scaled by
        /// a sin² swell at 3 Hz that cycles between 0.35 and 1 six times per second. The kind
        /// parameter only changes the clip name.
        /// </summary>
        private static object CreateRock(int kind)
        {
            const int Rate = 44100;
            float[] samples = new float[Rate];
            System.Random random = new System.Random(7);
            float raw = 0f;
            for (int i = 0; i < samples.Length; i++)
            {
                float seconds = i / (float)Rate;
                float noise = (float)(random.NextDouble() * 2.0 - 1.0);
                raw += (noise - raw) * 0.08f;
                float overall = 0.35f + 0.65f * Mathf.Pow(Mathf.Sin(2f * Mathf.PI * 3f * seconds), 2f);
                float tone = Mathf.Sin(2f * Mathf.PI * 110f * seconds) * 0.25f;
                samples[i] = (raw * 2.2f + tone) * overall * 0.6f;
            }
            MethodInfo create = ClipType.GetMethod("Create", new[] { typeof(string), typeof(int), typeof(int), typeof(int), typeof(bool) });
            object clip = create.Invoke(null, new object[] { "MT_ZumbidoPiedra" + kind, samples.Length, 1, Rate, false });
            ClipType.GetMethod("SetData", new[] { typeof(float[]), typeof(int) })?.Invoke(clip, new object[] { samples, 0 });
            return clip;
        }
    }
}
