/*
 * Drives a twelve-rock barrage for a guardian model. Rocks follow recorded gather paths relative
 * to the right upper arm, fly out along a randomized curve toward a predicted target point, then
 * follow recorded return paths back. Begin, or CanFireAt which calls it, must run first because it
 * creates the per-rock state and jittered timing that every other method reads. Each rock's flight
 * is recomputed from the latest UpdateAim samples until Advance reaches its fire time and freezes
 * it. Advance sweeps rocks in 1/120 s substeps against environment colliders, reports each swept
 * segment to a callback and records wall stops that WorldPosition honors; Apply then writes the
 * poses to the model.
 */
using System;
using System.IO;
using UnityEngine;

namespace LeylineGuardian
{
    public static class BarrageRules
    {
        /// <summary>
        /// Smoothstep on the clamped input: 0 at or below 0, 1 at or above 1, with zero slope at
        /// both ends. For example, u = .5 gives .25 * 2 = .5, and u = .25 gives .0625 * 2.5 =
        /// .15625.
        /// </summary>
        public static float Smooth(float u) { u = Mathf.Clamp01(u); return u * u * (3f - 2f * u); }

        /// <summary>
        /// Finds the closest points between segment p–q and segment a–b and reports whether they
        /// lie within radius, so it tests a moving segment against a capsule around a–b. fraction
        /// is the closest point's parameter along p–q (0 at p, 1 at q). Segments shorter than 1e-4
        /// are treated as points.
        /// </summary>
        public static bool SegmentCapsule(Vector3 p, Vector3 q, Vector3 a, Vector3 b, float radius, out float fraction)
        {
            Vector3 d1 = q - p, d2 = b - a, r = p - a;
            float d1d1 = Vector3.Dot(d1, d1), d2d2 = Vector3.Dot(d2, d2), d1d2 = Vector3.Dot(d1, d2), d1r = Vector3.Dot(d1, r), d2r = Vector3.Dot(d2, r), t;
            if (d1d1 < 1e-8f) { fraction = 0f; t = d2d2 < 1e-8f ? 0f : Mathf.Clamp01(d2r / d2d2); }
            else if (d2d2 < 1e-8f) { t = 0f; fraction = Mathf.Clamp01(-d1r / d1d1); }
            else
            {
                // A denominator near zero means the segments are parallel and any point is equally
                // close, so fraction falls back to 0 and t is solved from it.
                float denom = d1d1 * d2d2 - d1d2 * d1d2;
                fraction = denom > 1e-8f ? Mathf.Clamp01((d1d2 * d2r - d1r * d2d2) / denom) : 0f;
                t = (d1d2 * fraction + d2r) / d2d2;
                // When the unclamped t falls off a–b, t is pinned to that end and fraction is
                // recomputed as the closest point on p–q to that end.
                if (t < 0f) { t = 0f; fraction = Mathf.Clamp01(-d1r / d1d1); }
                else if (t > 1f) { t = 1f; fraction = Mathf.Clamp01((d1d2 - d1r) / d1d1); }
            }
            // Compares squared distances, so no square root is needed.
            return (p + d1 * fraction - a - d2 * t).sqrMagnitude <= radius * radius;
        }
    }

    /// <summary>
    /// Tracks which rocks have already crossed each player, plus a per-player hit cooldown kept
    /// separately for outbound and returning rocks.
    /// </summary>
    public sealed class BarrageDamageLedger
    {
        /// <summary>
        /// Per player, one bit per rock and phase: bits 0–11 hold the outbound flights of rocks
        /// 0–11 and bits 12–23 hold their returns, so rock indices must stay within 0–11.
        /// </summary>
        readonly System.Collections.Generic.Dictionary<int, uint> crossed = new System.Collections.Generic.Dictionary<int, uint>();
        /// <summary>
        /// Keyed by player * 2 + phase (0 outbound, 1 returning), holding the earliest time the
        /// next hit in that phase may count.
        /// </summary>
        readonly System.Collections.Generic.Dictionary<int, float> nextHit = new System.Collections.Generic.Dictionary<int, float>();
        public void Clear() { crossed.Clear(); nextHit.Clear(); }
        /// <summary>
        /// Returns true only on the first crossing of this rock and phase for the player, and only
        /// when eligible and the phase cooldown has expired. The crossing bit is stored before
        /// eligibility and cooldown are checked, so a crossing that fails them never counts later.
        /// Example: player 3 with rock 5 returning uses bit 1 &lt;&lt; 17 and cooldown key 7.
        /// </summary>
        public bool Cross(int player, int rock, bool returning, float time, bool eligible, float interval)
        {
            uint old; crossed.TryGetValue(player, out old);
            uint bit = (uint)(1 << (rock + (returning ? 12 : 0)));
            if ((old & bit) != 0) return false;
            crossed[player] = old | bit;
            int key = player * 2 + (returning ? 1 : 0);
            float next; if (!eligible || (nextHit.TryGetValue(key, out next) && time < next)) return false;
            nextHit[key] = time + interval; return true;
        }
    }

