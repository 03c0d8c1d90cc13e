/*
 * Moves a bullet streak from start to end at a fixed 800 m/s and redraws its 3 m line behind the
 * head every frame. It calls the arrival callback once, when the end is reached, then destroys
 * itself. Init must run before the first Update, because Update relies on m_line and m_arrived.
 */
using UnityEngine;

namespace AirStrike;

/// <summary>A bullet's streak: flies to its end point, reports the arrival once, then is removed.</summary>
internal class Tracer : MonoBehaviour
{
    private const float Speed = 800f;       // m/s
    private const float StreakLength = 3f;
    private static readonly Color StreakColor = new Color(1f, 0.85f, 0.4f, 1f);

    private Vector3 m_end, m_dir;
    private System.Action m_arrived;
    private LineRenderer m_line;

    public void Init(Vector3 start, Vector3 end, System.Action arrived)
    {
        transform.position = start;
        m_end = end;
        m_dir = (end - start).normalized;
        m_arrived = arrived;
        m_line = Visuals.NewLine(transform, "streak");
        m_line.startColor = m_line.endColor = StreakColor;
        m_line.positionCount = 2;
        Draw();
    }

    private void Update()
    {
        transform.position = Vector3.MoveTowards(transform.position, m_end, Speed * Time.deltaTime);
        Draw();
        // MoveTowards lands exactly on m_end once it is within one step, so this test ends the
        // flight. For example, 400 m at 800 m/s and 30 frames a second takes 15 frames.
        if (transform.position != m_end) return;
        m_arrived();
        Destroy(gameObject);
    }

    private void Draw()
    {
        var head = transform.position;
        m_line.SetPositions(new[] { head - m_dir * StreakLength, head });
    }
}
