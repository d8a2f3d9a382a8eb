using UnityEngine;

namespace LeylineGuardian
{
    /// <summary>
    /// Whether the barrage and the rupture can reach a target from where the Guardian stands, and
    /// which small props terrain probes ignore.
    /// </summary>
    internal sealed class GuardianAttackAccess
    {
        // A collider no wider than this on both horizontal axes is clutter, not ground or wall.
        private const float NarrowProp = 0.75f;
        private readonly BarrageAttack probe;
        private readonly RuptureGround ground;

        internal int BarrageSeed { get; private set; }

        internal GuardianAttackAccess(int environmentMask, Transform owner, GuardianModel model, BarrageData data)
        {
            // The probe is a barrage of its own, because a check replaces the attack state and must
            // never touch a barrage in flight.
            probe = new BarrageAttack(model, data, environmentMask);
            ground = new RuptureGround(environmentMask, owner);
            NextBarrageSeed();
        }

        /// <summary>Dry-runs the barrage with the seed the next real barrage will use.</summary>
        internal bool Barrage(Vector3 aim, Vector3 velocity)
        {
            return probe.CanFireAt(aim, velocity, BarrageSeed);
        }

        internal void NextBarrageSeed()
        {
            BarrageSeed = Random.Range(1, int.MaxValue);
        }

        /// <summary>
        /// Builds a trial burst over the walkable ground: the rupture reaches when a lane or a
        /// spike would strike the target's feet.
        /// </summary>
        internal bool Rupture(Vector3 caster, Vector3 target)
        {
            RupturePattern pattern = new RupturePattern(ground, caster, target, 0, 1);
            if (pattern.Contact(target, 0f, false, out Vector3 contact)) return true;
            for (int i = 0; i < pattern.Scattered.Count; i++)
                if (pattern.ContactScatter(i, target, 0f, false, out contact)) return true;
            return false;
        }

        internal static bool IsNarrowProp(Collider collider)
        {
            Vector3 size = collider.bounds.size;
            return size.x <= NarrowProp && size.z <= NarrowProp;
        }
    }
}
