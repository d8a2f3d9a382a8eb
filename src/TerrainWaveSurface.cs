/*
 * Builds a polar height map of walkable ground around an attack origin and answers whether points
 * and paths lie on that ground. Capture must run first. It sets the origin and the facing axes,
 * then walks outward along 160 evenly spaced directions in 0.3-unit rings, probing down for
 * ground. Each direction stops at its first failed step, so the rings beyond that step stay
 * invalid. TrySample and the containment checks read the stored grid, while Reachable and
 * ExactGroundPath re-walk a straight line with fresh physics probes using the same step rule.
 */
using System;
using UnityEngine;

namespace LeylineGuardian
{
    /// <summary>Continuous terrain cross-section captured once at the attack origin.</summary>
    internal sealed class TerrainWaveSurface
    {
        /// <summary>
        /// Step is both the ring spacing and the walking step length; MaxStep is the largest height
        /// change accepted between consecutive steps.
        /// </summary>
        internal const float Step = .3f;
        internal const float MaxStep = .6f;
        internal const float MinimumNormalY = .5735f;  // Slopes up to about 55 degrees.
        /// <summary>
        /// Heights and valid flags are stored by direction: index is angle * rings + ring, with
        /// ring 0 at the origin.
        /// </summary>
        const int Angles = 160;

        readonly int rings;
        readonly int mask;
        readonly float[] heights;
        readonly bool[] valid;
        readonly Transform ignoredRoot;
        /// <summary>
        /// Set by Capture; right and forward are the local axes used by Relative and by the
        /// sampling angle.
        /// </summary>
        Vector3 origin, right, forward;
        internal bool Captured { get; private set; }
        internal float ReferenceHeight { get; private set; }
        /// <summary>
        /// Counts Probe calls since the last Capture, including those made by Reachable and
        /// ExactGroundPath.
        /// </summary>
        internal int ProbeCount { get; private set; }
        internal float MaximumRadius => (rings - 1) * Step;

        internal TerrainWaveSurface(float radius, int environmentMask, Transform ignore = null)
        {
            // Example: radius 6 gives ceil(8.3 / 0.3) + 1 = 29 rings, so MaximumRadius is 8.4.
            rings = Mathf.CeilToInt((radius + 2.3f) / Step) + 1;
            mask = environmentMask;
            heights = new float[Angles * rings];
            valid = new bool[heights.Length];
            ignoredRoot = ignore;
        }

        /// <summary>
        /// Each raycast keeps at most 64 hits in this shared buffer.
        /// </summary>
        readonly RaycastHit[] castBuffer = new RaycastHit[64];
        /// <summary>
        /// RaycastNonAlloc does not sort its hits, so the loop keeps the nearest one after skipping
        /// missing colliders, anything under ignoredRoot, and narrow props when ignoreThin is set.
        /// </summary>
        bool Cast(Vector3 start, Vector3 direction, float distance, out RaycastHit closest, bool ignoreThin = false)
        {
            int count = Physics.RaycastNonAlloc(start, direction, castBuffer, distance, mask,
                QueryTriggerInteraction.Ignore);
            closest = default(RaycastHit); float closestDistance = float.MaxValue; bool found = false;
            for (int i = 0; i < count; i++)
            {
                RaycastHit candidate = castBuffer[i];
                if (!candidate.collider) continue;
                if (ignoredRoot && candidate.collider.transform.IsChildOf(ignoredRoot)) continue;
                if (ignoreThin && GuardianAttackAccess.IsNarrowProp(candidate.collider)) continue;
                if (candidate.distance >= closestDistance) continue;
                closest = candidate; closestDistance = candidate.distance; found = true;
            }
            return found;
        }

