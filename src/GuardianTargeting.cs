/*
 * Provides and manages a Guardian lock-on point that native targeting can acquire. Ensure creates
 * or repairs the point, its layer and its trigger collider. Update moves it to a given chest
 * position and toggles it. Disable turns it off and drops it from both local players' targeting.
 * HideNativeBodyColliders turns off the other body colliders so ranges are not traced from the
 * visuals.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace LeylineGuardian {
    public static class GuardianTargeting {
        /// <summary>
        /// Null when Character has no such field. Ensure throws only if it must create a point.
        /// </summary>
        private static readonly FieldInfo lockingField = typeof(Character).GetField(
            "m_lockingPoint", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// An existing point is reused. Either way, its layer, collider, owner and flags are
        /// reapplied on every call.
        /// </summary>
        public static LockingPoint Ensure(Character owner) {
            var point = owner.LockingPoint;
            if (!point) {
                if (lockingField == null) throw new MissingFieldException("Character.m_lockingPoint");
                var host = new GameObject("LockingPoint");
                host.transform.SetParent(owner.transform, false);
                point = host.AddComponent<LockingPoint>();
                lockingField.SetValue(owner, point);
            }
            // The lock point must sit on a native locking-point layer.
            if ((Global.LockingPointsMask & (1 << point.gameObject.layer)) == 0) {
                int bit = 0;
                while (bit < 32 && (Global.LockingPointsMask & (1 << bit)) == 0) ++bit;
                if (bit == 32) throw new InvalidOperationException("Native lock-on layer unavailable.");
                point.gameObject.layer = bit;
            }
            var collider = point.GetComponent<Collider>();
            if (!collider) {
                var sphere = point.gameObject.AddComponent<SphereCollider>();
                sphere.radius = 0.35f;
                collider = sphere;
            }
            collider.isTrigger = true;
            collider.enabled = true;
            point.OwnerChar = owner;
            point.HideFlare = false;
            point.enabled = true;
            point.gameObject.SetActive(true);
            return point;
        }

        // Character combat ranges are body-centered. Keeping the presented
        // visuals' character/physics colliders enabled would trace from the
        // authored feet even when the chest lock-on point is within reach.
        // Leave the explicit lock point and native detection element untouched.
        public static void HideNativeBodyColliders(Character owner, Collider[] native, LockingPoint point) {
            // Skips the movement controller, the move-block collider, the lock point's object and
            // the emitter's object, and disables everything else.
            foreach (var collider in native) {
                if (!collider || collider == owner.CharacterController ||
                    collider == owner.CharMoveBlockCollider) continue;
                if (point && collider.gameObject == point.gameObject) continue;
                if (owner.DetectabilityEmitter && collider.gameObject ==
                    owner.DetectabilityEmitter.gameObject) continue;
                collider.enabled = false;
            }
        }

        /// <summary>
        /// Relies on the collider that Ensure adds, and toggles it together with the object.
        /// </summary>
        public static void Update(LockingPoint point, Vector3 chest, bool active) {
            if (!point) return;
            point.transform.position = chest;
            point.gameObject.SetActive(active);
            point.GetComponent<Collider>().enabled = active;
        }

        /// <summary>
        /// Releases only if this targeting system currently holds this exact point.
        /// </summary>
        public static void Release(TargetingSystem targeting, LockingPoint point) {
            if (targeting && targeting.LockingPoint == point) targeting.ReleaseTarget();
        }

        /// <summary>
        /// Keeps the current position and only deactivates. The release loop needs
        /// CharacterManager, and skips a missing second local character.
        /// </summary>
        public static void Disable(LockingPoint point) {
            if (!point) return;
            Update(point, point.transform.position, false);
            if (!CharacterManager.Instance) return;
            foreach (var actor in new[] { CharacterManager.Instance.GetFirstLocalCharacter(),
                                          CharacterManager.Instance.GetSecondLocalCharacter() })
                if (actor) Release(actor.TargetingSystem, point);
        }
    }
}
