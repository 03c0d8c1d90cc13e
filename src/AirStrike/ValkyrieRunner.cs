/*
 * Flies a helicopter squadron strike on each machine that runs it. Begin creates a runner, Init
 * bakes one sampled path per helicopter from the StrikeData alone, and Update moves each model
 * along its path by the runner's own elapsed time. Only the authority runs Fight, which picks
 * targets with its seeded generator and passes each shot to Net.SendFire. PlayFire takes the same
 * values and replays a gun burst or rocket, applying damage only on the authority. Runners are
 * registered by seed in s_active for Find, and each destroys itself and its models after the exit
 * leg.
 */
namespace AirStrike;

using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Random = System.Random;

// A gunship squadron run: pre-baked deterministic paths (every machine
// animates the same), two fixed barrels per helicopter bursting 6-10 rounds
// at the nearest visible enemy on that side, and rockets fired in pairs at
// the toughest enemy. The authority alone decides who and how much.
class ValkyrieRunner : MonoBehaviour
{
    /// <summary>
    /// Path sample step, giving 20 samples per second of strike time.
    /// </summary>
    const float Dt = 0.05f;
    /// <summary>
    /// Orbit speed in m/s, and the lowest speed BuildPath aims for before the exit.
    /// </summary>
    const float OrbitSpeed = 20f;
    const float ExitSeconds = 22f;
    const float RoundInterval = 0.1f;
    /// <summary>
    /// Minimum height kept above the generated ground height along each path.
    /// </summary>
    const float GroundClearance = 22f;

    /// <summary>
    /// Shot kinds sent with each fire; PlayFire treats anything other than Gun as a rocket.
    /// </summary>
    public const int Gun = 0;
    public const int RocketShot = 1;

    // Left-side barrel, right-side barrel, pylon ends (model space)
    static readonly Vector3 LeftGun = new(-1.15f, 1.45f, 0.3f);
    static readonly Vector3 RightGun = new(1.15f, 1.45f, 0.3f);
    static readonly Vector3 LeftPod = new(-1.3f, 1f, 1.2f);
    static readonly Vector3 RightPod = new(1.3f, 1f, 1.2f);

    /// <summary>
    /// Live runners keyed by strike seed; a later runner with the same seed replaces the entry.
    /// </summary>
    static readonly Dictionary<int, ValkyrieRunner> s_active = new();

    static int s_losMask;
    static int s_groundMask;

    class Heli
    {
        public Sample[] Path;
        public GameObject Model;
        public float NextLeft;
        public float NextRight;
        public float NextRocket;
        public int Rockets;
        public bool RocketSide;
    }

    struct Sample
    {
        public Vector3 Pos;
        public float Yaw;
        public float Pitch;
        public float Roll;
    }

    readonly List<Heli> m_helis = new();
    readonly List<Character> m_enemies = new();

    StrikeData m_data;
    bool m_authority;
    /// <summary>
    /// Seconds since this runner was created; Arrival, orbit and end times are compared against it.
    /// </summary>
    float m_time;
    float m_orbitStart;
    float m_orbitEnd;
    float m_end;
    /// <summary>
    /// Seeded from the strike seed; only the authority's firing decisions draw from it.
    /// </summary>
    Random m_rng;

    public static void Begin(StrikeData data, bool authority)
    {
        GameObject go = new("AirStrike_Valkyries");
        go.AddComponent<ValkyrieRunner>().Init(data, authority);
    }

    public static ValkyrieRunner Find(int seed)
    {
        // The Unity bool check also gives null for a runner that was destroyed but is still in the
        // map.
        return s_active.TryGetValue(seed, out ValkyrieRunner r) && r ? r : null;
    }

    // Living, untamed non-players that are neither player faction nor
    // harmless wildlife
    public static bool IsEnemy(Character c)
    {
        if (!c || c.IsDead() || c.IsPlayer() || c.IsTamed()) return false;
        Character.Faction f = c.GetFaction();
        return f != Character.Faction.Players && f != Character.Faction.AnimalsVeg;
    }

