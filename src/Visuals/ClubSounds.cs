/*
 * Builds three mono 44.1 kHz clips in code from swept sine tones, filtered noise and amplitude
 * envelopes. Each builder stands alone and returns a new AudioClip. The fixed random seeds make
 * every build produce the same samples.
 */
using System;
using UnityEngine;

namespace PRIRONOR.Visuals
{
    internal static class ClubSounds
    {
        internal static AudioClip BuildGravityImplosionClip()
        {
            // 29988 samples at 44100 Hz last about 0.68 seconds; t runs from 0 toward 1 across the
            // clip.
            int samples = 29988;
            float[] data = new float[samples];
            System.Random noise = new System.Random(401);
            float grit = 0f;
            float phase = 0f;
            for (int i = 0; i < samples; ++i)
            {
                float t = (float)i / samples;
                float frequency = t < 0.26f ?
                    Mathf.Lerp(145f, 48f, t / 0.26f) :
                    Mathf.Lerp(92f, 36f, (t - 0.26f) / 0.74f);
                // Adding to the phase each sample keeps the waveform continuous while the
                // frequency sweeps, including the jump from 48 to 92 Hz at 26% of the clip.
                phase += Mathf.PI * 2f * frequency / 44100f;
                float tone = Mathf.Sin(phase) + 0.45f * Mathf.Sin(phase * 2.02f);
                float rough = (float)(noise.NextDouble() * 2.0 - 1.0);
                // A one-pole low-pass over white noise. The 0.06 coefficient keeps the opening
                // darker, and 0.14 lets brighter content through afterwards.
                grit += (rough - grit) * (t < 0.26f ? 0.06f : 0.14f);
                // The envelope rises along a quarter sine to 0.75 at t = 0.24, then jumps to 1.15
                // and decays exponentially to about 0.02 at the end.
                float impact = t < 0.24f ?
                    Mathf.Sin(t / 0.24f * Mathf.PI * 0.5f) * 0.75f :
                    Mathf.Exp(-((t - 0.24f) * 5.2f)) * 1.15f;
                data[i] = Mathf.Clamp((tone * 0.62f + grit * 0.85f) * impact, -0.98f, 0.98f);
            }
            AudioClip clip = AudioClip.Create("MT_ClubGravityImplosion", samples, 1, 44100, false);
            clip.SetData(data, 0);
            return clip;
        }

        internal static AudioClip BuildGravityPulseClip()
        {
            // Lasts about 0.48 seconds, with the pitch sliding from 96 to 42 Hz.
            int samples = 21168;
            float[] data = new float[samples];
            float phase = 0f;
            for (int i = 0; i < samples; ++i)
            {
                float t = (float)i / samples;
                float frequency = Mathf.Lerp(96f, 42f, t);
                phase += Mathf.PI * 2f * frequency / 44100f;
                float tone = Mathf.Sin(phase) + 0.35f * Mathf.Sin(phase * 1.5f);
                // A quarter-sine attack over the first quarter of the clip, multiplied by
                // exp(-4.8t); at t = 0.25 the envelope is about 0.30.
                float envelope = Mathf.Sin(Mathf.Min(1f, t * 4f) * Mathf.PI * 0.5f) * Mathf.Exp(-t * 4.8f);
                data[i] = Mathf.Clamp(tone * envelope * 0.75f, -0.95f, 0.95f);
            }
            AudioClip clip = AudioClip.Create("MT_ClubGravityPulse", samples, 1, 44100, false);
            clip.SetData(data, 0);
            return clip;
        }

        internal static AudioClip BuildEarthRumbleClip()
        {
            int samples = 27342;
            float[] data = new float[samples];
            System.Random noise = new System.Random(709);
            float filtered = 0f;
            float rumble = 0f;
            float phase = 0f;
            for (int i = 0; i < samples; ++i)
            {
                float t = (float)i / samples;
                float rough = (float)(noise.NextDouble() * 2.0 - 1.0);
                // Two low-pass filters in a row turn the noise into a slow rumble under a sine
                // that slides from 68 to 34 Hz. It has a linear attack over the first 4% and
                // exp(-3.8t) decay, and lasts about 0.62 seconds.
                filtered += (rough - filtered) * 0.055f;
                rumble += (filtered - rumble) * 0.08f;
                phase += Mathf.PI * 2f * Mathf.Lerp(68f, 34f, t) / 44100f;
                float envelope = Mathf.Clamp01(t / 0.04f) * Mathf.Exp(-t * 3.8f);
                data[i] = Mathf.Clamp((rumble * 2.4f + Mathf.Sin(phase) * 0.48f) * envelope, -0.98f, 0.98f);
            }
            AudioClip clip = AudioClip.Create("MT_ClubEarthRumble", samples, 1, 44100, false);
            clip.SetData(data, 0);
            return clip;
        }
    }
}
