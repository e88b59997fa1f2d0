/*
 * Synthesizes a 5-second mono murmur as float samples at 22050 Hz. Voice picks a pitch, formant
 * scale and seed, and Mix renders the Mana and Ethereal styles with Synthesize, weights and sums
 * them, and scales the peak to MixVolume. Synthesize builds one buffer in passes. It first writes
 * syllables from a pulse source shaped by two-pole resonators plus filtered noise, then adds
 * drone, chimes, reverb and echo when a style enables them, and finally normalizes with short edge
 * fades. Seeded System.Random makes the same arguments give the same samples on a given runtime.
 */
using System;

namespace PRIRONOR.Magic.Execution.CastingPresentation;

internal static class MurmurSynthesis
{
    /// <summary>
    /// Two-pole recursive band-pass filter. Its state carries across Tune calls, so retuning at a
    /// syllable boundary doesn't cut off the ringing.
    /// </summary>
    private sealed class Resonator
    {
        private float _a1, _a2, _g, _y1, _y2;

        public void Tune(float centre, float width, int rate)
        {
            // A wider bandwidth gives a smaller pole radius and a faster decay. Example: 90 Hz at
            // 22050 gives exp(-π·90/22050) ≈ 0.987.
            var radius = (float)Math.Exp(-Math.PI * width / rate);
            _a1 = 2f * radius * (float)Math.Cos(2.0 * Math.PI * centre / rate);
            _a2 = -radius * radius;
            _g = 1f - radius;
        }

        public float Step(float x)
        {
            var y = _g * x + _a1 * _y1 + _a2 * _y2;
            _y2 = _y1;
            _y1 = y;
            return y;
        }
    }

    internal const int SampleRate = 22050;
    internal const float Seconds = 5.0f;
    internal const float MixVolume = 0.45f;
    internal const float MaleF0 = 112f;
    internal const float FemaleF0 = 212f;
    internal const float FemaleFormants = 1.16f;
    internal const int MaleSeed = 3;
    internal const int FemaleSeed = 7;
    private const float Pi = 3.1415927f;

    private sealed class Style
    {
        /// <summary>
        /// A zero value skips the matching stage in Synthesize. Pitch multiplies f0 in Mix.
        /// </summary>
        public float Pitch = 1.0f, Voice, Air, SyllableMin, SyllableVar, Pause,
            Vibrato, SecondVoice, Echo, Drone, Chimes, Ring, RingMix,
            Octave, OctaveMix, Sweep, Reverb;
        public bool Hum;
    }

    private static readonly Style Ethereal = new()
    {
        Voice = 0.6f, Air = 0.4f, SyllableMin = 0.45f, SyllableVar = 0.3f, Pause = 0.05f,
        Pitch = 1.1f, Vibrato = 0.02f, Octave = 2.0f, OctaveMix = 0.3f, Chimes = 0.45f, Reverb = 0.7f
    };

    private static readonly Style Mana = new()
    {
        Voice = 0.5f, Air = 0.25f, SyllableMin = 0.6f, SyllableVar = 0.4f, Pause = 0.04f,
        Pitch = 0.95f, Vibrato = 0.02f, Drone = 0.45f, Chimes = 0.4f, Sweep = 0.8f, Reverb = 0.7f,
        Hum = true
    };

    /// <summary>
    /// Each syllable picks a row by vowel index. Column 0 tunes the first-formant resonators and
    /// column 1 tunes the ring resonator.
    /// </summary>
    private static readonly float[,] Formants = { { 730, 1090 }, { 530, 1840 }, { 300, 2200 }, { 570, 840 }, { 320, 870 } };
    /// <summary>
    /// Ratios applied to the chime base pitch.
    /// </summary>
    private static readonly float[] ChimeScale = { 1f, 9f / 8f, 5f / 4f, 3f / 2f, 1.667f, 2f };

    internal static float[] Voice(bool female) =>
        female ? Mix(FemaleF0, FemaleFormants, FemaleSeed) : Mix(MaleF0, 1f, MaleSeed);

