// Stand-in for the game (Valheim): starting a world, its content, spawning.
using System;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

public static class World
{
    public enum Mode { Single, Host, Client }

    private static GameObject s_assets;
    private static ObjectDB s_objectDB;
    private static ZNetScene s_scene;

    public static void Start(Mode mode = Mode.Single, int port = 0, string playerName = "Viking")
    {
        Floating.s_liquidLevel = -10000f;
        InventoryGui.s_visible = Menu.s_visible = TextInput.s_visible = Minimap.s_open = Console.s_visible = false;
        TerrainOp.s_applied.Clear();
        CinderSpawner.s_totalSpawned = 0;
        if (!s_assets) BuildAssets();

        var net = Make<ZNet>("_NetworkManager");
        if (mode == Mode.Host) net.StartHost(port);
        else if (mode == Mode.Client) net.Connect(port);
        Localization.Initialize();

        // The main menu's database copies the prefab's.
        var menu = Make<ObjectDB>("_MenuObjectDB");
        menu.CopyOtherDB(s_objectDB);
        Object.Destroy(menu.gameObject);
        Object.Instantiate(s_objectDB.gameObject).name = "_ObjectDB";
        Object.Instantiate(s_scene.gameObject).name = "_ZNetScene";

        foreach (var type in new[] { typeof(MusicMan), typeof(AudioMan), typeof(MessageHud), typeof(InventoryGui), typeof(ZoneSystem) })
            new GameObject("_" + type.Name, type);
        Make<GameCamera>("_GameCamera").transform.SetPositionAndRotation(new Vector3(0f, 2.5f, -4f),
            Quaternion.LookRotation(new Vector3(0f, -0.1f, 1f)));
        WorldGenerator.instance = new WorldGenerator();

        // Flat ground, its top at y = 0.
        Body("Terrain", Vector3.zero, "terrain", new Vector3(0f, -50f, 0f), new Vector3(100000f, 100f, 100000f), typeof(Heightmap));

        Make<Game>("_Game").m_spawnName = playerName;
        Engine.Step(0f);   // Game.Start, then its first Update spawns the local player
    }

    public static void Stop()
    {
        if (Game.instance) Game.instance.Shutdown();
        WorldGenerator.instance = null;
        Engine.UnloadScene();
    }

    /// <summary>
    /// The local player spawns at the origin, and its inventory gets only the horn, when that
    /// prefab is registered, rather than coming from the game's spawn point and saved profile.
    /// </summary>
    internal static void SpawnLocalPlayer(string name)
    {
        var p = NewPlayer(name, Vector3.zero);
        p.gameObject.AddComponent<PlayerController>();
        Player.m_localPlayer = p;
        var horn = ObjectDB.instance.GetItemPrefab("AirStrike_Horn");
        if (horn) p.m_inventory.Add(horn.GetComponent<ItemDrop>().m_itemData.Clone());
        p.OnSpawned();
    }

    public static Player SpawnPlayer(string name, Vector3 pos)
    {
        var p = NewPlayer(name, pos);
        p.OnSpawned();
        return p;
    }

    /// <summary>
    /// Unlike the game, which spawns creatures and build pieces from its prefabs through ZNetScene,
    /// these are bare objects with one box collider and the few fields set here, so any other
    /// component the game's prefabs carry is absent.
    /// </summary>
    public static Character SpawnCharacter(string name, Vector3 pos, float health, Character.Faction faction, bool tamed = false)
    {
        var c = Body(name, pos, "character", Vector3.up, new Vector3(1f, 2f, 1f), typeof(ZNetView)).AddComponent<Character>();
        c.m_name = name;
        c.m_health = c.m_maxHealth = health;
        c.m_faction = faction;
        c.m_tamed = tamed;
        return c;
    }

    public static WearNTear SpawnPiece(string name, Vector3 pos, float health)
    {
        var piece = Body(name, pos, "piece", Vector3.up, new Vector3(2f, 2f, 2f), typeof(ZNetView)).AddComponent<WearNTear>();
        piece.m_health = health;
        return piece;
    }

    public static PrivateArea SpawnWard(Vector3 pos, float radius)
    {
        var ward = Place("guard_stone", pos, typeof(ZNetView)).AddComponent<PrivateArea>();
        ward.m_radius = radius;
        return ward;
    }

    public static void AddNoBuildArea(Vector3 pos, float radius) =>
        Place("Location", pos).AddComponent<Location>().m_exteriorRadius = radius;

    private static Player NewPlayer(string name, Vector3 pos)
    {
        var p = Body("Player", pos, "character", Vector3.up, new Vector3(1f, 2f, 1f), typeof(ZNetView)).AddComponent<Player>();
        p.m_name = name;
        p.m_faction = Character.Faction.Players;
        return p;
    }

    private static GameObject Place(string name, Vector3 pos, params Type[] components)
    {
        var go = new GameObject(name, components);
        go.transform.position = pos;
        return go;
    }

