// Stand-in for Unity's audio: AudioClip holding PCM samples (Create/SetData) and AudioSource with
// plain playback state (nothing is heard): the clip's time advances with pitch each frame and stops
// at the clip's end unless looping.
using System;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public sealed class AudioClip : Object
    {
        float[] data = new float[0];
        AudioClip() { }

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? samples / (float)frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (channels < 1) throw new ArgumentException("Number of channels in created clip must be greater than 0.");
            if (frequency < 1) throw new ArgumentException("Frequency in created clip must be greater than 0.");
            if (lengthSamples < 1) throw new ArgumentException("Length of created clip must be larger than 0.");
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency,
                data = new float[(long)lengthSamples * channels] };
        }
        // Offsets count sample frames; like Unity, a write or read running past the end wraps to the start.
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            if (offsetSamples < 0 || offsetSamples >= samples) throw new ArgumentException("AudioClip.SetData failed; invalid offsetSamples");
            int total = this.data.Length, start = offsetSamples * channels;
            for (int i = 0; i < Math.Min(data.Length, total); i++) this.data[(start + i) % total] = data[i];
            return true;
        }
        protected override Object CloneObject()
        {
            var copy = (AudioClip)base.CloneObject();
            copy.data = (float[])data.Clone();
            return copy;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        AudioClip clipValue;
        float volumeValue = 1f, pitchValue = 1f, spatialBlendValue, maxDistanceValue = 500f;
        [NonSerialized] bool playing;
        [NonSerialized] float playTime;

        public AudioClip clip
        {
            get => clipValue;
            set { if (ReferenceEquals(value, clipValue)) return; clipValue = value; playing = false; playTime = 0f; }
        }
        public float volume { get => volumeValue; set => volumeValue = Mathf.Clamp01(value); }
        public float pitch { get => pitchValue; set => pitchValue = Mathf.Clamp(value, -3f, 3f); }
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get => spatialBlendValue; set => spatialBlendValue = Mathf.Clamp01(value); }
        public float maxDistance { get => maxDistanceValue; set => maxDistanceValue = Mathf.Max(0f, value); }
        public AudioRolloffMode rolloffMode { get; set; } = AudioRolloffMode.Logarithmic;
        /// <summary>Playback position in seconds of the clip.</summary>
        public float time
        {
            get => playTime;
            set { if (clipValue) playTime = Mathf.Clamp(value, 0f, clipValue.length); }
        }
        public bool isPlaying => playing;

        public void Play()
        {
            if (!isActiveAndEnabled) { Debug.LogWarning("Can not play a disabled audio source"); return; }
            if (!clipValue) return;
            playing = true;
            playTime = 0f;
        }
        public void Stop() { playing = false; playTime = 0f; }

        internal override void Message(string message)
        {
            if (message == "OnEnable" && playOnAwake && clipValue) Play();
            else if (message == "OnDisable") Stop();
        }
        internal override void EngineUpdate(float dt)
        {
            if (!playing) return;
            float length = clipValue ? clipValue.length : 0f, t = playTime + dt * pitchValue;
            if (!clipValue) { playing = false; t = 0f; }
            else if (loop && length > 0f) { t %= length; if (t < 0f) t += length; }
            else if (t >= length || t < 0f) { playing = false; t = 0f; }
            playTime = t;
        }
    }
}
