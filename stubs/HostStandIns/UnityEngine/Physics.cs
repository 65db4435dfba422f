// Stands in for Unity's physics module (Physics, Collider, CapsuleCollider, Rigidbody, RaycastHit, LayerMask):
// queries are answered by distance and ray tests against the bounds of the enabled colliders that exist.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

public class Collider : Component
{
    public bool enabled { get; set; } = true;

    // A plain collider is a point at its transform; CapsuleCollider and BoxCollider have a size.
    public virtual Bounds bounds => new(transform.position, Vector3.zero);
}

public class CapsuleCollider : Collider
{
    public Vector3 center { get; set; }
    public float radius { get; set; } = 0.5f;
    public float height { get; set; } = 2f;

    public override Bounds bounds
    {
        get
        {
            Vector3 s = transform.lossyScale;
            var size = new Vector3(2f * radius * MathF.Abs(s.x), height * MathF.Abs(s.y), 2f * radius * MathF.Abs(s.z));
            return new Bounds(transform.TransformPoint(center), size);
        }
    }
}

// Not named by the plug-in: it gives the host's world solid ground and walls for the queries to find.
public class BoxCollider : Collider
{
    public Vector3 center { get; set; }
    public Vector3 size { get; set; } = Vector3.one;

    public override Bounds bounds => Renderer.World(transform, new Bounds(center, size));
}

public class Rigidbody : Component
{
    public Vector3 velocity { get; set; }
}

public struct RaycastHit
{
    public Collider collider { get; internal set; }
    public float distance { get; internal set; }
    public Vector3 point { get; internal set; }
    public Vector3 normal { get; internal set; }
}

public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

public static class LayerMask
{
    // Layer names get numbers in the order they are first asked for; 0 is "Default".
    static readonly List<string> Names = new() { "Default" };

    public static int NameToLayer(string layerName)
    {
        int i = Names.IndexOf(layerName);
        // Unity returns -1 for a name not defined in the project's layers. Here any new name takes
        // the next free number until 32 layers exist, and only after that does an unknown name
        // give -1.
        if (i < 0 && Names.Count < 32) { Names.Add(layerName); i = Names.Count - 1; }
        return i;
    }

    public static int GetMask(params string[] layerNames) =>
        layerNames.Select(NameToLayer).Where(i => i >= 0).Aggregate(0, (mask, i) => mask | 1 << i);
}

public static class Physics
{
    static readonly HashSet<(Collider, Collider)> Ignored = new();

    static IEnumerable<Collider> Colliders(int layerMask) =>
        HostLoop.LiveGameObjects.Where(go => go.activeInHierarchy && (layerMask & 1 << go.layer) != 0)
            .SelectMany(go => go._components.OfType<Collider>()).Where(c => c.enabled).ToList();

    /// <summary>
    /// Unlike Unity, which tests the colliders' real shapes, the distance here is measured to each
    /// collider's axis-aligned bounds, so a capsule's box corners count as overlapping.
    /// </summary>
    public static Collider[] OverlapSphere(Vector3 position, float radius) =>
        Colliders(-1).Where(c => DistanceToBox(position, c.bounds) <= radius).ToArray();

    /// <summary>
    /// The capsule is tested as a box of half-size radius swept along the segment, so it can report
    /// overlaps near box corners that a real capsule misses. queryTriggerInteraction is ignored.
    /// </summary>
    public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
        Sweep(start, end - start, 1f, Vector3.one * radius, layerMask, true).Any();

    public static bool Linecast(Vector3 start, Vector3 end, int layerMask) => Sweep(start, end - start, 1f, Vector3.zero, layerMask, false).Any();

    public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
        Linecast(start, end, layerMask);

    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance) =>
        Raycast(origin, direction, out hitInfo, maxDistance, -1);

    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask,
        QueryTriggerInteraction queryTriggerInteraction) => Raycast(origin, direction, out hitInfo, maxDistance, layerMask);

    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
    {
        hitInfo = Sweep(origin, direction.normalized, maxDistance, Vector3.zero, layerMask, false).OrderBy(h => h.distance).FirstOrDefault();
        return hitInfo.collider is not null;
    }

    public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask,
        QueryTriggerInteraction queryTriggerInteraction) => Sweep(origin, direction.normalized, maxDistance, Vector3.zero, layerMask, false).ToArray();

    public static RaycastHit[] RaycastAll(Ray ray, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
        Sweep(ray.origin, ray.direction, maxDistance, Vector3.zero, layerMask, false).ToArray();

    public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask) =>
        Sweep(origin, direction.normalized, maxDistance, Vector3.one * radius, layerMask, true).ToArray();

    // The capsule is swept as the box around it, from its middle.
    public static bool CapsuleCast(Vector3 point1, Vector3 point2, float radius, Vector3 direction, float maxDistance, int layerMask,
        QueryTriggerInteraction queryTriggerInteraction)
    {
        Vector3 half = (point2 - point1) * 0.5f;
        var extents = new Vector3(radius + MathF.Abs(half.x), radius + MathF.Abs(half.y), radius + MathF.Abs(half.z));
        return Sweep(point1 + half, direction.normalized, maxDistance, extents, layerMask, false).Any();
    }

    public static bool GetIgnoreCollision(Collider collider1, Collider collider2) =>
        Ignored.Contains((collider1, collider2)) || Ignored.Contains((collider2, collider1));

    public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore)
    {
        if (ignore) Ignored.Add((collider1, collider2));
        else { Ignored.Remove((collider1, collider2)); Ignored.Remove((collider2, collider1)); }
    }

    public static void SyncTransforms() { }

    static float DistanceToBox(Vector3 p, Bounds b) => Vector3.Distance(p, Vector3.Max(b.min, Vector3.Min(b.max, p)));

    // Hits of the segment origin + direction * [0, maxDistance] against each collider's bounds grown by the swept
    // shape's extents. Colliders the shape overlaps at the start count only where startHits is set (the *All
    // casts and checks), as in the engine.
    static IEnumerable<RaycastHit> Sweep(Vector3 origin, Vector3 direction, float maxDistance, Vector3 extents, int layerMask, bool startHits)
    {
        foreach (var c in Colliders(layerMask))
        {
            Bounds b = c.bounds;
            Vector3 lo = b.min - extents, hi = b.max + extents;
            float enter = 0f, exit = maxDistance;
            int axis = -1;
            bool miss = false;
            for (int i = 0; i < 3 && !miss; i++)
            {
                float o = origin[i], d = direction[i];
                if (MathF.Abs(d) < 1e-8f) { miss = o < lo[i] || o > hi[i]; continue; }
                float t1 = (lo[i] - o) / d, t2 = (hi[i] - o) / d;
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > enter) { enter = t1; axis = i; }
                exit = MathF.Min(exit, t2);
                miss = enter > exit;
            }
            if (miss || axis < 0 && !startHits) continue;
            var normal = Vector3.zero;
            if (axis == 0) normal.x = -MathF.Sign(direction.x);
            else if (axis == 1) normal.y = -MathF.Sign(direction.y);
            else if (axis == 2) normal.z = -MathF.Sign(direction.z);
            yield return new RaycastHit { collider = c, distance = enter, point = origin + direction * enter, normal = normal };
        }
    }
}