    internal static float[] Mix(float f0, float formantScale, int seed)
    {
        var a = Synthesize(f0 * Mana.Pitch, formantScale, seed, Mana);
        var b = Synthesize(f0 * Ethereal.Pitch, formantScale, seed + 11, Ethereal);

        // Both buffers hold SampleRate × Seconds = 110250 samples.
        var length = Math.Min(a.Length, b.Length);
        var samples = new float[length];
        // The floor avoids dividing by zero when the mix is silent.
        var peak = 1e-4f;
        for (var i = 0; i < length; i++)
        {
            // The weights set only the balance, because the sum is rescaled to MixVolume below.
            samples[i] = a[i] * 0.6f + b[i] * 0.5f;
            peak = Math.Max(peak, Math.Abs(samples[i]));
        }

        var gain = MixVolume / peak;
        for (var i = 0; i < length; i++) samples[i] *= gain;
        return samples;
    }

    private static float Sin(float x) => (float)Math.Sin(x);

    private static float Clamp01(float x) => x < 0f ? 0f : x > 1f ? 1f : x;

    private static float[] Synthesize(float f0, float formantScale, int seed, Style style)
    {
        var count = (int)(SampleRate * Seconds);
        var samples = new float[count];
        var random = new Random(seed);
        float phase = 0f, second = 0f, octave = 0f;

        var vocal = new Resonator();
        var ring = new Resonator();
        var hiss = new Resonator();
        var hissLow = new Resonator();
        var octaveVoice = new Resonator();

        var i = 0;
        while (i < count)
        {
            // With Hum set, every syllable uses the fixed 250 and 650 Hz formants instead of the
            // table.
            var vowel = style.Hum ? 4 : random.Next(5);
            // The length is drawn from [Min, Min + Var) seconds. For Mana that is 0.6 to 1.0 s, or
            // 13230 to 22050 samples.
            var syllable = (int)(SampleRate * (style.SyllableMin + style.SyllableVar * (float)random.NextDouble()));
            var contour = f0 * (0.92f + 0.16f * (float)random.NextDouble());

            var f1 = style.Hum ? 250f : Formants[vowel, 0];
            var f2 = style.Hum ? 650f : Formants[vowel, 1];

            vocal.Tune(f1 * formantScale, 90f, SampleRate);
            hissLow.Tune(f1 * formantScale, 160f, SampleRate);
            ring.Tune(f2 * formantScale, 120f, SampleRate);
            octaveVoice.Tune(f1 * formantScale, 110f, SampleRate);
            // The sweep sine has a 2.5 s period and is sampled only at syllable start. It moves
            // the vocal formant up and the ring formant down by the same factor, which lies in
            // [0.8, 1.2] for Sweep 0.8.
            if (style.Sweep > 0f)
            {
                var shift = 1f + style.Sweep * 0.25f * Sin(i * 2f * Pi / (SampleRate * 2.5f));
                vocal.Tune(f1 * formantScale * shift, 90f, SampleRate);
                ring.Tune(f2 * formantScale / shift, 120f, SampleRate);
            }
            hiss.Tune(2800f * formantScale, 900f, SampleRate);

            // i is shared with the outer loop, so each syllable writes after the previous one and
            // stops at the buffer end.
            for (var t = 0; t < syllable && i < count; t++, i++)
            {
                var phaseLife = (float)t / syllable;
                // Rises over the first 15% of the syllable and falls over the last 30%.
                var envelope = Clamp01(phaseLife / 0.15f) * Clamp01((1f - phaseLife) / 0.3f);

                var lilt = 1f + 0.01f * Sin(i * 0.002f)
                             + style.Vibrato * Sin(2f * Pi * 5.5f * i / SampleRate);
                // Phase is counted in cycles and wraps once per period.
                phase += contour * lilt / SampleRate;
                if (phase >= 1f) phase -= 1f;
                // A half-sine pulse over the first 40% of each cycle has a mean of about 0.4·2/π ≈
                // 0.255, so subtracting 0.25 keeps it near zero on average.
                float voice = (phase < 0.4f ? Sin(phase / 0.4f * Pi) : 0f) - 0.25f;

                if (style.SecondVoice > 0f)
                {
                    second += contour * style.SecondVoice * lilt / SampleRate;
                    if (second >= 1f) second -= 1f;
                    voice = 0.6f * voice + 0.6f * ((second < 0.4f ? Sin(second / 0.4f * Pi) : 0f) - 0.25f);
                }

                // White noise in [-1, 1) for breath.
                var breath = (float)random.NextDouble() * 2f - 1f;
                float tone = vocal.Step(voice) * 0.6f + ring.Step(voice) * 0.4f;
                float air = hiss.Step(breath) * 0.35f + hissLow.Step(breath) * 0.15f;

                if (style.Octave > 0f)
                {
                    octave += contour * style.Octave * lilt / SampleRate;
                    if (octave >= 1f) octave -= 1f;
                    tone += style.OctaveMix * octaveVoice.Step((octave < 0.4f ? Sin(octave / 0.4f * Pi) : 0f) - 0.25f);
                }

                var out_ = envelope * (tone * style.Voice + air * style.Air);
                if (style.Ring > 0f)
                {
                    var wet = out_ * Sin(2f * Pi * style.Ring * i / SampleRate);
                    out_ += (wet - out_) * style.RingMix;
                }
                samples[i] = out_;
            }

            // The skipped samples stay zero, giving silence of 0.05 to 0.15 s. The skip may pass
            // count, which ends the loop.
            if (random.NextDouble() < style.Pause)
                i += (int)(SampleRate * (0.05f + 0.1f * (float)random.NextDouble()));
        }

        if (style.Drone > 0f)
            for (var t = 0; t < count; t++)
            {
                var d = t / (float)SampleRate;
                // A 0.4 Hz swell on tones at half and three quarters of f0.
                var swell = 0.75f + 0.25f * Sin(2f * Pi * 0.4f * d);
                samples[t] += style.Drone * 0.12f * swell * (
                    Sin(2f * Pi * f0 * 0.5f * d) +
                    0.6f * Sin(2f * Pi * f0 * 0.75f * d)
                );
            }

        if (style.Chimes > 0f)
        {
            // Example: Chimes 0.45 gives (int)6.75 + 1 = 7 chimes, and 0.4 gives 6 + 1 = 7.
            var chimes = (int)(15 * style.Chimes) + 1;
            for (var c = 0; c < chimes; c++)
            {
                var at = random.Next(count);
                var pitch = f0 * 8f * ChimeScale[random.Next(ChimeScale.Length)];
                var length = (int)(SampleRate * (0.4f + 0.5f * (float)random.NextDouble()));
                for (var t = 0; t < length; t++)
                {
                    var d = t / (float)SampleRate;
                    // Each chime decays exponentially, with an extra partial at 2.76 times its
                    // pitch.
                    var ping = (float)Math.Exp(-d * 6f);
                    // Chimes that start near the end wrap around to the beginning of the buffer.
                    var j = (at + t) % count;
                    samples[j] += style.Chimes * 0.08f * ping * (
                        Sin(2f * Pi * pitch * d) +
                        0.3f * Sin(2f * Pi * pitch * 2.76f * d)
                    );
                }
            }
        }

        if (style.Reverb > 0f)
        {
            // The delays are in samples. Adding in place feeds already-reverberated samples
            // forward, and the modulo wraps the tail to the start. Each tap adds 0.7 × 0.22 =
            // 0.154 for Reverb 0.7.
            int[] delays = { 815, 1565, 2491, 3814 };
            for (var pass = 0; pass < 2; pass++)
                foreach (var delay in delays)
                    for (var t = 0; t < count; t++)
                        samples[t] += samples[(t - delay + count) % count] * style.Reverb * 0.22f;
        }

        if (style.Echo > 0f)
        {
            var hop = (int)(SampleRate * 0.12f);
            // Running backward adds each source sample before that sample gets its own echo.
            for (var t = count - 1; t >= hop; t--) samples[t] += samples[t - hop] * style.Echo;
        }

        var peak = 1e-4f;
        for (var t = 0; t < count; t++) peak = Math.Max(peak, Math.Abs(samples[t]));
        // Fades of 1102 samples, about 0.05 s, at both ends after normalizing the peak to 0.5.
        var merge = (int)(SampleRate * 0.05f);
        for (var t = 0; t < count; t++)
        {
            var gain = 0.5f / peak;
            if (t < merge) gain *= t / (float)merge;
            if (t > count - merge) gain *= (count - t) / (float)merge;
            samples[t] *= gain;
        }
        return samples;
    }
}
