/*
 * Grounds points by casting rays down against the environment mask, ignoring triggers, the owner's
 * hierarchy and colliders under a Character. Start finds ground near one point, and Next walks
 * from one grounded point to the next.
 */
using UnityEngine;

namespace LeylineGuardian
{
    internal sealed class RuptureGround
    {
        private readonly int mask;
        private readonly Transform owner;
        private readonly RaycastHit[] buffer = new RaycastHit[64];

        internal RuptureGround(int environmentMask, Transform ignore)
        {
            mask = environmentMask;
            owner = ignore;
        }

        private bool Cast(Vector3 from, Vector3 direction, float length, out RaycastHit nearest)
        {
            nearest = new RaycastHit();
            float best = float.MaxValue;
            bool found = false;
            // Hits come back unsorted in the shared buffer, so the loop picks the nearest accepted
            // hit itself.
            int count = Physics.RaycastNonAlloc(from, direction, buffer, length, mask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                var candidate = buffer[i];
                if (candidate.collider == null) continue;
                if (owner != null && candidate.collider.transform.IsChildOf(owner)) continue;
                if (candidate.collider.GetComponentInParent<Character>() != null) continue;
                if (candidate.distance < best)
                {
                    nearest = candidate;
                    best = candidate.distance;
                    found = true;
                }
            }
            return found;
        }

        internal bool Start(Vector3 point, out Vector3 ground)
        {
            ground = point;
            RaycastHit hit;
            // Searches from 2.5 above to 2.5 below the point; surfaces whose normal has an upward
            // part under 0.5735 are slopes steeper than about 55 degrees and are rejected.
            if (!Cast(point + Vector3.up * 2.5f, Vector3.down, 5f, out hit) || hit.normal.y < 0.5735f)
                return false;
            ground = hit.point;
            return true;
        }

        internal bool Next(Vector3 previous, Vector3 next, out Vector3 ground)
        {
            ground = next;
            // Casting from 0.6 above the previous height and down 1.2 caps each step's rise or
            // drop at 0.6; on failure, ground keeps next's original height.
            next.y = previous.y + 0.6f;
            RaycastHit hit;
            if (!Cast(next, Vector3.down, 1.2f, out hit) || hit.normal.y < 0.5735f ||
                Mathf.Abs(hit.point.y - previous.y) > 0.6f)
                return false;
            ground = hit.point;
            return true;
        }
    }
}