    public sealed class BarrageAttack
    {
        /// <summary>
        /// Per-rock state created fresh by Begin: randomized timing and flight shape, the flight
        /// frozen at launch, and wall-stop results.
        /// </summary>
        sealed class State
        {
            public bool Launched, OutBlocked, ReturnBlocked;
            /// <summary>
            /// Fire is the jittered launch time and OutEnd the frozen outbound end. Speed, Lead,
            /// Spread, Height, Bend, Arc and Kink are the rolled flight-shape values.
            /// </summary>
            public float Fire, OutEnd, ReturnStopTime, Speed, Lead, Spread, Height, Bend, Arc, Kink;
            public Vector3 Launch, End, Side, OutStop, ReturnStop;
        }
        readonly GuardianModel model;
        readonly BarrageData data;
        /// <summary>
        /// upper is the bone rotated to aim. owner is the model's parent, or the model itself, and
        /// wall sweeps ignore any collider under it.
        /// </summary>
        readonly Transform upper, owner;
        readonly int environmentMask;
        /// <summary>
        /// Filled only by Begin; every per-rock method reads these entries, so Begin must run
        /// before them.
        /// </summary>
        readonly State[] states = new State[12];
        /// <summary>
        /// The two latest aim samples; target position and velocity between their times are
        /// interpolated.
        /// </summary>
        Vector3 target, previousTarget, targetVelocity, previousVelocity;
        float targetTime, previousTargetTime;
        internal Action<Vector3> LaunchedSound;
        internal Action<Vector3> BlockedSound;
        public bool Active { get; private set; }
        public Vector3 Target { get { return target; } }
        public int WallStops { get; private set; }
        /// <summary>
        /// Earliest jittered fire time, set by Begin.
        /// </summary>
        public float FirstFire { get; private set; }

        /// <summary>
        /// Resolves the aim bone by name and checks that every rock's node and ember indices fall
        /// inside the model's node array, throwing InvalidDataException otherwise.
        /// </summary>
        public BarrageAttack(GuardianModel m, BarrageData paths, int mask)
        {
            model = m; data = paths; environmentMask = mask; upper = m.Find("UpperArm.R");
            owner = m.transform.parent ? m.transform.parent : m.transform;
            if (!upper) throw new InvalidDataException("Missing barrage arm.");
            foreach (var rock in paths.Rocks) if (rock.Node < 0 || rock.Node >= m.Nodes.Length || rock.Ember < 0 || rock.Ember >= m.Nodes.Length) throw new InvalidDataException("Barrage node unavailable.");
        }

        /// <summary>
        /// Draws a uniform value between min and max from the seeded generator, so the same seed
        /// reproduces the same barrage.
        /// </summary>
        static float Range(System.Random random, float min, float max) { return Mathf.Lerp(min, max, (float)random.NextDouble()); }

