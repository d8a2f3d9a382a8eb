/*
 * Defines the timing, aiming and hit rules of a sixteen-shot ultimate plus one finale shot, the
 * simulation that flies those bolts, and the loader for its animation clip. UltimateRules holds
 * the fixed schedule and the intercept math. UltimateAttack uses these rules: Begin resets state,
 * and each Advance call covers one time interval. It spawns every shot whose scheduled time is
 * reached, then moves every live bolt in short sub-steps, stopping it at world geometry or the
 * nearest character capsule and recording an impact. UltimateMotion reads a binary clip file,
 * validates all of it, and appends it as the asset's clip at index 8.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace LeylineGuardian
{
    internal static class UltimateRules
    {
        /// <summary>
        /// Shot indices 0 to 15 form the two salvos; index Shots (16) is the finale.
        /// </summary>
        internal const int Clip = 8, Salvos = 2, ShotsPerSalvo = 8, Shots = Salvos * ShotsPerSalvo;
        internal const float Duration = 12.2f, Form = 1.6f, Charge = 1.7f, Fire = 4.25f, Last = 5.0125f;
        internal const float Finale = 7.6f, Fade = Finale;
        internal const float MinimumRange = 0f, Range = 70f, Radius = .32f, BlastRadius = 1.5f, Lifetime = 3.5f;
        internal const float FinaleBlastRadius = 9f, FinaleRadius = 1.05f;
        internal static readonly Vector3 Center = new Vector3(0f, 8.95f, 1.15f);
        /// <summary>
        /// Unlocked only when health is positive and at most half the maximum.
        /// </summary>
        internal static bool Unlocked(float health, float maximum) =>
            maximum > 0f && health > 0f && health <= maximum * .5f;
        /// <summary>
        /// Same checks as CanStart plus ready.
        /// </summary>
        internal static bool CanUse(float health, float maximum, float distance, bool ready, bool clear) =>
            Unlocked(health, maximum) && distance >= MinimumRange && distance <= Range && ready && clear;
        /// <summary>
        /// Example: shot 9 is salvo 1, slot 1, giving 4.25 + 0.5 + 0.0375 = 4.7875; shot 15 gives
        /// 5.0125, equal to Last.
        /// </summary>
        internal static float ShotTime(int i) => i == Shots ? Finale : Fire + i / ShotsPerSalvo * .5f + i % ShotsPerSalvo * .0375f;
        internal static float Ease(float a, float b, float t) => Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(a, b, t));
        /// <summary>
        /// Eases from 0 at Charge to 1 at 4.17 and drops to 0 from Finale on.
        /// </summary>
        internal static float Orb(float t) => t >= Finale ? 0f : Ease(Charge, 4.17f, t);
        /// <summary>
        /// Salvo shots cycle through 60, 64 and 68 by shot % 3; the finale flies at 54.
        /// </summary>
        internal static float Speed(int shot) => shot == Shots ?
            54f : 60f + shot % 3 * 4f;

        internal static bool CanStart(float health, float maximum, float distance, bool clear) =>
            health > 0f && maximum > 0f && Unlocked(health, maximum) &&
            distance >= MinimumRange && distance <= Range && clear;

        /// <summary>Earliest expanding-ring/target contact, clamped to the bolt's fixed lifetime.</summary>
        internal static float InterceptTime(Vector3 offset, Vector3 velocity, float speed)
        {
            // Solves |offset + velocity t| = speed t as a t² + b t + c = 0 with a = |velocity|² -
            // speed², b = 2 offset·velocity and c = |offset|². The fallback t is the stationary
            // time |offset| / speed.
            float a = velocity.sqrMagnitude - speed * speed, b = 2f * Vector3.Dot(offset, velocity),
                c = offset.sqrMagnitude, t = c < 1e-6f ? 0f : Mathf.Sqrt(c) / speed, d = b * b - 4f * a * c;
            // When target and bolt speeds nearly match, the equation is linear and t = -c / b,
            // used only when the target approaches (b negative).
            if (Mathf.Abs(a) < 1e-5f) { if (b < -1e-5f) t = -c / b; }
            else if (d >= 0f)
            {
                float root = Mathf.Sqrt(d), low = (-b - root) / (2f * a), high = (-b + root) / (2f * a);
                // Takes the smallest non-negative root; otherwise the fallback stays. Example: a
                // target 30 ahead, still, at speed 60 gives a = -3600, b = 0, c = 900, roots 0.5
                // and -0.5, so t = 0.5.
                if (low >= 0f && high >= 0f) t = Mathf.Min(low, high);
                else if (low >= 0f) t = low; else if (high >= 0f) t = high;
            }
            return Mathf.Clamp(t, 0f, Lifetime);
        }

        /// <summary>Expanding-ring contact track at one instant, including moderate forward/backward/vertical prediction.</summary>
        internal static Vector3 ShotDirection(Vector3 origin, Vector3 target, Vector3 velocity, int shot)
        {
            // Velocity is capped at 16 overall and 5 vertically, which bounds how far the aim
            // leads.
            velocity = Vector3.ClampMagnitude(velocity, 16f);
            velocity.y = Mathf.Clamp(velocity.y, -5f, 5f);
            float time = InterceptTime(target - origin, velocity, Speed(shot));
            // If the aim is straight up or down, the cross product is zero and right stays zero,
            // so no lateral offset applies.
            Vector3 interceptAim = target + velocity * time,
                delta = interceptAim - origin, direction = delta.normalized,
                right = Vector3.Cross(Vector3.up, direction).normalized;
            // group 0 and the finale aim centered, group 1 alternates ±0.08 by wave parity, and
            // groups 2 and 3 sit left and right at 0.24, 0.28 or 0.32 by wave % 3. Example: shot 6
            // is group 2, wave 1, so the offset is -0.28.
            int group = shot % 4, wave = shot / 4;
            float offset = shot == Shots || group == 0 ? 0f : group == 1 ? (wave % 2 == 0 ? .08f : -.08f) :
                (group == 2 ? -1f : 1f) * (.24f + .04f * (wave % 3));
            interceptAim += right * offset;
            interceptAim.y += shot != Shots && group == 3 ? .08f : 0f;
            return (interceptAim - origin).normalized;
        }

    }

    internal sealed class UltimateBolt
    {
        /// <summary>
        /// Born is the scheduled emission time; Age is the time from Born to the end of the last
        /// sub-step.
        /// </summary>
        internal int Id; internal float Born, Age, Speed; internal Vector3 Position, Direction;
        /// <summary>
        /// Holds the last positions, capped at 18 by Advance.
        /// </summary>
        internal readonly Queue<Vector3> Trail = new Queue<Vector3>();
        internal bool Active = true;
    }

    /// <summary>Fixed, ordered shots integrated against the exact rendered muzzle phase and visible target.</summary>
    internal sealed class UltimateAttack
    {
        readonly int mask; readonly Transform owner;
        internal Action<int, Vector3> LaunchedSound;
        float finaleTime = UltimateRules.Finale;
        /// <summary>
        /// Index of the next shot to emit; it reaches Shots + 1 once the finale has been emitted.
        /// </summary>
        int next;
        internal float FinaleTime => finaleTime;
        /// <summary>
        /// Takes effect only while the finale is still unemitted, and never moves it earlier than
        /// Finale.
        /// </summary>
        internal void ScheduleFinale(float time)
        { if (next <= UltimateRules.Shots) finaleTime = Mathf.Max(UltimateRules.Finale, time); }
        float EmissionTime(int shot) => shot == UltimateRules.Shots ?
            finaleTime : UltimateRules.ShotTime(shot);
        internal bool Active { get; private set; }
        internal readonly List<UltimateBolt> Bolts = new List<UltimateBolt>(UltimateRules.Shots + 1);
        internal readonly List<UltimateImpact> Impacts = new List<UltimateImpact>(UltimateRules.Shots + 1);
        internal UltimateAttack(int environmentMask, Transform ignore) { mask = environmentMask; owner = ignore; }
        /// <summary>
        /// With waitForLock, the finale time is infinite, so Advance emits all salvo shots but
        /// holds the finale until ScheduleFinale sets a time.
        /// </summary>
        internal void Begin(bool waitForLock = false) { Cancel(); finaleTime = waitForLock ? float.PositiveInfinity : UltimateRules.Finale; Active = true; }
        internal void Cancel() { Active = false; Bolts.Clear(); Impacts.Clear(); next = 0; }

        readonly RaycastHit[] casts = new RaycastHit[64];
        readonly Collider[] overlaps = new Collider[32];
        /// <summary>
        /// Colliders under owner and any collider with a Character above it do not count;
        /// characters are hit by the capsule test in Advance instead.
        /// </summary>
        bool Solid(Collider c) => c && (!owner || !c.transform.IsChildOf(owner)) &&
            !c.GetComponentInParent<Character>();
        internal bool Clear(Vector3 from, Vector3 to) => !World(from, to, out _, out _, UltimateRules.Radius);
        /// <summary>Tries the target's horizontal velocity first, then a stationary target.</summary>
        internal bool ResolveFinale(Vector3 muzzle, Vector3 target, Vector3 velocity,
            out Vector3 firingVelocity)
        {
            // Only the horizontal part of the target velocity is used.
            firingVelocity = Vector3.ProjectOnPlane(velocity, Vector3.up);
            if (FinaleClear(muzzle, target, firingVelocity)) return true;
            firingVelocity = Vector3.zero;
            return FinaleClear(muzzle, target, firingVelocity);
        }
        internal bool FinaleClear(Vector3 muzzle, Vector3 target, Vector3 velocity)
        {
            float time = UltimateRules.InterceptTime(target - muzzle, velocity,
                UltimateRules.Speed(UltimateRules.Shots));
            Vector3 predicted = target + velocity * time;
            // Rejects a predicted point farther than the finale can fly within Lifetime: 54 * 3.5
            // = 189.
            if (Vector3.Distance(muzzle, predicted) > UltimateRules.Speed(UltimateRules.Shots) *
                UltimateRules.Lifetime) return false;
            // The path passes if the finale-sized sweep is unobstructed, or if the obstruction
            // lies within 6 of the predicted point and a bolt-sized sweep from 0.15 off the hit
            // surface reaches it.
            return !World(muzzle, predicted, out Vector3 at, out Vector3 normal, UltimateRules.FinaleRadius) ||
                Vector3.Distance(at, predicted) < 6f &&
                Clear(at + normal * .15f, predicted);
        }
        internal bool World(Vector3 from, Vector3 to, out Vector3 at, out Vector3 normal, float radius = UltimateRules.Radius)
        {
            at = to; normal = Vector3.up; float d = Vector3.Distance(from, to);
            if (d < 1e-6f) return false;
            // Overlaps at the start are checked first because a sphere cast does not report
            // colliders the sphere already touches where it begins.
            int ov = Physics.OverlapSphereNonAlloc(from, radius, overlaps, mask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < ov; i++) if (Solid(overlaps[i]))
            {
                at = from; normal = (from - overlaps[i].ClosestPoint(from)).normalized;
                // Inside a collider, ClosestPoint returns from itself, so the normal falls back to
                // facing against the travel direction.
                if (normal.sqrMagnitude < .01f) normal = -(to - from).normalized;
                return true;
            }
            int n = Physics.SphereCastNonAlloc(from, radius, (to - from) / d, casts, d, mask,
                QueryTriggerInteraction.Ignore);
            float closest = d; bool hit = false;
            // Keeps the nearest solid hit and backs off 0.035 along the path so the stop point
            // sits just short of the surface.
            for (int i = 0; i < n; i++) if (Solid(casts[i].collider) && casts[i].distance <= closest)
            {
                closest = casts[i].distance;
                at = from + (to - from) / d * Mathf.Max(0f, closest - .035f);
                normal = casts[i].normal; hit = true;
            }
            return hit;
        }


        internal void Advance(float before, float now, Vector3 muzzle, Vector3 target, Vector3 velocity,
            Character[] characters, Character source,
            Action<UltimateImpact> impact, Vector3? ringRight = null, Vector3? ringUp = null)
        {
            if (!Active || now <= before) return;
            // Each iteration spawns the shots that are due, then moves all live bolts from t to
            // end.
            for (float t = before; t < now - 1e-6f;)
            {
                // Shots whose times have already passed spawn together at the current muzzle, but
                // Born still records the schedule, so their Age counts from it.
                while (next <= UltimateRules.Shots && EmissionTime(next) <= t + 1e-6f)
                {
                    bool finale = next == UltimateRules.Shots;
                    // Salvo shots spawn on a 0.18-radius circle around the muzzle, each turned
                    // 2.399 radians from the previous, using world right and up unless ring axes
                    // are given.
                    Vector3 position = finale ? muzzle : muzzle +
                        (ringRight ?? Vector3.right) * (Mathf.Sin(next * 2.399f) * .18f) +
                        (ringUp ?? Vector3.up) * (Mathf.Cos(next * 2.399f) * .18f);
                    UltimateBolt b = new UltimateBolt { Id = next, Born = EmissionTime(next), Position = position,
                        Direction = UltimateRules.ShotDirection(position, target, velocity, next),
                        Speed = UltimateRules.Speed(next) };
                    b.Trail.Enqueue(position); Bolts.Add(b);
                    if (LaunchedSound != null) LaunchedSound(next, position);
                    next++;
                }
                // A sub-step lasts at most 1/90 s and ends at the next emission time so that shot
                // spawns on schedule; with the finale held at infinity, only the 1/90 limit
                // applies.
                float end = Mathf.Min(now, t + 1f / 90f);
                if (next <= UltimateRules.Shots && EmissionTime(next) > t)
                    end = Mathf.Min(end, EmissionTime(next));
                float delta = end - t;
                foreach (UltimateBolt bolt in Bolts)
                {
                    if (!bolt.Active) continue;
                    Vector3 start = bolt.Position, raw = start + bolt.Direction * bolt.Speed * delta, point;
                    bool blocked = World(start, raw, out point, out Vector3 normal, bolt.Id == UltimateRules.Shots ?
                        UltimateRules.FinaleRadius : UltimateRules.Radius);
                    // A world hit sets the starting nearest distance; a character must be closer
                    // to replace it.
                    float closest = blocked ? Vector3.Distance(start, point) : Vector3.Distance(start, raw);
                    foreach (Character candidate in characters)
                    {
                        if (!candidate || candidate == source || !candidate.Alive ||
                            !candidate.CharacterController) continue;
                        GuardianCombatants.Body(candidate, out Vector3 position, out float height, out float radius);
                        // The capsule's inner segment has half-length height / 2 - radius, clamped
                        // at zero for short bodies, and is centered at half height. Its radius is
                        // widened by the bolt radius so the segment test acts as a sphere sweep.
                        float cylinder = Mathf.Max(0, height * .5f - radius);
                        Vector3 center = position + Vector3.up * height * .5f;
                        if (!BarrageRules.SegmentCapsule(start, raw, center - Vector3.up * cylinder,
                            center + Vector3.up * cylinder,
                            radius + (bolt.Id == UltimateRules.Shots ? UltimateRules.FinaleRadius : UltimateRules.Radius), out float hitT)) continue;
                        Vector3 candidatePoint = Vector3.Lerp(start, raw, hitT), diff = candidatePoint - start;
                        // A character hit farther than the current nearest is ignored, so the
                        // nearest of the world and the characters wins.
                        if (diff.sqrMagnitude > closest * closest) continue;
                        closest = diff.magnitude; point = candidatePoint; normal = -bolt.Direction; blocked = true;
                    }
                    // Age runs from Born to end, and the trail drops its oldest points beyond 18.
                    bolt.Position = blocked ? point : raw; bolt.Age = end - bolt.Born; bolt.Trail.Enqueue(bolt.Position);
                    while (bolt.Trail.Count > 18) bolt.Trail.Dequeue();
                    // A blocked bolt is deactivated, and its impact is recorded and passed to the
                    // callback once.
                    if (blocked)
                    {
                        bolt.Active = false;
                        UltimateImpact i = new UltimateImpact { Id = bolt.Id, Time = end, Position = point, Normal = normal };
                        Impacts.Add(i); if (impact != null) impact(i);
                    }
                    else if (bolt.Age >= UltimateRules.Lifetime) bolt.Active = false;
                }
                t = end;
            }
        }
    }
    internal static class UltimateMotion
    {
        /// <summary>Loads the ultimate motion clip and appends it as the ninth clip.</summary>
        internal static void Load(GuardianAsset asset, string directory)
        {
            // The reader and file are disposed at the end; a truncated file makes BinaryReader
            // throw EndOfStreamException.
            using (BinaryReader r = new BinaryReader(File.OpenRead(Path.Combine(directory, "ultimate-motion.bin"))))
            {
                if (new string(r.ReadChars(4)) != "GUM1") throw new InvalidDataException("Invalid ultimate motion header");
                GuardianAsset.Clip clip = new GuardianAsset.Clip { Name = r.ReadString() };
                int frames = r.ReadInt32();
                // Frame counts of 2 to 2000 are accepted, and times must be finite and strictly
                // increasing.
                if (frames < 2 || frames > 2000) throw new InvalidDataException("Invalid ultimate frames");
                clip.Times = new float[frames];
                for (int i = 0; i < frames; i++)
                {
                    float t = r.ReadSingle();
                    if (float.IsNaN(t) || float.IsInfinity(t) || i > 0 && t <= clip.Times[i - 1])
                        throw new InvalidDataException("Invalid ultimate timeline");
                    clip.Times[i] = t;
                }
                int channels = r.ReadInt32();
                // Allows up to four channels per node.
                if (channels < 1 || channels > asset.Nodes.Length * 4) throw new InvalidDataException("Invalid ultimate channels");
                clip.Channels = new GuardianAsset.Channel[channels];
                for (int i = 0; i < channels; i++)
                {
                    // An unknown node name yields -1 and rejects the channel.
                    string name = r.ReadString(); int node = Array.FindIndex(asset.Nodes, n => n.Name == name);
                    int path = r.ReadInt32(), width = r.ReadInt32();
                    // Paths 0 and 2 need width 3, path 1 needs width 4, and path 3 accepts any
                    // width from 1 to 32.
                    if (node < 0 || path < 0 || path > 3 ||
                        width < 1 || width > 32 || path < 3 &&
                        width != (path == 1 ? 4 : 3))
                        throw new InvalidDataException("Invalid ultimate channel " + name);
                    GuardianAsset.Channel channel = new GuardianAsset.Channel { Node = node, Path = path, Width = width,
                        Values = new float[frames * width] };
                    for (int j = 0; j < channel.Values.Length; j++)
                    {
                        float v = r.ReadSingle();
                        if (float.IsNaN(v) || float.IsInfinity(v)) throw new InvalidDataException("Invalid ultimate pose");
                        // Path 0 negates the first value of each 3-value frame, and path 1 negates
                        // the second and third of each 4-value frame.
                        if (path == 0 && j % width == 0 ||
                            path == 1 && (j % 4 == 1 || j % 4 == 2)) v = -v;
                        channel.Values[j] = v;
                    }
                    clip.Channels[i] = channel;
                }
                // The asset must hold exactly 8 clips, the duration must be within 0.001 of 12.2,
                // and every byte must be consumed. Every check runs before the asset changes, so
                // any failure leaves asset.Clips untouched.
                if (asset.Clips.Length != 8 || Mathf.Abs(clip.Duration - UltimateRules.Duration) > .001f ||
                    r.BaseStream.Position != r.BaseStream.Length) throw new InvalidDataException("Invalid ultimate layout");
                // The new clip lands at index 8, the value of UltimateRules.Clip.
                Array.Resize(ref asset.Clips, 9); asset.Clips[8] = clip;
            }
        }
    }
}
