/*
 * Turns a wav stream into an AudioClip: it walks the RIFF chunks to find the format and the sample
 * data, then scales each 16-bit sample to a float. It disposes the stream, and logs and returns
 * null when the stream is missing or the audio isn't 16-bit.
 */
using System;
using System.IO;
using System.Text;
using UnityEngine;

namespace Lamplighter;

/// <summary>
/// Plain 16-bit PCM wav into an AudioClip.
/// </summary>
internal static class Wav
{
    public static AudioClip Load(Stream s, string name)
    {
        if (s == null) { Plugin.Log.LogError($"Lamplighter: sound {name} is missing."); return null; }
        using (s)
        using (var r = new BinaryReader(s))
        {
            r.ReadBytes(12); // RIFF....WAVE
            int channels = 1, rate = 44100, bits = 16;
            byte[] data = null;
            // A chunk header takes 8 bytes, so the walk stops once fewer remain; without a fmt
            // chunk the defaults above stand.
            while (r.BaseStream.Position < r.BaseStream.Length - 8)
            {
                var id = Encoding.ASCII.GetString(r.ReadBytes(4));
                int len = r.ReadInt32();
                if (id == "fmt ")
                {
                    r.ReadInt16();
                    channels = r.ReadInt16();
                    rate = r.ReadInt32();
                    r.ReadInt32();
                    r.ReadInt16();
                    bits = r.ReadInt16();
                    // Skips any extension bytes beyond the 16 read here.
                    if (len > 16) r.ReadBytes(len - 16);
                }
                else if (id == "data") { data = r.ReadBytes(len); break; }
                else r.ReadBytes(len + (len & 1)); // an odd-sized chunk is followed by a pad byte
            }
            if (data == null || bits != 16) { Plugin.Log.LogError($"Lamplighter: sound {name} isn't 16-bit PCM."); return null; }

            int count = data.Length / 2;
            var samples = new float[count];
            for (int i = 0; i < count; i++) samples[i] = BitConverter.ToInt16(data, i * 2) / 32768f;
            // The length is in frames: 4000 data bytes in stereo give 2000 samples, so 1000
            // frames.
            var clip = AudioClip.Create(name, count / channels, channels, rate, false);
            clip.SetData(samples, 0);
            return clip;
        }
    }
}
