using System.Collections.Generic;
using UnityEngine;

namespace AirStrike;

/// <summary>
/// Napalm strips where fire may spread: the strike's strip widened on every side by
/// Cfg.FireSpreadMargin, from the call until Cfg.FireSpreadSeconds after its last drop lands.
/// </summary>
internal static class FireZones
{
    private class Zone
    {
        public Vector3 Center;
        public Vector3 Dir;
        public float HalfLength;
        public float HalfWidth;
        public float Until;
    }

    private static readonly List<Zone> s_zones = new List<Zone>();

    /// <summary>last: when the last drop lands, in seconds from now.</summary>
    public static void Add(StrikeData data, float last)
    {
        var margin = Cfg.FireSpreadMargin;
        s_zones.Add(new Zone
        {
            Center = data.Target,
            Dir = data.Dir,
            HalfLength = data.Length / 2f + margin,
            HalfWidth = data.Width / 2f + margin,
            Until = Time.time + last + Cfg.FireSpreadSeconds,
        });
    }

    public static bool Contains(Vector3 point)
    {
        s_zones.RemoveAll(z => Time.time > z.Until);
        foreach (var z in s_zones)
        {
            var off = point - z.Center;
            off.y = 0f;
            var side = Vector3.Cross(Vector3.up, z.Dir);
            if (Mathf.Abs(Vector3.Dot(off, z.Dir)) <= z.HalfLength && Mathf.Abs(Vector3.Dot(off, side)) <= z.HalfWidth)
                return true;
        }
        return false;
    }
}