    void Init(StrikeData data, bool authority)
    {
        // Masks are built once and shared by all runners; zero means they are not built yet.
        if (s_losMask == 0)
        {
            s_losMask = LayerMask.GetMask("terrain", "static_solid");
            s_groundMask = LayerMask.GetMask("terrain", "piece", "static_solid");
        }

        m_data = data;
        m_authority = authority;
        m_rng = new Random(data.Seed);
        m_orbitStart = data.Arrival;
        m_orbitEnd = data.Arrival + data.Duration;
        // E.g. Arrival 20 and Duration 30 end the orbit at 50 and remove the runner after 72.
        m_end = m_orbitEnd + ExitSeconds;
        s_active[data.Seed] = this;

        for (int i = 0; i < data.Count; i++)
        {
            // Fire times are staggered by index: helicopter 2 opens its left gun 1.2 s before
            // orbit start, its right 0.6 s before, and rockets 6 s after.
            Heli heli = new()
            {
                Path = BuildPath(i, data.Count),
                Model = Visuals.NewHuey(),
                NextLeft = m_orbitStart - 2f + i * 0.4f,
                NextRight = m_orbitStart - 2f + i * 0.7f,
                NextRocket = m_orbitStart + 3f + i * 1.5f,
                Rockets = Cfg.Rockets,
            };
            // Puts the model on its first sample before the first Update.
            Place(heli, 0f);
            Visuals.NewSource(heli.Model, Sounds.Rotor, 0.8f * Cfg.EngineVolume, 30f, 1200f, loop: true);
            m_helis.Add(heli);
        }

        Player local = Player.m_localPlayer;
        // Music and the call message reach only a local player within HearRadius of the target;
        // the authority sees its own call text, others see the caller's name.
        if (local && Vector3.Distance(local.transform.position, data.Target) <= Cfg.HearRadius)
        {
            Sounds.PlayStrike(m_end, null, Sounds.ValkyriesMusic);
            string caller = authority
                ? Loc.T("$airstrike_valkyries_called")
                : Loc.T("$airstrike_called_by", data.Caller);
            MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, caller);
        }
    }

    static float Ground(Vector3 p)
    {
        // Without a world generator there is no height to read, so no clearance is kept and the
        // path holds its set altitudes.
        if (WorldGenerator.instance == null)
        {
            return float.NegativeInfinity;
        }
        return WorldGenerator.instance.GetHeight(p.x, p.z);
    }

    // Approach, an orbit around the target with the helicopters spread
    // evenly over the circle, then a straight down-range exit. Altitudes are
    // terrain-referenced once, while the path is built
    Sample[] BuildPath(int index, int count)
    {
        StrikeData d = m_data;
        Vector3 dir = d.Dir;
        // R, the strike length, is the orbit radius, and omega = OrbitSpeed / R is the angular
        // rate, e.g. 0.2 rad/s for 100 m.
        Vector3 right = Vector3.Cross(Vector3.up, dir).normalized;
        Vector3 target = d.Target;
        float R = d.Length;
        float omega = OrbitSpeed / R;
        float groundAlt = d.Target.y + d.Altitude;
        float transitAlt = groundAlt + 12f;

        // Helicopters come in staggered to both sides of the lead
        int pair = (index + 1) / 2;
        // Index 0 flies centred. Odd indices go left and even ones right, 16 m per pair, and each
        // pair sits 14 m further back. Index 3 gives pair 2, side -32 and lead 28.
        float side = index == 0 ? 0f : (index % 2 == 1 ? -1f : 1f) * 16f * pair;
        float lead = 14f * pair;

        // Starts Speed * Arrival metres behind the target plus the pair's lead, so cruising
        // reaches the target area near Arrival; speed 40 and arrival 20 give 800 m.
        Vector3 pos = target - dir * (d.Speed * d.Arrival + lead) + right * side;
        pos.y = Mathf.Max(transitAlt, Ground(pos) + GroundClearance);
        float yaw = Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg;
        float speed = d.Speed;

        // Circle angle on the approach side, opposite dir; helicopters are spread from it by
        // 2π/count each.
        float approachAngle = Mathf.Atan2(-dir.z, -dir.x);

        // Covers the run up to m_end; the two extra samples keep Place's i + 1 read inside the
        // array.
        int n = Mathf.CeilToInt(m_end / Dt) + 2;
        Sample[] samples = new Sample[n];

        for (int i = 0; i < n; i++)
        {
            float t = i * Dt;
            bool exiting = t >= m_orbitEnd;

            Vector3 aim;
            if (!exiting)
            {
                // The aim point runs 1.2 s ahead on the orbit and is held at its Arrival-2
                // position until then, so the approach heads for a fixed point on the circle.
                float o = Mathf.Max(t, d.Arrival - 2f) + 1.2f;
                float angle = approachAngle + index * 2f * Mathf.PI / count + omega * (o - d.Arrival);
                aim = target + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * R;
            }
            else
            {
                // After the orbit each helicopter heads 3000 m down-range with its side offset
                // tripled, spreading the formation.
                aim = target + dir * 3000f + right * side * 3f;
            }

            Vector3 want = aim - pos;
            want.y = 0f;
            float dist = want.magnitude;

            float wantYaw = Mathf.Atan2(want.x, want.z) * Mathf.Rad2Deg;
            // Heading turns at most 2.75° per sample, 55°/s.
            float turn = Mathf.Clamp(Mathf.DeltaAngle(yaw, wantYaw), -2.75f, 2.75f);
            yaw += turn;

            // On the orbit the speed target is half the distance to the aim point, kept between
            // OrbitSpeed and Speed; the exit runs at 1.2 times Speed. Speed changes by at most 0.3
            // per sample, 6 m/s².
            float wantSpeed = exiting
                ? d.Speed * 1.2f
                : Mathf.Clamp(dist * 0.5f, OrbitSpeed, d.Speed);
            float accel = Mathf.Clamp(wantSpeed - speed, -0.3f, 0.3f);
            speed += accel;

            pos += (Quaternion.Euler(0f, yaw, 0f) * Vector3.forward) * (speed * Dt);

            // Transit height until 2 s before arrival, orbit height after, 40 m above orbit height
            // on exit, then raised to keep the ground clearance.
            float alt = exiting
                ? groundAlt + 40f
                : t < d.Arrival - 2f ? transitAlt : groundAlt;

            alt = Mathf.Max(alt, Ground(pos) + GroundClearance);

            // Climbs and descents are eased so an abrupt height change never
            // steps the ride
            pos.y = Mathf.MoveTowards(pos.y, alt, 0.35f);

            // A full 2.75° turn step gives 24.75° of roll. Pitch is 9° at full speed plus 7.2° at
            // full acceleration, clamped to 14°.
            samples[i] = new Sample
            {
                Pos = pos,
                Yaw = yaw,
                Roll = Mathf.Clamp(-turn / Dt * 0.45f, -25f, 25f),
                Pitch = Mathf.Clamp(speed / d.Speed * 9f + accel / Dt * 1.2f, -10f, 14f),
            };
        }

        return samples;
    }

    void Place(Heli heli, float t)
    {
        // Time becomes a fractional index clamped so i + 1 stays valid; t = 1.23 gives 24.6,
        // blending samples 24 and 25 at 0.6. Later times hold the last sample.
        float fi = Mathf.Clamp(t / Dt, 0f, heli.Path.Length - 1.001f);
        int i = (int)fi;
        float f = fi - i;
        Sample a = heli.Path[i];
        Sample b = heli.Path[i + 1];

        Vector3 pos = Vector3.Lerp(a.Pos, b.Pos, f);
        Quaternion ori = Quaternion.Euler(
            Mathf.Lerp(a.Pitch, b.Pitch, f),
            Mathf.LerpAngle(a.Yaw, b.Yaw, f),
            Mathf.Lerp(a.Roll, b.Roll, f));
        heli.Model.transform.SetPositionAndRotation(pos, ori);
    }

    void Update()
    {
        m_time += Time.deltaTime;

        foreach (Heli heli in m_helis)
        {
            Place(heli, m_time);
        }

        if (m_authority)
        {
            Fight();
        }

        if (m_time > m_end)
        {
            Destroy(gameObject);
        }
    }

    void OnDestroy()
    {
        // Removes the entry only if it still points here, so a newer runner with the same seed
        // keeps its entry.
        if (m_data != null && Find(m_data.Seed) == this)
        {
            s_active.Remove(m_data.Seed);
        }
        foreach (Heli heli in m_helis)
        {
            if (heli.Model)
            {
                Destroy(heli.Model);
            }
        }
    }

    void FindEnemies()
    {
        m_enemies.Clear();
        Vector3 at = m_data.Target;
        // Squared horizontal distance: enemies within Width metres of the target count at any
        // height.
        float r = m_data.Width * m_data.Width;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (!IsEnemy(c)) continue;
            Vector3 off = c.transform.position - at;
            off.y = 0f;
            if (off.sqrMagnitude <= r)
            {
                m_enemies.Add(c);
            }
        }
    }

    void Fight()
    {
        // Guns may fire from 3 s before orbit start to 2 s after orbit end; rockets also wait for
        // orbit start.
        if (m_time < m_orbitStart - 3f || m_time > m_orbitEnd + 2f)
        {
            return;
        }

        FindEnemies();
        if (m_enemies.Count == 0) return;

        for (int i = 0; i < m_helis.Count; i++)
        {
            Heli heli = m_helis[i];

            // Each barrel's next check comes after the burst time TryBurst returns.
            if (m_time >= heli.NextLeft)
            {
                heli.NextLeft = m_time + TryBurst(i, heli, false);
            }
            if (m_time >= heli.NextRight)
            {
                heli.NextRight = m_time + TryBurst(i, heli, true);
            }

            if (heli.Rockets > 0 && m_time >= heli.NextRocket && m_time >= m_orbitStart)
            {
                // Rockets take the toughest enemy on offer, two at a time
                // from alternating pods
                Character big = Toughest();
                if (big)
                {
                    // Up to two rockets per volley while stock lasts, the second passing a 0.3 s
                    // delay, then a 9 s wait.
                    for (int pair = 0; pair < 2 && heli.Rockets > 0; pair++)
                    {
                        heli.RocketSide = !heli.RocketSide;
                        Net.SendFire(m_data.Seed, i, RocketShot, heli.RocketSide ? 1 : 0,
                            big.GetZDOID(), big.GetCenterPoint(), 1, m_rng.Next(), 0f, pair * 0.3f);
                        heli.Rockets--;
                    }
                    heli.NextRocket = m_time + 9f;
                }
            }
        }
    }

    // Picks the nearest enemy on the barrel's side and in line of sight,
    // then describes the whole burst (6-10 rounds at 10 rounds/sec) so every
    // machine animates the identical streak
    float TryBurst(int index, Heli h, bool right)
    {
        Transform m = h.Model.transform;
        Vector3 gun = m.TransformPoint(right ? RightGun : LeftGun);

        Character pick = null;
        float best = float.MaxValue;
        foreach (Character c in m_enemies)
        {
            Vector3 at = c.GetCenterPoint();
            // The right barrel skips enemies with side < 0, the left skips side > 0.
            float side = Vector3.Dot(at - gun, m.right);
            if (right ? side < 0f : side > 0f) continue;

            float d = Vector3.Distance(at, gun);
            // The distance test comes first, so only closer candidates pay for the line-of-sight
            // cast.
            if (d >= best) continue;
            if (Physics.Linecast(gun, at, s_losMask)) continue;

            pick = c;
            best = d;
        }

        if (!pick)
        {
            // No target on this side: this barrel checks again in 0.3 s.
            return 0.3f;
        }

        // Next(6, 11) gives 6 to 10 rounds; 8 rounds wait 1.1 to 1.6 s before the next burst.
        int rounds = m_rng.Next(6, 11);

        Net.SendFire(m_data.Seed, index, Gun, right ? 1 : 0,
            pick.GetZDOID(), pick.GetCenterPoint(), rounds, m_rng.Next(), Cfg.GunHitChance, 0f);

        // Resume only after the whole burst has landed, with a breather
        return rounds * RoundInterval + 0.3f + (float)m_rng.NextDouble() * 0.5f;
    }

    Character Toughest()
    {
        Character best = null;
        foreach (Character c in m_enemies)
        {
            // Highest max health wins; ties keep the earlier enemy.
            if (!best || c.GetMaxHealth() > best.GetMaxHealth())
            {
                best = c;
            }
        }
        return best;
    }

    // Every machine plays the fire cue identically; the authority also
    // resolves the damage, traces reconstructed from the shared seed
    public void PlayFire(int heliIndex, int kind, bool right, ZDOID target, Vector3 point,
        int rounds, int seed, float hitChance, float delay)
    {
        // Helicopter indices outside the list are ignored.
        if (heliIndex < 0 || heliIndex >= m_helis.Count) return;
        Heli heli = m_helis[heliIndex];

        if (kind == Gun)
        {
            StartCoroutine(Burst(heli, right, target, point, rounds, seed, hitChance));
            return;
        }

        StartCoroutine(LaunchRocket(heli, right, target, point, delay));
    }

    static Character Resolve(ZDOID id)
    {
        // Null when there is no net scene, the instance is not loaded here, or it has no
        // Character.
        GameObject go = ZNetScene.instance ? ZNetScene.instance.FindInstance(id) : null;
        return go ? go.GetComponent<Character>() : null;
    }

    // The target character's current position is used when it exists on
    // this machine; the point pinned at the fire decision is the fallback.
    // Misses land on the ground around the body, never on it
    IEnumerator Burst(Heli h, bool right, ZDOID target, Vector3 point,
        int rounds, int seed, float hitChance)
    {
        // Seeded from the shot seed, so each machine draws the same hit and jitter values in the
        // same order.
        Random rng = new(seed);
        Transform m = h.Model.transform;
        Vector3 gun = right ? RightGun : LeftGun;

        Visuals.PlayOn(m, gun, Sounds.GunBurst(rounds, RoundInterval),
            0.9f * Cfg.EngineVolume, 25f, 600f);

        for (int i = 0; i < rounds; i++)
        {
            // Stops the burst once the model has been destroyed.
            if (!h.Model) yield break;

            // Resolved again each round, so tracers follow a moving target.
            Character ch = Resolve(target);
            Vector3 at = ch ? ch.GetCenterPoint() : point;
            bool hit = rng.NextDouble() < hitChance;

            // Each jitter component lies in [-0.5, 0.5), so hits land within 0.2 m of the centre
            // on each axis.
            Vector3 jitter = new(
                (float)rng.NextDouble() - 0.5f,
                (float)rng.NextDouble() - 0.5f,
                (float)rng.NextDouble() - 0.5f);

            Vector3 end;
            if (hit)
            {
                end = at + jitter * 0.4f;
            }
            else
            {
                // Misses keep only the horizontal jitter direction, land 1 to 3.5 m from the
                // target, then drop onto the first ground, piece or static surface from 10 m above
                // to 20 m below.
                end = at + new Vector3(jitter.x, 0f, jitter.z).normalized
                    * (1f + (float)rng.NextDouble() * 2.5f);

                if (Physics.Raycast(end + Vector3.up * 10f, Vector3.down, out RaycastHit hit2, 30f, s_groundMask))
                {
                    end = hit2.point;
                }
            }

            Vector3 start = h.Model.transform.TransformPoint(gun);
            GameObject go = new("airstrike_tracer");
            // Impact effects play on each machine when the tracer arrives; the authority damages
            // the target as resolved at that moment.
            go.AddComponent<Tracer>().Init(start, end, () =>
            {
                Visuals.LocalEffect(hit ? "vfx_HitSparks" : "vfx_SawDust", end, hit ? 1f : 0.6f);
                if (hit && m_authority)
                {
                    Hurt(Resolve(target), end, end - start);
                }
            });

            yield return new WaitForSeconds(RoundInterval);
        }
    }

    static void Hurt(Character ch, Vector3 point, Vector3 dir)
    {
        // A target that has died or been tamed since the shot takes no damage.
        if (!IsEnemy(ch)) return;

        HitData hit = new();
        // Pierce damage that cannot be dodged or blocked, with a push force of 4.
        hit.m_damage.m_pierce = Cfg.GunDamage;
        hit.m_point = point;
        hit.m_dir = dir.normalized;
        hit.m_pushForce = 4f;
        hit.m_ranged = true;
        hit.m_dodgeable = false;
        hit.m_blockable = false;
        ch.Damage(hit);
    }

    IEnumerator LaunchRocket(Heli h, bool right, ZDOID target, Vector3 point, float delay)
    {
        if (delay > 0f)
        {
            yield return new WaitForSeconds(delay);
        }
        if (!h.Model) yield break;

        // Aims at the target's current centre when it exists here, else at the pinned point.
        Character ch = Resolve(target);
        Vector3 to = ch ? ch.GetCenterPoint() : point;

        Transform m = h.Model.transform;
        Vector3 pod = right ? RightPod : LeftPod;
        Vector3 from = m.TransformPoint(pod);

        // Stop at terrain or buildings in the way
        if (Physics.Linecast(from, to, out RaycastHit block, s_groundMask))
        {
            to = block.point;
        }

        Visuals.PlayOn(m, pod, Sounds.Rocket, Cfg.EngineVolume, 20f, 500f);

        GameObject go = Visuals.NewRocket();
        // On arrival each machine shakes the camera; only the authority calls Effects.RocketBlast
        // for damage and craters.
        go.AddComponent<RocketFlight>().Init(from, to, at =>
        {
            if (GameCamera.instance)
            {
                GameCamera.instance.AddShake(at, 40f, 1f, false);
            }
            if (m_authority)
            {
                Effects.RocketBlast(at);
            }
        });
    }
}