        /// <summary>
        /// Picks a seed in 1..int.MaxValue-1 from Unity's global generator.
        /// </summary>
        public void Begin(Vector3 worldTarget) { Begin(worldTarget, UnityEngine.Random.Range(1, int.MaxValue)); }
        public void Begin(Vector3 worldTarget, int seed)
        {
            // Resets the aim history to a single stationary sample at time 0 and clears the
            // wall-stop count. The new State objects below also clear the launch and block flags.
            target = previousTarget = worldTarget; targetVelocity = previousVelocity = Vector3.zero; targetTime = previousTargetTime = 0f; Active = true; WallStops = 0; FirstFire = 100f;
            System.Random random = new System.Random(seed);
            // Offsets are independent per rock but stay monotone in firing order. Each rock retains its own data path.
            int[] order = new int[12];
            int i;
            for (i = 0; i < 12; i++) order[i] = i;
            // Orders rock indices by recorded fire time so the jitter can be applied in firing
            // order.
            Array.Sort(order, (a, b) => data.Rocks[a].Fire.CompareTo(data.Rocks[b].Fire));
            float previousFire = 0f;
            foreach (int k in order)
            {
                State s = new State();
                states[k] = s;
                // Each rock fires within ±.032 s of its recorded time, but at least .026 s after
                // the previous rock in that order. Example: a previous fire of 1.000 and a
                // recorded 1.010 jittered to .990 gives 1.026.
                s.Fire = Mathf.Max(previousFire + .026f, data.Rocks[k].Fire + Range(random, -.032f, .032f));
                previousFire = s.Fire;
                FirstFire = Mathf.Min(FirstFire, s.Fire);
                // Draws happen in a fixed order per rock, so changing their order or number
                // changes every barrage produced from a given seed.
                s.Speed = Range(random, 23f, 35f); s.Lead = Range(random, .88f, 1.12f); s.Spread = Range(random, -.34f, .34f); s.Height = Range(random, -.12f, .12f); s.Bend = Range(random, -.55f, .55f); s.Arc = Range(random, -.1f, .28f); s.Kink = Range(random, -.18f, .18f);
            }
        }
        /// <summary>
        /// Advance, Apply and UpdateAim return early once inactive; the per-rock state stays
        /// available for queries.
        /// </summary>
        public void Cancel() { Active = false; }

        /// <summary>
        /// Launch point of rock i: the frozen one after launch, otherwise the gather position at
        /// its fire time under the current aim.
        /// </summary>
        public Vector3 PredictedLaunch(int i)
        {
            return FlightFor(i).Launch;
        }

        /// <summary>
        /// Test-fires a barrage with the given seed and target motion by sweeping each rock's
        /// predicted outbound path against walls. Returns true once requiredClearShots rocks are
        /// clear. Because it calls Begin, it replaces any barrage in progress and leaves this one
        /// active with the tested seed and velocity.
        /// </summary>
        public bool CanFireAt(Vector3 aimTarget, Vector3 velocity, int seed, int requiredClearShots = 4)
        {
            Begin(aimTarget, seed);
            targetVelocity = previousVelocity = Vector3.ClampMagnitude(velocity, 10f);
            int clear = 0; Vector3 stop;
            for (int k = 0; k < 12; k++)
            {
                // Checks only up to .35 before the predicted point, because the path ends 3.2
                // beyond it. Example: a 10 m flight checks (10 - 3.55) / 10 = 64.5% of the
                // outbound time.
                Flight f = FlightFor(k); float distance = Vector3.Distance(f.Launch, f.End); float endFraction = Mathf.Clamp01((distance - 3.2f - .35f) / Mathf.Max(.01f, distance));
                // Takes one sample per 1.5 m, kept between 16 and 48: 10 m gives ceil(6.67) = 7,
                // which is raised to 16.
                int steps = Mathf.Clamp(Mathf.CeilToInt(distance / 1.5f), 16, 48); Vector3 previous = f.Launch; bool blocked = false;
                for (int step = 1; step <= steps; step++)
                {
                    Vector3 p = UnblockedWorldPosition(k, Mathf.Lerp(states[k].Fire, f.OutEnd, endFraction * step / steps));
                    if (SweepWall(previous, p, data.Rocks[k].Radius, out stop)) { blocked = true; break; }
                    previous = p;
                }
                if (!blocked && ++clear >= requiredClearShots) return true;
                // Gives up once even all 11 - k remaining rocks could not reach the requirement:
                // with 4 required and 1 clear at k = 9, 1 + 2 < 4.
                if (clear + (11 - k) < requiredClearShots) return false;
            }
            return false;
        }

