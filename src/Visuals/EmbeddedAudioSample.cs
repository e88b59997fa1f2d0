/*
 * Turns an embedded WAV resource into a Unity AudioClip. LoadWavFromResource reads the whole
 * resource stream into a byte array. ParseWav then reads the format fields, finds the data chunk
 * and converts 8- or 16-bit PCM samples to floats. If the resource is missing, the data is too
 * short or has no data chunk, or an exception is thrown and logged as a warning, the result is
 * null, so callers only need a null check.
 */
namespace PRIRONOR.Visuals;

using System;
using System.IO;
using PRIRONOR.Embedded;
using UnityEngine;

internal static class EmbeddedAudioSample
{
    internal static AudioClip? LoadWavFromResource(string resourceName, string clipName)
    {
        try
        {
            using var stream = AnyResources.Open(typeof(EmbeddedAudioSample).Assembly, resourceName);
            if (stream == null) return null;
            using var br = new BinaryReader(stream);
            // Reads stream.Length bytes in one call; the cast to int limits a single read to under
            // 2 GB.
            return ParseWav(br.ReadBytes((int)stream.Length), clipName);
        }
        catch (Exception ex)
        {
            Jotunn.Logger.LogWarning($"Failed to load audio resource {resourceName}: {ex.Message}");
            return null;
        }
    }

    private static AudioClip? ParseWav(byte[] data, string clipName)
    {
        // 44 bytes is the size of a minimal RIFF/WAVE header; anything shorter cannot hold the
        // fields read below.
        if (data == null || data.Length < 44) return null;
        // Channel count, sample rate and bit depth are read at their fixed offsets in a canonical
        // header, where the fmt chunk comes first.
        int channels = BitConverter.ToInt16(data, 22);
        int sampleRate = BitConverter.ToInt32(data, 24);
        int bits = BitConverter.ToInt16(data, 34);
        // Chunks begin after the 12-byte RIFF header. Each chunk has a 4-byte ASCII id and a
        // 4-byte little-endian size, and chunks other than data are skipped by that size.
        int offset = 12;
        while (offset + 8 <= data.Length)
        {
            string id = System.Text.Encoding.ASCII.GetString(data, offset, 4);
            int size = BitConverter.ToInt32(data, offset + 4);
            offset += 8;
            if (id == "data")
            {
                int bytesPerSample = bits / 8;
                // Example: a 16-bit stereo data chunk of 4000 bytes gives 4000 / (2 * 2) = 1000
                // frames and a 2000-float interleaved buffer.
                int sampleCount = size / (bytesPerSample * channels);
                var floats = new float[sampleCount * channels];
                if (bits == 16)
                {
                    for (int i = 0; i < floats.Length; i++)
                    {
                        short s = BitConverter.ToInt16(data, offset + i * 2);
                        // Signed 16-bit samples are divided by 32768, so -32768 maps to exactly
                        // -1.
                        floats[i] = s / 32768f;
                    }
                }
                else if (bits == 8)
                {
                    // 8-bit PCM is unsigned, with silence at 128, so each sample is recentred
                    // before scaling.
                    for (int i = 0; i < floats.Length; i++)
                        floats[i] = (data[offset + i] - 128) / 128f;
                }
                var clip = AudioClip.Create(clipName, sampleCount, channels, sampleRate, false);
                clip.SetData(floats, 0);
                return clip;
            }
            offset += size;
        }
        return null;
    }
}
