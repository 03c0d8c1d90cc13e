// Stand-in for the game (Valheim): hits, characters, players, pieces, wards, no-build areas, Aoe.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class HitData
{
    [Serializable]
    public struct DamageTypes
    {
        public float m_blunt, m_pierce, m_chop, m_pickaxe, m_fire;

        public void Modify(float f)
        {
            m_blunt *= f; m_pierce *= f; m_chop *= f; m_pickaxe *= f; m_fire *= f;
        }
    }

    public DamageTypes m_damage;
    public Vector3 m_point, m_dir;
    public float m_pushForce;
    public bool m_ranged, m_dodgeable, m_blockable;

    // Chop and pickaxe only hurt trees and rocks.
    public float GetTotalDamage() => m_damage.m_blunt + m_damage.m_pierce + m_damage.m_fire;
}

public class Character : MonoBehaviour
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, MountainMonsters }

    private static readonly List<Character> s_characters = new();
    public string m_name = "";
    public Faction m_faction;
    public float m_health = 100f, m_maxHealth = 100f;
    public bool m_tamed;

    protected virtual void Awake() => s_characters.Add(this);
    protected virtual void OnDestroy() => s_characters.Remove(this);

    public static List<Character> GetAllCharacters() => s_characters;
    public virtual bool IsPlayer() => false;
    public bool IsDead() => m_health <= 0f;
    public bool IsTamed() => m_tamed;
    public Faction GetFaction() => m_faction;
    public float GetMaxHealth() => m_maxHealth;
    public Vector3 GetCenterPoint() => transform.position + Vector3.up;

    public ZDOID GetZDOID()
    {
        var nv = GetComponent<ZNetView>();
        return nv ? nv.m_zdoid : default;
    }

    /// <summary>
    /// Subtracts the raw total at once. The game's Character.Damage goes through the network view
    /// and applies resistances before any health is lost.
    /// </summary>
    public void Damage(HitData hit)
    {
        if (IsDead()) return;
        m_health = Mathf.Max(0f, m_health - hit.GetTotalDamage());
        if (IsDead()) System.Console.WriteLine("[Game] " + m_name + " died");
    }
}

public class Humanoid : Character
{
    public List<ItemDrop.ItemData> m_inventory = new();

    // Vanilla: the items here have no use.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseItem(ItemDrop.ItemData item, bool fromInventoryGui) => item != null;
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public Dictionary<string, string> m_customData = new();
    public bool m_inInterior, m_placeMode, m_teleporting;
    public int m_attacks;

    public override bool IsPlayer() => true;
    public bool InInterior() => m_inInterior;
    public bool InPlaceMode() => m_placeMode;
    public bool IsTeleporting() => m_teleporting;
    public string GetPlayerName() => m_name;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned() => System.Console.WriteLine("[Game] " + m_name + " spawned");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack,
        bool secondaryAttackHold, bool block, bool blockHold)
    {
        // Only counts attacks; in the game, SetControls also moves the character, attacks and
        // blocks.
        if (attack) m_attacks++;
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        if (m_localPlayer == this) m_localPlayer = null;
    }
}

public class PlayerController : MonoBehaviour
{
    private void FixedUpdate()
    {
        var p = GetComponent<Player>();
        if (!p || p != Player.m_localPlayer || p.IsDead()) return;
        bool attack = ZInput.GetMouseButtonDown(0), block = ZInput.GetMouseButtonDown(1);
        p.SetControls(Vector3.zero, attack, attack, false, false, block, block);
    }
}

public class WearNTear : MonoBehaviour
{
    public float m_health = 100f;

    public void Damage(HitData hit)
    {
        if (m_health <= 0f) return;
        m_health -= hit.GetTotalDamage();
        if (m_health > 0f) return;
        System.Console.WriteLine("[Game] " + Utils.GetPrefabName(gameObject) + " destroyed");
        Destroy(gameObject);
    }
}

public class PrivateArea : MonoBehaviour
{
    public static readonly List<PrivateArea> m_allAreas = new();
    public float m_radius = 10f;
    public bool m_enabled = true;

    private void Awake() => m_allAreas.Add(this);
    private void OnDestroy() => m_allAreas.Remove(this);
    public bool IsEnabled() => m_enabled;
}

public class Location : MonoBehaviour
{
    public float m_exteriorRadius;

    /// <summary>
    /// Every Location counts here; the game counts only locations flagged as no-build.
    /// </summary>
    public static bool IsInsideNoBuildLocation(Vector3 point) => FindObjectsOfType<Location>()
        .Any(l => Vector3.Scale(l.transform.position - point, new Vector3(1f, 0f, 1f)).magnitude < l.m_exteriorRadius);
}

public class Projectile : MonoBehaviour
{
    public static GameObject FindHitObject(Collider collider)
    {
        if (!collider) return null;
        for (var t = collider.transform; t; t = t.parent)
            if (t.GetComponent<ZNetView>()) return t.gameObject;
        return null;
    }
}

public class Aoe : MonoBehaviour
{
    public HitData.DamageTypes m_damage;
    public float m_radius = 4f, m_hitInterval, m_ttl = 1f, m_ttlMax, m_attackForce, m_hitNoise;
    public bool m_useAttackSettings, m_hitTerrain, m_hitOwner, m_hitSame, m_hitFriendly, m_hitEnemy;
    public bool m_hitCharacters = true, m_hitProps = true, m_dodgeable, m_blockable, m_hitAfterTtl;
    public bool m_scaleDamageByDistance, m_launchCharacters;
    public AnimationCurve m_distanceScaleCurve;
    public Vector2 m_launchForceMinMax;
    public float m_launchForceUpFactor;
    public int m_toolTier;
    public GameObject m_spawnOnHitTerrain;
    private float m_age, m_hitTimer;

    private void Start()
    {
        if (m_ttlMax > m_ttl) m_ttl = UnityEngine.Random.Range(m_ttl, m_ttlMax);
        if (m_hitInterval <= 0f) CheckHits();
    }

    private void Update()
    {
        float dt = Time.deltaTime;
        m_age += dt;
        if (m_hitInterval > 0f && (m_hitTimer += dt) >= m_hitInterval)
        {
            m_hitTimer -= m_hitInterval;
            CheckHits();
        }
        if (m_ttl > 0f && m_age >= m_ttl) Destroy(gameObject);
    }

    /// <summary>
    /// Only the radius, damage, distance scaling, m_hitCharacters and m_hitProps act here. The
    /// faction, owner, terrain, push and launch settings that the game's Aoe uses are ignored.
    /// </summary>
    private void CheckHits()
    {
        var center = transform.position;
        var mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "character");
        var done = new HashSet<GameObject>();
        foreach (var col in Physics.OverlapSphere(center, m_radius, mask))
        {
            var go = Projectile.FindHitObject(col);
            if (!go || !ShouldHit(col) || !done.Add(go)) continue;
            var point = col.bounds.ClosestPoint(center);
            var hit = new HitData { m_damage = m_damage, m_point = point };
            if (m_scaleDamageByDistance)
                hit.m_damage.Modify(m_distanceScaleCurve.Evaluate(Vector3.Distance(point, center) / m_radius));
            var ch = go.GetComponent<Character>();
            if (ch) ch.Damage(hit);
            var piece = go.GetComponent<WearNTear>();
            if (!ch && piece) piece.Damage(hit);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ShouldHit(Collider collider)
    {
        var go = Projectile.FindHitObject(collider);
        if (!go) return false;
        if (go.GetComponent<Character>()) return m_hitCharacters;
        return go.GetComponent<WearNTear>() && m_hitProps;
    }
}