        public float FireTime(int i) { return states[i].Fire; }
        public float OutEndTime(int i) { return FlightFor(i).OutEnd; }
        /// <summary>
        /// Latest outbound end over all rocks; unlaunched rocks have their flights recomputed on
        /// each read.
        /// </summary>
        public float FiringUntil { get { float result = 0f; for (int i = 0; i < 12; i++) result = Mathf.Max(result, OutEndTime(i)); return result; } }
        public void UpdateAim(Vector3 worldTarget, float time) { UpdateAim(worldTarget, Vector3.zero, time); }
        public void UpdateAim(Vector3 worldTarget, Vector3 velocity, float time)
        {
            // Once the older sample is past every rock's outbound end, updates stop, which freezes
            // the target Apply uses.
            if (!Active || previousTargetTime > FiringUntil) return;
            previousTarget = target;
            previousVelocity = targetVelocity;
            previousTargetTime = targetTime;
            target = worldTarget;
            targetVelocity = Vector3.ClampMagnitude(velocity, 10f);
            targetTime = time;
        }
        /// <summary>
        /// Interpolates between the two aim samples by time and holds the nearer sample outside
        /// their span. With equal sample times, as right after Begin, it returns the older sample.
        /// </summary>
        Vector3 TargetAt(float time)
        {
            return Vector3.Lerp(previousTarget, target, Mathf.InverseLerp(previousTargetTime, targetTime, time));
        }
        Vector3 VelocityAt(float time)
        {
            return Vector3.Lerp(previousVelocity, targetVelocity, Mathf.InverseLerp(previousTargetTime, targetTime, time));
        }
        /// <summary>
        /// Model-space rotation turning the recorded upper-arm-to-hand direction toward aimTarget.
        /// It fades in between .4 and 1.05 and out between 4.55 and 5.5, and is identity when the
        /// target lies within .1 of the pivot.
        /// </summary>
        Quaternion Aim(float time, Vector3 aimTarget)
        {
            Vector3 pivot = data.Sample(data.Upper, time); Vector3 hand = data.Sample(data.Hand, time); Vector3 direction = model.transform.InverseTransformPoint(aimTarget) - pivot;
            if (direction.sqrMagnitude < .01f) return Quaternion.identity; float weight = BarrageRules.Smooth((time - .4f) / .65f) * (1f - BarrageRules.Smooth((time - 4.55f) / .95f));
            return Quaternion.Slerp(Quaternion.identity, Quaternion.FromToRotation(hand - pivot, direction), weight);
        }
        Vector3 GatherWorld(int i, float time, Vector3 aimTarget)
        {
            // After Entry, the recorded span from Entry to the recorded fire time is stretched
            // over Entry to the jittered fire time, so the gather ends exactly at launch. Example:
            // Entry 1, recorded fire 2, jittered fire 2.02: time 1.51 samples 1.5.
            BarrageData.Rock r = data.Rocks[i]; float stored = time <= r.Entry ? time : Mathf.Lerp(r.Entry, r.Fire, Mathf.InverseLerp(r.Entry, states[i].Fire, time));
            Vector3 local = data.Sample(r.Path, stored); Vector3 pivot = data.Sample(data.Upper, stored); Vector3 livePivot = data.Sample(data.Upper, time);
            // Aim weight rising from 0 at .32 s before Entry to 1 at Entry.
            float settle = BarrageRules.Smooth((time - r.Entry + .32f) / .32f);
            // Takes the rock's offset from the recorded pivot at the remapped time, rotates it by
            // the aim, and reattaches it to the live pivot.
            Vector3 relative = livePivot + Quaternion.Slerp(Quaternion.identity, Aim(time, aimTarget), settle) * (local - pivot);
            return model.transform.TransformPoint(relative);
        }
        /// <summary>
        /// Solves |offset + velocity t| = speed t for the time a shot meets a moving target. It
        /// takes the smallest positive root, else falls back to the linear solution or distance /
        /// speed, and clamps the result to [0, 1.05]. Example: offset 10 ahead, a still target and
        /// speed 20 give roots .5 and -.5, so .5.
        /// </summary>
        static float InterceptTime(Vector3 offset, Vector3 velocity, float speed)
        {
            float a = velocity.sqrMagnitude - speed * speed; float b = 2f * Vector3.Dot(offset, velocity); float c = offset.sqrMagnitude; float rough = offset.magnitude / speed;
            float disc = b * b - 4f * a * c;
            if (Mathf.Abs(a) > 1e-4f && disc >= 0f)
            {
                float root = Mathf.Sqrt(disc); float t1 = (-b - root) / (2f * a), t2 = (-b + root) / (2f * a);
                rough = t1 > 0f && t2 > 0f ? Mathf.Min(t1, t2) : t1 > 0f ? t1 : t2 > 0f ? t2 : rough;
            }
            else if (Mathf.Abs(b) > 1e-4f && -c / b > 0f) rough = -c / b;
            return Mathf.Clamp(rough, 0f, 1.05f);
        }
        /// <summary>
        /// Returns the frozen flight once launched. Otherwise it recomputes the flight from the aim
        /// at the rock's fire time, so results track the latest UpdateAim.
        /// </summary>
        Flight FlightFor(int i)
        {
            State s = states[i];
            if (s.Launched) return new Flight { Launch = s.Launch, End = s.End, Side = s.Side, OutEnd = s.OutEnd };
            Vector3 at = TargetAt(s.Fire), velocity = VelocityAt(s.Fire);
            Vector3 launch = GatherWorld(i, s.Fire, at);
            // The outbound flight must end .12 s before recall and last at most 1.05 s.
            float duration = Mathf.Min(1.05f, data.Rocks[i].Recall - .12f - s.Fire);
            float guidanceDistance = Vector3.Distance(launch, at);
            // Raises the lead speed so the distance plus the 3.2 overshoot fits the duration, with
            // the duration floored at .1 s. Example: 15 m in .9 s gives max(rolled, 20.2).
            float speed = Mathf.Max(s.Speed, (guidanceDistance + 3.2f) / Mathf.Max(.1f, duration));
            Vector3 predicted = at + velocity * (InterceptTime(at - launch, velocity, speed) * s.Lead);
            Vector3 toTarget = predicted - launch; Vector3 direction = toTarget.normalized; Vector3 side = Vector3.Cross(Vector3.up, direction).normalized;
            // A straight up or down direction has no horizontal cross product, so the model's
            // right axis is used instead.
            if (side.sqrMagnitude < .01f) side = model.transform.right;
            // Ends 3.2 past the predicted point, shifted by the rolled spread and height.
            Vector3 end = predicted + side * s.Spread + Vector3.up * s.Height + direction * 3.2f;
            // Outbound duration uses the rolled speed, clamped to .22–1.05 s and then cut to end
            // .12 s before recall.
            float outwardTime = Mathf.Clamp(Vector3.Distance(launch, end) / s.Speed, .22f, 1.05f);
            float outEnd = Mathf.Min(s.Fire + outwardTime, data.Rocks[i].Recall - .12f);
            return new Flight { Launch = launch, End = end, Side = side, OutEnd = outEnd };
        }

