// Stand-in for the game (Valheim): items, recipes, prefab databases, terrain, fire, ground, liquids.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    [Serializable]
    public class ItemData
    {
        public enum ItemType { Trophy = 1, Misc }

        [Serializable]
        public class SharedData
        {
            public string m_name = "", m_description;
            public ItemType m_itemType;
            public int m_maxStackSize, m_value;
            public float m_weight;
            public bool m_teleportable, m_questItem;
            public Sprite[] m_icons = new Sprite[0];
        }

        public SharedData m_shared = new();
        public GameObject m_dropPrefab;

        // The shared data stays shared, as in the game.
        public ItemData Clone() => (ItemData)MemberwiseClone();
    }

    public ItemData m_itemData = new();
}

public class CraftingStation : MonoBehaviour { }

public class Piece : MonoBehaviour
{
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount;
        public bool m_recover;
    }
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new();
    public List<Recipe> m_recipes = new();
    public List<TerrainOp> m_terrainOps = new();
    private Dictionary<int, GameObject> m_itemByHash;
    private Dictionary<int, TerrainOp> m_terrainOpsByHash;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new(other.m_items);
        m_recipes = new(other.m_recipes);
        m_terrainOps = new(other.m_terrainOps);
        UpdateRegisters();
    }

    // New tables: a copy would share the prefab's.
    private void UpdateRegisters()
    {
        m_itemByHash = ByName(m_items);
        m_terrainOpsByHash = ByName(m_terrainOps);
    }

    internal static Dictionary<int, T> ByName<T>(List<T> objects) where T : UnityEngine.Object
    {
        var table = new Dictionary<int, T>();
        foreach (var o in objects) if (o) table[o.name.GetStableHashCode()] = o;
        return table;
    }

    public GameObject GetItemPrefab(string name) => m_itemByHash.TryGetValue(name.GetStableHashCode(), out var go) ? go : null;
    public bool TryGetTerrainOp(string name, out TerrainOp op) => m_terrainOpsByHash.TryGetValue(name.GetStableHashCode(), out op) && op;
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new();
    private Dictionary<int, GameObject> m_namedPrefabs;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        m_namedPrefabs = ObjectDB.ByName(m_prefabs);
    }

    public GameObject GetPrefab(string name) => m_namedPrefabs.TryGetValue(name.GetStableHashCode(), out var go) ? go : null;

    public GameObject FindInstance(ZDOID id) => ZNetView.s_views.TryGetValue(id, out var nv) && nv ? nv.gameObject : null;
}

public class TerrainModifier : MonoBehaviour
{
    public enum PaintType { Dirt }
}

// The ground stays flat; applied ops are only recorded.
public class TerrainOp : MonoBehaviour
{
    public static readonly List<(Vector3 position, float radius, float depth)> s_applied = new();

    [Serializable]
    public class Settings
    {
        public bool m_raise, m_level, m_smooth, m_paintCleared, m_square;
        public float m_raiseRadius, m_raisePower, m_raiseDelta, m_paintRadius, m_paintStrength;
        public TerrainModifier.PaintType m_paintType;
    }

    public Settings m_settings = new();
    public EffectList m_onPlacedEffect;
    public GameObject m_spawnOnPlaced;

    private void Start()
    {
        if (m_settings.m_raise) s_applied.Add((transform.position, m_settings.m_raiseRadius, -m_settings.m_raiseDelta));
        Destroy(gameObject);
    }
}

[Serializable]
public class EffectList { }

public class TimedDestruction : MonoBehaviour
{
    public float m_timeout = 1f;
    private float m_age;

    private void Update()
    {
        if ((m_age += Time.deltaTime) >= m_timeout) Destroy(gameObject);
    }
}

public class CinderSpawner : MonoBehaviour
{
    public static int s_totalSpawned;
    public float m_spawnInterval = 1f;
    public int m_spawned, m_maxSpawns;
    private float m_timer;

    public void Setup(int maxSpawns, GameObject fuel) => m_maxSpawns = maxSpawns;

    private void Update()
    {
        if ((m_timer += Time.deltaTime) < m_spawnInterval) return;
        m_timer -= m_spawnInterval;
        if (m_maxSpawns > 0 && m_spawned >= m_maxSpawns) return;
        var biome = WorldGenerator.instance?.GetBiome(transform.position) ?? Heightmap.Biome.None;
        if (!CanSpawnCinder(transform, ref biome)) return;
        m_spawned++;
        s_totalSpawned++;
    }

    // Vanilla: cinders only fly in the Ashlands.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanSpawnCinder(Transform transform, ref Heightmap.Biome biome) => biome == Heightmap.Biome.AshLands;
}

public class Cinder : MonoBehaviour
{
    // Vanilla: a building piece or dry terrain burns.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool CanBurn(Collider collider, Vector3 point, out bool isTerrain)
    {
        isTerrain = false;
        if (!collider || Floating.GetLiquidLevel(point, 1f, LiquidType.All) > point.y) return false;
        if (collider.GetComponent<Heightmap>()) return isTerrain = true;
        var go = Projectile.FindHitObject(collider);
        return go && go.GetComponent<WearNTear>();
    }
}

public class Heightmap : MonoBehaviour
{
    public enum Biome { None, Meadows, AshLands }
}

public enum LiquidType { All }

public class Floating : MonoBehaviour
{
    public static float s_liquidLevel = -10000f;  // -10000: no liquid

    /// <summary>
    /// The point, wave factor and type are ignored, so one level holds everywhere; the game looks
    /// up the water at the given point.
    /// </summary>
    public static float GetLiquidLevel(Vector3 point, float waveFactor, LiquidType type) => s_liquidLevel;
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    private void Awake() => instance = this;
    public float GetGroundHeight(Vector3 p) => WorldGenerator.instance?.GetHeight(p.x, p.z) ?? 0f;
}

public class WorldGenerator
{
    public static WorldGenerator instance;

    /// <summary>
    /// This always returns 0, so ZoneSystem.GetGroundHeight gives 0 everywhere; the game's
    /// generator computes the height from x and z.
    /// </summary>
    public float GetHeight(float x, float z) => 0f;
    /// <summary>
    /// Every point is Meadows here, so the CinderSpawner biome check fails for every fire; the game
    /// picks the biome from the position.
    /// </summary>
    public Heightmap.Biome GetBiome(Vector3 point) => Heightmap.Biome.Meadows;
}
