/*
 * Holds the spawn and corpse rules for one world encounter, registers a savable quest event that
 * marks its defeat, and replaces a character's two-handed mace special attacks with an overhead
 * smash clip. Install creates one Harmony instance shared with the encounter store and the
 * recovery hooks, and Remove unpatches it. The smash component arms on the clip's swing event and
 * records direct hits. On the impact event it samples ground from the feet to the hammer head
 * before asking the weapon charge for a ground pulse. A lease briefly clears a hit target's
 * invincibility.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace LeylineGuardian
{
    internal static class GuardianWorldRules
    {
        internal const string Scene = "ChersoneseNewTerrain";
        internal const string DefeatedEvent = "local.val.leylineguardian.defeated.v1";
        internal static readonly Vector3 Position = new Vector3(974.2406f, 29.694042f, 1107.3657f);
        internal static readonly Vector3 Forward = new Vector3(-0.3962161f, 0f, 0.9181573f);
        /// <summary>
        /// Spawn and corpse restore differ only in the defeated flag, so for a given state at most
        /// one of them is true.
        /// </summary>
        internal static bool CanSpawn(string scene, bool ready, bool defeated, bool occupied, bool blocked)
        {
            return scene == Scene && ready && !defeated && !occupied && !blocked;
        }
        internal static bool CanRestoreCorpse(string scene, bool ready, bool defeated, bool occupied, bool blocked)
        {
            return scene == Scene && ready && defeated && !occupied && !blocked;
        }
        /// <summary>
        /// A null or empty world id never matches, so a guardian with no recorded world is not
        /// treated as permanently dead.
        /// </summary>
        internal static bool IsPersistentDeath(string guardianWorld, string currentWorld)
        {
            return !string.IsNullOrEmpty(guardianWorld) && guardianWorld == currentWorld;
        }
    }

    internal static class GuardianWorldEvents
    {
        private const string PatchId = "local.val.leylineguardian.world-spawn";
        /// <summary>
        /// The one Harmony instance that holds every patch installed here, so Remove can undo them
        /// all through it.
        /// </summary>
        private static Harmony patch;
        internal static void Install()
        {
            patch = new Harmony(PatchId);
            GuardianEncounterStore.Install(patch);
            GuardianRecoveryHooks.Install(patch);
            // Registration runs after the quest event dictionary refreshes its
            // existing events, and immediately if it is already ready.
            patch.Patch(AccessTools.Method(typeof(QuestEventDictionary), "RefreshExistingQuestEvents"),
                postfix: new HarmonyMethod(typeof(GuardianWorldEvents), nameof(Register)));
            if (QuestEventDictionary.CurrentStatus == QuestEventDictionary.Status.Ready)
            {
                Register();
            }
        }

        internal static void Register()
        {
            // The defeat signature is registered once, directly under its own UID.
            if (QuestEventDictionary.GetQuestEvent(GuardianWorldRules.DefeatedEvent) != null)
            {
                return;
            }
            QuestEventDictionary.RegisterEvent(new QuestEventSignature
            {
                EventUID = GuardianWorldRules.DefeatedEvent,
                EventName = "Leyline Guardian defeated",
                Description = "This world's Leyline Guardian has been permanently defeated.",
                Savable = true,
                IsTimedEvent = false,
                IsEphemeral = false,
                IsStackable = false
            });
        }

        /// <summary>
        /// If no patch is installed, this only clears the field.
        /// </summary>
        internal static void Remove()
        {
            if (patch != null) patch.UnpatchSelf();
            patch = null;
        }
    }

    /// <summary>Temporarily exposes every exact native special attack as a Faultbreaker smash.</summary>
    internal sealed class LeylineHammerSmash : MonoBehaviour
    {
        internal const string SourceClip = "HumanTwoHandedMaceSpecialAttack2_a";
        internal const string SmashClip = "Faultbreaker overhead smash";
        internal const float ContactTime = 1.05f;
        internal Character Owner;
        private Animator animator;
        /// <summary>
        /// The controller that was on the animator before the override was assigned;
        /// DisposeController puts it back.
        /// </summary>
        private RuntimeAnimatorController original;
        /// <summary>
        /// Pairs read from the override controller before any change; Restore applies them again to
        /// bring back the native clips.
        /// </summary>
        private readonly List<KeyValuePair<AnimationClip, AnimationClip>>
            nativeOverrides = new List<KeyValuePair<AnimationClip, AnimationClip>>();
        /// <summary>
        /// Characters struck directly during the current swing. They are passed to the ground pulse
        /// and cleared on each swing start and on Restore.
        /// </summary>
        private readonly HashSet<Character> directHits = new HashSet<Character>();
        internal AnimatorOverrideController Controller;
        internal AnimationClip Clip;
        /// <summary>
        /// armed is set by the swing-start event and spent by the first impact, so each swing
        /// produces at most one impact.
        /// </summary>
        private bool armed;
        private bool spent;
        private bool overheadEnabled;

        internal static bool UsesSmash(int itemID) { return itemID == LeylineWeaponRules.HammerID; }

        /// <summary>
        /// The component is added to the animator's object the first time the hammer is held. With
        /// any other weapon, or none, the native clips are restored but the component stays.
        /// </summary>
        internal static void Refresh(Character owner)
        {
            if (owner == null || owner.Animator == null) return;
            LeylineHammerSmash behavior = owner.Animator.GetComponent<LeylineHammerSmash>();
            if (!UsesSmash(owner.CurrentWeapon ? owner.CurrentWeapon.ItemID : 0))
            {
                if (behavior) behavior.Restore();
                return;
            }
            if (!behavior) behavior = owner.Animator.gameObject.AddComponent<LeylineHammerSmash>();
            behavior.Owner = owner;
            behavior.Configure(owner.Animator);
        }

        internal void Configure(Animator value)
        {
            // The animator is the same one and still runs this controller, so only the overrides
            // need to be reapplied.
            if (Controller && value == animator && value.runtimeAnimatorController == Controller)
            {
                EnableOverhead();
                return;
            }
            // Any older override controller is torn down first, which restores the animator's
            // previous controller.
            DisposeController();
            animator = value;
            original = value.runtimeAnimatorController;
            AnimationClip source = null;
            // With no controller, the method returns and leaves Controller null and the animator
            // unchanged.
            if (!original) return;
            foreach (AnimationClip clip in original.animationClips)
            {
                if (clip.name == SourceClip) { source = clip; break; }
            }
            if (!source)
            {
                throw new System.InvalidOperationException("Faultbreaker overhead animation is unavailable in this character controller");
            }
            // The clip is copied so its event list can be replaced without changing the shared
            // native clip.
            Clip = UnityEngine.Object.Instantiate(source);
            Clip.name = SmashClip;
            // Only this clip's own impact event starts the ground pulse.
            Clip.events = new AnimationEvent[]
            {
                Event("TurnAllowed", 0.10f, 1), Event("FaultbreakerSwingStarted", 0.10f, 0),
                Event("AnimStep", 0.4203187f, 0), Event("TurnAllowed", 0.7329827f, 0),
                Event("AnimStep", 0.8178957f, 1), Event("HitStarted", 0.8876042f, 2),
                Event("HitEnded", 1.0200655f, 0), Event("FaultbreakerImpact", ContactTime, 0),
                Event("NextAttackAllowed", 1.17f, 2), Event("AnimStep", 1.2475873f, 0),
                Event("DodgeAllowed", 1.3006637f, 1), Event("NextAttackAllowed", 1.50f, 0)
            };
            Controller = new AnimatorOverrideController(original);
            Controller.name = "Faultbreaker private overhead controller";
            // Query the real loaded controller, then replace only its complete
            // special-attack family.
            Controller.GetOverrides(nativeOverrides);
            // At least four special-attack entries are required. A controller with three throws
            // after disposing the half-built controller, and the animator keeps its own
            // controller.
            int replacements = 0;
            foreach (KeyValuePair<AnimationClip, AnimationClip> pair in nativeOverrides)
            {
                if (pair.Key.name.StartsWith("HumanTwoHandedMaceSpecialAttack", StringComparison.Ordinal)) replacements++;
            }
            if (replacements < 4)
            {
                DisposeController();
                throw new System.InvalidOperationException("Faultbreaker special attack states were not found");
            }
            // The overrides are applied before the controller is assigned, so the animator gets it
            // with the smash clip already in place.
            EnableOverhead();
            value.runtimeAnimatorController = Controller;
        }

        private void EnableOverhead()
        {
            if (overheadEnabled) return;
            // A copy is edited so that nativeOverrides keeps the native pairs for Restore.
            List<KeyValuePair<AnimationClip, AnimationClip>> overrides =
                new List<KeyValuePair<AnimationClip, AnimationClip>>(nativeOverrides);
            for (int i = 0; i < overrides.Count; i++)
            {
                KeyValuePair<AnimationClip, AnimationClip> pair = overrides[i];
                if (pair.Key.name.StartsWith("HumanTwoHandedMaceSpecialAttack", StringComparison.Ordinal))
                    overrides[i] = new KeyValuePair<AnimationClip, AnimationClip>(overrides[i].Key, Clip);
            }
            Controller.ApplyOverrides(overrides);
            overheadEnabled = true;
        }

        private static AnimationEvent Event(string name, float time, int argument)
        {
            // DontRequireReceiver lets these events fire on objects that have no matching handler.
            return new AnimationEvent { functionName = name, time = time, intParameter = argument,
                messageOptions = SendMessageOptions.DontRequireReceiver };
        }

        public void FaultbreakerSwingStarted() { armed = true; spent = false; directHits.Clear(); }
        /// <summary>
        /// Hits count only between swing start and the impact.
        /// </summary>
        internal void DirectHit(Character target) { if (armed && !spent && target) directHits.Add(target); }

        public void FaultbreakerImpact(AnimationEvent info)
        {
            // Events fired by the animator from a clip with low blend weight are ignored.
            if (info != null && info.isFiredByAnimator && info.animatorClipInfo.weight < 0.5f)
            {
                return;
            }
            // The swing is consumed before the owner and weapon checks, so a failed check still
            // uses up this swing's impact.
            if (!ConsumeImpact()) return;
            if (!Owner || !Owner.Alive || !Owner.IsPhotonPlayerLocal ||
                Owner.IsInKnockback || Owner.Dodging) return;
            Weapon weapon = Owner.CurrentWeapon;
            if (!weapon || !UsesSmash(weapon.ItemID)) return;
            Vector3 center;
            if (!GroundContact(weapon, Owner, out center)) return;
            // The charge component is created on demand. The pulse fires only when HitHammer
            // accepts this hit.
            LeylineWeaponCharge charge = Owner.GetComponent<LeylineWeaponCharge>();
            if (!charge) charge = Owner.gameObject.AddComponent<LeylineWeaponCharge>();
            if (charge.HitHammer(true, Time.time))
                LeylineWeaponHits.GroundPulse(weapon, center, directHits);
        }

        internal bool ConsumeImpact()
        {
            if (!armed || spent) return false;
            // One contact frame permanently consumes the smash context.
            spent = true;
            armed = false;
            return true;
        }

        internal static bool GroundContact(Weapon weapon, Character owner, out Vector3 center)
        {
            Transform head = weapon.EquippedVisuals ? weapon.EquippedVisuals.transform.Find("LeylineCraftArt/Hammer head alignment") : null;
            center = Vector3.zero;
            // Without the hammer head art there is no contact point.
            if (!head) return false;
            // Ground is traced from the owner's feet to the hammer head, and the owner's own
            // colliders are ignored.
            return GroundAt(head.position, owner.transform.position, Global.FullEnvironmentMask, owner.transform, out center);
        }

        private static bool GroundCollider(Collider collider, Transform ignore)
        {
            // A collider counts as ground unless it sits under the ignored transform or belongs to
            // any character.
            return collider && (!ignore || !collider.transform.IsChildOf(ignore)) &&
                !collider.GetComponentInParent<Character>();
        }

        /// <summary>
        /// Casts down from `above` metres over the point for `above + below` metres. It keeps the
        /// nearest ground hit whose normal is within 60° of up (normal.y ≥ 0.5) and returns false
        /// if there is none.
        /// </summary>
        private static bool ProbeGround(Vector3 point, float above, float below, int mask, Transform ignore, out RaycastHit ground)
        {
            ground = new RaycastHit();
            float nearest = float.MaxValue;
            int count = Physics.RaycastNonAlloc(point + Vector3.up * above, Vector3.down, groundHits,
                above + below, mask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                RaycastHit hit = groundHits[i];
                if (GroundCollider(hit.collider, ignore) &&
                    hit.normal.y >= 0.5f && hit.distance < nearest) { nearest = hit.distance; ground = hit; }
            }
            return nearest < float.MaxValue;
        }

        // Sample the ground along the path from the feet to the hammer head.
        // A cast from a raised weapon can pass above a nearby ledge and derive
        // the surface for a different location.
        internal static bool GroundAt(Vector3 head, Vector3 feet, int mask, Transform ignore, out Vector3 center)
        {
            // center stays at the head position whenever false is returned.
            center = head;
            RaycastHit start;
            // The feet must be within 0.55 m of ground found in a window from 0.4 m above to 0.6 m
            // below them.
            if (!ProbeGround(feet, 0.4f, 0.6f, mask, ignore, out start) ||
                Mathf.Abs(feet.y - start.point.y) > 0.55f) return false;
            // Only the horizontal offset is walked, and a reach over 3 m fails. For example, a
            // head 1 m ahead gives ceil(1/0.22) = 5 samples at 0.2 m spacing.
            Vector3 axis = Vector3.ProjectOnPlane(head - feet, Vector3.up);
            float length = axis.magnitude;
            if (length > 3f) return false;
            // Max with 1 keeps one sample at the feet when the head is directly above them.
            int samples = Mathf.Max(1, Mathf.CeilToInt(length / 0.22f));
            Vector3 groundPoint = start.point;
            for (int sample = 1; sample <= samples; sample++)
            {
                // Each sample must find ground close to the previous one, with
                // nothing blocking the way between them.
                Vector3 samplePoint = feet + axis * ((float)sample / samples);
                // Each sample is probed at the previous ground height, so rises or drops up to
                // 0.48 m are followed and larger ones fail.
                samplePoint.y = groundPoint.y;
                RaycastHit supported;
                if (!ProbeGround(samplePoint, 0.7f, 0.7f, mask, ignore, out supported) ||
                    Mathf.Abs(supported.point.y - groundPoint.y) > 0.48f) return false;
                Vector3 sampledGround = supported.point;
                // The segment is raised 0.12 m above both ground points. Any ground collider it
                // crosses means the path between samples is obstructed.
                Vector3 marginStart = groundPoint + Vector3.up * 0.12f;
                Vector3 marginEnd = sampledGround + Vector3.up * 0.12f;
                Vector3 marginDelta = marginEnd - marginStart;
                // A zero-length segment skips the cast.
                int blockers = marginDelta.sqrMagnitude > 0.000001f ? Physics.RaycastNonAlloc(
                    marginStart, marginDelta.normalized, groundHits, marginDelta.magnitude, mask,
                    QueryTriggerInteraction.Ignore) : 0;
                for (int i = 0; i < blockers; i++)
                {
                    if (GroundCollider(groundHits[i].collider, ignore)) return false;
                }
                groundPoint = sampledGround;
            }
            // The result is the ground under the last sample, which lies under the head.
            center = groundPoint;
            return true;
        }

        internal static bool GroundAt(Vector3 point, int mask, out Vector3 center)
        {
            // With head and feet equal, this probes only below the point and ignores no transform.
            return GroundAt(point, point, mask, null, out center);
        }

        private void Update()
        {
            // The native clips come back as soon as the owner dies or stops holding the hammer,
            // but the override controller stays assigned.
            if (Owner && (!Owner.Alive ||
                !UsesSmash(Owner.CurrentWeapon ? Owner.CurrentWeapon.ItemID : 0))) Restore();
        }

        /// <summary>
        /// Marking the swing spent makes a late impact event return early. The saved native pairs
        /// are applied only while the smash clip is active.
        /// </summary>
        internal void Restore()
        {
            armed = false;
            spent = true;
            directHits.Clear();
            if (Controller && overheadEnabled) Controller.ApplyOverrides(nativeOverrides);
            overheadEnabled = false;
        }

        internal void DisposeController()
        {
            Restore();
            // The previous controller is put back only if the animator still runs this override,
            // so a controller set elsewhere is left in place.
            if (animator && Controller && animator.runtimeAnimatorController == Controller)
                animator.runtimeAnimatorController = original;
            if (Controller) UnityEngine.Object.Destroy(Controller);
            if (Clip) UnityEngine.Object.Destroy(Clip);
            Controller = null;
            Clip = null;
            original = null;
            nativeOverrides.Clear();
        }

        /// <summary>
        /// Destroying the component also destroys the cloned clip and the override controller.
        /// </summary>
        private void OnDestroy() { DisposeController(); }

        /// <summary>
        /// Shared by every instance and by both casts. Each cast's results are read before the next
        /// cast overwrites them.
        /// </summary>
        private static readonly RaycastHit[] groundHits = new RaycastHit[48];
    }

    // Clears a knocked-back target's invincibility for the follow-up hit and
    // restores the previous value on dispose.
    internal sealed class HammerFollowupLease : System.IDisposable
    {
        /// <summary>
        /// Stays null when the target was not eligible, so Dispose then changes nothing.
        /// </summary>
        private readonly Character target;
        private readonly bool previous;

        /// <summary>
        /// Only a direct hit counts. The target must be alive, in a knockdown or hurt state, and
        /// not dodging, petrified, or invincible by cheat or quest.
        /// </summary>
        internal static bool Eligible(Character target, bool direct)
        {
            if (!direct || !target || !target.Alive || target.Dodging || target.Cheats.Invincible ||
                target.QuestInvicibility || target.IsPetrified ||
                (target.CharHurtType != Character.HurtType.Knockdown &&
                target.CharHurtType != Character.HurtType.Hurt)) return false;
            return true;
        }

        internal HammerFollowupLease(Character value, bool direct)
        {
            if (!Eligible(value, direct)) return;
            target = value;
            // The prior value is saved so that Dispose restores it instead of forcing it to true.
            previous = value.Invincible;
            value.Invincible = false;
        }

        public void Dispose() { if (target) target.Invincible = previous; }
    }
}
