/*
 * Steers a CharacterController toward a destination, checking collisions and ground along the way.
 * Tick drives it each frame: it replans on a timer or when the goal moves, skips corners it has
 * reached, probes the ground and sweeps a capsule ahead, then detours or stops if needed before
 * moving the controller in gravity substeps. Plan prefers a NavMesh path and falls back to
 * TerrainRoute, a straight line of sampled, supported ground that only works once the character
 * has been near the NavMesh. All probes share Ground, StepGround and ClearStepAt with the
 * StepHeight and MaximumDrop limits. RushRoute and RushStep are standalone checks, and RushStep
 * also moves.
 */
using UnityEngine;
using UnityEngine.AI;

namespace LeylineGuardian
{
    /// <summary>Collision-checked character steering along navigation corners or supported terrain.</summary>
    public sealed class GuardianNavigation
    {
        /// <summary>
        /// In degrees; it is copied onto the controller and turned into MinimumNormal, the flattest
        /// surface normal that still counts as floor.
        /// </summary>
        public const float SlopeLimit = 55f;
        /// <summary>
        /// StepHeight is the most a probe may climb and MaximumDrop the most it may descend between
        /// samples.
        /// </summary>
        public const float StepHeight = 0.95f, MaximumDrop = 1f;
        readonly CharacterController body;
        readonly Transform root;
        readonly int environmentMask;
        readonly NavMeshPath path = new NavMeshPath();
        readonly NavMeshQueryFilter filter;
        readonly GuardianTurning turning;
        /// <summary>
        /// lastGoal is the goal used for the last plan and drives replanning when the goal moves;
        /// lastProgressPosition is where stuck timing last restarted.
        /// </summary>
        Vector3 goal, lastGoal, velocity, lastProgressPosition;
        int corner;
        float repathClock, stuckClock, verticalSpeed;
        bool hasGoal;
        /// <summary>
        /// An empty array means there is no route; corner indexes the next corner to reach.
        /// </summary>
        Vector3[] corners = new Vector3[0];
        /// <summary>
        /// Either 1 or -1; it picks which side TryDetour tries first and flips when the character
        /// gets stuck.
        /// </summary>
        int detourSide = 1;
        /// <summary>
        /// Becomes true the first time Plan finds NavMesh near the feet and is never cleared here;
        /// it gates TerrainRoute and detours off the NavMesh.
        /// </summary>
        bool hasNavigationAnchor;

        public float Speed = 1.65f;
        public float ActualSpeed { get; private set; }
        /// <summary>
        /// True while unvisited corners remain.
        /// </summary>
        public bool HasPath { get { return corners.Length > 0 && corner < corners.Length; } }
        public Vector3[] Corners { get { return corners; } }
        public int CornerIndex { get { return corner; } }
        public string Status { get; private set; }

        /// <summary>
        /// Overwrites the controller's slope and step settings so Unity's own collision uses the
        /// same limits as the probes.
        /// </summary>
        public GuardianNavigation(CharacterController controller, int mask, int agentType, GuardianTurning steering = null)
        {
            body = controller; root = controller.transform; environmentMask = mask;
            body.slopeLimit = SlopeLimit; body.stepOffset = StepHeight;
            turning = steering ?? new GuardianTurning();
            filter = new NavMeshQueryFilter { agentTypeID = agentType, areaMask = NavMesh.AllAreas };
            lastProgressPosition = root.position;
            Status = "Idle";
        }

        public void Stop()
        {
            // Clears the route and horizontal motion only; verticalSpeed and the timers carry
            // over.
            hasGoal = false; corners = new Vector3[0]; corner = 0; velocity = Vector3.zero; ActualSpeed = 0f; Status = "Idle";
        }

        /// <summary>
        /// cos(55°) ≈ 0.574, so a hit whose normal.y is below this is treated as wall.
        /// </summary>
        static readonly float MinimumNormal = Mathf.Cos(SlopeLimit * Mathf.Deg2Rad);

