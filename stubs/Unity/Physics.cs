// Stand-in for the Unity engine (UnityEngine): layers, colliders (axis-aligned boxes) and physics queries with real geometry.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

public struct LayerMask
{
    // The layers the code names: Unity's built-in ones, then the game's own from 8 on
    static readonly string[] s_names =
    {
        "Default", null, null, null, "Water", null, null, null,
        null, "character", "piece", "terrain", "item", "static_solid", "Default_small",
    };

    public int value;
    public static implicit operator int(LayerMask mask) => mask.value;
    public static implicit operator LayerMask(int value) => new() { value = value };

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

// Its world box is transform.position + center, size scaled by lossyScale; rotation is ignored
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
    public Vector3 point, normal;
    public float distance;
    public Collider collider;
}

public static class Physics
{
    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
    {
        hitInfo = Cast(origin, direction, maxDistance, layerMask).FirstOrDefault();
        return hitInfo.collider != null;
    }

    public static bool Linecast(Vector3 start, Vector3 end, int layerMask) => Linecast(start, end, out _, layerMask);

    public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask) =>
        Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask);

    public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask) =>
        Colliders(layerMask).Where(c => (c.bounds.ClosestPoint(position) - position).sqrMagnitude <= radius * radius).ToArray();

    // Colliders on active objects whose layer is in the mask
    static IEnumerable<Collider> Colliders(int mask) =>
        GameObject.All.Where(g => (mask & (1 << g.layer)) != 0 && g.activeInHierarchy)
            .SelectMany(g => g.m_comps.OfType<Collider>()).ToList();

    // All hits along the ray, nearest first
    static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float maxDistance, int mask)
    {
        var hits = new List<RaycastHit>();
        var d = direction.normalized;
        if (d.sqrMagnitude == 0f) return hits;
        foreach (var c in Colliders(mask))
            if (Slab(c.bounds, origin, d, out var dist, out var n) && dist <= maxDistance)
                hits.Add(new RaycastHit { point = origin + d * dist, normal = n, distance = dist, collider = c });
        hits.Sort((a, b) => a.distance.CompareTo(b.distance));
        return hits;
    }

    static float Axis(Vector3 v, int i) => i == 0 ? v.x : i == 1 ? v.y : v.z;

    // Ray against an axis-aligned box; a ray starting inside the box does not hit it, as in Unity
    static bool Slab(Bounds b, Vector3 o, Vector3 d, out float t, out Vector3 normal)
    {
        float near = float.NegativeInfinity, far = float.PositiveInfinity;
        Vector3 lo = b.min, hi = b.max;
        t = 0f;
        normal = default;
        for (var i = 0; i < 3; i++)
        {
            float oi = Axis(o, i), di = Axis(d, i), l = Axis(lo, i), h = Axis(hi, i);
            if (Math.Abs(di) < 1e-9f)
            {
                if (oi < l || oi > h) return false;
                continue;
            }
            float t1 = (l - oi) / di, t2 = (h - oi) / di, sign = -1f;
            if (t1 > t2) { (t1, t2) = (t2, t1); sign = 1f; }
            if (t1 > near)
            {
                near = t1;
                normal = new Vector3(i == 0 ? sign : 0f, i == 1 ? sign : 0f, i == 2 ? sign : 0f);
            }
            far = Math.Min(far, t2);
            if (near > far) return false;
        }
        if (near < 0f) return false;
        t = near;
        return true;
    }
}
