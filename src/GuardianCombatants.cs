using UnityEngine;

namespace LeylineGuardian
{
    /// <summary>Who the Guardian fights and hurts, whom it chooses, and how big each body is.</summary>
    internal static class GuardianCombatants
    {
        /// <summary>Every live character; empty without a character manager. Callers filter.</summary>
        internal static Character[] World()
        {
            return CharacterManager.Instance ? Object.FindObjectsOfType<Character>() : new Character[0];
        }

        /// <summary>
        /// The Guardian's attacks hurt anyone the relation rules let it aggro, never itself or
        /// another Guardian. Whether the target can take the hit now is checked by the caller.
        /// </summary>
        internal static bool CanDamage(Character guardian, Character target)
        {
            return guardian && target && target != guardian && !GuardianRelations.IsGuardian(target)
                && GuardianRelations.CanAggro(guardian, target);
        }

        /// <summary>A foe it may damage that is alive, present and targetable; false for null.</summary>
        internal static bool CanFight(Character guardian, Character other)
        {
            return CanDamage(guardian, other) && other.Alive && other.gameObject.activeInHierarchy
                && !other.QuestNonTargetable;
        }

        /// <summary>
        /// Keeps the current target while it can still be fought and pursued; otherwise takes the
        /// nearest foe within awareness and the home leash, or null.
        /// </summary>
        internal static Character Choose(Character guardian, Character current, Character[] world, Vector3 home)
        {
            if (Pursuable(guardian, current, home)) return current;
            Character best = null;
            float nearest = float.MaxValue;
            foreach (Character candidate in world)
            {
                if (!Pursuable(guardian, candidate, home)) continue;
                float distance = Flat(candidate.transform.position - guardian.transform.position);
                if (distance < nearest) { nearest = distance; best = candidate; }
            }
            return best;
        }

        static bool Pursuable(Character guardian, Character target, Vector3 home)
        {
            return CanFight(guardian, target) && CombatRules.CanPursue(
                Flat(target.transform.position - guardian.transform.position), Flat(target.transform.position - home));
        }

        static float Flat(Vector3 offset) { return Vector3.ProjectOnPlane(offset, Vector3.up).magnitude; }

        /// <summary>
        /// Feet position, capsule height and capsule radius, from the character controller scaled
        /// like its transform; a 1.8 m by 0.35 m body without one.
        /// </summary>
        internal static void Body(Character c, out Vector3 feet, out float height, out float radius)
        {
            feet = c.transform.position;
            CharacterController controller = c.CharacterController;
            if (!controller) { height = 1.8f; radius = 0.35f; return; }
            Vector3 scale = controller.transform.lossyScale;
            height = controller.height * Mathf.Abs(scale.y);
            radius = controller.radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z));
        }
    }
}
