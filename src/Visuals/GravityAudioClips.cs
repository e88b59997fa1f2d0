/*
 * Synthesises three short mono 44.1 kHz clips sample by sample. Each clip combines a
 * phase-accumulated falling sine, low-passed random noise where used, and an amplitude envelope,
 * with the result clamped just below full scale. Fixed random seeds make every call produce
 * identical noise.
 */
namespace PRIRONOR.Visuals;

using System;
using UnityEngine;

/// <summary>Procedural low-frequency clips for gravity and earth effects.</summary>
internal static class GravityAudioClips
{
    // Falling 145 Hz -> 36 Hz implosion, 0.68 s: a swelling pull, then a noisy collapse.
    internal static AudioClip BuildGravityImplosionClip()
    {
        const int sampleRate = 44100;
        // 0.68 s × 44100 = 29988 samples.
        const int samples = 29988; // 0.68 s
        var data = new float[samples];
        var rng = new System.Random(401);
        float rumble = 0f, phase = 0f;
        for (int i = 0; i < samples; i++)
        {
            float nt = i / (float)samples;
            // Two sweeps: 145 Hz down to 48 Hz over the first 26 %, then a jump up to 92 Hz that
            // falls to 36 Hz.
            float frequency = nt < 0.26f
                ? Mathf.Lerp(145f, 48f, nt / 0.26f)
                : Mathf.Lerp(92f, 36f, (nt - 0.26f) / 0.74f);
            // Accumulating phase, rather than computing sin(2πft), keeps the waveform continuous
            // while the frequency changes, including across the jump.
            phase += 2f * Mathf.PI * frequency / sampleRate;
            float tone = Mathf.Sin(phase) + 0.45f * Mathf.Sin(phase * 2.02f);
            float noise = (float)(rng.NextDouble() * 2.0 - 1.0);
            // A one-pole low-pass on white noise; the larger coefficient after 26 % lets more
            // high-frequency noise through for the collapse.
            rumble += (noise - rumble) * (nt < 0.26f ? 0.06f : 0.14f);
            // Rises as a quarter sine to 0.75 at 24 %, then steps up to 1.15 and decays
            // exponentially, which gives the collapse its accent.
            float env = nt < 0.24f
                ? Mathf.Sin(nt / 0.24f * Mathf.PI * 0.5f) * 0.75f
                : Mathf.Exp(-(nt - 0.24f) * 5.2f) * 1.15f;
            data[i] = Mathf.Clamp((tone * 0.62f + rumble * 0.85f) * env, -0.98f, 0.98f);
        }
        var clip = AudioClip.Create("MT_ClubGravityImplosion", samples, 1, sampleRate, false);
        clip.SetData(data, 0);
        return clip;
    }

    // Falling 96 Hz -> 42 Hz sub pulse, 0.48 s, with a fifth overtone.
    internal static AudioClip BuildGravityPulseClip()
    {
        const int sampleRate = 44100;
        const int samples = 21168; // 0.48 s
        var data = new float[samples];
        float phase = 0f;
        for (int i = 0; i < samples; i++)
        {
            float nt = i / (float)samples;
            phase += 2f * Mathf.PI * Mathf.Lerp(96f, 42f, nt) / sampleRate;
            float tone = Mathf.Sin(phase) + 0.35f * Mathf.Sin(phase * 1.5f);
            // Attack over the first quarter of the clip, multiplied by an exponential decay; at nt
            // = 0.25 the envelope is exp(-1.2) ≈ 0.30.
            float env = Mathf.Sin(Mathf.Min(1f, nt * 4f) * Mathf.PI * 0.5f) * Mathf.Exp(-nt * 4.8f);
            data[i] = Mathf.Clamp(tone * env * 0.75f, -0.95f, 0.95f);
        }
        var clip = AudioClip.Create("MT_ClubGravityPulse", samples, 1, sampleRate, false);
        clip.SetData(data, 0);
        return clip;
    }

    // Deep 68 Hz -> 34 Hz earth rumble, 0.62 s, pitch-falling sub with earth noise.
    internal static AudioClip BuildEarthRumbleClip()
    {
        const int sampleRate = 44100;
        const int samples = 27342; // 0.62 s
        var data = new float[samples];
        var rng = new System.Random(709);
        float dirt = 0f, drag = 0f, phase = 0f;
        for (int i = 0; i < samples; i++)
        {
            float nt = i / (float)samples;
            float noise = (float)(rng.NextDouble() * 2.0 - 1.0);
            dirt += (noise - dirt) * 0.055f;                           // muffled earth
            // A second one-pole stage filters the already smoothed noise again, leaving a darker
            // rumble.
            drag += (dirt - drag) * 0.08f;
            phase += 2f * Mathf.PI * Mathf.Lerp(68f, 34f, nt) / sampleRate;
            // A linear fade-in over the first 4 % avoids a click at the start; after that the clip
            // decays exponentially.
            float env = Mathf.Clamp01(nt / 0.04f) * Mathf.Exp(-nt * 3.8f);
            float sample = drag * 2.4f + Mathf.Sin(phase) * 0.48f;
            data[i] = Mathf.Clamp(sample * env, -0.98f, 0.98f);
        }
        var clip = AudioClip.Create("MT_ClubEarthRumble", samples, 1, sampleRate, false);
        clip.SetData(data, 0);
        return clip;
    }
}
