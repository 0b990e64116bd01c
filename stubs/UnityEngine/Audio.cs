// Stand-in for the Unity engine's audio: clips keep their samples and sources play them as frames
// pass, but nothing is heard.
using System;
using System.Collections.Generic;

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object
    {
    }
}

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public class AudioClip : Object
    {
        float[] samples = Array.Empty<float>();

        public int frequency { get; private set; }
        public int channels { get; private set; }
        public float length => frequency > 0 ? samples.Length / channels / (float)frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = new float[lengthSamples * channels], channels = channels, frequency = frequency };

        public bool SetData(float[] data, int offsetSamples)
        {
            Array.Copy(data, 0, samples, offsetSamples, Math.Min(data.Length, samples.Length - offsetSamples));
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        float volumeLevel = 1f;
        bool playing;
        readonly List<float> shots = new();

        public AudioClip clip { get; set; }
        public float volume { get => volumeLevel; set => volumeLevel = Mathf.Clamp01(value); }
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public int priority { get; set; } = 128;
        public float dopplerLevel { get; set; } = 1f;
        public float reverbZoneMix { get; set; } = 1f;
        public float panStereo { get; set; }
        public float time { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }

        // A one-shot counts as playing until it has ended.
        public bool isPlaying => playing || shots.Count > 0;

        public void Play()
        {
            if (clip == null) return;
            if (time >= clip.length) time = 0f;
            playing = true;
        }

        public void Stop()
        {
            playing = false;
            time = 0f;
            shots.Clear();
        }

        public void PlayOneShot(AudioClip shot, float volumeScale)
        {
            // volumeScale is ignored and only the shot's length is kept, whereas Unity scales the
            // shot's volume by it.
            if (shot != null) shots.Add(shot.length);
        }

        // Moves the clip on at its pitch; at the end it wraps if it loops, else it stops.
        internal void Advance(float seconds)
        {
            float step = seconds * MathF.Abs(pitch);
            for (int i = shots.Count - 1; i >= 0; i--)
                if ((shots[i] -= step) <= 0f) shots.RemoveAt(i);
            if (!playing) return;
            if (clip == null) { playing = false; return; }
            time += step;
            if (time < clip.length) return;
            if (loop && clip.length > 0f) time %= clip.length;
            else Stop();
        }
    }
}