        /// <summary>
        /// Freezes the flight on first call so later aim changes no longer move it, and plays the
        /// launch sound once.
        /// </summary>
        void Launch(int i)
        {
            State s = states[i];
            if (s.Launched) return;
            Flight f = FlightFor(i);
            s.Launch = f.Launch; s.End = f.End; s.Side = f.Side; s.OutEnd = f.OutEnd; s.Launched = true;
            if (LaunchedSound != null) LaunchedSound(s.Launch);
        }

        struct Flight
        {
            public Vector3 Launch, End, Side;
            public float OutEnd;
        }

        public Vector3 UnblockedWorldPosition(int i, float time)
        {
            State s = states[i]; BarrageData.Rock r = data.Rocks[i];
            // Before firing, or exactly at the fire time before launch, the rock follows the
            // gather path.
            if (time < s.Fire || (time == s.Fire && !s.Launched)) return GatherWorld(i, time, TargetAt(time));
            Flight f = FlightFor(i);
            // Outbound position is a straight line from launch to end plus a sideways bend, an
            // S-shaped kink and an upward arc. All three are scaled by sin(πu), so they vanish at
            // both ends; at u = .5 the bend and arc are full while the kink is zero.
            if (time < f.OutEnd) { float u = Mathf.InverseLerp(s.Fire, f.OutEnd, time), side = Mathf.Sin(u * Mathf.PI); Vector3 offset = f.Side * (s.Bend * side + s.Kink * Mathf.Sin(u * Mathf.PI * 2f) * side) + Vector3.up * (s.Arc * side); return Vector3.Lerp(f.Launch, f.End, u) + offset; }
            // Between the frozen outbound end and recall, the recorded path from its own OutEnd to
            // Recall plays over the remaining time. From recall on, time is used as is.
            float returnTime = time < r.Recall ? Mathf.Lerp(r.OutEnd, r.Recall, Mathf.InverseLerp(f.OutEnd, r.Recall, time)) : time;
            Vector3 outPosition = model.transform.TransformPoint(data.Sample(r.Path, returnTime));
            // Offsets the recorded path so it starts at the flight end, then fades the offset out
            // between Recall and Arrival, after which the rock is exactly on its recorded path.
            Vector3 stored = model.transform.TransformPoint(data.Sample(r.Path, r.OutEnd)); float blend = 1f - BarrageRules.Smooth(Mathf.InverseLerp(r.Recall, r.Arrival, time)); return outPosition + (f.End - stored) * blend;
        }
        public Vector3 UnblockedLocalPosition(int i, float time) { return model.transform.InverseTransformPoint(UnblockedWorldPosition(i, time)); }

