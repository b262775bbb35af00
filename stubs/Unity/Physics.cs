// Stand-in for Unity's physics: box colliders, rigidbodies, line casts and trigger overlaps.
using System.Linq;

namespace UnityEngine;

public enum QueryTriggerInteraction
{
    UseGlobal = 0,
    Ignore = 1,
    Collide = 2,
}

public class Collider : Component
{
    public bool enabled = true;
    public bool isTrigger;
}

public class BoxCollider : Collider
{
    public Vector3 center;
    public Vector3 size = Vector3.one;

    internal bool Live => enabled && !destroyed && gameObject.activeInHierarchy;

    internal Bounds WorldBounds => transform.BoxToWorld(center, size * 0.5f);

    internal bool Crosses(Vector3 a, Vector3 b) => Crosses(transform, center, size, a, b);

    // Whether the segment from a to b passes through a box on the given transform, tested in the
    // box's own space so a turned or scaled box is exact.
    internal static bool Crosses(Transform transform, Vector3 center, Vector3 size, Vector3 a, Vector3 b)
    {
        var toLocal = transform.worldToLocalMatrix;
        Vector3 from = toLocal.MultiplyPoint3x4(a) - center, to = toLocal.MultiplyPoint3x4(b) - center;
        float enter = 0f, exit = 1f;
        for (int axis = 0; axis < 3; axis++)
        {
            float start = axis == 0 ? from.x : axis == 1 ? from.y : from.z;
            float delta = (axis == 0 ? to.x : axis == 1 ? to.y : to.z) - start;
            float half = (axis == 0 ? size.x : axis == 1 ? size.y : size.z) * 0.5f;
            if (Mathf.Abs(delta) < 1e-7f)
            {
                if (start < -half || start > half) return false;
                continue;
            }
            float t0 = (-half - start) / delta, t1 = (half - start) / delta;
            enter = Mathf.Max(enter, Mathf.Min(t0, t1));
            exit = Mathf.Min(exit, Mathf.Max(t0, t1));
            if (enter > exit) return false;
        }
        return true;
    }
}

public class Rigidbody : Component
{
    public bool isKinematic;
    public bool useGravity = true;
}

public static class Physics
{
    /// <summary>
    /// Only BoxColliders are tested, and UseGlobal here skips triggers; in Unity, UseGlobal follows
    /// Physics.queriesHitTriggers, which is true by default, so triggers are hit.
    /// </summary>
    public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        Object.FindObjectsOfType<BoxCollider>().Any(box => box.Live && (layerMask & 1 << box.gameObject.layer) != 0
            && (!box.isTrigger || queryTriggerInteraction == QueryTriggerInteraction.Collide) && box.Crosses(start, end));

    // Each frame, every pair of overlapping boxes where one is a trigger and one side has a
    // Rigidbody tells both sides' scripts OnTriggerStay.
    internal static void SendTriggers()
    {
        // Only OnTriggerStay is sent here; Unity also sends OnTriggerEnter and OnTriggerExit as
        // overlaps begin and end.
        var boxes = Object.FindObjectsOfType<BoxCollider>().Where(b => b.Live).ToArray();
        var bounds = boxes.Select(b => b.WorldBounds).ToArray();
        var bodies = boxes.Select(b => b.GetComponentInParent<Rigidbody>() != null).ToArray();
        for (int i = 0; i < boxes.Length; i++)
        {
            for (int j = i + 1; j < boxes.Length; j++)
            {
                if (!(boxes[i].isTrigger || boxes[j].isTrigger) || !(bodies[i] || bodies[j])) continue;
                if (boxes[i].gameObject == boxes[j].gameObject || !bounds[i].Intersects(bounds[j])) continue;
                Tell(boxes[i], boxes[j]);
                Tell(boxes[j], boxes[i]);
            }
        }
    }

    private static void Tell(BoxCollider receiver, BoxCollider other)
    {
        foreach (var script in receiver.gameObject.components.OfType<MonoBehaviour>().Where(s => s.isActiveAndEnabled).ToArray())
            Engine.Send(script, "OnTriggerStay", other);
    }
}
