// Stand-in for Unity's Mecanim animation: an Animator that plays one clip of its controller at a
// time, once, from the start (through an AnimatorOverrideController's overrides), and calls the
// clip's AnimationEvents on the GameObject's scripts as their times pass. A state is named after
// its original clip; there are no curves, layers or blending.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public sealed class AnimationEvent
    {
        public string functionName { get; set; }
        public float time { get; set; }
        public int intParameter { get; set; }
        public SendMessageOptions messageOptions { get; set; } = SendMessageOptions.RequireReceiver;
        public bool isFiredByAnimator { get; private set; }
        public AnimatorClipInfo animatorClipInfo { get; private set; }

        internal AnimationEvent Fired(AnimationClip clip)
        {
            var e = (AnimationEvent)MemberwiseClone();
            e.isFiredByAnimator = true;
            e.animatorClipInfo = new AnimatorClipInfo(clip);
            return e;
        }
    }

    public struct AnimatorClipInfo
    {
        internal AnimatorClipInfo(AnimationClip clip) { this.clip = clip; }
        public AnimationClip clip { get; }
        // One clip plays at a time, at full weight.
        public float weight => 1f;
    }

    public sealed class AnimationClip : Object
    {
        // In Unity the length comes from the clip's curves; the stand-in holds no curves, so the host sets it.
        public float length { get; set; }
        public AnimationEvent[] events { internal get; set; } = new AnimationEvent[0];
    }

    public class RuntimeAnimatorController : Object
    {
        readonly AnimationClip[] clips;

        // Unity has no public constructor (controllers are editor assets); a host without an editor
        // makes one from the clips whose states it holds. Each state is named after its clip.
        public RuntimeAnimatorController(AnimationClip[] clips) { this.clips = clips; }
        internal RuntimeAnimatorController() { }

        public AnimationClip[] animationClips => clips;
        /// <summary>The clips of the root controller, whose names are the state names.</summary>
        internal virtual AnimationClip[] StateClips() => clips;
        /// <summary>The clip that plays for a state whose original clip is given.</summary>
        internal virtual AnimationClip Resolve(AnimationClip stateClip) => stateClip;
    }

    public class AnimatorOverrideController : RuntimeAnimatorController
    {
        readonly RuntimeAnimatorController controller;
        readonly Dictionary<AnimationClip, AnimationClip> overrides = new Dictionary<AnimationClip, AnimationClip>();

        public AnimatorOverrideController(RuntimeAnimatorController controller) { this.controller = controller; }

        public void GetOverrides(List<KeyValuePair<AnimationClip, AnimationClip>> overrides)
        {
            overrides.Clear();
            foreach (AnimationClip original in controller.animationClips)
                overrides.Add(new KeyValuePair<AnimationClip, AnimationClip>(original, this.overrides.TryGetValue(original, out AnimationClip o) ? o : null));
        }
        public void ApplyOverrides(IList<KeyValuePair<AnimationClip, AnimationClip>> overrides)
        {
            foreach (KeyValuePair<AnimationClip, AnimationClip> pair in overrides)
            {
                if ((object)pair.Value == null) this.overrides.Remove(pair.Key);
                else this.overrides[pair.Key] = pair.Value;
            }
        }

        internal override AnimationClip[] StateClips() => controller.StateClips();
        internal override AnimationClip Resolve(AnimationClip stateClip)
        {
            AnimationClip original = controller.Resolve(stateClip);
            return overrides.TryGetValue(original, out AnimationClip o) && o ? o : original;
        }
    }

    public class Animator : Behaviour
    {
        static readonly Dictionary<(Type, string), MethodInfo> receivers = new Dictionary<(Type, string), MethodInfo>();
        RuntimeAnimatorController controller;
        [NonSerialized] AnimationClip playing;
        [NonSerialized] float playTime;
        [NonSerialized] int playID;

        public RuntimeAnimatorController runtimeAnimatorController
        {
            get => controller;
            set { if (ReferenceEquals(value, controller)) return; controller = value; StopPlayback(); }
        }
        // There are no rigs here: no root motion, and no animator has a humanoid avatar.
        public bool applyRootMotion { set { } }
        public bool isHuman => false;

        /// <summary>Starts the state named after an original clip of the controller; an override
        /// controller plays the clip that overrides it. The state advances on the next frame.</summary>
        public void Play(string stateName)
        {
            if (!controller) return;
            AnimationClip state = controller.StateClips().FirstOrDefault(c => c && c.name == stateName);
            if (!state) return;
            StopPlayback();
            playing = controller.Resolve(state);
        }
        public AnimatorClipInfo[] GetCurrentAnimatorClipInfo(int layerIndex) =>
            layerIndex == 0 && playing ? new[] { new AnimatorClipInfo(playing) } : new AnimatorClipInfo[0];

        void StopPlayback() { playing = null; playTime = 0f; playID++; }
        internal override void Message(string message) { if (message == "OnDisable") StopPlayback(); }

        internal override void EngineUpdate(float dt)
        {
            if ((object)playing == null) return;
            if (!playing) { StopPlayback(); return; }
            AnimationClip clip = playing;
            int id = playID;
            float now = playTime + dt;
            Fire(clip, playTime, Mathf.Min(now, clip.length), id);
            if (id != playID) return;
            if (now >= clip.length) StopPlayback(); else playTime = now;
        }

        /// <summary>Fires the clip's events whose time lies in (from, to].</summary>
        void Fire(AnimationClip clip, float from, float to, int id)
        {
            foreach (AnimationEvent e in clip.events)
            {
                if (e.time <= from || e.time > to) continue;
                Dispatch(e.Fired(clip), clip);
                if (id != playID || !this) return;
            }
        }

        /// <summary>Calls the event's function on every script of this GameObject, as Unity does. The
        /// argument follows the receiver's parameter: the event itself or its int parameter.</summary>
        void Dispatch(AnimationEvent e, AnimationClip clip)
        {
            bool received = false;
            foreach (Component c in gameObject.components.ToArray())
            {
                if (!(c is MonoBehaviour) || !c) continue;
                MethodInfo method = Receiver(c.GetType(), e.functionName);
                if (method == null) continue;
                received = true;
                object[] args = null;
                if (method.GetParameters().Length == 1)
                    args = new[] { method.GetParameters()[0].ParameterType == typeof(AnimationEvent) ? e : (object)e.intParameter };
                try { method.Invoke(c, args); }
                catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException); }
            }
            if (!received && e.messageOptions == SendMessageOptions.RequireReceiver)
                Debug.LogError("Animation event " + e.functionName + " of clip " + clip.name + " found no script to call");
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