        /// <summary>
        /// Unblocked position adjusted for wall stops. A return-blocked rock holds its stop until
        /// Arrival. An outbound-blocked rock holds until Recall, then its return path is offset to
        /// start at the stop and blends back by Arrival.
        /// </summary>
        public Vector3 WorldPosition(int i, float time)
        {
            State s = states[i]; BarrageData.Rock r = data.Rocks[i];
            // Checked first, so a return block takes precedence over an outbound block.
            if (s.ReturnBlocked && time < r.Arrival) return s.ReturnStop;
            if (s.OutBlocked && time < r.Recall) return s.OutStop;
            Vector3 result = UnblockedWorldPosition(i, time);
            if (s.OutBlocked && time < r.Arrival) result += (s.OutStop - UnblockedWorldPosition(i, r.Recall)) * (1f - BarrageRules.Smooth(Mathf.InverseLerp(r.Recall, r.Arrival, time)));
            return result;
        }
        public Vector3 LocalPosition(int i, float time) { return model.transform.InverseTransformPoint(WorldPosition(i, time)); }

        /// <summary>
        /// Sweeps a sphere from `from` to `to` against the environment layers, ignoring the owner's
        /// colliders and anything under a Character. stop is `to` when clear, `from` when the start
        /// already overlaps, and otherwise just short of the first hit. A mask of 0 turns sweeping
        /// off.
        /// </summary>
        bool SweepWall(Vector3 from, Vector3 to, float radius, out Vector3 stop)
        {
            stop = to;
            if (environmentMask == 0) return false;
            Vector3 delta = to - from; float length = delta.magnitude; float closest = length + 1f;
            foreach (Collider c in Physics.OverlapSphere(from, radius, environmentMask, QueryTriggerInteraction.Ignore))
                if (c && !c.transform.IsChildOf(owner) && !c.GetComponentInParent<Character>()) { stop = from; return true; }
            if (length < 1e-6f) return false;
            foreach (RaycastHit hit in Physics.SphereCastAll(from, radius, delta / length, length, environmentMask, QueryTriggerInteraction.Ignore))
                if (hit.collider && !hit.collider.transform.IsChildOf(owner) && !hit.collider.GetComponentInParent<Character>() && hit.distance < closest) closest = hit.distance;
            if (closest > length) return false;
            // Backs off .015 from the hit so the stop point sits just short of the surface.
            stop = from + delta / length * Mathf.Max(0f, closest - .015f);
            return true;
        }

