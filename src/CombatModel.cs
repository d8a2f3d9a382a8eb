/*
 * Combat rules and effects for a guardian boss. Pure functions pick an attack from distance and
 * readiness flags and test targets against expanding slam waves and fans. A loader appends an
 * eighth beam clip to the asset. BeamAim steers the beam in small time steps and reports pulses,
 * BeamCollision traces the beam through the scene and intersects it with character capsules, and
 * BeamPulseLedger lets each target take each pulse once. On death, DeathCollapse.Begin must run
 * before Apply: Begin snapshots the pose and plans falling pieces, and each Apply restores that
 * pose and then places the pieces and their DeathDust puffs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using UnityEngine;

namespace LeylineGuardian
{
    /// <summary>
    /// Tuning constants and side-effect-free rules. The distance constants are compared against
    /// whatever distances callers pass in.
    /// </summary>
    public static class CombatRules
    {
        public const float GuardianProtection = 12f;
        public const float GuardianPhysicalResistance = 40f;
        public const float GuardianMagicResistance = 80f;
        public const float GuardianFireResistance = 95f;
        public const float GuardianBarrier = 8f;
        public const float SlamRange = 6.2f;
        public const float BarrageRange = 60f;
        public const float AwarenessRange = 120f;
        public const float HomeLeash = 200f;
        public const float RuptureRange = 26f;
        public const float RuptureCastRange = 18f;
        /// <summary>
        /// From SlamRange out to this distance, a ready rupture wins outright. If it is
        /// unreachable, nothing is chosen.
        /// </summary>
        public const float RupturePreferredRange = 12f;
        /// <summary>
        /// Inside slam range, rupture is still allowed, but only at this distance or farther.
        /// </summary>
        public const float RuptureMinimumRange = 4f;
        public const float CloseSlamRadius = 4.2f;
        /// <summary>
        /// Seconds the close slam wave takes to grow from its 2.8 starting radius to its full
        /// radius.
        /// </summary>
        public const float CloseSlamTravel = .24f;

        /// <summary>
        /// Movement is allowed only when no attack is running and the recovery time has passed
        /// (equal counts as passed). A hit flash of .06 or more also blocks it.
        /// </summary>
        public static bool CanAdvance(bool attacking, float clock, float recoveryUntil, float hitFlash)
        {
            return !attacking && clock >= recoveryUntil && hitFlash < .06f;
        }

        /// <summary>
        /// Both limits are inclusive. The target must be within awareness range of the guardian and
        /// within the leash of its home point.
        /// </summary>
        public static bool CanPursue(float targetDistance, float targetDistanceFromHome)
        {
            return targetDistance <= AwarenessRange && targetDistanceFromHome <= HomeLeash;
        }

        /// <summary>
        /// Returns an attack code, or -1 for none: 2 needs the slam flags, 4 the barrage flags, 5
        /// rupture, 6 charge and 7 beam. Example with distance 15, rupture and barrage ready and
        /// reachable, preferRupture false and charge not ready: rupture is preferred (15 &lt;= 18)
        /// but yields to barrage. The beam needs at least 18, so 4 is returned.
        /// </summary>
        public static int SelectAttack(float distance,
            bool slamReady,
            bool barrageReady,
            bool ruptureReady = false,
            bool preferRupture = true,
            bool slamReachable = true,
            bool barrageReachable = true,
            bool ruptureReachable = true,
            bool chargeReady = false,
            bool chargeReachable = false,
            bool beamReady = false,
            bool beamReachable = false,
            bool preferBeam = true)
        {
            // Inside slam range, rupture counts only from RuptureMinimumRange outward. At distance
            // 3 the result is 2 if the slam is usable and -1 otherwise.
            if (distance <= SlamRange)
            {
                bool close = distance >= RuptureMinimumRange && ruptureReady && ruptureReachable;
                if (close && (preferRupture || !slamReady || !slamReachable))
                    return 5;
                if (!slamReady || !slamReachable)
                    return close ? 5 : -1;
                return 2;
            }
            // Returning here keeps an unreachable rupture from falling through to charge or
            // barrage.
            if (distance <= RupturePreferredRange && ruptureReady)
                return ruptureReachable ? 5 : -1;
            if (distance <= ChargeRules.Range && chargeReady && chargeReachable)
                return 6;
            // A rupture inside cast range is remembered so it can serve as a fallback when barrage
            // is unavailable.
            bool preferred = ruptureReady && ruptureReachable
                && distance <= RuptureCastRange;
            if (preferred && (preferRupture || !barrageReady)) return 5;
            // The beam band starts where the rupture cast range ends, so the two overlap only at
            // exactly 18.
            bool beam = beamReady && beamReachable
                && distance >= RuptureCastRange
                && distance <= BeamRules.Range;
            if (beam && (preferBeam || !barrageReady || !barrageReachable)) return 7;
            if (distance <= BarrageRange && barrageReady && barrageReachable)
                return 4;
            // Reached only when barrage is not usable. The remembered rupture comes first, then
            // the beam.
            return preferred ? 5 : (beam ? 7 : -1);
        }

        /// <summary>
        /// Gives an ease-out quadratic growth from 2.8 to maximumRadius over CloseSlamTravel
        /// seconds after impact. Before impact the radius is 2.8. Example: .12 s after impact,
        /// amount is .5, so 2.8 + 1.4 * .75 = 3.85.
        /// </summary>
        public static float CloseRadiusAt(float time, float impact,
            float maximumRadius = CloseSlamRadius)
        {
            float amount = Math.Max(0f, Math.Min(1f,
                (time - impact) / CloseSlamTravel));
            return 2.8f + (maximumRadius - 2.8f) *
                (1f - (1f - amount) * (1f - amount));
        }

        /// <summary>
        /// (x, z) is relative to the wave center. A hit needs the height to lie in -.6..1.25 and
        /// the body's radial span to overlap the ring swept between before and after. Example:
        /// radius 3 and body .5 span 2.5..3.5, which overlaps a 3.2..3.6 ring.
        /// </summary>
        public static bool InSweptDisk(float x, float z, float height,
            float before, float after, float bodyRadius)
        {
            if (height < -.6f || height > 1.25f)
                return false;
            float radius = (float)Math.Sqrt(x * x + z * z);
            return radius - bodyRadius <= after && radius + bodyRadius >= before;
        }

        /// <summary>
        /// Eases from 2.2 to radius between start and end, decelerating with exponent 1.35. Times
        /// outside that window are clamped to the end values.
        /// </summary>
        public static float RadiusAt(float time, float start, float end,
            float radius)
        {
            if (end <= start) throw new ArgumentException("Wave end must follow impact.");
            float amount = Math.Max(0f, Math.Min(
                1f, (time - start) / (end - start)));
            return 2.2f + (radius - 2.2f) *
                (1f - (float)Math.Pow(1f - amount, 1.35));
        }

        /// <summary>
        /// Combines a height band, an annulus overlap between previousRadius and radius, and an
        /// angle test. Atan2(x, z) measures the angle from +z. The body widens the allowed angle by
        /// asin(targetRadius / distance). Example: x = z = 1 with a .5 body gives 45 degrees and a
        /// 20.7 degree margin, so any halfAngle of 24.3 or more hits.
        /// </summary>
        public static bool InSweptFan(float x, float z,
            float heightAboveSurface, float previousRadius, float radius,
            float halfAngle, float targetRadius, float minY, float maxY)
        {
            if (heightAboveSurface < minY || heightAboveSurface > maxY)
                return false;
            float distance = (float)Math.Sqrt(x * x + z * z);
            if (distance - targetRadius > radius ||
                distance + targetRadius < previousRadius)
                return false;
            float degrees = (float)(Math.Atan2(x,
                z) * 180d / Math.PI);
            // When the point lies inside the body radius, the margin becomes 180, so the angle
            // test always passes.
            float angular = distance > targetRadius
                ? (float)(Math.Asin(Math.Min(1f, targetRadius / distance)) *
                    180d / Math.PI) : 180f;
            return Math.Abs(degrees) <= halfAngle + angular;
        }
    }

    internal static class BeamMotion
    {
        /// <summary>
        /// Reads the binary beam clip from the given directory and fails on any malformed or
        /// out-of-range field. It must run when the asset holds exactly seven clips. Afterwards the
        /// asset holds eight, so a second call throws.
        /// </summary>
        internal static void Load(GuardianAsset asset, string directory)
        {
            using (var file = new BinaryReader(File.OpenRead(Path.Combine(
                directory, "core-beam-motion.bin"))))
            {
                if (new string(file.ReadChars(4)) != "GBM1")
                    throw new InvalidDataException("Invalid Core Beam header");
                var clip = new GuardianAsset.Clip();
                clip.Name = file.ReadString();
                int times = file.ReadInt32();
                // A clip needs at least two strictly increasing finite times. The cap bounds the
                // allocation driven by the file.
                if (times < 2 || times > 2000) throw new InvalidDataException(
                    "Invalid Core Beam timeline");
                clip.Times = new float[times];
                for (int i = 0; i < times; i++)
                {
                    clip.Times[i] = file.ReadSingle();
                    if (Single.IsNaN(clip.Times[i]) ||
                        Single.IsInfinity(clip.Times[i]) ||
                        i > 0 && clip.Times[i] <= clip.Times[i - 1])
                        throw new InvalidDataException("Invalid Core Beam time");
                }
                int channels = file.ReadInt32();
                // The channel count is bounded by four times the node count.
                if (channels < 1 || channels > asset.Nodes.Length * 4)
                    throw new InvalidDataException("Invalid Core Beam channels");
                clip.Channels = new GuardianAsset.Channel[channels];
                for (int c = 0; c < channels; ++c)
                {
                    string name = file.ReadString();
                    int node = Array.FindIndex(asset.Nodes,
                        n => n.Name == name);
                    int path = file.ReadInt32(), width = file.ReadInt32();
                    // Each channel's node name must match an asset node. Paths 0 and 2 need width
                    // 3 and path 1 needs width 4; path 3 accepts any width from 1 to 32.
                    if (node < 0 || path < 0 || path > 3 || width < 1 ||
                        width > 32 || path < 3 && width != (path == 1 ? 4 : 3))
                        throw new InvalidDataException("Invalid Core Beam channel " + name);
                    var row = new GuardianAsset.Channel { Node = node, Path = path, Width = width, Values = new float[times * width] };
                    for (int sample = 0; sample < row.Values.Length; ++sample)
                    {
                        float value = file.ReadSingle();
                        if (Single.IsNaN(value) || Single.IsInfinity(value))
                            throw new InvalidDataException("Invalid Core Beam pose");
                        // Negates the first component of each path 0 sample and components 1 and 2
                        // of each path 1 sample. For a three-wide vector and a four-wide
                        // quaternion, this mirrors across the x axis.
                        if (path == 0 && sample % width == 0 ||
                            path == 1 && sample % 4 == 1 || path == 1 && sample % 4 == 2)
                            value = -value;
                        row.Values[sample] = value;
                    }
                    clip.Channels[c] = row;
                }
                // Trailing bytes, an unexpected clip count, or a duration that differs from
                // BeamRules.Duration by more than .001 all reject the whole clip.
                if (file.BaseStream.Position != file.BaseStream.Length ||
                    asset.Clips.Length != 7 || Math.Abs(clip.Duration - BeamRules.Duration) > .001f)
                    throw new InvalidDataException("Invalid Core Beam layout");
                Array.Resize(ref asset.Clips, 8);
                asset.Clips[7] = clip;
            }
        }
    }

    /// <summary>
    /// Turns the beam direction over time. Before BeamRules.Fire it turns freely toward the wanted
    /// direction at 65 degrees per second. From Fire on, the direction held at that moment is
    /// frozen as the release direction. The goal is then clamped to BeamRules.MaximumTurn from it
    /// and turned at BeamRules.TurnRate.
    /// </summary>
    internal sealed class BeamAim
    {
        private Vector3 release;
        private bool committed;
        internal Vector3 Direction { get; private set; }

        /// <summary>
        /// Call this before each cast. Clearing committed makes the next Fire crossing capture a
        /// new release direction.
        /// </summary>
        internal void Begin(Vector3 direction)
        {
            Direction = direction.normalized;
            release = Direction;
            committed = false;
        }

        /// <summary>
        /// Advances from before to now in steps of at most 1/120 s. A zero wanted vector or a
        /// non-positive interval leaves the state unchanged. Time past BeamRules.End is ignored.
        /// </summary>
        internal void Advance(Vector3 wanted, float before, float now,
            Action<int, Vector3> pulse = null)
        {
            if (wanted.sqrMagnitude < .001f || now <= before) return;
            float cursor = before;
            while (cursor < now - 1e-6f)
            {
                // Steps are split at Fire, End and each pulse time, so the rate switch and the
                // pulse reports happen at exact boundaries. Example: advancing 0 to .02 takes
                // steps ending at .00833, .01667 and .02.
                float start = cursor, next = Mathf.Min(now, cursor + 1f / 120f);
                if (cursor < BeamRules.Fire)
                    next = Mathf.Min(next, BeamRules.Fire);
                if (cursor < BeamRules.End && next > BeamRules.End)
                    next = BeamRules.End;
                foreach (float boundary in BeamRules.Pulses)
                    if (cursor < boundary && next > boundary)
                        next = boundary;
                if (cursor >= BeamRules.End) break;
                Vector3 goal = wanted.normalized;
                float rate = 65f;
                if (cursor >= BeamRules.Fire)
                {
                    if (!committed)
                    {
                        release = Direction;
                        committed = true;
                    }
                    goal = Vector3.RotateTowards(release, goal,
                        BeamRules.MaximumTurn * Mathf.Deg2Rad, 0f);
                    rate = BeamRules.TurnRate;
                }
                Direction = Vector3.RotateTowards(Direction, goal,
                    rate * Mathf.Deg2Rad * (next - cursor), 0f).normalized;
                cursor = next;
                // A pulse is reported when a step's start lies before its time and its end reaches
                // it. A later call beginning exactly on that time does not report it again.
                if (pulse != null)
                    for (int i = 0; i < BeamRules.Pulses.Length; i++)
                        if (start < BeamRules.Pulses[i] &&
                            next >= BeamRules.Pulses[i])
                            pulse(i, Direction);
            }
        }
    }

    /// <summary>
    /// Start to End is the drawn beam segment. Normal is the surface normal at a hit, or the
    /// reversed direction when nothing is hit. Unbounded marks an infinite range with no hit, where
    /// End sits at BeamRules.VisualReach.
    /// </summary>
    internal struct BeamTrace
    {
        internal Vector3 Start, End, Normal;
        internal bool Blocked, Unbounded;
        internal float Length { get { return Vector3.Distance(Start, End); } }
    }

    internal static class BeamCollision
    {
        /// <summary>
        /// A negative maximum is treated as zero. With an empty mask or a near-zero limit, the
        /// unblocked trace is returned without any physics query.
        /// </summary>
        internal static BeamTrace Trace(Vector3 origin,
            Vector3 direction, float maximum, int mask, Transform owner)
        {
            direction = direction.normalized;
            float limit = Mathf.Max(0f, maximum);
            bool unbounded = Single.IsPositiveInfinity(limit);
            var trace = new BeamTrace { Start = origin,
                End = origin + direction * (unbounded ? BeamRules.VisualReach : limit),
                Normal = -direction, Unbounded = unbounded };
            if (mask == 0 || limit < .0001f) return trace;
            // If the .32 radius sphere already overlaps an obstacle at the origin, the beam is
            // blocked at zero length.
            foreach (Collider c in Physics.OverlapSphere(origin, .32f, mask,
                QueryTriggerInteraction.Ignore))
                if (Obstacle(c, owner)) { trace.End = origin; trace.Blocked = true; trace.Unbounded = false; return trace; }
            float nearest = limit;
            // SphereCastAll results are unordered, so the nearest qualifying hit is tracked. End
            // is pulled back .025 from it.
            foreach (RaycastHit h in Physics.SphereCastAll(origin,
                .32f, direction, limit, mask, QueryTriggerInteraction.Ignore))
                if (Obstacle(h.collider, owner) && h.distance <= nearest) {
                    nearest = h.distance;
                    trace.End = origin + direction * Mathf.Max(0f, nearest - .025f);
                    trace.Normal = h.normal;
                    trace.Blocked = true;
                    trace.Unbounded = false;
                }
            return trace;
        }

        /// <summary>
        /// Nothing counts as an obstacle if it is a missing collider, the owner's own collider, or
        /// any collider under a Character. A Hitbox with an owning character is also excluded.
        /// </summary>
        private static bool Obstacle(Collider c, Transform owner)
        {
            if (!c || owner && c.transform.IsChildOf(owner) ||
                c.GetComponentInParent<Character>()) return false;
            Hitbox h = c.GetComponent<Hitbox>();
            return !h || !h.OwnerChar;
        }

        /// <summary>
        /// Tests line of fire from the muzzle. Targets under 1 unit away, or more than 50 degrees
        /// above or below the muzzle, fail. Otherwise the trace must reach within .1 of the target,
        /// so stopping at 19.95 of 20 still passes.
        /// </summary>
        internal static bool Clear(GuardianModel model,
            Vector3 target, int mask, Transform owner)
        {
            Vector3 origin = BeamRules.Muzzle(model);
            Vector3 direction = target - origin;
            float distance = direction.magnitude;
            if (distance < 1f) return false;
            if (Mathf.Abs(Mathf.Asin(direction.y / distance) *
                Mathf.Rad2Deg) > 50f) return false;
            return Trace(origin, direction,
                distance, mask, owner).Length >= distance - .1f;
        }

        /// <summary>
        /// Models the target as a vertical capsule around its mid-height, inflated by the beam
        /// radius. Example: height 1.8 and radius .4 give a core segment .5 above and below the
        /// center.
        /// </summary>
        internal static bool Contact(BeamTrace ray, Vector3 feet,
            float height, float bodyRadius, out Vector3 contact)
        {
            float half = Mathf.Max(0f, height * .5f - bodyRadius);
            Vector3 center = feet + Vector3.up * height * .5f;
            Vector3 direction = (ray.End - ray.Start).normalized;
            // If the beam is blocked and the capsule lies beyond the wall by more than its
            // projected reach plus .015, the wall shields it. Contact is then reported at the wall
            // point.
            if (ray.Blocked && Vector3.Dot(center - ray.End, direction) >
                bodyRadius + Mathf.Abs(direction.y) * half + .015f)
            {
                contact = ray.End;
                return false;
            }
            // An unbounded beam is extended past the capsule so the segment test can reach a
            // target beyond VisualReach.
            Vector3 end = ray.Unbounded
                ? ray.Start + direction * Mathf.Max(ray.Length, Vector3.Dot(center - ray.Start, direction) + height + bodyRadius + 1f)
                : ray.End;
            float time;
            bool hit = ray.Length > .01f && BarrageRules.SegmentCapsule(
                ray.Start, end, center - Vector3.up * half,
                center + Vector3.up * half,
                bodyRadius + BeamRules.Radius, out time);
            contact = ray.Start;
            if (hit)
            {
                BarrageRules.SegmentCapsule(ray.Start, end,
                    center - Vector3.up * half,
                    center + Vector3.up * half,
                    bodyRadius + BeamRules.Radius, out time);
                // Uses the fraction along the segment returned by the capsule test. On a miss,
                // contact stays at the beam start.
                contact = Vector3.Lerp(ray.Start, end, time);
            }
            return hit;
        }
    }

    /// <summary>
    /// Records which target and pulse pairs have already been processed during a cast.
    /// </summary>
    internal sealed class BeamPulseLedger
    {
        private readonly HashSet<long> consumed = new HashSet<long>();

        internal bool Cross(int target, int pulse, bool vulnerable)
        {
            // The uint cast keeps a negative pulse's sign bits from overwriting the target in the
            // high 32 bits.
            long key = ((long)target << 32) | (uint)pulse;
            // A pair is consumed even when the target is not vulnerable. A later crossing of the
            // same pulse therefore never hits, until Clear runs.
            return consumed.Add(key) && vulnerable;
        }

        internal void Clear() { consumed.Clear(); }
    }

    internal sealed class DeathCollapse
    {
        /// <summary>
        /// One falling fragment. Feet keep their start rotation and never move. Release is the
        /// delay before falling, Flight the fall time, and Ground and Normal describe the probed
        /// landing surface.
        /// </summary>
        internal sealed class Piece
        {
            internal int Node;
            internal bool Foot;
            internal Vector3 Start, Velocity, Axis, Scale, Ground, Normal;
            internal Quaternion Rotation, Finish;
            internal float Release, Flight;
            internal Vector3[] Vertices;
        }

        private readonly GuardianModel model;
        private readonly Transform owner;
        private readonly int mask;
        private Vector3[] positions;
        private Vector3[] scales;
        private Quaternion[] rotations;
        private Renderer[] renderers;
        private bool[] visible;
        private float[][] weights;
        private DeathDust dust;
        internal readonly List<Piece> Pieces = new List<Piece>();
        private readonly RaycastHit[] hits = new RaycastHit[64];

        internal DeathCollapse(GuardianModel source, Transform root,
            int environmentMask)
        {
            model = source; owner = root; mask = environmentMask;
        }

        /// <summary>
        /// Deterministic value in [0, 1) from a sine hash of node and salt. The same node always
        /// gets the same scatter, so the collapse plays identically each time.
        /// </summary>
        internal static float Random(int node, int salt)
        {
            return Mathf.Repeat(Mathf.Sin(node * 12.9898f + salt * 78.233f)
                * 43758.5453f, 1f);
        }

        /// <summary>
        /// Smoothstep. Example: .25 becomes .15625, and .5 stays .5.
        /// </summary>
        internal static float Ease(float value)
        {
            value = Mathf.Clamp01(value);
            return value * value * (3f - 2f * value);
        }

        /// <summary>
        /// A node counts as a physical piece only if it has a mesh with material 0 or 2, the same
        /// set that Apply keeps visible.
        /// </summary>
        private bool Physical(int node)
        {
            int g = model.Asset.Nodes[node].Mesh;
            return g >= 0 && (model.Asset.GeometryData[g].Material == 0 ||
                model.Asset.GeometryData[g].Material == 2);
        }

        /// <summary>
        /// Walks up the parent chain until the parent index goes negative. Any ancestor named Foot.
        /// or Toe. makes the node a foot.
        /// </summary>
        private bool Foot(int node)
        {
            for (int cursor = node; cursor >= 0;
                cursor = model.Asset.Nodes[cursor].Parent)
                if (model.Asset.Nodes[cursor].Name.StartsWith("Foot.") ||
                    model.Asset.Nodes[cursor].Name.StartsWith("Toe."))
                    return true;
            return false;
        }

        /// <summary>
        /// Casts a ray from 2 units above the point down 40 units and keeps the nearest hit that is
        /// not the owner or a character and has normal.y above .35. With no such hit, the ground
        /// falls back to the owner's height with an up normal. Hits beyond the 64 buffer slots are
        /// dropped.
        /// </summary>
        private void Probe(Vector3 point, out Vector3 ground,
            out Vector3 normal)
        {
            ground = new Vector3(point.x, owner.position.y, point.z);
            normal = Vector3.up;
            int count = Physics.RaycastNonAlloc(point + Vector3.up * 2f,
                Vector3.down, hits, 40f, mask, QueryTriggerInteraction.Ignore);
            float best = Single.MaxValue;
            for (int i = 0; i < count; ++i)
            {
                RaycastHit h = hits[i];
                if (h.collider && !h.collider.transform.IsChildOf(owner) &&
                    !h.collider.GetComponentInParent<Character>() &&
                    h.normal.y > .35f && h.distance < best)
                {
                    best = h.distance;
                    ground = h.point;
                    normal = h.normal;
                }
            }
        }

        /// <summary>
        /// Snapshots every node's local transform, renderer state and blend shape weights so Apply
        /// can restore them. Only the topmost physical nodes become pieces. Physical descendants
        /// move with their parent piece through the transform hierarchy.
        /// </summary>
        internal void Begin()
        {
            int n = model.Nodes.Length;
            positions = new Vector3[n]; rotations = new Quaternion[n];
            scales = new Vector3[n]; renderers = new Renderer[n];
            visible = new bool[n]; weights = new float[n][];
            for (int i = 0; i < n; ++i)
            {
                Transform t = model.Nodes[i];
                positions[i] = t.localPosition; rotations[i] = t.localRotation;
                scales[i] = t.localScale;
                renderers[i] = t.GetComponent<Renderer>();
                visible[i] = renderers[i] && renderers[i].enabled;
                var skinned = renderers[i] as SkinnedMeshRenderer;
                if (skinned)
                {
                    weights[i] = new float[skinned.sharedMesh.blendShapeCount];
                    for (int s = 0; s < weights[i].Length; ++s)
                        weights[i][s] = skinned.GetBlendShapeWeight(s);
                }
                if (!Physical(i)) continue;
                bool child = false;
                for (int p = model.Asset.Nodes[i].Parent; p >= 0; p = model.Asset.Nodes[p].Parent)
                    if (Physical(p)) { child = true; break; }
                if (child) continue;
                var piece = new Piece { Node = i, Foot = Foot(i),
                    Start = t.position, Rotation = t.rotation,
                    Scale = t.lossyScale, Vertices = model.Asset.GeometryData[
                        model.Asset.Nodes[i].Mesh].Mesh.vertices };
                var away = Vector3.ProjectOnPlane(piece.Start - owner.position, Vector3.up);
                Vector3 outward = away.normalized;
                // A piece almost directly above the owner gets the owner's forward direction
                // instead of an unstable horizontal direction.
                if (outward.sqrMagnitude < .01f) outward = owner.forward;
                piece.Axis = new Vector3(Random(i, 1) - .5f,
                    Random(i, 2) - .5f, Random(i, 3) - .5f).normalized;
                piece.Finish = piece.Foot ? piece.Rotation :
                    Quaternion.AngleAxis(35f + Random(i, 4) * 95f, piece.Axis) *
                    piece.Rotation;
                piece.Velocity = piece.Foot ? Vector3.zero :
                    outward * (.35f + Random(i, 5) * .65f) + owner.forward *
                    ((Random(i, 6) - .5f) * .6f);
                // Non-foot pieces are released after .18 to .43 s. Pieces starting less than 3
                // units above the owner wait a further .22 s.
                piece.Release = piece.Foot ? 0f : .18f + Random(i, 7) * .25f +
                    (piece.Start.y - owner.position.y < 3f ? .22f : 0f);
                piece.Flight = .8f;
                const float g = 18f;
                // Three refinement passes: probe the ground where the current flight time lands,
                // find the resting height there, and solve t = sqrt(2h / 18). Example: a 4.5 unit
                // drop gives .707 s. A piece already below the floor gets a flight of 0.
                for (int k = 0; k < 3; ++k)
                {
                    Probe(piece.Start + piece.Velocity * piece.Flight,
                        out piece.Ground, out piece.Normal);
                    Vector3 point = piece.Start + piece.Velocity * piece.Flight;
                    float floor = Support(piece, piece.Finish, point);
                    piece.Flight = Mathf.Sqrt(Mathf.Max(0f,
                        2f * (piece.Start.y - floor) / g));
                }
                Pieces.Add(piece);
            }
            dust = new DeathDust(model.transform);
        }

        /// <summary>
        /// Finds the lowest vertex along the ground normal for the given rotation and scale. It
        /// then returns the pivot height that puts that vertex on the ground plane at this
        /// horizontal position, plus .008. Example: on flat ground with the lowest vertex .5 below
        /// the pivot, the result is ground + .508.
        /// </summary>
        internal static float Support(Piece p, Quaternion rotation,
            Vector3 position)
        {
            float low = Single.MaxValue;
            foreach (Vector3 v in p.Vertices)
                low = Mathf.Min(low, Vector3.Dot(p.Normal,
                    rotation * Vector3.Scale(v, p.Scale)));
            // normal.y is floored at .35 so steep ground cannot blow up the division.
            return p.Ground.y - (p.Normal.x * (position.x - p.Ground.x) +
                p.Normal.z * (position.z - p.Ground.z) + low) /
                Mathf.Max(.35f, p.Normal.y) + .008f;
        }

        /// <summary>
        /// The fall uses y = start - 9t², which matches the gravity of 18 used in Begin. While
        /// falling, the piece is kept from sinking below its support.
        /// </summary>
        internal static void Pose(Piece p, float time, out Vector3 position,
            out Quaternion rotation)
        {
            float since = Mathf.Max(0f, time - p.Release);
            float flight = Mathf.Max(.001f, p.Flight);
            float unit = Mathf.Clamp01(since / flight);
            rotation = Quaternion.Slerp(p.Rotation, p.Finish, Ease(unit));
            position = p.Start + p.Velocity * Mathf.Min(since, p.Flight);
            // Returns the start pose before release. This overrides the values computed just
            // above.
            if (time <= p.Release) { position = p.Start; rotation = p.Rotation; return; }
            position.y = p.Start.y - 9f * Mathf.Min(since, p.Flight) *
                Mathf.Min(since, p.Flight);
            if (since >= p.Flight)
            {
                // After landing, non-foot pieces slide up to .12 of their velocity, wobble, and
                // hop by up to .055. These motions decay exponentially.
                float settle = since - p.Flight;
                if (!p.Foot)
                {
                    position += p.Velocity * (.12f * (1f - Mathf.Exp(-settle * 7f)));
                    rotation = Quaternion.AngleAxis(Mathf.Sin(settle * 14f) *
                        Mathf.Exp(-settle * 8f) * 3f, p.Axis) * p.Finish;
                }
                position.y = Support(p, rotation, position) +
                    (p.Foot ? 0f : .055f * Mathf.Abs(Mathf.Sin(settle * 12f)) *
                        Mathf.Exp(-settle * 8f));
            }
            else position.y = Mathf.Max(position.y, Support(p, rotation, position));
        }

        /// <summary>
        /// Restores the snapshot first so untouched nodes do not keep changes from earlier frames.
        /// It then places the pieces in world space and updates visibility and scale.
        /// </summary>
        internal void Apply(float time)
        {
            for (int i = 0; i < model.Nodes.Length; ++i)
            {
                Transform t = model.Nodes[i];
                t.localPosition = positions[i];
                t.localRotation = rotations[i];
                t.localScale = scales[i];
                if (weights[i] == null) continue;
                var skinned = (SkinnedMeshRenderer)renderers[i];
                for (int s = 0; s < weights[i].Length; ++s)
                    skinned.SetBlendShapeWeight(s, weights[i][s]);
            }
            foreach (Piece piece in Pieces)
            {
                Vector3 p; Quaternion r;
                Pose(piece, time, out p, out r);
                model.Nodes[piece.Node].SetPositionAndRotation(p, r);
            }
            for (int i = 0; i < model.Nodes.Length; ++i)
            {
                if (!renderers[i]) continue;
                int material = model.Asset.GeometryData[
                    model.Asset.Nodes[i].Mesh].Material;
                bool solid = material == 0 || material == 2;
                // Renderers hidden at Begin stay hidden. Material 0 and 2 stay visible. Other
                // materials below 10 show until .55 s, and the rest hide at once.
                renderers[i].enabled = visible[i] &&
                    (solid || material < 10 && time < .55f);
                // Non-solid parts shrink between .04 and .55 s. Example: at .295 s the eased
                // amount is .5, so the scale halves.
                if (!solid) model.Nodes[i].localScale = scales[i] *
                    (1f - Ease((time - .04f) / .51f));
            }
            dust.Apply(time, Pieces);
        }

        internal void Dispose()
        {
            if (dust != null) dust.Dispose();
        }
    }

    /// <summary>
    /// Draws dust as camera-facing quads in one dynamic mesh parented to the model. The mesh is
    /// rebuilt on every Apply call.
    /// </summary>
    internal sealed class DeathDust
    {
        private readonly GameObject root;
        private readonly Mesh mesh;
        private readonly Material material;
        private readonly Texture2D texture;
        private readonly List<Vector3> vertices = new List<Vector3>();
        private readonly List<Vector2> uv = new List<Vector2>();
        private readonly List<Color> colors = new List<Color>();
        private readonly List<int> indices = new List<int>();

        internal DeathDust(Transform parent)
        {
            root = new GameObject("Guardian crumbling dust");
            root.transform.SetParent(parent, false);
            mesh = new Mesh();
            mesh.MarkDynamic();
            texture = new Texture2D(32, 32, TextureFormat.RGBA32, false);
            var pixels = new Color[1024];
            for (int y = 0; y < 32; ++y)
                for (int x = 0; x < 32; ++x)
                {
                    // Normalized so 16 pixels from the center equals 1. Alpha follows (1 - r²)³,
                    // so texels beyond that radius are fully transparent.
                    float radius = Vector2.Distance(new Vector2(x, y),
                        new Vector2(15.5f, 15.5f)) / 16f;
                    pixels[y * 32 + x] = new Color(1f, 1f, 1f,
                        Mathf.Pow(Mathf.Clamp01(1f - radius * radius), 3f));
                }
            texture.SetPixels(pixels);
            texture.Apply();
            material = new Material(Shader.Find("Legacy Shaders/Particles/Alpha Blended"));
            material.mainTexture = texture;
            root.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer r = root.AddComponent<MeshRenderer>();
            r.sharedMaterial = material;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
        }

        /// <summary>
        /// Each non-foot piece emits three puffs during its first .9 s after landing. They are
        /// placed around its landing pose, at a fixed angle per puff.
        /// </summary>
        internal void Apply(float time, List<DeathCollapse.Piece> pieces)
        {
            vertices.Clear(); uv.Clear(); colors.Clear(); indices.Clear();
            Camera camera = Camera.main;
            // Without a main camera, the quads face along the world axes.
            Vector3 right = camera ? camera.transform.right : Vector3.right;
            Vector3 up = camera ? camera.transform.up : Vector3.up;
            foreach (DeathCollapse.Piece piece in pieces)
            {
                if (piece.Foot) continue;
                float age = time - piece.Release - piece.Flight;
                if (age < 0f || age > .9f) continue;
                Vector3 position; Quaternion rotation;
                DeathCollapse.Pose(piece, piece.Release + piece.Flight, out position, out rotation);
                for (int j = 0; j < 3; ++j)
                {
                    float angle = DeathCollapse.Random(piece.Node, j + 20) * Mathf.PI * 2f;
                    Vector3 center = position + new Vector3(Mathf.Cos(angle), 0f,
                        Mathf.Sin(angle)) * (.12f + age * .65f) +
                        Vector3.up * (age * .5f + .08f);
                    float size = .14f + age * .6f;
                    float alpha = Mathf.Sin(Mathf.Clamp01(age / .9f) * Mathf.PI) * .14f;
                    int start = vertices.Count;
                    Vector2[] corners = { new Vector2(-1,-1), new Vector2(1,-1),
                        new Vector2(1,1), new Vector2(-1,1) };
                    for (int c = 0; c < corners.Length; ++c)
                    {
                        Vector2 corner = corners[c];
                        // Corners are converted into the root's local space because the mesh is
                        // drawn relative to the root.
                        vertices.Add(root.transform.InverseTransformPoint(center +
                            right * (corner.x * size) + up * (corner.y * size)));
                        uv.Add((corner + Vector2.one) * .5f);
                        colors.Add(new Color(.38f, .34f, .29f, alpha));
                    }
                    indices.Add(start); indices.Add(start + 1); indices.Add(start + 2);
                    indices.Add(start); indices.Add(start + 2); indices.Add(start + 3);
                }
            }
            mesh.Clear();
            mesh.SetVertices(vertices);
            mesh.SetUVs(0, uv);
            mesh.SetColors(colors);
            mesh.SetTriangles(indices, 0);
            // Bounds are recomputed so culling follows the moving puffs.
            mesh.RecalculateBounds();
        }

        internal void Dispose()
        {
            // Destroying the GameObject does not free the mesh, material and texture created at
            // runtime, so each is destroyed separately.
            UnityEngine.Object.Destroy(root);
            UnityEngine.Object.Destroy(mesh);
            UnityEngine.Object.Destroy(material);
            UnityEngine.Object.Destroy(texture);
        }
    }
}
