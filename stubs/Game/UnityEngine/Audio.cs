// Stand-in for the Unity engine's audio: clips hold their samples, sources hold their playing
// state, pitch and volume. Nothing is heard.
using System;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public sealed class AudioClip : Object
    {
        float[] data;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency == 0 ? 0f : (float)samples / frequency;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
        public bool SetData(float[] values, int offset) { Array.Copy(values, 0, data, offset, Math.Min(values.Length, data.Length - offset)); return true; }
        public bool GetData(float[] values, int offset) { Array.Copy(data, offset, values, 0, Math.Min(values.Length, data.Length - offset)); return true; }
    }

    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip;
        public bool loop, playOnAwake = true;
        public float volume = 1f, pitch = 1f, spatialBlend, dopplerLevel = 1f, minDistance = 1f, maxDistance = 500f, spread, time, panStereo, reverbZoneMix = 1f;
        public int priority = 128, timeSamples;
        public AudioRolloffMode rolloffMode;
        public bool isPlaying { get; private set; }
        public int PlayCount { get; private set; }
        public int OneShots { get; private set; }
        void Awake() { if (playOnAwake && clip != null) Play(); }
        public void Play() { isPlaying = clip != null; PlayCount++; }
        /// <summary>
        /// The time argument is ignored and the clip starts at once, whereas Unity starts it at
        /// that DSP time.
        /// </summary>
        public void PlayScheduled(double time) => Play();
        /// <summary>
        /// Only counts the call; Unity plays the clip without changing the source's own clip.
        /// </summary>
        public void PlayOneShot(AudioClip c) { OneShots++; }
        public void PlayOneShot(AudioClip c, float volumeScale) { OneShots++; }
        public void Stop() { isPlaying = false; }
        public void Pause() { isPlaying = false; }
        public void UnPause() { isPlaying = clip != null; }
    }

    public sealed class AudioLowPassFilter : Behaviour
    {
        public float cutoffFrequency = 5000f, lowpassResonanceQ = 1f;
    }
}
