using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace LeylineGuardian
{
    /// <summary>Footfall times found in the walk and charge clips, and the crossing tests that cue them.</summary>
    internal static class GuardianAudioTiming
    {
        // A foot counts as planted within this height of its lowest point in the clip.
        private const float Planted = 0.05f;

        internal static GuardianFootfall[] Walk(GuardianModel model) { return Footfalls(model, 1, true); }
        internal static GuardianFootfall[] Charge(GuardianModel model) { return Footfalls(model, 6, false); }

        /// <summary>
        /// Samples the clip 120 times a second and reports each moment a foot comes down to its
        /// planted height; a looping clip also counts a landing across its end. The model's clip
        /// and time are put back afterwards.
        /// </summary>
        private static GuardianFootfall[] Footfalls(GuardianModel model, int clip, bool looping)
        {
            int previousClip = model.ClipIndex; float previousTime = model.TimeInClip;
            float duration = model.Asset.Clips[clip].Duration;
            int samples = Mathf.Max(2, Mathf.CeilToInt(duration * 120f));
            Transform[] feet = { model.Find("Foot.L"), model.Find("Foot.R") };
            float[,] heights = new float[2, samples];
            model.Play(clip, 0f);
            for (int i = 0; i < samples; i++)
            {
                model.Seek(duration * i / samples);
                for (int side = 0; side < 2; side++)
                    heights[side, i] = feet[side] ? model.transform.InverseTransformPoint(feet[side].position).y : 0f;
            }
            model.Play(previousClip, 0f); model.Seek(previousTime);
            var footfalls = new List<GuardianFootfall>();
            for (int side = 0; side < 2; side++)
            {
                if (!feet[side]) continue;
                float lowest = float.MaxValue;
                for (int i = 0; i < samples; i++) lowest = Mathf.Min(lowest, heights[side, i]);
                for (int i = looping ? 0 : 1; i < samples; i++)
                {
                    bool down = heights[side, i] <= lowest + Planted;
                    bool wasDown = heights[side, (i + samples - 1) % samples] <= lowest + Planted;
                    if (down && !wasDown) footfalls.Add(new GuardianFootfall { Time = duration * i / samples, Side = side });
                }
            }
            footfalls.Sort((a, b) => a.Time.CompareTo(b.Time));
            return footfalls.ToArray();
        }

        /// <summary>True once for a cue time in the half-open step (before, now].</summary>
        internal static bool Crossed(float before, float now, float time)
        {
            return time > before && time <= now;
        }

        /// <summary>As Crossed, but a looping clip that wrapped this step covers (before, end] and [0, now].</summary>
        internal static bool WalkCrossed(float before, float now, float time, bool wrapped)
        {
            return wrapped ? time > before || time <= now : Crossed(before, now, time);
        }
    }

    /// <summary>
    /// The Guardian's sounds: one PCM WAV file a sound in the Audio folder, named after the sound;
    /// a sound played in numbered variants has one file a variant, name_1 to name_N.
    /// </summary>
    internal sealed class GuardianSoundBank : IDisposable
    {
        private readonly Dictionary<string, AudioClip> clips = new Dictionary<string, AudioClip>();

        /// <summary>Footsteps keep the pitch they were recorded at instead of a varied one.</summary>
        internal bool NativeFootsteps { get; private set; }

        internal static GuardianSoundBank Load(string directory)
        {
            if (!Directory.Exists(directory)) throw new DirectoryNotFoundException("Guardian audio folder missing: " + directory);
            GuardianSoundBank bank = new GuardianSoundBank();
            try
            {
                foreach (string file in Directory.GetFiles(directory, "*.wav"))
                {
                    string name = Path.GetFileNameWithoutExtension(file);
                    bank.clips[name] = ReadWave(name, File.ReadAllBytes(file));
                }
            }
            catch { bank.Dispose(); throw; }
            if (bank.clips.Count == 0) throw new InvalidDataException("Guardian audio folder holds no sounds: " + directory);
            return bank;
        }

        internal void UseNativeFootsteps() { NativeFootsteps = true; }

        internal AudioClip Clip(string name)
        {
            return name != null && clips.TryGetValue(name, out AudioClip clip) ? clip : null;
        }

        /// <summary>Reads a RIFF WAVE file of 8, 16, 24 or 32-bit integer PCM.</summary>
        private static AudioClip ReadWave(string name, byte[] data)
        {
            using (BinaryReader reader = new BinaryReader(new MemoryStream(data)))
            {
                if (new string(reader.ReadChars(4)) != "RIFF") throw new InvalidDataException("Not a WAV file: " + name);
                reader.ReadInt32();
                if (new string(reader.ReadChars(4)) != "WAVE") throw new InvalidDataException("Not a WAV file: " + name);
                int channels = 0, rate = 0, bits = 0;
                while (reader.BaseStream.Position + 8 <= reader.BaseStream.Length)
                {
                    string chunk = new string(reader.ReadChars(4));
                    int size = reader.ReadInt32();
                    long next = reader.BaseStream.Position + size + (size & 1);
                    if (chunk == "fmt ")
                    {
                        if (reader.ReadInt16() != 1) throw new InvalidDataException("WAV is not PCM: " + name);
                        channels = reader.ReadInt16(); rate = reader.ReadInt32(); reader.ReadInt32(); reader.ReadInt16();
                        bits = reader.ReadInt16();
                    }
                    else if (chunk == "data")
                    {
                        int width = bits / 8;
                        if (channels < 1 || rate < 1 || width < 1 || width > 4 || size < width * channels)
                            throw new InvalidDataException("Unsupported WAV format: " + name);
                        float[] samples = new float[size / width];
                        for (int i = 0; i < samples.Length; i++)
                        {
                            byte[] raw = reader.ReadBytes(width);
                            int value = width == 1 ? raw[0] - 128 : 0;
                            if (width > 1) for (int b = 0; b < width; b++) value |= raw[b] << (8 * b + 32 - 8 * width);
                            samples[i] = width == 1 ? value / 128f : (value >> (32 - 8 * width)) / (float)(1L << (8 * width - 1));
                        }
                        AudioClip clip = AudioClip.Create(name, samples.Length / channels, channels, rate, false);
                        clip.SetData(samples, 0);
                        return clip;
                    }
                    reader.BaseStream.Position = next;
                }
                throw new InvalidDataException("WAV has no sound data: " + name);
            }
        }

        public void Dispose()
        {
            foreach (AudioClip clip in clips.Values) if (clip) UnityEngine.Object.Destroy(clip);
            clips.Clear();
        }
    }

    /// <summary>
    /// Plays the bank's sounds at world positions and keeps fading loops, at the levels the Audio
    /// settings give: 0 Guardian, 1 footsteps, 2 core hum (all relative to the Guardian level), 3
    /// Leyline weapons (their own level). One-shots are handed to the co-op link.
    /// </summary>
    internal sealed class GuardianAudioBus : MonoBehaviour
    {
        // Loop gains move toward their target at this rate per second.
        private const float FadeRate = 2.5f;
        private const int MaximumVoices = 24;
        private Plugin plugin;
        private GuardianSoundBank bank;
        private readonly List<AudioSource> voices = new List<AudioSource>();
        private readonly Dictionary<AudioSource, int> loopCategories = new Dictionary<AudioSource, int>();
        private readonly Dictionary<AudioSource, float> loopGains = new Dictionary<AudioSource, float>();

        internal void Initialize(Plugin owner, GuardianSoundBank sounds)
        {
            plugin = owner; bank = sounds;
        }

        private float Level(int category)
        {
            if (!plugin.SoundEnabled.Value) return 0f;
            float guardian = plugin.SoundVolume.Value * plugin.GuardianVolume.Value;
            switch (category)
            {
                case 1: return guardian * plugin.StepVolume.Value;
                case 2: return guardian * plugin.HumVolume.Value;
                case 3: return plugin.SoundVolume.Value;
                default: return guardian;
            }
        }

        /// <summary>Plays a sound once; a pitch of 0 lets the bus choose it. Importance widens the reach.</summary>
        internal void Play(string name, Vector3 at, float gain, float weight, int category, float pitch)
        {
            if (pitch <= 0f) pitch = category == 1 && bank.NativeFootsteps ? 1f : UnityEngine.Random.Range(0.94f, 1.06f);
            AudioClip clip = bank.Clip(name);
            float volume = gain * Level(category);
            if (clip && volume > 0f)
            {
                AudioSource voice = Voice();
                if (voice)
                {
                    voice.transform.position = at;
                    voice.clip = clip; voice.volume = Mathf.Clamp01(volume); voice.pitch = pitch;
                    voice.maxDistance = 30f * Mathf.Max(0.5f, weight);
                    voice.Play();
                }
            }
            GuardianNetwork.Audio(name, at, gain, weight, category, pitch);
        }

        internal void Variant(string name, int variants, Vector3 at, float gain, float weight, int category)
        {
            Play(name + "_" + UnityEngine.Random.Range(1, variants + 1), at, gain, weight, category, 0f);
        }

        private AudioSource Voice()
        {
            foreach (AudioSource voice in voices) if (voice && !voice.isPlaying) return voice;
            if (voices.Count >= MaximumVoices) return null;
            AudioSource created = Source(transform, "Guardian voice");
            voices.Add(created);
            return created;
        }

        private static AudioSource Source(Transform parent, string name)
        {
            GameObject host = new GameObject(name);
            host.transform.SetParent(parent, false);
            AudioSource source = host.AddComponent<AudioSource>();
            source.playOnAwake = false; source.spatialBlend = 1f; source.rolloffMode = AudioRolloffMode.Linear;
            return source;
        }

        /// <summary>A silent looping source under the parent; Loop fades it in and out.</summary>
        internal AudioSource MakeLoop(Transform parent, string name, int category)
        {
            AudioSource source = Source(parent, "Guardian loop " + name);
            source.clip = bank.Clip(name); source.loop = true; source.volume = 0f; source.maxDistance = 40f;
            loopCategories[source] = category; loopGains[source] = 0f;
            return source;
        }

        /// <summary>Moves the loop to its point and fades its gain toward the target; silent, it stops.</summary>
        internal void Loop(AudioSource source, Vector3 at, float gain, float dt, float pitch)
        {
            if (!source || !loopGains.TryGetValue(source, out float current)) return;
            current = Mathf.MoveTowards(current, gain, FadeRate * Mathf.Max(0f, dt));
            loopGains[source] = current;
            source.transform.position = at;
            source.pitch = pitch;
            source.volume = Mathf.Clamp01(current * Level(loopCategories[source]));
            if (source.volume > 0f && source.clip && !source.isPlaying) source.Play();
            else if (source.volume <= 0f && source.isPlaying) source.Stop();
        }

        /// <summary>The loop's faded gain, pitch and place, as replicas receive them; zeros for a missing loop.</summary>
        internal void CaptureLoop(AudioSource source, out float gain, out float pitch, out Vector3 point)
        {
            if (!source || !loopGains.TryGetValue(source, out gain)) { gain = 0f; pitch = 0f; point = Vector3.zero; return; }
            pitch = source.pitch; point = source.transform.position;
        }

        internal void RemoveLoop(AudioSource source)
        {
            if (source) { loopCategories.Remove(source); loopGains.Remove(source); Destroy(source.gameObject); }
        }

        /// <summary>Stops every sound and silences every loop.</summary>
        internal void Silence()
        {
            foreach (AudioSource voice in voices) if (voice) voice.Stop();
            foreach (AudioSource loop in new List<AudioSource>(loopGains.Keys))
            {
                loopGains[loop] = 0f;
                if (loop) { loop.volume = 0f; loop.Stop(); }
            }
        }

        private void OnDestroy()
        {
            foreach (AudioSource voice in voices) if (voice) Destroy(voice.gameObject);
        }
    }
}