        /// <summary>
        /// Steps from before to now in segments cut at multiples of 1/120 s, then poses the model
        /// at now.
        /// </summary>
        public void Advance(float before, float now, Action<int, bool, Vector3, Vector3, float> segment)
        {
            if (!Active) return;
            const float physicsStep = 1f / 120f;
            float segmentEnd;
            for (float segmentStart = before; segmentStart < now - 1e-6f; segmentStart = segmentEnd)
            {
                // Finds the next 1/120 s grid boundary after segmentStart; the .0001 nudge keeps a
                // start lying on a boundary from rounding back to itself. Example: before .01 and
                // now .03 give segments ending at .016667, .025 and .03.
                segmentEnd = Mathf.Min(now, (Mathf.Floor(segmentStart * 120f + .0001f) + 1f) / 120f);
                if (segmentEnd <= segmentStart) segmentEnd = Mathf.Min(now, segmentStart + physicsStep);
                for (int i = 0; i < 12; i++)
                {
                    State s = states[i]; 
                    // Launches before sweeping, so the sweep uses the frozen flight.
                    if (segmentEnd >= s.Fire) Launch(i);
                    SweepPhase(i, false, Mathf.Max(segmentStart,s.Fire), Mathf.Min(segmentEnd,OutEndTime(i)), segment);
                    SweepPhase(i, true, Mathf.Max(segmentStart,data.Rocks[i].Recall), Mathf.Min(segmentEnd,data.Rocks[i].Arrival), segment);
                }
            }
            Apply(now);
        }
        /// <summary>
        /// Sweeps one phase of rock i over start..end in substeps of about 1/120 s. Each substep's
        /// segment, clipped at a wall, goes to the callback, and the first wall ends that phase for
        /// good.
        /// </summary>
        void SweepPhase(int i, bool returning, float start, float end, Action<int, bool, Vector3, Vector3, float> segment)
        {
            State s = states[i];
            if (end <= start || (returning ? s.ReturnBlocked : s.OutBlocked)) return;
            // Positions come from WorldPosition, so an earlier outbound stop shapes the swept
            // return path.
            int count = Mathf.Max(1, Mathf.CeilToInt((end - start) * 120f)); Vector3 previous = WorldPosition(i, start);
            for (int step = 1; step <= count; step++)
            {
                float time = Mathf.Lerp(start, end, step / (float)count); Vector3 current = WorldPosition(i, time); Vector3 stop;
                bool blocked = SweepWall(previous, current, data.Rocks[i].Radius, out stop);
                if (segment != null) segment(i, returning, previous, blocked ? stop : current, time);
                if (blocked)
                {
                    WallStops++;
                    if (BlockedSound != null) BlockedSound(stop);
                    if (returning) { s.ReturnBlocked = true; s.ReturnStop = stop; s.ReturnStopTime = time; }
                    else { s.OutBlocked = true; s.OutStop = stop; }
                    break;
                }
                previous = current;
            }
        }

        public void Apply(float time)
        {
            if (!Active) return;
            // Converts the model-space aim to world space and composes it onto the arm's current
            // rotation rather than replacing it.
            Quaternion world = model.transform.rotation * Aim(time, target) * Quaternion.Inverse(model.transform.rotation); upper.rotation = world * upper.rotation;
            for (int i = 0; i < 12; i++)
            {
                // Rock and ember share the same position.
                Transform rock = model.Nodes[data.Rocks[i].Node], ember = model.Nodes[data.Rocks[i].Ember]; Vector3 position = WorldPosition(i, time); rock.position = position; ember.position = position;
                State s = states[i];
                // Return-blocked rocks shrink over .14 s from the stop time, then regrow over .18
                // s after Arrival; the factor multiplies the current local scale.
                if (s.ReturnBlocked) { float scale = time < data.Rocks[i].Arrival ? 1f - BarrageRules.Smooth((time - s.ReturnStopTime) / .14f) : BarrageRules.Smooth((time - data.Rocks[i].Arrival) / .18f); rock.localScale *= scale; ember.localScale *= scale; }
                else if (s.OutBlocked && time < data.Rocks[i].Recall) ember.localScale *= .35f;
                // The ember faces its motion .008 s ahead, capped at Settle; when that motion is
                // near zero its rotation is left unchanged.
                Vector3 direction = WorldPosition(i, Mathf.Min(time + .008f, data.Rocks[i].Settle)) - position;
                if (direction.sqrMagnitude > 1e-6f) ember.rotation = Quaternion.LookRotation(direction.normalized);
            }
        }
    }
}
