// Stand-in for Unity's audio (UnityEngine, UnityEngine.Audio): clips, sources and mixer groups. Nothing is
// heard; a source keeps what it was asked to play.
using System.Collections.Generic;
using UnityEngine.Audio;

namespace UnityEngine.Audio
{
    public sealed class AudioMixerGroup : Object { }
}

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public sealed class AudioClip : Object
    {
        private float[] _data;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new() { name = name, samples = lengthSamples, channels = channels, frequency = frequency, _data = new float[lengthSamples * channels] };

        public bool SetData(float[] data, int offsetSamples)
        {
            System.Array.Copy(data, 0, _data, offsetSamples * channels, System.Math.Min(data.Length, _data.Length - offsetSamples * channels));
            return true;
        }

        public bool GetData(float[] data, int offsetSamples)
        {
            System.Array.Copy(_data, offsetSamples * channels, data, 0, System.Math.Min(data.Length, _data.Length - offsetSamples * channels));
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        private float _endsAt = -1f;
        public AudioClip clip;
        public bool loop, playOnAwake = true;
        public float volume = 1f, spatialBlend, minDistance = 1f, maxDistance = 500f, dopplerLevel = 1f, time;
        public AudioRolloffMode rolloffMode;
        public AudioMixerGroup outputAudioMixerGroup;

        /// <summary>Stand-in only: each clip this source was asked to play, in order.</summary>
        public readonly List<AudioClip> Played = new();

        public bool isPlaying => _endsAt >= 0f && (loop || Time.time < _endsAt);

        public void Play()
        {
            if (clip == null) return;
            Played.Add(clip);
            _endsAt = Time.time + clip.length - time;
        }

        public void Stop() => _endsAt = -1f;

        public void PlayOneShot(AudioClip oneShot, float volumeScale = 1f)
        {
            if (oneShot == null) return;
            Played.Add(oneShot);
            _endsAt = System.Math.Max(_endsAt, Time.time + oneShot.length);
        }
    }
}
