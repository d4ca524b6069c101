// Stand-in for the Unity engine: navigation queries and agents (no navigation mesh; walkable ground is found by physics).
namespace UnityEngine.AI
{
    public struct NavMeshHit
    {
        public Vector3 position;
        public float distance;
        public bool hit;
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;

        /// <summary>The nearest walkable point within maxDistance. With no navigation mesh here, walkable
        /// means solid ground straight below the point (or just above it, a little sunk in).</summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = default;
            float lift = Mathf.Min(0.5f, maxDistance);
            Vector3 from = sourcePosition + Vector3.up * lift;
            if (!Physics.Raycast(from, Vector3.down, out RaycastHit ground, maxDistance + lift, -1, QueryTriggerInteraction.Ignore)) return false;
            float distance = Vector3.Distance(ground.point, sourcePosition);
            if (distance > maxDistance) return false;
            hit = new NavMeshHit { position = ground.point, distance = distance, hit = true };
            return true;
        }
    }

    /// <summary>Holds its settings; it does not move anything.</summary>
    public class NavMeshAgent : Behaviour
    {
        public float speed { get; set; } = 3.5f;
    }
}