    private static GameObject Body(string name, Vector3 pos, string layer, Vector3 center, Vector3 size, params Type[] components)
    {
        var go = Place(name, pos, components);
        go.layer = LayerMask.NameToLayer(layer);
        var box = go.AddComponent<BoxCollider>();
        box.center = center;
        box.size = size;
        return go;
    }

    private static T Make<T>(string name) where T : Component => new GameObject(name).AddComponent<T>();


    private static GameObject Prefab(string name, params Type[] components) => Child(s_assets, name, components);

    private static GameObject Child(GameObject parent, string name, params Type[] components)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        foreach (var t in components) go.AddComponent(t);
        return go;
    }

    private static GameObject Item(string name, string token)
    {
        var go = Prefab(name, typeof(ZNetView), typeof(ItemDrop));
        var data = go.GetComponent<ItemDrop>().m_itemData;
        data.m_shared.m_name = token;
        data.m_dropPrefab = go;
        return go;
    }

    private static Aoe AddAoe(GameObject go, float radius, HitData.DamageTypes damage, float interval, float ttl, float ttlMax)
    {
        var aoe = go.AddComponent<Aoe>();
        aoe.m_radius = radius;
        aoe.m_damage = damage;
        aoe.m_hitInterval = interval;
        aoe.m_ttl = ttl;
        aoe.m_ttlMax = ttlMax;
        return aoe;
    }

    private static GameObject Effect(string name, float seconds, params Type[] components)
    {
        var go = Prefab(name, components);
        if (seconds > 0f) go.AddComponent<TimedDestruction>().m_timeout = seconds;
        s_scene.m_prefabs.Add(go);
        return go;
    }

    private static void BuildAssets()
    {
        s_assets = new GameObject("_GamePrefabs");
        Object.DontDestroyOnLoad(s_assets);
        s_assets.SetActive(false);

        // The database holds just these three items, one bronze recipe at a forge and one terrain
        // operation, far fewer than the game's object database.
        var bronze = Item("Bronze", "$item_bronze");
        var core = Item("SurtlingCore", "$item_surtlingcore");
        var antler = Item("HardAntler", "$item_hardantler");
        var items = new[] { bronze, core, antler };

        var shared = antler.GetComponent<ItemDrop>().m_itemData.m_shared;
        shared.m_itemType = ItemDrop.ItemData.ItemType.Trophy;
        var tex = new Texture2D(8, 8, TextureFormat.RGBA32, false);
        tex.SetPixels(Enumerable.Repeat(new Color(0.8f, 0.8f, 0.8f), 64).ToArray());
        shared.m_icons = new[] { Sprite.Create(tex, new Rect(0, 0, 8, 8), new Vector2(0.5f, 0.5f), 100f) };

        var forge = Prefab("forge").AddComponent<CraftingStation>();
        var recipe = ScriptableObject.CreateInstance<Recipe>();
        recipe.name = "Recipe_Bronze";
        recipe.m_item = bronze.GetComponent<ItemDrop>();
        recipe.m_craftingStation = forge;

        s_objectDB = Prefab("_ObjectDB").AddComponent<ObjectDB>();
        s_objectDB.m_items.AddRange(items);
        s_objectDB.m_recipes.Add(recipe);
        s_objectDB.m_terrainOps.Add(Prefab("digg_UnstableLavaRock").AddComponent<TerrainOp>());

        s_scene = Prefab("_ZNetScene").AddComponent<ZNetScene>();
        s_scene.m_prefabs.AddRange(items);

        // These effect prefabs are empty objects that carry only the components, damage and
        // timings set here, with no models, sounds or real particle content.
        var siege = Effect("siegebomb_explosion", 4f, typeof(ZNetView));
        AddAoe(siege, 4f, new HitData.DamageTypes { m_blunt = 120f, m_chop = 200f, m_pickaxe = 200f }, 0f, 0.5f, 0f);
        Child(siege, "fx_siegebomb_explosion", typeof(ParticleSystem), typeof(ZNetView));

        Effect("fx_unstablelavarock_explosion", 5f, typeof(ParticleSystem), typeof(ZNetView));

        var fader = Effect("Fader_DroppedFire_AOE", 0f, typeof(ZNetView));
        AddAoe(fader, 2f, new HitData.DamageTypes { m_fire = 8f }, 1f, 8f, 12f);
        Child(fader, "Burning", typeof(ParticleSystem));
        Child(fader, "Point light", typeof(Light));

        Effect("fx_fireball_staff_explosion", 3f, typeof(ParticleSystem), typeof(ZNetView));

        var fire = Effect("Fire", 30f, typeof(ZNetView), typeof(CinderSpawner));
        fire.GetComponent<CinderSpawner>().m_spawnInterval = 2f;
        Child(fire, "Particles", typeof(ParticleSystem));

        Effect("HouseFire", 30f, typeof(ZNetView), typeof(CinderSpawner));
        Effect("vfx_HitSparks", 2f, typeof(ParticleSystem));
        Effect("vfx_SawDust", 2f, typeof(ParticleSystem));
    }
}
