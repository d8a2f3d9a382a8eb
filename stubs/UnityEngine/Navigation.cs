// Stand-in for Unity's navigation (UnityEngine.AI). There is no baked navigation mesh: the walkable
// surface is the physics ground, i.e. the upward-facing parts (slope up to 45 degrees, like a
// default agent) of non-trigger colliders on any layer that do not belong to a character (an
// object with a CharacterController among its parents). Paths are straight lines between two
// sampled ends; agent types and area masks are accepted and not distinguished.
namespace UnityEngine.AI
{
    public enum NavMeshPathStatus { PathComplete, PathInvalid }

    public struct NavMeshHit
    {
        internal NavMeshHit(Vector3 position) { this.position = position; hit = true; }
        public Vector3 position { get; }
        public bool hit { get; }
    }

    public struct NavMeshQueryFilter
    {
        public int agentTypeID { set { } }
        public int areaMask { set { } }
    }

    public sealed class NavMeshPath
    {
        public Vector3[] corners { get; private set; }
        public NavMeshPathStatus status { get; private set; }
        internal void Set(NavMeshPathStatus value, params Vector3[] corners) { status = value; this.corners = corners; }
    }

    public sealed class NavMeshAgent : Behaviour
    {
        public int agentTypeID { get; set; }
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;
        static readonly float Walkable = Mathf.Cos(45f * Mathf.Deg2Rad);
        const float PathSampleDistance = 1f;

        /// <summary>The walkable ground nearest to the point straight above or below it, within
        /// maxDistance.</summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, NavMeshQueryFilter filter)
        {
            hit = default;
            float best = float.PositiveInfinity;
            foreach (RaycastHit ground in Physics.RaycastAll(sourcePosition + Vector3.up * maxDistance, Vector3.down,
                2f * maxDistance, Physics.AllLayers, QueryTriggerInteraction.Ignore))
            {
                float distance = Vector3.Distance(ground.point, sourcePosition);
                if (ground.normal.y < Walkable - 1e-4f || distance > maxDistance || distance >= best
                    || ground.collider.GetComponentInParent<CharacterController>()) continue;
                best = distance;
                hit = new NavMeshHit(ground.point);
            }
            return hit.hit;
        }

        /// <summary>A straight path between the ground under both ends; invalid (and false) when an
        /// end has no ground within a metre.</summary>
        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, NavMeshQueryFilter filter, NavMeshPath path)
        {
            if (!SamplePosition(sourcePosition, out NavMeshHit start, PathSampleDistance, filter)
                || !SamplePosition(targetPosition, out NavMeshHit end, PathSampleDistance, filter))
            {
                path.Set(NavMeshPathStatus.PathInvalid);
                return false;
            }
            path.Set(NavMeshPathStatus.PathComplete, start.position, end.position);
            return true;
        }
    }
}
