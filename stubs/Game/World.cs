// Stand-in for the game (Valheim): starting a world the way the game does (network, databases,
// managers, terrain, Game.Start, the local player), the game's content, and helpers for the host's
// part to put things in the world.
using System;
using UnityEngine;
using Object = UnityEngine.Object;

public static class World
{
    public enum Mode { Single, Host, Client }

    private static GameObject s_assets;   // the game's prefabs: inactive, built once, kept like assets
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
        else if (mode == Mode.Client) net.Connect(port, playerName);
        Localization.Initialize();

        // The main menu fills an empty database from the prefab; the world wakes its own copy.
        var menu = Make<ObjectDB>("_MenuObjectDB");
        menu.CopyOtherDB(s_objectDB);
        Object.Destroy(menu.gameObject);
        Object.Instantiate(s_objectDB.gameObject).name = "_ObjectDB";
        Object.Instantiate(s_scene.gameObject).name = "_ZNetScene";

        Make<MusicMan>("_MusicMan");
        Make<AudioMan>("_AudioMan");
        Make<MessageHud>("_MessageHud");
        Make<GameCamera>("_GameCamera").transform.SetPositionAndRotation(new Vector3(0f, 2.5f, -4f),
            Quaternion.LookRotation(new Vector3(0f, -0.1f, 1f)));
        Make<InventoryGui>("_InventoryGui");
        Make<ZoneSystem>("_ZoneSystem");
        WorldGenerator.instance = new WorldGenerator();

        // Flat ground: a collider on the terrain layer whose top is y = 0.
        var ground = Body("Terrain", Vector3.zero, "terrain", new Vector3(0f, -50f, 0f), new Vector3(100000f, 100f, 100000f));
        ground.AddComponent<Heightmap>();

