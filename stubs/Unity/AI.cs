// Stand-in for Unity's navigation: a flat floor at height 0 everywhere outside solid boxes.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.AI;

public enum ObstacleAvoidanceType
{
    LowQualityObstacleAvoidance = 1,
}

public enum NavMeshObstacleShape
{
    Box = 1,
}

public enum NavMeshPathStatus
{
    PathComplete = 0,
    PathInvalid = 2,
}

public struct NavMeshHit
{
    public Vector3 position;
}

public class NavMeshPath
{
    public Vector3[] corners = new Vector3[0];
    public NavMeshPathStatus status = NavMeshPathStatus.PathInvalid;
}

public static class NavMesh
{
    public const int AllAreas = -1;
    private const float AgentHeight = 1.8f;
    private const float AgentRadius = 0.3f;

    // The game's walls, floors' furniture and carving obstacles cut the floor; players, enemies
    // and items don't.
    private static readonly int BlockingLayers = LayerMask.GetMask("Default", "Room", "Colliders");

    private static List<(Transform transform, Vector3 center, Vector3 size)> Solids()
    {
        var solids = Object.FindObjectsOfType<BoxCollider>()
            .Where(b => b.Live && !b.isTrigger && (BlockingLayers & 1 << b.gameObject.layer) != 0)
            .Select(b => (b.transform, b.center, b.size)).ToList();
        solids.AddRange(Object.FindObjectsOfType<NavMeshObstacle>()
            .Where(o => o.isActiveAndEnabled && o.carving).Select(o => (o.transform, o.center, o.size)));
        return solids;
    }

    private static bool Blocked(Vector3 a, Vector3 b, List<(Transform transform, Vector3 center, Vector3 size)> solids) =>
        solids.Any(s => BoxCollider.Crosses(s.transform, s.center, s.size, a, b));

    private static bool Standable(Vector3 floor, List<(Transform transform, Vector3 center, Vector3 size)> solids) =>
        !Blocked(floor + Vector3.up * 0.05f, floor + Vector3.up * AgentHeight, solids);

    // Snaps to the floor under the point, or to the nearest free floor around it within reach.
    public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
    {
        hit = default;
        var solids = Solids();
        var floor = new Vector3(sourcePosition.x, 0f, sourcePosition.z);
        float height = Mathf.Abs(sourcePosition.y);
        for (float ring = 0f; ring * ring + height * height <= maxDistance * maxDistance; ring += 0.25f)
        {
            for (int i = 0; i < (ring == 0f ? 1 : 16); i++)
            {
                float angle = i * Mathf.PI / 8f;
                var at = floor + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * ring;
                if (!Standable(at, solids)) continue;
                hit = new NavMeshHit { position = at };
                return true;
            }
        }
        return false;
    }

    // The shortest walk along the floor: the straight line where nothing blocks it, else a bent
    // route through the corners of the solid boxes' footprints, widened by an agent's radius so
    // the route keeps clear of them. Complete where such a walk exists.
    public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
    {
        var solids = Solids();
        Vector3 from = new(sourcePosition.x, 0f, sourcePosition.z), to = new(targetPosition.x, 0f, targetPosition.z);
        var corners = Standable(from, solids) && Standable(to, solids) ? Walk(from, to, solids) : null;
        path.corners = corners ?? new Vector3[0];
        path.status = corners != null ? NavMeshPathStatus.PathComplete : NavMeshPathStatus.PathInvalid;
        return corners != null;
    }

    // A step is open when neither the feet nor the body meet a solid box on the way.
    private static bool Open(Vector3 a, Vector3 b, List<(Transform transform, Vector3 center, Vector3 size)> solids) =>
        !Blocked(a + Vector3.up * 0.1f, b + Vector3.up * 0.1f, solids) && !Blocked(a + Vector3.up * 1f, b + Vector3.up * 1f, solids);

    // Dijkstra's search over the open steps between the two ends and the free footprint corners;
    // null when the target can't be reached.
    private static Vector3[] Walk(Vector3 from, Vector3 to, List<(Transform transform, Vector3 center, Vector3 size)> solids)
    {
        if (Open(from, to, solids)) return new[] { from, to };
        var points = new List<Vector3> { from, to };
        foreach (var (transform, center, size) in solids)
        {
            var scale = transform.lossyScale;
            var reach = new Vector3(size.x * 0.5f + AgentRadius / Mathf.Abs(scale.x), 0f, size.z * 0.5f + AgentRadius / Mathf.Abs(scale.z));
            for (int i = 0; i < 4; i++)
            {
                var corner = transform.TransformPoint(center + new Vector3((i & 1) == 0 ? reach.x : -reach.x, 0f, (i & 2) == 0 ? reach.z : -reach.z));
                corner.y = 0f;
                if (Standable(corner, solids)) points.Add(corner);
            }
        }
        var distance = points.Select(_ => float.MaxValue).ToArray();
        var previous = new int[points.Count];
        var done = new bool[points.Count];
        distance[0] = 0f;
        for (int next = 0; next != 1;)
        {
            done[next] = true;
            for (int i = 1; i < points.Count; i++)
            {
                float through = distance[next] + Vector3.Distance(points[next], points[i]);
                if (done[i] || through >= distance[i] || !Open(points[next], points[i], solids)) continue;
                distance[i] = through;
                previous[i] = next;
            }
            next = -1;
            for (int i = 1; i < points.Count; i++)
                if (!done[i] && distance[i] < float.MaxValue && (next < 0 || distance[i] < distance[next])) next = i;
            if (next < 0) return null;
        }
        var route = new List<Vector3>();
        for (int at = 1; at != 0; at = previous[at]) route.Insert(0, points[at]);
        route.Insert(0, from);
        return route.ToArray();
    }
}

public class NavMeshAgent : Behaviour
{
    public float radius = 0.5f;
    public float height = 2f;
    public float speed = 3.5f;
    public float angularSpeed = 120f;
    public float acceleration = 8f;
    public float stoppingDistance;
    public ObstacleAvoidanceType obstacleAvoidanceType;
    private Vector3 target;
    private bool moving;

    public bool SetDestination(Vector3 target)
    {
        if (!NavMesh.SamplePosition(target, out var hit, 2f, NavMesh.AllAreas)) return false;
        this.target = hit.position;
        moving = true;
        return true;
    }

    public bool CalculatePath(Vector3 targetPosition, NavMeshPath path) =>
        NavMesh.CalculatePath(transform.position, targetPosition, NavMesh.AllAreas, path);

    // Walks straight toward the destination at its speed, facing the way it goes.
    private void Update()
    {
        if (!moving) return;
        var position = transform.position;
        var goal = new Vector3(target.x, position.y, target.z);
        var away = goal - position;
        if (away.magnitude <= Mathf.Max(stoppingDistance, 0.01f))
        {
            moving = false;
            return;
        }
        transform.position = Vector3.MoveTowards(position, goal, speed * Time.deltaTime);
        transform.rotation = Quaternion.LookRotation(away);
    }
}

public class NavMeshObstacle : Behaviour
{
    public NavMeshObstacleShape shape;
    public Vector3 center;
    public Vector3 size = Vector3.one;
    public bool carving;
}
