// Stand-in for Unity's audio. Nothing is heard: an AudioClip keeps only its length, and an
// AudioSource keeps its playback state, whose time advances with pitch each frame and stops at the
// clip's end unless looping.
using System;

namespace UnityEngine
{
    public enum AudioRolloffMode { Linear }

    public sealed class AudioClip : Object
    {
        public float length { get; private set; }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, length = lengthSamples / (float)frequency };
        public bool SetData(float[] data, int offsetSamples) => true;
    }

    public sealed class AudioSource : Behaviour
    {
        [NonSerialized] bool playing;
        [NonSerialized] float playTime;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        // Nothing plays by itself, and nothing is heard at any distance.
        public bool playOnAwake { set { } }
        public float spatialBlend { set { } }
        public float maxDistance { set { } }
        public AudioRolloffMode rolloffMode { set { } }
        /// <summary>Playback position in seconds of the clip.</summary>
        public float time => playTime;
        public bool isPlaying => playing;

        public void Play()
        {
            if (!isActiveAndEnabled || !clip) return;
            playing = true;
            playTime = 0f;
        }
        public void Stop() { playing = false; playTime = 0f; }

        internal override void Message(string message) { if (message == "OnDisable") Stop(); }
        internal override void EngineUpdate(float dt)
        {
            if (!playing) return;
            float length = clip ? clip.length : 0f, t = playTime + dt * pitch;
            if (loop && length > 0f) t %= length;
            else if (t >= length) { playing = false; t = 0f; }
            playTime = t;
        }
    }
}