        Make<Game>("_Game").m_spawnName = playerName;
        Engine.Step(0f);   // Game.Start, then its first Update spawns the local player
    }

    public static void Stop()
    {
        if (Game.instance) Game.instance.Shutdown();
        if (ZNet.instance) ZNet.instance.Shutdown();
        WorldGenerator.instance = null;
        Engine.UnloadScene();
    }

    internal static void SpawnLocalPlayer(string name)
    {
        var p = NewPlayer(name, Vector3.zero);
        p.gameObject.AddComponent<PlayerController>();
        Player.m_localPlayer = p;
        var horn = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab("AirStrike_Horn") : null;
        if (horn) p.m_inventory.Add(horn.GetComponent<ItemDrop>().m_itemData.Clone());
        p.OnSpawned();
    }

    // Another (not local) player.
    public static Player SpawnPlayer(string name, Vector3 pos)
    {
        var p = NewPlayer(name, pos);
        p.OnSpawned();
        return p;
    }

    public static Character SpawnCharacter(string name, Vector3 pos, float health, Character.Faction faction, bool tamed = false)
    {
        var c = Body(name, pos, "character", Vector3.up, new Vector3(1f, 2f, 1f), typeof(ZNetView)).AddComponent<Character>();
        c.m_name = name;
        c.m_health = c.m_maxHealth = health;
        c.m_faction = faction;
        c.m_tamed = tamed;
        return c;
    }

    // A wooden piece: a 2 m block standing on pos.
    public static WearNTear SpawnPiece(string name, Vector3 pos, float health)
    {
        var piece = Body(name, pos, "piece", Vector3.up, new Vector3(2f, 2f, 2f), typeof(ZNetView)).AddComponent<WearNTear>();
        piece.m_health = health;
        return piece;
    }

    public static PrivateArea SpawnWard(Vector3 pos, float radius)
    {
        var go = new GameObject("guard_stone", typeof(ZNetView));
        go.transform.position = pos;
        var ward = go.AddComponent<PrivateArea>();
        ward.m_radius = radius;
        return ward;
    }

    public static void AddNoBuildArea(Vector3 pos, float radius)
    {
        var go = new GameObject("Location");
        go.transform.position = pos;
        go.AddComponent<Location>().m_exteriorRadius = radius;
    }

    private static Player NewPlayer(string name, Vector3 pos)
    {
        var p = Body("Player", pos, "character", Vector3.up, new Vector3(1f, 2f, 1f), typeof(ZNetView)).AddComponent<Player>();
        p.m_name = p.m_playerName = name;
        p.m_faction = Character.Faction.Players;
        return p;
    }

    private static GameObject Body(string name, Vector3 pos, string layer, Vector3 center, Vector3 size, params Type[] components)
    {
        var go = new GameObject(name);
        go.transform.position = pos;
        go.layer = LayerMask.NameToLayer(layer);
        var box = go.AddComponent<BoxCollider>();
        box.center = center;
        box.size = size;
        foreach (var t in components) go.AddComponent(t);
        return go;
    }

    private static T Make<T>(string name) where T : Component => new GameObject(name).AddComponent<T>();


    // ---- the game's content ----

    private static GameObject Prefab(string name, params Type[] components) => Child(s_assets, name, components);

    private static GameObject Child(GameObject parent, string name, params Type[] components)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        foreach (var t in components) go.AddComponent(t);
        return go;
    }

    private static GameObject Item(string name, string token, ItemDrop.ItemData.ItemType type, Color color)
    {
        var go = Prefab(name, typeof(ZNetView), typeof(ItemDrop));
        var data = go.GetComponent<ItemDrop>().m_itemData;
        var s = data.m_shared;
        s.m_name = token;
        s.m_description = token + "_description";
        s.m_itemType = type;
        s.m_maxStackSize = 50;
        var tex = new Texture2D(8, 8, TextureFormat.RGBA32, false);
        var pixels = new Color[64];
        for (int i = 0; i < pixels.Length; i++) pixels[i] = color;
        tex.SetPixels(pixels);
        tex.Apply();
        s.m_icons = new[] { Sprite.Create(tex, new Rect(0, 0, 8, 8), new Vector2(0.5f, 0.5f), 100f) };
        data.m_dropPrefab = go;
        return go;
    }

    private static Piece.Requirement Needs(GameObject item, int amount)
        => new Piece.Requirement { m_resItem = item.GetComponent<ItemDrop>(), m_amount = amount };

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

    private static GameObject Timed(GameObject go, float seconds)
    {
        go.AddComponent<TimedDestruction>().m_timeout = seconds;
        return go;
    }

    private static CinderSpawner Cinders(GameObject go, float interval)
    {
        var spawner = go.AddComponent<CinderSpawner>();
        spawner.m_spawnInterval = interval;
        return spawner;
    }

    private static void BuildAssets()
    {
        s_assets = new GameObject("_GamePrefabs");
        Object.DontDestroyOnLoad(s_assets);
        s_assets.SetActive(false);

        var copper = Item("Copper", "$item_copper", ItemDrop.ItemData.ItemType.Material, new Color(0.7f, 0.4f, 0.3f));
        var tin = Item("Tin", "$item_tin", ItemDrop.ItemData.ItemType.Material, new Color(0.6f, 0.6f, 0.65f));
        var bronze = Item("Bronze", "$item_bronze", ItemDrop.ItemData.ItemType.Material, new Color(0.8f, 0.5f, 0.2f));
        var core = Item("SurtlingCore", "$item_surtlingcore", ItemDrop.ItemData.ItemType.Material, new Color(0.9f, 0.3f, 0.1f));
        var antler = Item("HardAntler", "$item_hardantler", ItemDrop.ItemData.ItemType.Trophy, new Color(0.8f, 0.8f, 0.8f));
        var items = new[] { copper, tin, bronze, core, antler };

        var forge = Prefab("forge").AddComponent<CraftingStation>();
        forge.m_name = "$piece_forge";
        var recipe = ScriptableObject.CreateInstance<Recipe>();
        recipe.name = "Recipe_Bronze";
        recipe.m_item = bronze.GetComponent<ItemDrop>();
        recipe.m_craftingStation = forge;
        recipe.m_resources = new[] { Needs(copper, 2), Needs(tin, 1) };

        var dig = Prefab("digg_UnstableLavaRock").AddComponent<TerrainOp>();
        var d = dig.m_settings;
        d.m_raise = d.m_smooth = d.m_paintCleared = true;
        d.m_raiseRadius = 1.5f;
        d.m_raiseDelta = -0.5f;
        d.m_paintRadius = 2f;

        s_objectDB = Prefab("_ObjectDB").AddComponent<ObjectDB>();
        s_objectDB.m_items.AddRange(items);
        s_objectDB.m_recipes.Add(recipe);
        s_objectDB.m_terrainOps.Add(dig);

        var siege = Timed(Prefab("siegebomb_explosion", typeof(ZNetView)), 4f);
        AddAoe(siege, 4f, new HitData.DamageTypes { m_blunt = 120f, m_chop = 200f, m_pickaxe = 200f }, 0f, 0.5f, 0f);
        Child(siege, "fx_siegebomb_explosion", typeof(ParticleSystem), typeof(ZNetView));

        var lava = Timed(Prefab("fx_unstablelavarock_explosion", typeof(ParticleSystem), typeof(ZNetView)), 5f);

        var fader = Prefab("Fader_DroppedFire_AOE", typeof(ZNetView));
        AddAoe(fader, 2f, new HitData.DamageTypes { m_fire = 8f }, 1f, 8f, 12f);
        Child(fader, "Burning", typeof(ParticleSystem));
        var light = Child(fader, "Point light", typeof(Light)).GetComponent<Light>();
        light.color = new Color(1f, 0.6f, 0.3f);
        light.range = 6f;

        var fireball = Timed(Prefab("fx_fireball_staff_explosion", typeof(ParticleSystem), typeof(ZNetView)), 3f);

        var fire = Timed(Prefab("Fire", typeof(ZNetView)), 30f);
        Cinders(fire, 2f);
        Child(fire, "Particles", typeof(ParticleSystem));

        var house = Timed(Prefab("HouseFire", typeof(ZNetView)), 30f);
        Cinders(house, 1f);

        var sparks = Timed(Prefab("vfx_HitSparks", typeof(ParticleSystem)), 2f);
        var dust = Timed(Prefab("vfx_SawDust", typeof(ParticleSystem)), 2f);

        s_scene = Prefab("_ZNetScene").AddComponent<ZNetScene>();
        s_scene.m_prefabs.AddRange(items);
        s_scene.m_prefabs.AddRange(new[] { siege, lava, fader, fireball, fire, house, sparks, dust });
    }
}
