/*
 * Turns an embedded WAV resource of this assembly into an in-memory AudioClip. LoadWavFromResource
 * reads the whole stream and passes the bytes to ParseWav, logging and returning null on any
 * exception.
 */
using System.IO;
using UnityEngine;

namespace PRIRONOR.Visuals
{
    /// <summary>Minimal host-free WAV loader for Move-owned audio.</summary>
    internal static class AudioAsset
    {
        internal static AudioClip LoadWavFromResource(string resourceName, string clipName)
        {
            try
            {
                using Stream stream = Embedded.EmbeddedResources.Open(typeof(AudioAsset).Assembly, resourceName);
                // A missing resource yields null without a warning.
                if (stream == null) return null;
                using BinaryReader reader = new BinaryReader(stream);
                return ParseWav(reader.ReadBytes((int)stream.Length), clipName);
            }
            catch (System.Exception caught)
            {
                Jotunn.Logger.LogWarning("Failed to load audio resource " + resourceName + ": " + caught.Message);
                return null;
            }
        }

        private static AudioClip ParseWav(byte[] data, string clipName)
        {
            // 44 bytes is the canonical RIFF/WAVE header, whose fixed offsets for channels, rate
            // and bit depth are read next.
            if (data == null || data.Length < 44) return null;
            int channels = System.BitConverter.ToInt16(data, 22);
            int rate = System.BitConverter.ToInt32(data, 24);
            int bits = System.BitConverter.ToInt16(data, 34);
            // The chunk walk starts after the 12-byte RIFF/size/WAVE prefix. Each chunk has a
            // 4-byte ASCII id and a 4-byte size, and non-data chunks are skipped by their size.
            int offset = 12;
            while (offset + 8 <= data.Length)
            {
                string id = System.Text.Encoding.ASCII.GetString(data, offset, 4);
                int size = System.BitConverter.ToInt32(data, offset + 4);
                offset += 8;
                if (id != "data") { offset += size; continue; }
                int bytes = bits / 8;
                // For example, 16-bit stereo with a 4000-byte data chunk gives 4000 / (2 * 2) =
                // 1000 frames and 2000 interleaved samples.
                int frames = size / (bytes * channels);
                float[] samples = new float[frames * channels];
                if (bits == 16)
                    for (int i = 0; i < samples.Length; i++)
                    {
                        short sample = System.BitConverter.ToInt16(data, offset + i * 2);
                        // 16-bit samples are signed and map to [-1, 1). The 8-bit samples below
                        // are unsigned and centered on 128.
                        samples[i] = sample / 32768f;
                    }
                else if (bits == 8)
                    for (int i = 0; i < samples.Length; i++) samples[i] = (data[offset + i] - 128) / 128f;
                AudioClip clip = AudioClip.Create(clipName, frames, channels, rate, stream: false);
                clip.SetData(samples, 0);
                return clip;
            }
            // Reached only when no data chunk was found.
            return null;
        }
    }
}
