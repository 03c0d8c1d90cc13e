/*
 * Builds the mod's custom prefabs by cloning vanilla game prefabs into a hidden holder object and
 * then rewriting their components: a horn item, two blast effects, a napalm pit, and two crater
 * terrain operations. RegisterInScene builds the horn, the explosions and the napalm from
 * ZNetScene. It adds them to the scene's public prefab list and to its private name-hash
 * dictionary, which it reaches by reflection. RegisterInObjectDB does the same for the horn item
 * and the crater terrain ops in ObjectDB, then refreshes the horn's recipe. A built prefab is kept
 * in a static field and rebuilt only when that field tests false, so repeated registration calls
 * reuse the same objects.
 */
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace AirStrike
{
    internal static class Prefabs
    {
        /// <summary>
        /// These names become the clones' GameObject names through Clone, and their stable hash
        /// codes are the keys written into the scene and database dictionaries.
        /// </summary>
        public const string HornName = "AirStrike_Horn";
        public const string HornToken = "$item_airstrike_horn";
        public const string ExplosionName = "AirStrike_BombExplosion";
        public const string NapalmName = "AirStrike_Napalm";
        public const string CraterName = "AirStrike_Crater";
        public const string RocketExplosionName = "AirStrike_RocketExplosion";
        public const string SmallCraterName = "AirStrike_SmallCrater";

        /// <summary>
        /// Each clone field stays null until its Build method succeeds; Unity's overloaded bool
        /// test also reads a destroyed object as false, which is what the `if (!X)` guards rely on.
        /// </summary>
        public static GameObject Horn;
        public static GameObject Explosion;
        public static GameObject RocketExplosion;
        public static GameObject Napalm;
        public static GameObject Crater;
        public static GameObject SmallCrater;
        /// <summary>
        /// Fire and HouseFire are plain references to vanilla prefabs, looked up on every
        /// RegisterInScene call rather than cloned.
        /// </summary>
        public static GameObject Fire;
        public static GameObject HouseFire;

        private static GameObject s_root;
        /// <summary>
        /// Created once by UpdateRecipe and then edited in place on later calls.
        /// </summary>
        private static Recipe s_recipe;

        /// <summary>
        /// Private hash-keyed dictionaries of ZNetScene and ObjectDB, read by reflection so new
        /// entries can be written into them alongside the public lists.
        /// </summary>
        private static readonly System.Reflection.FieldInfo s_namedPrefabs = AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs");
        private static readonly System.Reflection.FieldInfo s_itemByHash = AccessTools.Field(typeof(ObjectDB), "m_itemByHash");
        private static readonly System.Reflection.FieldInfo s_terrainOpsByHash = AccessTools.Field(typeof(ObjectDB), "m_terrainOpsByHash");

        private static Transform Root
        {
            get
            {
                // Created lazily, and created again if the holder has been destroyed.
                if (!s_root)
                {
                    // Inactive holder for our own copies of the vanilla prefabs.
                    s_root = new GameObject("AirStrikePrefabs");
                    // Keeps the holder, and so every clone parented under it, alive across scene
                    // loads.
                    Object.DontDestroyOnLoad(s_root);
                    // Because the parent is inactive, each clone is inactive in the hierarchy, so
                    // its components' Awake does not run on these templates.
                    s_root.SetActive(false);
                }
                return s_root.transform;
            }
        }

        private static GameObject Clone(GameObject source, string name)
        {
            // worldPositionStays is false, so the clone keeps the source's local transform under
            // the holder.
            var go = Object.Instantiate(source, Root, false);
            go.name = name;
            return go;
        }

        public static void RegisterInScene(ZNetScene scene)
        {
            try
            {
                if (!Horn)
                {
                    Horn = BuildHorn(scene.GetPrefab("HardAntler"));
                }
                if (!Explosion)
                {
                    // Both explosions use the same two sources and differ only in effect scale:
                    // the bomb gets 2.5x fire and 1.6x smoke, the rocket 1.2x and 0.8x.
                    Explosion = BuildExplosion(scene.GetPrefab("siegebomb_explosion"),
                        scene.GetPrefab("fx_unstablelavarock_explosion"), ExplosionName, 2.5f, 1.6f);
                }
                if (!RocketExplosion)
                {
                    RocketExplosion = BuildExplosion(scene.GetPrefab("siegebomb_explosion"),
                        scene.GetPrefab("fx_unstablelavarock_explosion"), RocketExplosionName, 1.2f, 0.8f);
                    if (RocketExplosion)
                    {
                        // StrikeAoe is present because BuildExplosion adds it; only the rocket
                        // variant sets this flag.
                        RocketExplosion.GetComponent<StrikeAoe>().EnemiesOnly = true;
                    }
                }
                if (!Napalm)
                {
                    Napalm = BuildNapalm(scene.GetPrefab("Fader_DroppedFire_AOE"),
                        scene.GetPrefab("fx_fireball_staff_explosion"), scene.GetPrefab("Fire"));
                }
                Fire = scene.GetPrefab("Fire");
                HouseFire = scene.GetPrefab("HouseFire");

                var named = (Dictionary<int, GameObject>)s_namedPrefabs.GetValue(scene);
                // Null entries are skipped. The Contains check keeps the list free of duplicates,
                // and the indexer overwrites any existing key, so calling this again is harmless.
                foreach (var go in new[] { Horn, Explosion, RocketExplosion, Napalm })
                {
                    if (!go)
                    {
                        continue;
                    }
                    if (!scene.m_prefabs.Contains(go))
                    {
                        scene.m_prefabs.Add(go);
                    }
                    named[go.name.GetStableHashCode()] = go;
                }
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError("Failed to build prefabs: " + e);
            }
        }

        public static void RegisterInObjectDB(ObjectDB db)
        {
            // An empty item list leaves nothing to clone from or register into, so the whole step
            // waits for a later call.
            if (db.m_items.Count == 0)
            {
                return;
            }
            try
            {
                if (!Horn)
                {
                    // The horn may already exist from RegisterInScene; otherwise it is cloned from
                    // the database's own antler.
                    Horn = BuildHorn(db.GetItemPrefab("HardAntler"));
                }
                if (Horn && !db.m_items.Contains(Horn))
                {
                    db.m_items.Add(Horn);
                    var byHash = (Dictionary<int, GameObject>)s_itemByHash.GetValue(db);
                    byHash[Horn.name.GetStableHashCode()] = Horn;
                }
                // Runs on every call, so a config change reaches the recipe on the next
                // registration.
                UpdateRecipe(db);

                if (!Crater)
                {
                    // Radius and depth are read from config only when the crater is first built;
                    // later config changes do not resize an existing crater.
                    Crater = BuildCrater(db, CraterName, Cfg.CraterRadius, Cfg.CraterDepth);
                }
                if (!SmallCrater)
                {
                    // The small crater has a fixed size: radius 2.2 and depth 0.7.
                    SmallCrater = BuildCrater(db, SmallCraterName, 2.2f, 0.7f);
                }
                var terrainOps = (Dictionary<int, TerrainOp>)s_terrainOpsByHash.GetValue(db);
                foreach (var go in new[] { Crater, SmallCrater })
                {
                    if (!go)
                    {
                        continue;
                    }
                    // BuildCrater clones a TerrainOp object, so the component is present on every
                    // non-null crater.
                    var op = go.GetComponent<TerrainOp>();
                    if (!db.m_terrainOps.Contains(op))
                    {
                        db.m_terrainOps.Add(op);
                    }
                    terrainOps[go.name.GetStableHashCode()] = op;
                }
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError("Failed to register items: " + e);
            }
        }

        // Re-reads the recipe from config. The recipe object is reused so it can change at runtime.
        internal static void UpdateRecipe(ObjectDB db)
        {
            // Without a horn there is no item to craft, so no recipe is created.
            if (!Horn)
            {
                return;
            }
            if (!s_recipe)
            {
                s_recipe = ScriptableObject.CreateInstance<Recipe>();
                s_recipe.name = "Recipe_AirStrike_Horn";
                s_recipe.m_item = Horn.GetComponent<ItemDrop>();
                s_recipe.m_amount = 1;
                s_recipe.m_enabled = true;
            }
            // Checked on every call because the recipe object outlives any one database's list.
            if (!db.m_recipes.Contains(s_recipe))
            {
                db.m_recipes.Add(s_recipe);
            }

            s_recipe.m_craftingStation = null; // no station = craftable without a station
            // The first recipe whose station's prefab name equals Cfg.Station supplies the
            // station. If none matches, the field stays null and the horn is craftable anywhere.
            if (!string.IsNullOrEmpty(Cfg.Station))
            {
                // Matched by prefab name, not display name.
                foreach (var r in db.m_recipes)
                {
                    if (r && r.m_craftingStation && Utils.GetPrefabName(r.m_craftingStation.gameObject) == Cfg.Station)
                    {
                        s_recipe.m_craftingStation = r.m_craftingStation;
                        break;
                    }
                }
            }

            var reqs = new List<Piece.Requirement>();
            // Cfg.Recipe is a comma list of "Item:amount" pairs; for example "Wood: 10, Resin:5"
            // yields Wood x10 and Resin x5. A pair without exactly one colon or with a non-integer
            // amount is skipped silently, and an unknown item name logs a warning.
            foreach (var pair in Cfg.Recipe.Split(','))
            {
                var parts = pair.Split(':');
                if (parts.Length != 2 || !int.TryParse(parts[1].Trim(), out int amount))
                {
                    continue;
                }
                var item = db.GetItemPrefab(parts[0].Trim());
                if (!item)
                {
                    Plugin.Log.LogWarning("Horn recipe: unknown item " + parts[0]);
                    continue;
                }
                // m_recover is set to true on each requirement.
                reqs.Add(new Piece.Requirement { m_resItem = item.GetComponent<ItemDrop>(), m_amount = amount, m_recover = true });
            }
            // The array is replaced wholesale, so pairs removed from config drop out of the
            // recipe.
            s_recipe.m_resources = reqs.ToArray();
        }

        private static GameObject BuildHorn(GameObject antler)
        {
            // A missing source yields null, which callers treat as "not built yet".
            if (!antler)
            {
                return null;
            }
            var go = Clone(antler, HornName);
            var drop = go.GetComponent<ItemDrop>();
            var shared = drop.m_itemData.m_shared;
            // Makes the clone a non-stacking misc item with zero value that may pass through
            // portals.
            shared.m_name = HornToken;
            shared.m_description = "$item_airstrike_horn_desc";
            shared.m_itemType = ItemDrop.ItemData.ItemType.Misc;
            shared.m_maxStackSize = 1;
            shared.m_weight = 2f;
            shared.m_value = 0;
            shared.m_teleportable = true;
            shared.m_questItem = false;
            // Clone instead of tinting the shared antler sprite in place.
            if (shared.m_icons != null && shared.m_icons.Length > 0)
            {
                // The array is replaced by a single tinted copy of the first icon, so any further
                // icons are dropped.
                shared.m_icons = new[] { Tint(shared.m_icons[0], new Color(1f, 0.3f, 0.2f)) };
            }
            // Points the item data back at the horn prefab instead of the antler it was cloned
            // from.
            drop.m_itemData.m_dropPrefab = go;
            return go;
        }

        // Effects instantiated as children bring their own ZNetView and TimedDestruction
        // components; strip them so only the root object is networked and timed.
        private static void StripChildNetworking(GameObject go)
        {
            // GetComponentsInChildren also returns the root's own components, hence the check.
            // includeInactive must be true because the whole tree sits under the inactive holder.
            // DestroyImmediate removes the component at once, whereas Destroy would wait until the
            // end of the frame.
            foreach (var nv in go.GetComponentsInChildren<ZNetView>(true))
            {
                if (nv.gameObject != go)
                {
                    Object.DestroyImmediate(nv);
                }
            }
            foreach (var td in go.GetComponentsInChildren<TimedDestruction>(true))
            {
                if (td.gameObject != go)
                {
                    Object.DestroyImmediate(td);
                }
            }
        }

        // Switches particle systems to hierarchy scaling so the transform's scale applies to them,
        // then scales the transform.
        private static void ScaleEffects(Transform fx, float scale)
        {
            // Without Hierarchy mode, a particle system would ignore its parents' scale.
            foreach (var ps in fx.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = ps.main;
                main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            }
            // Multiplies the existing scale, so a transform at scale 1 with a factor of 2.5 ends
            // at 2.5.
            fx.localScale *= scale;
        }

        // Clone of siegebomb_explosion's Aoe, but hitting everyone in the blast.
        private static GameObject BuildExplosion(GameObject source, GameObject smoke, string name, float fireScale, float smokeScale)
        {
            if (!source)
            {
                return null;
            }
            var go = Clone(source, name);
            if (smoke)
            {
                // The smoke is attached before StripChildNetworking runs, so its own networking
                // and timer components are stripped too.
                var sm = Object.Instantiate(smoke, go.transform, false);
                sm.name = "smoke";
                ScaleEffects(sm.transform, smokeScale);
            }
            StripChildNetworking(go);

            // Assumes the source carries an Aoe component; if it does not, the caller's catch logs
            // the exception.
            var aoe = go.GetComponent<Aoe>();
            aoe.m_useAttackSettings = false; // skill/weapon damage modifiers don't apply
            aoe.m_spawnOnHitTerrain = null;
            aoe.m_hitTerrain = false;
            aoe.m_hitOwner = aoe.m_hitSame = aoe.m_hitFriendly = aoe.m_hitEnemy = true;
            aoe.m_hitCharacters = aoe.m_hitProps = true;
            aoe.m_dodgeable = false;
            aoe.m_blockable = false;
            aoe.m_scaleDamageByDistance = true;
            // The curve runs linearly from 1 at 0 down to 0.25 at 1, so an input of 0.5 gives
            // 0.625.
            aoe.m_distanceScaleCurve = AnimationCurve.Linear(0f, 1f, 1f, 0.25f);
            aoe.m_attackForce = 60f;
            aoe.m_launchCharacters = true; // fling creatures around
            aoe.m_launchForceMinMax = new Vector2(5f, 9f);
            aoe.m_launchForceUpFactor = 0.85f;
            aoe.m_toolTier = 4;
            aoe.m_hitNoise = 100f; // agros creatures
            aoe.m_ttl = 6f; // let the blast effects play fully
            aoe.m_ttlMax = 0f;
            aoe.m_hitAfterTtl = false;
            aoe.m_hitInterval = 0f;
            // Added after the Aoe setup; RegisterInScene reaches this component to set the
            // rocket's EnemiesOnly.
            go.AddComponent<StrikeAoe>();

            // Only the fire child found by this name takes fireScale, since the smoke was already
            // scaled separately.
            var fx = go.transform.Find("fx_siegebomb_explosion");
            if (fx)
            {
                ScaleEffects(fx, fireScale);
            }
            return go;
        }

        // Clone of Fader_DroppedFire_AOE with three extra flame cores and a burst effect.
        private static GameObject BuildNapalm(GameObject source, GameObject burst, GameObject fire)
        {
            if (!source)
            {
                return null;
            }
            var go = Clone(source, NapalmName);
            // The source's Burning child is removed if it has one.
            var burning = go.transform.Find("Burning");
            if (burning)
            {
                Object.DestroyImmediate(burning.gameObject);
            }

            // Give the pit a warm glow.
            foreach (var l in go.GetComponentsInChildren<Light>(true))
            {
                l.color = new Color(1f, 0.55f, 0.2f);
                l.range = 14f;
            }

            // Copies of the fire's flame particles placed in a ring around the center.
            var flames = fire ? fire.transform.Find("Particles") : null;
            if (flames)
            {
                // The copies sit 120 degrees apart at radius 1.8. For i = 1, a is about 2.094 rad,
                // giving the local position (-0.9, 0, 1.559).
                for (int i = 0; i < 3; i++)
                {
                    // Instantiating a Transform returns the copied Transform, so f can be
                    // positioned and scaled directly.
                    var f = Object.Instantiate(flames, go.transform, false);
                    f.name = "flames" + i;
                    float a = i * 120f * Mathf.Deg2Rad;
                    f.localPosition = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * 1.8f;
                    ScaleEffects(f, 2.5f);
                }
            }
            if (burst)
            {
                var b = Object.Instantiate(burst, go.transform, false);
                b.name = "burst";
                ScaleEffects(b.transform, 2.5f);
            }
            // Runs after all children are added so that networking and timers on the copies are
            // removed as well.
            StripChildNetworking(go);

            // Unlike the explosion, this keeps the source's damage, lifetime and terrain settings,
            // overriding only targeting, dodge, block and m_ttlMax.
            var aoe = go.GetComponent<Aoe>();
            aoe.m_useAttackSettings = false;
            aoe.m_hitOwner = aoe.m_hitSame = aoe.m_hitFriendly = aoe.m_hitEnemy = true;
            aoe.m_hitCharacters = aoe.m_hitProps = true;
            aoe.m_dodgeable = false;
            aoe.m_blockable = false;
            aoe.m_ttlMax = 0f;
            go.AddComponent<StrikeAoe>();
            return go;
        }

        // Terrain op cloned from digg_UnstableLavaRock that lowers and paints a round crater.
        private static GameObject BuildCrater(ObjectDB db, string name, float radius, float depth)
        {
            // Without the vanilla terrain op this returns null, and RegisterInObjectDB skips the
            // crater.
            if (!db.TryGetTerrainOp("digg_UnstableLavaRock", out var lava))
            {
                return null;
            }
            var go = Clone(lava.gameObject, name);
            var op = go.GetComponent<TerrainOp>();
            op.m_settings.m_raise = true;
            op.m_settings.m_raiseRadius = radius;
            op.m_settings.m_raisePower = 0.6f;
            // A negative raise delta lowers the ground. The paint ring is 1.5 wider, so the small
            // crater digs radius 2.2 and paints radius 3.7.
            op.m_settings.m_raiseDelta = -depth;
            op.m_settings.m_level = false;
            op.m_settings.m_smooth = false;
            op.m_settings.m_paintCleared = true;
            op.m_settings.m_paintType = TerrainModifier.PaintType.Dirt;
            op.m_settings.m_paintRadius = radius + 1.5f;
            op.m_settings.m_paintStrength = 1f;
            op.m_settings.m_square = false;
            // No placement effects or spawned objects.
            op.m_onPlacedEffect = new EffectList();
            op.m_spawnOnPlaced = null;
            return go;
        }

        private static Sprite Tint(Sprite source, Color tint)
        {
            try
            {
                // textureRect limits the copy to this sprite's region of a possibly shared atlas
                // texture; the casts truncate its size to whole pixels.
                var rect = source.textureRect;
                int w = (int)rect.width, h = (int)rect.height;
                var src = source.texture;
                // The texture is first blitted into a temporary render texture so its pixels can
                // be read back with ReadPixels.
                var rt = RenderTexture.GetTemporary(src.width, src.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                var prev = RenderTexture.active;
                Graphics.Blit(src, rt);
                // ReadPixels reads from the active render texture, so it is swapped in and the
                // previous one is restored before the temporary texture is released.
                RenderTexture.active = rt;
                var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
                tex.ReadPixels(new Rect(rect.x, rect.y, w, h), 0, 0);
                RenderTexture.active = prev;
                RenderTexture.ReleaseTemporary(rt);

                var pixels = tex.GetPixels();
                for (int i = 0; i < pixels.Length; i++)
                {
                    var p = pixels[i];
                    // Each pixel is reduced to a weighted luminance, tinted and brightened by
                    // 1.35, then blended 75% toward that tint with alpha kept. A 0.5 grey has lum
                    // 0.5 and becomes about (0.631, 0.277, 0.226).
                    float lum = p.r * 0.3f + p.g * 0.59f + p.b * 0.11f;
                    var tinted = new Color(lum * tint.r * 1.35f, lum * tint.g * 1.35f, lum * tint.b * 1.35f, p.a);
                    pixels[i] = Color.Lerp(p, tinted, 0.75f);
                }
                tex.SetPixels(pixels);
                tex.Apply();
                tex.name = "airstrike_horn_icon";
                // The new texture holds only the copied region, so the sprite spans all of it,
                // with a centred pivot and the source's pixels-per-unit.
                var icon = Sprite.Create(tex, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f), source.pixelsPerUnit);
                icon.name = "airstrike_horn_icon";
                return icon;
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("Icon tint failed, using original: " + e.Message);
                // On any failure the untinted original sprite is returned, so BuildHorn still gets
                // a usable icon.
                return source;
            }
        }
    }
}