        /// <summary>
        /// Casts from 1.6 above the point down 3.2, covering 1.6 either side, and keeps the nearest
        /// hit that is not part of this character or another Character and is not too steep.
        /// Nearest means highest surface in that window. Returns false if nothing qualifies.
        /// </summary>
        public bool Ground(Vector3 point, out RaycastHit ground)
        {
            ground = default(RaycastHit); float best = float.MaxValue; var found = false;
            foreach (var hit in Physics.RaycastAll(point + Vector3.up * 1.6f, Vector3.down, 3.2f, environmentMask, QueryTriggerInteraction.Ignore)) {
                if (!hit.collider || hit.collider.transform.IsChildOf(root) || hit.collider.GetComponentInParent<Character>() || hit.distance >= best || hit.normal.y < MinimumNormal - 0.001f) continue;
                ground = hit; best = hit.distance; found = true;
            }
            return found;
        }
        /// <summary>
        /// Checks directly under the point and then 0.3 further along the horizontal heading. Only
        /// that farther fallback is limited by step and drop against previous; callers check the
        /// direct hit themselves.
        /// </summary>
        bool StepGround(Vector3 previous, Vector3 point, out RaycastHit ground)
        {
            if (Ground(point, out ground)) return true;
            var direction = Vector3.ProjectOnPlane(point - previous, Vector3.up).normalized;
            return direction.sqrMagnitude > .01f && Ground(point + direction * .3f, out ground) &&
                ground.point.y - previous.y <= StepHeight && previous.y - ground.point.y <= MaximumDrop;
        }
        bool ClearStep(Vector3 offset) { return ClearStepAt(root.position, offset); }
        /// <summary>
        /// Checks without moving. It walks the horizontal displacement in 0.25 steps, so 1 m gives
        /// 4 samples, and each needs ground within StepHeight of the last and a clear capsule
        /// sweep. The final ground must end within 1.6 vertically of the destination.
        /// </summary>
        public bool RushRoute(Vector3 destination)
        {
            var displacement = Vector3.ProjectOnPlane(destination - root.position, Vector3.up);
            RaycastHit feet;
            if (!Ground(root.position, out feet)) return false;
            const float subStep = .25f;
            // The minimum of one sample means a zero displacement still tests ground at the
            // current position.
            var steps = Mathf.Max(1, Mathf.CeilToInt(displacement.magnitude / subStep));
            for (int step = 1; step <= steps; step++) {
                var sample = root.position + displacement * step / steps;
                sample.y = feet.point.y; RaycastHit next;
                if (!StepGround(feet.point, sample, out next) || Mathf.Abs(next.point.y - feet.point.y) > StepHeight ||
                    !ClearStepAt(feet.point, Vector3.ProjectOnPlane(next.point - feet.point, Vector3.up))) return false;
                feet = next;
            }
            return Mathf.Abs(feet.point.y - destination.y) < 1.6f;
        }
        /// <summary>
        /// Moves by offset and snaps to the ground height found, allowing 0.15 more than
        /// StepHeight. It succeeds if at least half the horizontal distance was covered, or if the
        /// offset is under 0.004.
        /// </summary>
        public bool RushStep(Vector3 offset)
        {
            RaycastHit ground;
            if (!StepGround(root.position, root.position + offset, out ground) ||
                Mathf.Abs(ground.point.y - root.position.y) > StepHeight + .15f || !ClearStep(offset)) return false;
            var start = root.position; body.Move(offset + Vector3.up * (ground.point.y - root.position.y));
            return offset.magnitude < .004f || Vector3.ProjectOnPlane(root.position - start, Vector3.up).magnitude >= offset.magnitude * .5f;
        }
        /// <summary>
        /// Sweeps a capsule 0.08 wider than the body. The bottom sphere is raised by StepHeight
        /// plus 0.08, so low ledges the controller can climb do not block. Only steep hits count,
        /// so ramps pass, and self and other Characters are ignored. A zero offset is clear.
        /// </summary>
        bool ClearStepAt(Vector3 feet, Vector3 offset)
        {
            var distance = offset.magnitude; if (distance < .00001f) return true;
            var radius = body.radius + .08f;
            var center = feet + root.rotation * body.center;
            var up = Vector3.up;
            var half = Mathf.Max(0f, body.height * .5f - radius);
            foreach (var obstacle in Physics.CapsuleCastAll(center - up * half + up * (StepHeight + .08f), center + up * half + up * .06f, radius, offset / distance, distance, environmentMask, QueryTriggerInteraction.Ignore))
                if (obstacle.collider && !obstacle.collider.transform.IsChildOf(root) &&
                    !obstacle.collider.GetComponentInParent<Character>() && obstacle.normal.y < MinimumNormal - .001f) return false;
            return true;
        }

