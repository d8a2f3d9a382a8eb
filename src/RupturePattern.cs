/*
 * Lays out one burst on the terrain: three lanes fanning from the caster past the target, rocks
 * sampled along them, and scattered spikes aimed at the target, at its predicted position and
 * around the lanes. Every lane and spike is traced step by step over the ground from a root under
 * the caster, and a side lane or spike is kept only when its trace reaches the intended point. The
 * contact methods test a body's feet against the lanes and spikes within the ContactBefore to
 * ContactNow window. They can also re-ground the traced points and reject any whose stored height
 * no longer matches.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace LeylineGuardian
{
    internal sealed class RupturePattern
    {
        internal sealed class Stroke
        {
            internal Vector3[] Points;
            /// <summary>
            /// Points of the short root trace this stroke continues from; a recheck validates them
            /// before the stroke itself.
            /// </summary>
            internal Vector3[] Connection;
            internal int ParentAnchor = -1;
        }

        internal sealed class Spike
        {
            internal Vector3 Position;
            /// <summary>
            /// The full traced path from the caster's root to the spike, used when rechecking the
            /// ground.
            /// </summary>
            internal Vector3[] Connection;
            internal float Delay;
            /// <summary>
            /// 0 aims at the target, 1 at its predicted position, and 2 covers every other spike.
            /// </summary>
            internal int Kind;
        }

        private readonly RuptureGround ground;
        internal readonly Vector3 Aim;
        internal readonly List<Stroke> Strokes = new List<Stroke>();
        internal readonly List<Spike> Scattered = new List<Spike>();
        internal readonly List<Vector3> LaneRocks = new List<Vector3>();
        internal float ContactBefore;
        internal float ContactNow;

        /// <summary>
        /// Counts lane points only; the root traces held in Connection are excluded.
        /// </summary>
        internal int PointCount
        {
            get
            {
                int total = 0;
                foreach (var stroke in Strokes) total += stroke.Points.Length;
                return total;
            }
        }

        internal bool GroundPoint(Vector3 point, out Vector3 surface)
        {
            // Requires the ground found within 2.5 of the point to sit less than 0.75 above or
            // below it.
            return ground.Start(point, out surface) && Mathf.Abs(surface.y - point.y) < 0.75f;
        }

        internal RupturePattern(RuptureGround terrain, Vector3 caster, Vector3 target, int burst, int seed)
            : this(terrain, caster, target, Vector3.zero, burst, seed, null)
        {
        }

        internal RupturePattern(RuptureGround terrain, Vector3 caster, Vector3 target, Vector3 velocity,
            int burst, int seed, List<Vector3> occupied = null)
        {
            ground = terrain;
            // Clamping before flattening means a steep velocity ends up with a horizontal speed
            // below 6.
            velocity = Vector3.ClampMagnitude(velocity, 6f);
            velocity = Vector3.ProjectOnPlane(velocity, Vector3.up);
            // Leads the target by 0.2 times its horizontal velocity.
            Vector3 anchor = target + velocity * 0.2f;
            Vector3 direction = anchor - caster;
            direction.y = 0f;
            float magnitude = direction.magnitude;
            // A target straight above or below the caster falls back to world forward.
            if (magnitude < 0.01f) direction = Vector3.forward;
            else direction /= magnitude;
            Vector3 right = Vector3.Cross(Vector3.up, direction);
            // Lane reach stays between 4 and Range whatever the distance to the target.
            float baseReach = Mathf.Clamp(magnitude, 4f, RuptureRules.Range);
            Aim = caster + direction * baseReach;

            Vector3 root;
            // With no ground under the caster the pattern stays empty, with no lanes, rocks or
            // spikes, though Aim is already set.
            if (!ground.Start(caster, out root)) return;
            // The centre lane comes first, then left and right; a side whose root trace, ending
            // 0.9 ahead and 1.65 to that side, is blocked gets no lane.
            int[] sides = { 0, -1, 1 };
            foreach (int side in sides)
            {
                Vector3 rootAnchor = caster + direction * 0.9f + right * (side * 1.65f);
                Stroke first = Trace(root, rootAnchor, right, 0f, seed);
                if (!Reaches(first.Points, rootAnchor)) continue;
                // Side lanes fan wider with each burst: for burst 1 on side 1, the end lies 3.61
                // right of and 6.62 beyond Aim before being pulled back within Range of the
                // caster.
                Vector3 end = Aim + right * (side * (3.45f + burst * 0.16f)) +
                              direction * (6.4f + (side == 0 ? 0f : side * 0.22f));
                Vector3 endReach = end - caster;
                endReach.y = 0f;
                if (endReach.magnitude > RuptureRules.Range) end = caster + endReach.normalized * RuptureRules.Range;
                // This trace may stop short of end and is kept anyway, so a lane can be shorter
                // than planned.
                Stroke second = Trace(first.Points[first.Points.Length - 1], end, right,
                    0.2f + burst * 0.035f, seed + side * 137);
                second.Connection = first.Points;
                Strokes.Add(second);
            }
            foreach (Stroke stroke in Strokes)
            {
                var samples = new List<int>();
                // Rocks sit at every fifth point, and the last point also gets one, replacing the
                // final sample when that sample is fewer than 4 points before it. With 23 points,
                // samples 5, 10, 15, 20 become 5, 10, 15, 22; with 25 points, 24 is added. Strokes
                // of five points or fewer get no rocks.
                for (int i = 5; i < stroke.Points.Length; i += 5) samples.Add(i);
                int last = stroke.Points.Length - 1;
                if (samples.Count > 0 && samples[samples.Count - 1] != last)
                {
                    if (last - samples[samples.Count - 1] < 4) samples[samples.Count - 1] = last;
                    else samples.Add(last);
                }
                foreach (int index in samples) LaneRocks.Add(stroke.Points[index]);
            }

            // Spikes draw from their own generator, so a given seed and terrain repeat the layout;
            // every candidate draws from it, so changing the draws shifts every later spike.
            var random = new System.Random(seed ^ 6567);
            // Below a horizontal speed of 0.2, the target is treated as moving along the lane at
            // 2.2.
            Vector3 travel = velocity.sqrMagnitude > 0.04f ? velocity : direction * 2.2f;
            for (int spikeIndex = 0; spikeIndex < RuptureRules.ScatterCount; spikeIndex++)
            {
                // Spike 0 fires with the eruption, spike 1 at 0.065 to 0.1, spike 2 at 0.13 to
                // 0.165, and the rest anywhere from 0.03 to 0.49.
                float delay = spikeIndex == 0 ? 0f
                    : spikeIndex < 3 ? spikeIndex * 0.065f + (float)random.NextDouble() * 0.035f
                    : 0.03f + (float)random.NextDouble() * 0.46f;
                // Time from the burst's mark to this spike firing, used to project the target
                // forward.
                float time = RuptureRules.Eruptions[burst] - RuptureRules.Marks[burst] + delay;
                // Only the first three spikes use aimPoint; spike 2 aims slightly short of the
                // prediction and 1.35 to the right on even bursts or to the left on odd ones.
                var aimPoint = spikeIndex == 0 ? target
                    : spikeIndex == 1 ? target + travel * time
                    : target + travel * (time * 0.95f) + right * (burst % 2 == 0 ? 1.35f : -1.35f);

                // Each spike gets up to 64 tries; if none passes, the spike is dropped, so
                // Scattered can hold fewer than ScatterCount entries and its indices need not
                // match spikeIndex.
                for (int candidate = 0; candidate < 64; candidate++)
                {
                    Vector3 position;
                    if (spikeIndex < 3)
                    {
                        float angle = (float)random.NextDouble() * Mathf.PI * 2f;
                        // The first try is the aim point itself; after that the ring widens from
                        // 0.35 to 1.6 at try 63.
                        float offset = candidate == 0 ? 0f : 0.35f + 1.25f * candidate / 63f;
                        position = aimPoint + (right * Mathf.Sin(angle) + direction * Mathf.Cos(angle)) * offset;
                    }
                    else if (spikeIndex < 9)
                    {
                        float reach = Mathf.Lerp(3f, baseReach + 3f, (float)random.NextDouble());
                        // Interpolates the lane half-width from 1.65 near the caster to the
                        // burst's outer offset further out. Flank spikes then sit 2.6 to 8.1
                        // beyond it, to the right for even indices and to the left for odd ones.
                        float width = 1.65f + (3.45f + burst * 0.16f - 1.65f) *
                            Mathf.Clamp01((reach - 0.9f) / (baseReach + 5.5f));
                        float side = (spikeIndex % 2 == 0 ? 1 : -1) * (width + 2.6f + (float)random.NextDouble() * 5.5f);
                        position = caster + direction * reach + right * side;
                    }
                    else if (spikeIndex % 3 == 0)
                    {
                        // Every third later spike lands inside the lane fan, near half its width,
                        // with up to 0.175 of jitter either way.
                        float reach = Mathf.Lerp(baseReach * 0.55f, baseReach + 4f, (float)random.NextDouble());
                        float width = 1.65f + (3.45f + burst * 0.16f - 1.65f) *
                            Mathf.Clamp01((reach - 0.9f) / (baseReach + 5.5f));
                        position = caster + direction * reach +
                                   right * ((spikeIndex % 2 == 0 ? 1 : -1) * width * 0.5f +
                                   ((float)random.NextDouble() - 0.5f) * 0.35f);
                    }
                    else
                    {
                        // The remaining spikes fall on a ring 4 to 11 from the target.
                        float angle = (float)random.NextDouble() * Mathf.PI * 2f;
                        float distance = 4f + (float)random.NextDouble() * 7f;
                        position = target + (right * Mathf.Sin(angle) + direction * Mathf.Cos(angle)) * distance;
                    }

                    Vector3 fromCaster = position - caster;
                    fromCaster.y = 0f;
                    // Candidates must lie between 3 and Range horizontally from the caster.
                    if (fromCaster.magnitude > RuptureRules.Range || fromCaster.magnitude < 3f) continue;
                    if (NearestRockDistance(position) < RuptureRules.LaneRockClearance) continue;
                    // Aimed spikes may sit on a lane, but the others must keep 1.05 from every
                    // lane segment.
                    if (spikeIndex >= 3 && LaneDistance(position) < 1.05f) continue;
                    bool crowded = false;
                    foreach (var existing in Scattered)
                    {
                        if (HorizontalDistance(existing.Position, position) < RuptureRules.ScatterSpacing) crowded = true;
                    }
                    // occupied holds the rocks and spikes of earlier bursts, keeping new spikes
                    // 1.25 away from them.
                    if (occupied != null)
                    {
                        foreach (var other in occupied)
                        {
                            if (HorizontalDistance(other, position) < 1.25f) crowded = true;
                        }
                    }
                    if (crowded) continue;
                    // Traced without meander from the caster's root; the spike takes the grounded
                    // end point.
                    Stroke channel = Trace(root, position, right, 0f, seed);
                    if (!Reaches(channel.Points, position)) continue;
                    Scattered.Add(new Spike
                    {
                        Position = channel.Points[channel.Points.Length - 1],
                        Connection = channel.Points,
                        Delay = delay,
                        Kind = spikeIndex == 0 ? 0 : spikeIndex < 3 ? 1 : 2
                    });
                    break;
                }
            }
        }

        private static float HorizontalDistance(Vector3 a, Vector3 b)
        {
            Vector3 difference = a - b;
            difference.y = 0f;
            return difference.magnitude;
        }

        internal float NearestRockDistance(Vector3 point)
        {
            float best = float.MaxValue;
            // With no rocks this returns float.MaxValue, so the clearance check passes.
            foreach (var rock in LaneRocks)
                best = Mathf.Min(best, HorizontalDistance(rock, point));
            return best;
        }

        internal float LaneDistance(Vector3 point)
        {
            float best = float.MaxValue;
            foreach (var stroke in Strokes)
            {
                for (int i = 1; i < stroke.Points.Length; i++)
                {
                    Vector3 start = stroke.Points[i - 1];
                    Vector3 segment = stroke.Points[i] - start;
                    Vector3 offset = point - start;
                    segment.y = 0f;
                    offset.y = 0f;
                    float length2 = segment.sqrMagnitude;
                    // Projects the point onto each segment in the horizontal plane, clamped to its
                    // ends; zero-length segments use their start.
                    float amount = length2 < 0.00001f ? 0f :
                        Mathf.Clamp01(Vector3.Dot(offset, segment) / length2);
                    best = Mathf.Min(best, (offset - segment * amount).magnitude);
                }
            }
            return best;
        }

        private static bool Reaches(Vector3[] points, Vector3 target)
        {
            // Checks the tip lies within about 0.03 of the target horizontally. Since Trace stops
            // at its first failed step, a cut-off trace ends short of the target, and a lone start
            // point never counts.
            if (points.Length < 2) return false;
            Vector3 tip = points[points.Length - 1] - target;
            tip.y = 0f;
            return tip.sqrMagnitude < 0.001f;
        }

        private Stroke Trace(Vector3 start, Vector3 end, Vector3 right, float width, int seed)
        {
            Vector3 planar = end - start;
            planar.y = 0f;
            // Steps are about 0.3 apart horizontally, so a 3-unit span gives 10 steps.
            int steps = Mathf.Max(1, Mathf.CeilToInt(planar.magnitude / 0.3f));
            var points = new List<Vector3> { start };
            Vector3 previous = start;
            for (int i = 1; i <= steps; i++)
            {
                float amount = i / (float)steps;
                // Two sine waves give the sideways wander; the sin(pi * amount) factor pins it to
                // zero at both ends, and width 0 gives a straight line.
                float meander = (Mathf.Sin(i * 0.42f + seed * 0.013f) * 0.82f +
                                 Mathf.Sin(i * 1.13f + seed * 0.071f) * 0.18f) *
                                Mathf.Sin(Mathf.PI * amount) * width;
                Vector3 candidate = Vector3.Lerp(start, end, amount) + right * meander;
                Vector3 surface;
                // Stops at the first step that is too steep, too high or without ground, keeping
                // the points found so far.
                if (!ground.Next(previous, candidate, out surface)) break;
                points.Add(surface);
                previous = surface;
            }
            return new Stroke { Points = points.ToArray() };
        }

        /// <summary>
        /// Re-grounds the root and the points up to segment + 1, failing if any current surface
        /// differs from the stored height by more than 0.16; for a segment index from Contact, both
        /// of that segment's ends are checked.
        /// </summary>
        private bool PrefixValid(Vector3[] points, int segment)
        {
            if (points == null || points.Length == 0) return false;
            Vector3 root = points[0];
            Vector3 surface;
            if (!ground.Start(root, out surface) || Mathf.Abs(surface.y - root.y) > 0.16f) return false;
            for (int i = 1; i <= Mathf.Min(segment + 1, points.Length - 1); i++)
            {
                if (!ground.Next(root, points[i], out surface) || Mathf.Abs(surface.y - points[i].y) > 0.16f)
                    return false;
                root = surface;
            }
            return true;
        }

        /// <summary>
        /// Returns the first lane segment, not the closest, that lies within Width plus bodyRadius
        /// horizontally with the feet between 0.6 below and 1.5 above it; contact is the nearest
        /// point on that segment.
        /// </summary>
        internal bool Contact(Vector3 feet, float bodyRadius, bool recheck, out Vector3 contact)
        {
            contact = feet;
            foreach (var stroke in Strokes)
            {
                for (int i = 0; i < stroke.Points.Length - 1; i++)
                {
                    Vector3 a = stroke.Points[i], b = stroke.Points[i + 1];
                    Vector3 segment = b - a;
                    segment.y = 0f;
                    Vector3 offset = feet - a;
                    offset.y = 0f;
                    float length2 = segment.sqrMagnitude;
                    float amount = length2 > 1e-6f
                        ? Mathf.Clamp01(Vector3.Dot(offset, segment) / length2)
                        : 0f;
                    Vector3 near = Vector3.Lerp(a, b, amount);
                    Vector3 planar = feet - near;
                    planar.y = 0f;
                    float vertical = feet.y - near.y;
                    if (planar.sqrMagnitude > Mathf.Pow(RuptureRules.Width + bodyRadius, 2f)) continue;
                    if (vertical < -0.6f || vertical > 1.5f) continue;
                    if (recheck && (!PrefixValid(stroke.Connection, stroke.Connection.Length - 1) ||
                        !PrefixValid(stroke.Points, i)))
                        continue;
                    contact = near;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Uses the same height band as Contact, and a recheck validates the spike's whole channel.
        /// </summary>
        internal bool ContactScatter(int index, Vector3 feet, float bodyRadius, bool recheck, out Vector3 contact)
        {
            var spike = Scattered[index];
            contact = spike.Position;
            Vector3 offset = feet - spike.Position;
            float vertical = offset.y;
            offset.y = 0f;
            return offset.sqrMagnitude <= Mathf.Pow(RuptureRules.ScatterRadius + bodyRadius, 2f) &&
                   vertical >= -0.6f && vertical <= 1.5f &&
                   (!recheck || PrefixValid(spike.Connection, spike.Connection.Length - 1));
        }

        internal bool ScatterActive(int index, int burst, float before, float now, Vector3 feet,
            float bodyRadius, bool recheck, out Vector3 contact)
        {
            // A spike is live from its eruption plus delay for ScatterDanger; when the window
            // misses, ContactScatter is skipped and contact stays at feet.
            float moment = RuptureRules.Eruptions[burst] + Scattered[index].Delay;
            contact = feet;
            return now >= moment && before <= moment + RuptureRules.ScatterDanger && ContactScatter(index, feet, bodyRadius, recheck, out contact);
        }

        internal bool ContactActive(int burst, Vector3 feet, float bodyRadius, bool recheck,
            out Vector3 contact, out float hitTime)
        {
            // Relies on ContactBefore and ContactNow set by RuptureAttack.Advance. hitTime is the
            // first moment in the frame the lane was live: with eruption 2.0, before 1.9 gives 2.0
            // and before 2.05 gives 2.05.
            float moment = RuptureRules.Eruptions[burst];
            hitTime = Mathf.Max(ContactBefore, moment);
            if (RuptureRules.Crosses(ContactBefore, ContactNow, burst) &&
                Contact(feet, bodyRadius, recheck, out contact)) return true;
            // Lanes take precedence; otherwise the first spike in range sets the hit time, with
            // its delay included.
            for (int i = 0; i < Scattered.Count; i++)
            {
                float time = moment + Scattered[i].Delay;
                if (ScatterActive(i, burst, ContactBefore, ContactNow, feet, bodyRadius, recheck, out contact))
                {
                    hitTime = Mathf.Max(ContactBefore, time);
                    return true;
                }
            }
            contact = feet;
            return false;
        }
    }
}
