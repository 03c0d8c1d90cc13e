using UnityEngine;

namespace AirStrike;

/// <summary>Flies the rocket model nose first to its target, reports the impact once, then is removed.</summary>
internal class RocketFlight : MonoBehaviour
{
    private const float Speed = 150f;       // m/s

    private Vector3 m_to;
    private System.Action<Vector3> m_impact;

    public void Init(Vector3 from, Vector3 to, System.Action<Vector3> impact)
    {
        m_to = to;
        m_impact = impact;
        transform.SetPositionAndRotation(from, Quaternion.LookRotation(to - from));
    }

    private void Update()
    {
        transform.position = Vector3.MoveTowards(transform.position, m_to, Speed * Time.deltaTime);
        if (transform.position != m_to) return;
        m_impact(m_to);
        Destroy(gameObject);
    }
}