        /// <summary>
        /// The start must sample NavMesh within 2 horizontally and 1.6 vertically, and the
        /// destination within 2.5 in both. If either fails, or the path is invalid, TerrainRoute is
        /// tried and Status records the failure. A partial path gives way to a terrain route when
        /// one exists. Otherwise corner starts at 1, because corner 0 is the start point.
        /// </summary>
        void Plan(Vector3 destination)
        {
            corners = new Vector3[0]; corner = 0;
            NavMeshHit start, end = default(NavMeshHit);
            var anchored = NavMesh.SamplePosition(root.position, out start, 2f, filter) && Mathf.Abs(start.position.y - root.position.y) < 1.6f;
            hasNavigationAnchor |= anchored;
            bool near = anchored && NavMesh.SamplePosition(destination, out end, 2.5f, filter) && Mathf.Abs(end.position.y - destination.y) <= 2.5f;
            if (!near) {
                if (!TerrainRoute(destination)) Status = "No connected navigation ground";
                return;
            }
            if (!NavMesh.CalculatePath(start.position, end.position, filter, path) || path.status == NavMeshPathStatus.PathInvalid) {
                if (!TerrainRoute(destination)) Status = "No safe route"; return;
            }
            corners = path.corners; corner = corners.Length > 1 ? 1 : 0;
            if (path.status != NavMeshPathStatus.PathComplete && TerrainRoute(destination)) return;
            Status = path.status == NavMeshPathStatus.PathComplete ? "Following" : "Following reachable ground";
        }
        /// <summary>
        /// Builds a two-corner route from here to the farthest point along the heading, capped at
        /// 12 m. Every step must have supported ground within the step and drop limits and a clear
        /// sweep, or nothing is set.
        /// </summary>
        bool TerrainRoute(Vector3 destination)
        {
            if (!hasNavigationAnchor) return false;
            var displacement = destination - root.position; displacement.y = 0f;
            var distance = Mathf.Min(12f, displacement.magnitude);
            if (distance < .01f) return false;
            var routeEnd = root.position + displacement.normalized * distance;
            RaycastHit feet;
            if (!Ground(root.position, out feet)) return false;
            // Samples every 0.3 m, so the full 12 m gives 40 checks.
            int steps = Mathf.CeilToInt(distance / .3f);
            for (int step = 1; step <= steps; step++) {
                var p = Vector3.Lerp(root.position, routeEnd, step / (float)steps);
                p.y = feet.point.y; RaycastHit ground;
                if (!StepGround(feet.point, p, out ground) || ground.point.y - feet.point.y > StepHeight ||
                    feet.point.y - ground.point.y > MaximumDrop || !ClearStepAt(feet.point, Vector3.ProjectOnPlane(ground.point - feet.point, Vector3.up))) return false;
                feet = ground;
            }
            corners = new[] { root.position, feet.point }; corner = 1; Status = "Following supported terrain";
            return true;
        }
        /// <summary>
        /// Sums horizontal lengths from the current position through each remaining corner.
        /// </summary>
        float RemainingDistance()
        {
            float remaining = 0f; var p = root.position;
            for (int i = corner; i < corners.Length; i++) { var d = corners[i]-p; d.y=0; remaining+=d.magnitude; p=corners[i]; }
            return remaining;
        }
        /// <summary>
        /// Tries 45° and 75° on the preferred side, then the same on the other side, at 1.2 m
        /// ahead. A candidate needs NavMesh within 0.35 (or an earlier anchor), ground within the
        /// step and drop limits, and a clear 0.9 sweep.
        /// </summary>
        bool TryDetour(Vector3 forward, out Vector3 direction)
        {
            direction = Vector3.zero;
            foreach (float angle in new[]{45f * detourSide, 75f * detourSide, -45f * detourSide, -75f * detourSide}) {
                var candidate = Quaternion.Euler(0f, angle, 0f) * forward;
                var sample = root.position + candidate * 1.2f;
                NavMeshHit hit; RaycastHit ground;
                bool sampled = NavMesh.SamplePosition(sample, out hit, .35f, filter);
                if ((sampled || hasNavigationAnchor) && Ground(sample, out ground) &&
                    ground.point.y - root.position.y <= StepHeight && root.position.y - ground.point.y <= MaximumDrop &&
                    ClearStep(candidate * .9f)) { direction=candidate; return true; }
            }
            return false;
        }
        public void Tick(Vector3 destination, float stoppingDistance, float dt, bool move, bool faceWhenStopped = false)
        {
            // A disabled controller or a non-positive dt means no motion this frame, which also
            // keeps the later division by dt safe.
            if (!body || !body.enabled || dt <= 0f) { ActualSpeed = 0f; return; }
            hasGoal = move; goal = destination; repathClock -= dt;
            Vector3 desiredVelocity = Vector3.zero; float remaining = 0f; bool moving = false;
            // 1.44 is 1.2², so a goal shift over 1.2 m replans at once; otherwise replanning
            // happens every 0.45 s.
            if (move && (repathClock <= 0f || (goal - lastGoal).sqrMagnitude > 1.44f)) { Plan(goal); lastGoal = goal; repathClock = .45f; }
            // Corners within 0.35 horizontally count as reached.
            while (move && HasPath) { var p=Vector3.ProjectOnPlane(corners[corner]-root.position, Vector3.up); if (p.magnitude>=.35f) break; corner++; }
            if (move && HasPath && RemainingDistance() > stoppingDistance) {
                var to = corners[corner]-root.position; to.y=0; to.Normalize();
                // The ground probe distance is clamped to 0.55–0.8. For Speed 1.65 and dt 0.02,
                // 0.033 + 0.15 = 0.183 is raised to 0.55.
                var next = root.position + to * Mathf.Clamp(Speed * dt + .15f, .55f, .8f);
                RaycastHit groundAhead;
                // When the probe finds unsafe ground, desiredVelocity stays zero and the character
                // brakes.
                if (!StepGround(root.position, next, out groundAhead) || groundAhead.point.y - root.position.y < -MaximumDrop || groundAhead.point.y - root.position.y > StepHeight + .15f) Status = "Stopping at unsafe terrain"; else {
                    // A failed detour stops steering and forces a replan within 0.1 s.
                    if (!ClearStep(to * Mathf.Max(.8f, Speed*dt+.15f))) { Vector3 side; if (TryDetour(to, out side)) { to=side; Status="Clearing obstacle"; } else { to=Vector3.zero; Status="Route blocked"; repathClock=Mathf.Min(repathClock,.1f); } }
                    if (to.sqrMagnitude>.01f) { root.rotation = turning.Step(root.rotation, to, dt, GuardianTurning.WalkRate); moving=true;
                        // Speed scales with how far the body faces the heading: 25% when
                        // perpendicular or behind, full speed when aligned.
                        var alignment = Mathf.Clamp01(Vector3.Dot(root.forward, to));
                        desiredVelocity = to * Speed * Mathf.Lerp(0.25f, 1f, alignment);
                        // Caps this frame's travel so it neither passes the stopping distance nor
                        // overshoots the current corner.
                        remaining = Mathf.Min(RemainingDistance()-stoppingDistance,
                            Vector3.ProjectOnPlane(corners[corner]-root.position, Vector3.up).magnitude); }
                }
            } else if (HasPath) Status="In range";
            // Not moving zeroes velocity at once instead of braking.
            if (!move) { velocity=Vector3.zero; Status="Holding attack"; }
            if (move && !moving) { if (faceWhenStopped) root.rotation = turning.Step(root.rotation, destination - root.position, dt, GuardianTurning.WalkRate); else turning.Stop(); }
            // Accelerates or brakes at 4 units/s² toward the desired velocity.
            velocity = Vector3.MoveTowards(velocity, desiredVelocity, 4f * dt);
            // Caps distance per frame at remaining; when not steering, remaining is 0 and velocity
            // becomes zero.
            velocity = Vector3.ClampMagnitude(velocity, Mathf.Max(0f, remaining) / dt);
            // Splits the move into steps of at most 1/25 s; dt 0.1 gives 3 substeps of 0.0333.
            var before=root.position; const float fixedStep=1f/25f; int substeps = Mathf.Max(1, Mathf.CeilToInt(dt/fixedStep)); float step=dt/substeps;
            // A grounded controller gets a constant -2 to stay on the floor; airborne falls at
            // 20/s² down to -18.
            for (int i=0;i<substeps;i++) { verticalSpeed = body.isGrounded ? -2f : Mathf.Max(-18f, verticalSpeed - 20f * step);
                body.Move((velocity + Vector3.up * verticalSpeed) * step); }
            var travelled = root.position-before; travelled.y=0f; ActualSpeed = travelled.magnitude/dt;
            // Time counts as stuck while it is trying to move above about 0.32 m/s yet stays
            // within 0.1 of the last progress point; any other frame restarts it there.
            if (move && desiredVelocity.sqrMagnitude>.1f && (root.position-lastProgressPosition).sqrMagnitude < .01f) stuckClock += dt; else { stuckClock=0f; lastProgressPosition=root.position; }
            // After 0.8 s stuck, it flips the detour side, replans next tick and drops velocity.
            if (stuckClock>.8f) { detourSide=-detourSide; repathClock=0f; stuckClock=0f; velocity=Vector3.zero; }
        }
    }
}