        /// <summary>
        /// The ray starts reach above previousHeight and runs 2 * reach down, so only ground within
        /// reach of the previous height is found. It must also be no steeper than MinimumNormalY
        /// allows. Example: previousHeight 1 with reach 0.6 casts from 1.6 down to 0.4.
        /// </summary>
        bool Probe(Vector3 point, float previousHeight, out Vector3 ground, float reach = MaxStep)
        {
            ProbeCount++;
            point.y = previousHeight + reach;
            if (Cast(point, Vector3.down, reach * 2f, out RaycastHit hit, true) &&
                hit.normal.y >= MinimumNormalY &&
                Mathf.Abs(hit.point.y - previousHeight) <= reach)
            { ground = hit.point; return true; }
            ground = Vector3.zero; return false;
        }
        /// <summary>
        /// After finding ground, sweeps a ray between points raised by Step above the old and new
        /// ground; any non-narrow hit rejects the step. The cast is skipped when both points
        /// coincide, which avoids normalizing a zero vector.
        /// </summary>
        bool Continue(Vector3 previous, Vector3 next, out Vector3 ground)
        {
            if (!Probe(next, previous.y, out ground, MaxStep)) return false;
            Vector3 a = previous + Vector3.up * Step, b = ground + Vector3.up * Step - a;
            return b.sqrMagnitude < 1e-6f || !Cast(a, b.normalized, b.magnitude, out _, true);
        }

        /// <summary>Validates the same walked ground path used by the captured wave fan.</summary>
        internal bool Reachable(Vector3 from, Vector3 destination)
        {
            // The first probe uses reach 2, so from may be up to 2 units off the ground.
            if (!Probe(from, from.y, out Vector3 current, 2f)) return false;
            Vector3 delta = destination - from, ground; delta.y = 0;
            // At least one step is taken even with no horizontal distance; example: distance 1
            // gives ceil(3.33) = 4 steps of 0.25.
            int steps = Mathf.Max(1, Mathf.CeilToInt(delta.magnitude / Step));
            for (int i = 1; i <= steps; i++)
            {
                if (!Continue(current, from + delta * (i / (float)steps), out ground)) return false;
                current = ground;
            }
            // The destination must lie between 0.6 below and 1.25 above the last walked ground
            // point, the same band the containment checks pass to CombatRules.
            return destination.y - current.y >= -.6f && destination.y - current.y <= 1.25f;
        }

