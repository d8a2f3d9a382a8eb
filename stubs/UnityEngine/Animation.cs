// Stand-in for Unity's Mecanim animation: Animator with a plain one-layer playback engine that plays
// a controller's clips (through an AnimatorOverrideController's overrides) and fires their
// AnimationEvents on the GameObject's scripts; RuntimeAnimatorController, AnimatorOverrideController,
// AnimationClip, AnimationEvent, AnimatorClipInfo.
// There are no curves, blend trees or state machines: a state is named after its original clip.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum WrapMode { Default = 0, Once = 1, Clamp = 1, Loop = 2, PingPong = 4, ClampForever = 8 }

    public sealed class AnimationEvent
    {
        [NonSerialized] bool fired;
        [NonSerialized] AnimatorClipInfo clipInfo;

        public string functionName { get; set; } = "";
        public float time { get; set; }
        public int intParameter { get; set; }
        public SendMessageOptions messageOptions { get; set; } = SendMessageOptions.RequireReceiver;
        public bool isFiredByAnimator => fired;
        public AnimatorClipInfo animatorClipInfo
        {
            get { if (!fired) throw new ArgumentException("AnimationEvent was not fired by Animator"); return clipInfo; }
        }

        internal AnimationEvent Copy() { var e = (AnimationEvent)MemberwiseClone(); e.fired = false; e.clipInfo = default; return e; }
        internal AnimationEvent Fired(AnimationClip clip, float weight)
        {
            AnimationEvent e = Copy();
            e.fired = true;
            e.clipInfo = new AnimatorClipInfo(clip, weight);
            return e;
        }
    }

    public struct AnimatorClipInfo
    {
        internal AnimatorClipInfo(AnimationClip clip, float weight) { this.clip = clip; this.weight = weight; }
        public AnimationClip clip { get; }
        public float weight { get; }
    }

    public sealed class AnimationClip : Object
    {
        AnimationEvent[] eventList = new AnimationEvent[0];

        // In Unity the length comes from the clip's curves; the stand-in holds no curves, so the host sets it.
        public float length { get; set; }
        public WrapMode wrapMode { get; set; }
        public bool isLooping => wrapMode == WrapMode.Loop;
        // Unity hands out and stores copies, kept sorted by time.
        public AnimationEvent[] events
        {
            get => eventList.Select(e => e.Copy()).ToArray();
            set => eventList = Sorted(value ?? new AnimationEvent[0]);
        }
        public void AddEvent(AnimationEvent evt)
        {
            if (evt == null) throw new ArgumentNullException(nameof(evt));
            eventList = Sorted(eventList.Append(evt));
        }
        static AnimationEvent[] Sorted(IEnumerable<AnimationEvent> list) =>
            list.Where(e => e != null).Select(e => e.Copy()).OrderBy(e => e.time).ToArray();
        internal AnimationEvent[] EventsNoCopy => eventList;

        protected override Object CloneObject()
        {
            var copy = (AnimationClip)base.CloneObject();
            copy.eventList = Sorted(eventList);
            return copy;
        }
    }

    public class RuntimeAnimatorController : Object
    {
        readonly AnimationClip[] clips;

        // Unity has no public constructor (controllers are editor assets); a host without an editor
        // makes one from the clips whose states it holds. Each state is named after its clip.
        public RuntimeAnimatorController(AnimationClip[] clips) { this.clips = clips == null ? new AnimationClip[0] : (AnimationClip[])clips.Clone(); }
        internal RuntimeAnimatorController() { clips = new AnimationClip[0]; }

        public AnimationClip[] animationClips => EffectiveClips();
        internal virtual AnimationClip[] EffectiveClips() => (AnimationClip[])clips.Clone();
        /// <summary>The clips of the root controller, whose names are the state names.</summary>
        internal virtual AnimationClip[] StateClips() => clips;
        /// <summary>The clip that plays for a state whose original clip is given.</summary>
        internal virtual AnimationClip Resolve(AnimationClip stateClip) => stateClip;
    }

    public class AnimatorOverrideController : RuntimeAnimatorController
    {
        RuntimeAnimatorController controller;
        Dictionary<AnimationClip, AnimationClip> overrides = new Dictionary<AnimationClip, AnimationClip>();

        public AnimatorOverrideController(RuntimeAnimatorController controller) { runtimeAnimatorController = controller; }

        public RuntimeAnimatorController runtimeAnimatorController
        {
            get => controller;
            set
            {
                if (ReferenceEquals(value, this)) throw new ArgumentException("An AnimatorOverrideController cannot override itself");
                controller = value;
                var originals = new HashSet<AnimationClip>(Originals());
                foreach (AnimationClip key in overrides.Keys.ToArray()) if (!originals.Contains(key)) overrides.Remove(key);
            }
        }
        AnimationClip[] Originals() => controller ? controller.EffectiveClips().Where(c => (object)c != null).Distinct().ToArray() : new AnimationClip[0];

        public void GetOverrides(List<KeyValuePair<AnimationClip, AnimationClip>> overrides)
        {
            if (overrides == null) throw new ArgumentNullException(nameof(overrides));
            overrides.Clear();
            foreach (AnimationClip original in Originals())
                overrides.Add(new KeyValuePair<AnimationClip, AnimationClip>(original, this.overrides.TryGetValue(original, out AnimationClip o) ? o : null));
        }
        public void ApplyOverrides(IList<KeyValuePair<AnimationClip, AnimationClip>> overrides)
        {
            if (overrides == null) throw new ArgumentNullException(nameof(overrides));
            var originals = new HashSet<AnimationClip>(Originals());
            foreach (KeyValuePair<AnimationClip, AnimationClip> pair in overrides)
            {
                if ((object)pair.Key == null || !originals.Contains(pair.Key)) continue;
                if ((object)pair.Value == null) this.overrides.Remove(pair.Key);
                else this.overrides[pair.Key] = pair.Value;
            }
        }

        internal override AnimationClip[] EffectiveClips() => controller ? controller.EffectiveClips().Select(Override).ToArray() : new AnimationClip[0];
        internal override AnimationClip[] StateClips() => controller ? controller.StateClips() : new AnimationClip[0];
        internal override AnimationClip Resolve(AnimationClip stateClip) => controller ? Override(controller.Resolve(stateClip)) : null;
        AnimationClip Override(AnimationClip original) =>
            (object)original != null && overrides.TryGetValue(original, out AnimationClip o) && o ? o : original;

        protected override Object CloneObject()
        {
            var copy = (AnimatorOverrideController)base.CloneObject();
            copy.overrides = new Dictionary<AnimationClip, AnimationClip>(overrides);
            return copy;
        }
    }

    public class Animator : Behaviour
    {
        static readonly Dictionary<(Type, string), MethodInfo> receivers = new Dictionary<(Type, string), MethodInfo>();
        RuntimeAnimatorController controller;
        [NonSerialized] AnimationClip playing;
        [NonSerialized] float playTime;
        [NonSerialized] bool fresh;
        [NonSerialized] int playID;

        public RuntimeAnimatorController runtimeAnimatorController
        {
            get => controller;
            set { if (ReferenceEquals(value, controller)) return; controller = value; StopPlayback(); }
        }
        public bool applyRootMotion { get; set; }
        // There are no rigs here, so no animator has a humanoid avatar.
        public bool isHuman => false;

        /// <summary>Starts the state named after an original clip of the controller; an override
        /// controller plays the clip that overrides it. The state advances on the next frame.</summary>
        public void Play(string stateName, int layer = -1, float normalizedTime = float.NegativeInfinity)
        {
            if (!controller) { Debug.LogWarning("Animator is not playing an AnimatorController"); return; }
            AnimationClip state = controller.StateClips().FirstOrDefault(c => c && c.name == stateName);
            if (!state) { Debug.LogWarning("Animator.GotoState: State could not be found"); return; }
            StopPlayback();
            AnimationClip clip = controller.Resolve(state);
            if (!clip) return;
            playing = clip;
            playTime = float.IsNegativeInfinity(normalizedTime) ? 0f : Mathf.Max(0f, normalizedTime) * clip.length;
            fresh = true;
        }
        public AnimatorClipInfo[] GetCurrentAnimatorClipInfo(int layerIndex) =>
            layerIndex == 0 && playing ? new[] { new AnimatorClipInfo(playing, 1f) } : new AnimatorClipInfo[0];

        void StopPlayback() { playing = null; playTime = 0f; fresh = false; playID++; }
        internal override void Message(string message) { if (message == "OnDisable") StopPlayback(); }

        internal override void EngineUpdate(float dt)
        {
            if ((object)playing == null) return;
            if (!playing) { StopPlayback(); return; }
            AnimationClip clip = playing;
            int id = playID;
            float length = clip.length, from = playTime, now = playTime + dt;
            bool includeFrom = fresh;
            fresh = false;
            if (!clip.isLooping || length <= 0f)
            {
                Fire(clip, from, Mathf.Min(now, length), includeFrom, id);
                if (id != playID) return;
                if (now >= length) StopPlayback(); else playTime = now;
                return;
            }
            while (true)
            {
                Fire(clip, from, Mathf.Min(now, length), includeFrom, id);
                if (id != playID) return;
                if (now < length) { playTime = now; return; }
                now -= length; from = 0f; includeFrom = true;
            }
        }

        /// <summary>Fires the clip's events whose time lies in (from, to], or [from, to] on the first frame.</summary>
        void Fire(AnimationClip clip, float from, float to, bool includeFrom, int id)
        {
            foreach (AnimationEvent e in clip.EventsNoCopy)
            {
                if (e.time < from || e.time == from && !includeFrom) continue;
                if (e.time > to) break;
                Dispatch(e.Fired(clip, 1f), clip);
                if (id != playID || !this) return;
            }
        }

        /// <summary>Calls the event's function on every script of this GameObject, as Unity does. The
        /// argument follows the receiver's parameter: the event itself, or its int, float, string or
        /// object parameter.</summary>
        void Dispatch(AnimationEvent e, AnimationClip clip)
        {
            bool received = false;
            foreach (Component c in gameObject.components.ToArray())
            {
                if (!(c is MonoBehaviour) || !c) continue;
                MethodInfo method = Receiver(c.GetType(), e.functionName);
                if (method == null) continue;
                received = true;
                ParameterInfo[] parameters = method.GetParameters();
                object[] args = null;
                if (parameters.Length == 1)
                {
                    Type p = parameters[0].ParameterType;
                    object value;
                    if (p == typeof(AnimationEvent)) value = e;
                    else if (p == typeof(int)) value = e.intParameter;
                    else { Debug.LogError("AnimationEvent '" + e.functionName + "' has an unsupported parameter type " + p.Name); continue; }
                    args = new[] { value };
                }
                try { method.Invoke(c, args); }
                catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException); }
            }
            if (!received && e.messageOptions == SendMessageOptions.RequireReceiver)
                Debug.LogError("AnimationEvent '" + e.functionName + "' on animation '" + clip.name + "' has no receiver! Are you missing a component?");
        }
        static MethodInfo Receiver(Type type, string name)
        {
            if (receivers.TryGetValue((type, name), out MethodInfo found)) return found;
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && found == null; t = t.BaseType)
                found = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .Where(m => m.Name == name && m.GetParameters().Length <= 1)
                    .OrderByDescending(m => m.GetParameters().Length).FirstOrDefault();
            return receivers[(type, name)] = found;
        }
    }
}
