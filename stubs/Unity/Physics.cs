// Stand-in for the Unity engine (UnityEngine): layers, box colliders and physics queries.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

public struct LayerMask
{
    // Unity's built-in layers, then the game's from 8 on
    static readonly string[] s_names =
    {
        "Default", null, null, null, "Water", null, null, null,
        null, "character", "piece", "terrain", "item", "static_solid", "Default_small",
    };

    /// <summary>
    /// Looks names up in a fixed table, whereas Unity reads layer names from the project's
    /// settings.
    /// </summary>
    public static int NameToLayer(string layerName) => layerName == null ? -1 : Array.IndexOf(s_names, layerName);
    public static int GetMask(params string[] layerNames)
    {
        var mask = 0;
        foreach (var n in layerNames)
            if (NameToLayer(n) is var l && l >= 0) mask |= 1 << l;
        return mask;
    }
}

public class Collider : Component
{
    public virtual Bounds bounds => new(transform.position, Vector3.zero);
}

// An axis-aligned box: rotation is ignored
public class BoxCollider : Collider
{
    public Vector3 center;
    public Vector3 size = Vector3.one;
    public override Bounds bounds
    {
        get
        {
            var s = Vector3.Scale(size, transform.lossyScale);
            return new Bounds(transform.position + center, new Vector3(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z)));
        }
    }
}

public struct RaycastHit
{
    public Vector3 point;
    public Collider collider;
}

public static class Physics
{
    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
    {
        hitInfo = default;
        var d = direction.normalized;
        if (d.sqrMagnitude == 0f) return false;
        foreach (var c in Colliders(layerMask))
            if (Slab(c.bounds, origin, d, out var dist) && dist <= maxDistance)
            {
                maxDistance = dist;
                hitInfo = new RaycastHit { point = origin + d * dist, collider = c };
            }
        return hitInfo.collider != null;
    }

    public static bool Linecast(Vector3 start, Vector3 end, int layerMask) => Linecast(start, end, out _, layerMask);

    public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask) =>
        Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask);

    public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask) =>
        Colliders(layerMask).Where(c => (c.bounds.ClosestPoint(position) - position).sqrMagnitude <= radius * radius).ToArray();

    static IEnumerable<Collider> Colliders(int mask) =>
        GameObject.All.Where(g => (mask & (1 << g.layer)) != 0 && g.activeInHierarchy)
            .SelectMany(g => g.m_comps.OfType<Collider>()).ToList();

    // A ray starting inside the box does not hit it, as in Unity
    static bool Slab(Bounds b, Vector3 o, Vector3 d, out float t)
    {
        float near = float.NegativeInfinity, far = float.PositiveInfinity;
        float[] origin = { o.x, o.y, o.z }, dir = { d.x, d.y, d.z };
        float[] lo = { b.min.x, b.min.y, b.min.z }, hi = { b.max.x, b.max.y, b.max.z };
        t = 0f;
        for (var i = 0; i < 3; i++)
        {
            if (Math.Abs(dir[i]) < 1e-9f)
            {
                if (origin[i] < lo[i] || origin[i] > hi[i]) return false;
                continue;
            }
            float t1 = (lo[i] - origin[i]) / dir[i], t2 = (hi[i] - origin[i]) / dir[i];
            near = Math.Max(near, Math.Min(t1, t2));
            far = Math.Min(far, Math.Max(t1, t2));
            if (near > far) return false;
        }
        t = near;
        return near >= 0f;
    }
}