        /// <summary>Walks the ground outward along evenly spaced radial directions and stores the heights.</summary>
        internal bool Capture(Vector3 waveOrigin, Quaternion facing, float referenceHeight)
        {
            origin = waveOrigin; right = facing * Vector3.right; forward = facing * Vector3.forward;
            // Captured is set before the start probe, so a failed capture leaves Captured true
            // with every valid flag cleared, and sampling then fails.
            ReferenceHeight = referenceHeight; Captured = true; ProbeCount = 0;
            Array.Clear(valid, 0, valid.Length);
            if (!Probe(origin, origin.y, out Vector3 start, 2f)) return false;
            for (int a = 0; a < Angles; a++)
            {
                float angle = a * Mathf.PI * 2f / Angles;
                // Angle 0 points along forward and angles turn toward right, matching Atan2(x, z)
                // in TrySample.
                Vector3 direction = right * Mathf.Sin(angle) + forward * Mathf.Cos(angle), previous = start;
                int at = a * rings; heights[at] = start.y; valid[at] = true;
                for (int ring = 1; ring < rings; ring++)
                {
                    // Once a step fails, the rest of this direction stays invalid even if ground
                    // resumes further out.
                    if (!Continue(previous, origin + direction * (ring * Step), out Vector3 ground)) break;
                    heights[at + ring] = ground.y; valid[at + ring] = true; previous = ground;
                }
            }
            return true;
        }
        internal Vector3 Relative(Vector3 point)
        {
            Vector3 delta = point - origin;
            return new Vector3(Vector3.Dot(delta, right), delta.y, Vector3.Dot(delta, forward));
        }
        /// <summary>Interpolates between captured observations.</summary>
        internal bool TrySample(Vector3 point, out Vector3 ground)
        {
            // ground starts as the query point, so x and z are kept and only y is replaced.
            ground = point; if (!Captured) return false;
            Vector3 local = Relative(point);
            float radial = new Vector2(local.x, local.z).magnitude;
            float ringPosition = radial / Step; if (ringPosition > rings - 1) return false;
            // ring is clamped to rings - 2 so the outermost ring is reached with u = 1 instead of
            // indexing past the direction. Example: radial 1 gives ringPosition 3.33, ring 3, u
            // 0.33.
            int ring = Mathf.Min(rings - 2, Mathf.FloorToInt(ringPosition)), nextRing = ring + 1; float u = ringPosition - ring;
            float angle = Mathf.Repeat(Mathf.Atan2(local.x, local.z) / (Mathf.PI * 2), 1f) * Angles;
            // The modulo keeps i in range if the wrapped angle rounds up to Angles; j wraps the
            // last direction back to the first.
            int i = Mathf.FloorToInt(angle) % Angles, j = (i + 1) % Angles; float v = angle - Mathf.Floor(angle);
            int a = i * rings + ring, b = i * rings + nextRing, c = j * rings + ring, d = j * rings + nextRing;
            // A corner must be valid only if its bilinear weight is non-negligible, so a point
            // exactly on a valid sample still succeeds beside invalid neighbours.
            if ((1 - u) * (1 - v) > 1e-5f && !valid[a] || u * (1 - v) > 1e-5f && !valid[b] ||
                (1 - u) * v > 1e-5f && !valid[c] || u * v > 1e-5f && !valid[d]) return false;
            ground.y = Mathf.Lerp(Mathf.Lerp(heights[a], heights[b], u), Mathf.Lerp(heights[c], heights[d], u), v);
            return true;
        }

        internal bool ContainsFeet(Vector3 feet, float targetRadius, float before, float after, float halfAngle,
            out Vector3 ground)
        {
            Vector3 local = Relative(feet); ground = Vector3.zero;
            // The first test assumes zero height above ground and needs no sampling; the grid is
            // sampled and the test repeated with the real height only if it passes.
            return CombatRules.InSweptFan(local.x, local.z, 0, before, after, halfAngle, targetRadius,
                -.6f, 1.25f) && TrySample(feet, out ground) &&
                   CombatRules.InSweptFan(local.x, local.z, feet.y - ground.y, before, after, halfAngle,
                       targetRadius, -.6f, 1.25f);
        }
        internal bool ContainsDiskFeet(Vector3 feet, float targetRadius, float before, float after, out Vector3 ground)
        {
            Vector3 local = Relative(feet); ground = Vector3.zero;
            // Same two-stage order as ContainsFeet, using a disk test instead of a fan.
            return CombatRules.InSweptDisk(local.x, local.z, 0, before, after, targetRadius) &&
                TrySample(feet, out ground) &&
                CombatRules.InSweptDisk(local.x, local.z, feet.y - ground.y, before, after, targetRadius);
        }

        /// <summary>Validates the walked ground path from the captured origin to the impact point.</summary>
        internal bool ExactGroundPath(Vector3 destination, out Vector3 ground)
        {
            // valid[0] is false when Capture's start probe failed.
            ground = Vector3.zero; if (!Captured || !valid[0]) return false;
            Vector3 delta = destination - origin; delta.y = 0; float distance = delta.magnitude;
            if (distance > MaximumRadius) return false;
            // The walk starts at the captured origin height but re-probes every step instead of
            // reading the grid, so it can disagree with TrySample between samples.
            Vector3 current = origin; current.y = heights[0]; ground = current;
            int steps = Mathf.Max(1, Mathf.CeilToInt(distance / Step));
            for (int i = 1; i <= steps; i++)
            {
                if (!Continue(current, origin + delta * (i / (float)steps), out ground)) return false;
                current = ground;
            }
            return true;
        }
    }
}
