/*
 * Spawns the ground effects of a strike: bomb explosions, napalm pools that can set the
 * surroundings alight, and rocket blasts, with craters or fires where allowed. Damage and radius
 * are written into the Aoe component of each spawned prefab. Any effect whose prefab is missing is
 * skipped, and crater placement is gated by TerrainAllowed.
 */
namespace AirStrike;

using System.Collections.Generic;
using UnityEngine;

static class Effects
{
    /// <summary>
    /// Built on the first Ignite call; zero means it has not been built yet.
    /// </summary>
    static int s_burnMask;

    public static void Explode(Vector3 p, bool crater)
    {
        if (Prefabs.Explosion)
        {
            Aoe fx = Object.Instantiate(Prefabs.Explosion, p, Quaternion.identity).GetComponent<Aoe>();

            fx.m_radius = Cfg.BombRadius;
            // Fire is 15% of the blunt damage, so 200 gives 30; chop and pickaxe take the separate
            // tool value.
            fx.m_damage = new HitData.DamageTypes
            {
                m_blunt = Cfg.BombDamage,
                m_fire = Cfg.BombDamage * 0.15f,
                m_chop = Cfg.BombToolDamage,
                m_pickaxe = Cfg.BombToolDamage,
            };
        }

        if (crater && Cfg.Craters && Prefabs.Crater && TerrainAllowed(p, Cfg.CraterRadius))
        {
            Object.Instantiate(Prefabs.Crater, p, Quaternion.identity);
        }
    }

    // No terrain changes inside no-build locations or protected wards
    static bool TerrainAllowed(Vector3 p, float radius)
    {
        if (Location.IsInsideNoBuildLocation(p))
        {
            return false;
        }
        // With ward protection off, only no-build locations refuse terrain changes.
        return !Cfg.ProtectWards || !Wards.Inside(p, radius);
    }

    // Three burning pools across the strike line; fire spreads only on land
    public static void Napalm(Vector3 p, bool water, StrikeData data, Vector3 side)
    {
        if (Prefabs.Napalm)
        {
            // i runs -1, 0, 1, putting pools at -0.3, 0 and 0.3 of the width along side, e.g. -6,
            // 0 and 6 m for a 20 m width, each shifted up to 2 m along the flight direction.
            for (int i = -1; i <= 1; i++)
            {
                Vector3 at = p + side * (i * data.Width * 0.3f)
                    + data.Dir * Random.Range(-2f, 2f);

                if (!water)
                {
                    // Over water the pool keeps the impact height.
                    at.y = Ground(at, p.y);
                }

                Aoe pool = Object.Instantiate(Prefabs.Napalm, at + Vector3.up * 0.1f, Quaternion.identity).GetComponent<Aoe>();

                // Each pool burns for NapalmSeconds and hits within 4 m every 0.5 s.
                pool.m_ttl = Cfg.NapalmSeconds;
                pool.m_radius = 4f;
                pool.m_hitInterval = 0.5f;
                pool.m_damage = new HitData.DamageTypes { m_fire = Cfg.NapalmDamage };
            }
        }

        if (!water && Cfg.FireSpread)
        {
            Ignite(p, data.Width);
        }
    }

    static float Ground(Vector3 p, float fallback)
    {
        // The ray spans from 20 m above p to 40 m below it; with no hit the fallback height is
        // used.
        if (Physics.Raycast(p + Vector3.up * 20f, Vector3.down, out RaycastHit hit, 60f,
            LayerMask.GetMask("terrain", "piece")))
        {
            return hit.point.y;
        }
        return fallback;
    }

    // Visible fire on the ground plus a handful of burning pieces, each one
    // started with the native cinder spawner
    static void Ignite(Vector3 p, float width)
    {
        if (s_burnMask == 0)
        {
            s_burnMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece");
        }

        if (Prefabs.Fire)
        {
            for (int i = 0; i < 2; i++)
            {
                // Spots land within a third of the width around p; spots under liquid or inside a
                // ward are skipped, so fewer than two fires may appear.
                Vector2 d = Random.insideUnitCircle * (width / 3f);
                Vector3 at = p + new Vector3(d.x, 0f, d.y);

                at.y = Ground(at, p.y);
                if (Floating.GetLiquidLevel(at, 1f, LiquidType.All) > at.y) continue;
                if (Cfg.ProtectWards && Wards.Inside(at, 1f)) continue;

                Object.Instantiate(Prefabs.Fire, at + Vector3.up * 0.1f, Quaternion.identity);
            }
        }

        if (!Prefabs.HouseFire)
        {
            return;
        }

        HashSet<GameObject> hit = new();
        int set = 0;

        // The radius is half the width plus 2 m, so 12 m for a 20 m strike, and at most six pieces
        // are set alight.
        foreach (Collider collider in Physics.OverlapSphere(p, width * 0.5f + 2f, s_burnMask))
        {
            if (set >= 6) break;

            GameObject root = Projectile.FindHitObject(collider);
            // Colliders that share one hit object count only once.
            if (!root || !hit.Add(root)) continue;

            Vector3 at = collider.bounds.ClosestPoint(p);
            if (!Cinder.CanBurn(collider, at, out bool burning)) continue;
            // Parses as burning || (ProtectWards && inside).
            if (burning || Cfg.ProtectWards && Wards.Inside(at, 0f)) continue;

            Object.Instantiate(Prefabs.HouseFire, at + (p - at).normalized * 0.1f, Quaternion.identity)
                .GetComponent<CinderSpawner>()?.Setup(3, collider.gameObject);
            set++;
        }
    }

    public static void RocketBlast(Vector3 p)
    {
        if (Prefabs.RocketExplosion)
        {
            Aoe fx = Object.Instantiate(Prefabs.RocketExplosion, p, Quaternion.identity).GetComponent<Aoe>();

            fx.m_radius = 4f;
            fx.m_damage = new HitData.DamageTypes
            {
                m_blunt = Cfg.RocketDamage,
                m_fire = Cfg.RocketDamage * 0.25f,
                m_chop = Cfg.RocketDamage * 0.5f,
                m_pickaxe = Cfg.RocketDamage * 0.5f,
            };
        }

        if (!Cfg.Craters || !Prefabs.SmallCrater || Floating.GetLiquidLevel(p, 1f, LiquidType.All) > p.y)
        {
            return;
        }

        // Only terrain from 2 m above to 2 m below the blast point takes a crater, so air bursts
        // leave none.
        if (!Physics.Raycast(p + Vector3.up * 2f, Vector3.down, out RaycastHit hit, 4f, LayerMask.GetMask("terrain")))
        {
            return;
        }

        if (TerrainAllowed(hit.point, 2.2f))
        {
            Object.Instantiate(Prefabs.SmallCrater, hit.point, Quaternion.identity);
        }
    }
}
