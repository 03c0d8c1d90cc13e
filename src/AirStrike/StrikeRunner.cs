/*
 * Runs one bomb or napalm pass. StrikeData carries the parameters shared with every peer and
 * serialises them, and StrikeRunner replays the same pass locally from them. Begin hands Valkyries
 * strikes to ValkyrieRunner; otherwise Init lays out the drops from the shared seed, spawns the
 * bomber and starts the sound and message. Each Update moves the bomber, releases drops when their
 * time comes, animates their fall and lands them, and only the authority applies explosions or
 * napalm. The runner destroys itself once every drop has landed and the bomber has flown past.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace AirStrike;

// What a strike needs on every peer: planes and effects are cosmetic and local,
// damage and fire zones are decided by the authority.
internal class StrikeData
{
  public Vector3 Target;
  /// <summary>
  /// Direction of flight. Init crosses it with up to get the sideways axis.
  /// </summary>
  public Vector3 Dir;
  public StrikeMode Mode;
  /// <summary>
  /// Length in metres of the drop strip along Dir, centred on Target.
  /// </summary>
  public float Length;
  public float Width;
  public int Count;
  public float Speed;
  public float Altitude;
  public float Arrival;   // seconds until the aircraft is over the target
  public float Duration;  // Valkyries: how long the orbit lasts
  public int Seed;       // same seed everywhere, so every drop lands in the same place
  public string? Caller;

  /// <summary>
  /// The seed is drawn once here and then sent to peers, so every peer derives the same drops.
  /// </summary>
  public static StrikeData FromConfig(Vector3 target, Vector3 dir, StrikeMode mode, string caller)
  {
    if (mode == StrikeMode.Valkyries)
    {
      return new StrikeData
      {
        Target = target,
        Dir = dir,
        Mode = mode,
        Length = Cfg.HeliOrbitRadius,  // doubles as the orbit ring's radius
        Width = Cfg.HeliZone,
        Count = Cfg.HeliCount,
        Speed = Cfg.HeliSpeed,
        Altitude = Cfg.HeliAltitude,
        Arrival = Cfg.HeliArrival,
        Duration = Cfg.HeliOrbitSeconds,
        Seed = UnityEngine.Random.Range(1, int.MaxValue),
        Caller = caller,
      };
    }
    // Bombs and napalm share the fixed-wing settings and differ only in strip size and drop count;
    // Duration stays 0.
    bool napalm = mode == StrikeMode.Napalm;
    return new StrikeData
    {
      Target = target,
      Dir = dir,
      Mode = mode,
      Length = napalm ? Cfg.NapalmLength : Cfg.BombLength,
      Width = napalm ? Cfg.NapalmWidth : Cfg.BombWidth,
      Count = napalm ? Cfg.CanisterCount : Cfg.BombCount,
      Speed = Cfg.Speed,
      Altitude = Cfg.Altitude,
      Arrival = Cfg.Arrival,
      Seed = UnityEngine.Random.Range(1, int.MaxValue),
      Caller = caller,
    };
  }

  public ZPackage Write()
  {
    ZPackage pkg = new();
    // Format version, read first by Read. The field order below must match Read exactly.
    pkg.Write(2);
    pkg.Write(Target);
    pkg.Write(Dir);
    pkg.Write((int)Mode);
    pkg.Write(Length);
    pkg.Write(Width);
    pkg.Write(Count);
    pkg.Write(Speed);
    pkg.Write(Altitude);
    pkg.Write(Arrival);
    pkg.Write(Duration);
    pkg.Write(Seed);
    // A null caller is written as an empty string.
    pkg.Write(Caller ?? "");
    return pkg;
  }

  public static StrikeData? Read(ZPackage pkg)
  {
    int version = pkg.ReadInt();
    if (version != 2) return null;  // other versions are incompatible
    return new StrikeData
    {
      Target = pkg.ReadVector3(),
      Dir = pkg.ReadVector3(),
      Mode = (StrikeMode)pkg.ReadInt(),
      Length = pkg.ReadSingle(),
      Width = pkg.ReadSingle(),
      Count = pkg.ReadInt(),
      Speed = pkg.ReadSingle(),
      Altitude = pkg.ReadSingle(),
      Arrival = pkg.ReadSingle(),
      Duration = pkg.ReadSingle(),
      Seed = pkg.ReadInt(),
      Caller = pkg.ReadString(),
    };
  }
}

internal class StrikeRunner : MonoBehaviour
{
  /// <summary>
  /// Downward acceleration for fall times, in m/s². Fall time is sqrt(2h / g), so a 125 m drop
  /// takes sqrt(250 / 20) ≈ 3.54 s.
  /// </summary>
  private const float Gravity = 20.0f;
  private const float FlyPast = 1100.0f;  // overshoot past the target line

  //-------------------------------------------------------------------

  private class Drop
  {
    public float Along;            // metres along the line of flight from the target
    public float Side;
    public float Release;          // strike time of release
    /// <summary>
    /// Fall time in seconds. Init first estimates it, and Release recomputes it from the real
    /// heights.
    /// </summary>
    public float Fall;
    public bool Released;
    public bool Landed;
    public bool Water;
    public bool OnTerrain;
    /// <summary>
    /// Release point below the bomber; Impact is where the drop is found to land.
    /// </summary>
    public Vector3 Start;
    public Vector3 Impact;
    public GameObject? Model;
    public float Spin;
  }

  /// <summary>
  /// One entry per drop, in seed order. Release uses the index to pick which bombs whistle.
  /// </summary>
  private readonly List<Drop> m_drops = new();
  /// <summary>
  /// Strike time at which the bomber is FlyPast metres beyond the target.
  /// </summary>
  private float m_end;

  //-------------------------------------------------------------------

  private StrikeData m_data = null!;
  private bool m_authority;
  /// <summary>
  /// Seconds since the runner started. Release, Arrival and m_end are all times on this clock.
  /// </summary>
  private float m_time;
  private float m_flightY;
  private Vector3 m_side;
  private GameObject? m_bomber;

  public static void Begin(StrikeData data, bool authority)
  {
    if (data.Mode == StrikeMode.Valkyries)
    {
      ValkyrieRunner.Begin(data, authority);
      return;
    }
    GameObject go = new("AirStrike_Run");
    go.AddComponent<StrikeRunner>().Init(data, authority);
  }

  private void Init(StrikeData data, bool authority)
  {
    // The mask is looked up once and then shared by all runners.
    if (s_impactMask == 0) s_impactMask = LayerMask.GetMask("terrain", "piece");
    m_data = data;
    m_authority = authority;
    // Horizontal and perpendicular to the run, so Side offsets stay level.
    m_side = Vector3.Cross(Vector3.up, data.Dir).normalized;
    m_flightY = FlightHeight();

    System.Random rng = new(data.Seed);
    // Splits the strip into equal slots, with each drop at a slot centre jittered by up to a
    // quarter slot. Length 80 and Count 8 give pitch 10 and centres at −35, −25, … 35.
    float pitch = data.Length / data.Count;
    float last = 0;
    for (int k = 0; k < data.Count; ++k)
    {
      Drop drop = new()
      {
        Along = -data.Length / 2 + pitch * (k + 0.5f) + ((float)rng.NextDouble() - 0.5f) * pitch * 0.5f,
        Side = (k % 2 == 0 ? -1.0f : 1.0f) * data.Width * 0.22f + ((float)rng.NextDouble() - 0.5f) * data.Width * 0.35f,
        Spin = 200.0f + (float)rng.NextDouble() * 300.0f,
      };
      // Release time from an estimated fall; the true impact is found at release.
      float ground = GroundEstimate(StripPoint(drop));
      // At least 5 m of height is assumed, so the fall time is never zero.
      drop.Fall = Mathf.Sqrt(2.0f * Mathf.Max(5.0f, m_flightY - ground) / Gravity);
      // At release the plane is over Along − Speed·Fall/2, and a drop that starts at plane speed
      // and slows linearly to zero covers exactly that half distance. With Speed 60, Fall 3 s,
      // Along 0 and Arrival 20, the release comes at 18.5 s.
      drop.Release = data.Arrival + (drop.Along - data.Speed * drop.Fall / 2.0f) / data.Speed;
      // Expected time of the final landing, used to time the fire zones and the music.
      last = Mathf.Max(last, drop.Release + drop.Fall);
      m_drops.Add(drop);
    }
    // For example, at 100 m/s the run ends 11 s after arrival.
    m_end = data.Arrival + FlyPast / data.Speed;

    m_bomber = Visuals.NewBomber();
    // The bomber starts where it is at strike time 0, Speed × Arrival metres before the target.
    m_bomber.transform.SetPositionAndRotation(PlaneAt(0.0f), Quaternion.LookRotation(data.Dir));
    Visuals.NewSource(m_bomber, Sounds.Engine, Cfg.EngineVolume, 70.0f, 2500.0f, true);

    // Fire zones, timed from when the last drop lands.
    if (data.Mode == StrikeMode.Napalm) FireZones.Add(data, last);

    Player local = Player.m_localPlayer;
    // Only players within hearing distance of the target get the music and message. The music runs
    // 20 s past the final landing.
    if (local && Vector3.Distance(local.transform.position, data.Target) <= Cfg.HearRadius)
    {
      Sounds.PlayStrike(last + 20.0f, Sounds.Voice, Sounds.Music);
      string text = authority
        ? Loc.T("$airstrike_called")
        : Loc.T("$airstrike_called_by", data.Caller!);
      MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, text);
    }
  }

  // The point on the run line for a drop's offset along and across.
  private Vector3 StripPoint(Drop d) => m_data.Target + m_data.Dir * d.Along + m_side * d.Side;

  /// <summary>
  /// Straight, level flight at m_flightY, over the target exactly at t = Arrival.
  /// </summary>
  private Vector3 PlaneAt(float t) => new Vector3(m_data.Target.x, m_flightY, m_data.Target.z) +
                                      m_data.Dir * (m_data.Speed * (t - m_data.Arrival));

  // The generated terrain height, but never more than 50 m below the given point.
  private static float GroundEstimate(Vector3 p) => Mathf.Max(WorldGenerator.instance != null
                                                      ? WorldGenerator.instance.GetHeight(p.x, p.z)
                                                      : p.y, p.y - 50);

  // The requested altitude above the target, raised to stay at least 50 m over the ground along the run.
  private float FlightHeight()
  {
    float height = m_data.Target.y + m_data.Altitude;
    if (WorldGenerator.instance == null) return height;
    // Checks every 25 m, from the bomber's starting point to FlyPast metres beyond the target.
    for (float along = -m_data.Speed * m_data.Arrival; along <= FlyPast; along += 25.0f)
    {
      Vector3 p = m_data.Target + m_data.Dir * along;
      height = Mathf.Max(height, WorldGenerator.instance.GetHeight(p.x, p.z) + 50.0f);
    }
    return height;
  }

  // Terrain and building pieces: drops land on whatever is built under the run.
  private static int s_impactMask;

  private void FindImpact(Drop d)
  {
    Vector3 start = StripPoint(d);
    // The ray starts 10 m above flight height and reaches 2000 m down, so any terrain or piece
    // under the strip is found.
    if (Physics.Raycast(new Vector3(start.x, m_flightY + 10.0f, start.z), Vector3.down, out RaycastHit hit,
          2000.0f, s_impactMask))
    {
      d.Impact = hit.point;
      // True only for the terrain heightmap; a building piece counts as not terrain.
      d.OnTerrain = hit.collider.GetComponent<Heightmap>() != null;
    }
    else
    {
      // With no collider hit, the height comes from the zone system, or else from the generator
      // estimate.
      start.y = ZoneSystem.instance ? ZoneSystem.instance.GetGroundHeight(start) : GroundEstimate(start);
      d.Impact = start;
      d.OnTerrain = true;
    }
    // A liquid surface above the hit point is where the drop lands.
    float liquid = Floating.GetLiquidLevel(d.Impact, 1.0f, LiquidType.All);
    if (liquid > d.Impact.y)
    {
      d.Impact.y = liquid;
      d.Water = true;
      d.OnTerrain = false;
    }
  }

  private void Update()
  {
    m_time += Time.deltaTime;
    if (m_bomber) m_bomber.transform.position = PlaneAt(m_time);

    bool busy = false;
    foreach (Drop d in m_drops)
    {
      // busy stays false only when every drop has landed, so the runner waits for the last landing
      // even after the bomber has passed.
      if (d.Landed) continue;
      busy = true;

      if (!d.Released)
      {
        // Drops wait for their own release time, whatever their order in the list, and still count
        // as busy while waiting.
        if (m_time < d.Release) continue;
        Release(d);
      }

      float elapsed = m_time - d.Release;
      if (elapsed >= d.Fall)
      {
        Land(d);
        continue;
      }
      float u = elapsed / d.Fall;
      // Horizontal speed dies away while the fall accelerates.
      Vector3 pos = Vector3.Lerp(d.Start, d.Impact, 2.0f * u - u * u);
      pos.y = d.Start.y + (d.Impact.y - d.Start.y) * u * u;
      // Derivatives of those curves, used only to point bombs along their path.
      Vector3 vel = (d.Impact - d.Start) * ((2.0f - 2.0f * u) / d.Fall);
      vel.y = (d.Impact.y - d.Start.y) * 2.0f * u / d.Fall;
      d.Model!.transform.position = pos;
      if (m_data.Mode == StrikeMode.Bombs)
      {
        // LookRotation needs a non-zero direction.
        if (vel.sqrMagnitude > 0.01f) d.Model.transform.rotation = Quaternion.LookRotation(vel);
      }
      else
      {
        // Canisters tumble about the side axis instead of pointing along their flight.
        d.Model.transform.Rotate(m_side, d.Spin * Time.deltaTime, Space.Self);
      }
    }

    // The runner is removed only after all drops have landed and the bomber has passed m_end.
    if (!busy && m_time > m_end) Destroy(gameObject);
  }

  private void Release(Drop d)
  {
    d.Released = true;
    FindImpact(d);
    // Released 2 m below the bomber at a fifth of the sideways offset, so drops leave near the
    // fuselage and spread out as they fall.
    d.Start = PlaneAt(d.Release) + Vector3.down * 2.0f + m_side * (d.Side * 0.2f);
    // The release time is already fixed, so a better height estimate here shifts only when the
    // drop lands.
    d.Fall = Mathf.Sqrt(2.0f * Mathf.Max(5.0f, d.Start.y - d.Impact.y) / Gravity);

    bool bombs = m_data.Mode == StrikeMode.Bombs;
    d.Model = bombs ? Visuals.NewBomb() : Visuals.NewCanister();
    d.Model.transform.SetPositionAndRotation(d.Start, Quaternion.LookRotation(m_data.Dir));
    // Only every third bomb whistles, so the whines don't pile up.
    if (bombs && m_drops.IndexOf(d) % 3 == 0)
    {
      // The whistle length matches this fall to the nearest tenth of a second.
      Visuals.NewSource(d.Model, Sounds.Whistle(d.Fall), 0.6f * Cfg.EngineVolume,
        25.0f, 500.0f, false);
    }
  }

  private void Land(Drop d)
  {
    d.Landed = true;
    if (d.Model) Destroy(d.Model);
    bool bombs = m_data.Mode == StrikeMode.Bombs;
    // Every peer shakes its own camera; bombs shake wider and harder than napalm.
    if (GameCamera.instance) GameCamera.instance.AddShake(d.Impact, bombs ? 80.0f : 50.0f, bombs ? 2.5f : 1.0f, false);
    // Other peers stop here, so damage and fire come only from the authority.
    if (!m_authority) return;

    // Explode is told whether the impact is dry terrain.
    if (bombs) Effects.Explode(d.Impact, d.OnTerrain && !d.Water);
    else Effects.Napalm(d.Impact, d.Water, m_data, m_side);
  }

  /// <summary>
  /// Cleans up the bomber and any drop still in the air, including when the runner is destroyed
  /// early.
  /// </summary>
  private void OnDestroy()
  {
    if (m_bomber) Destroy(m_bomber);
    foreach (Drop d in m_drops) if (d.Model) Destroy(d.Model);
  }
}
