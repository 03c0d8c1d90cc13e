using UnityEngine;

namespace AirStrike;

/// <summary>
/// Marker on strike Aoe objects. Only tagged Aoe are filtered by the ShouldHit patch.
/// </summary>
public class StrikeAoe : MonoBehaviour
{
    // Задевать только врагов.
    public bool EnemiesOnly;
}
