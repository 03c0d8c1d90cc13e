using UnityEngine;

namespace AirStrike;

internal static class Wards
{
    /// <summary>
    /// True when the point, widened by radius, lies inside an active ward. Only the horizontal
    /// distance counts.
    /// </summary>
    public static bool Inside(Vector3 point, float radius = 0f)
    {
        foreach (var area in PrivateArea.m_allAreas)
        {
            if (!area || !area.IsEnabled()) continue;
            var off = area.transform.position - point;
            off.y = 0f;
            if (off.magnitude <= area.m_radius + radius) return true;
        }
        return false;
    }
}
