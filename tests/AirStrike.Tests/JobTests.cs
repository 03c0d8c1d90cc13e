/*
 * Exercises each job the plug-in offers end to end, on top of the running world that the shared
 * test base provides. Tests steer that world with its helpers: Look and Horn open aiming, Click
 * picks a target, Call orders a strike, Set changes a setting, Run advances game time, and Printed
 * holds the log. Several tests rely on the plug-in's shared state, such as the cooldown stamp in
 * the player's custom data, the terrain ops applied so far, and the active fire zones. Because of
 * that they measure changes against counts taken at the start rather than absolute totals.
 */
using System.IO;
using System.Linq;
using AirStrike;
using UnityEngine;
using Xunit;

namespace AirStrike.Tests;

/// <summary>One test a job the plug-in offers a player, a host or a settings menu, through the plug-in as the host joins it.</summary>
public class JobTests : WorldTest
{
    /// <summary>
    /// Sixty metres ahead of the origin, where the player stands in most tests, so strikes land
    /// within aiming range.
    /// </summary>
    private static readonly Vector3 Target = new Vector3(0f, 0f, 60f);

    [Fact]
    public void Load_BindsSettingsHoldsHandEditsInRangeAndLogs()
    {
        // A fresh temporary root keeps this test's config file apart from the one every other test
        // loads.
        var dir = Directory.CreateTempSubdirectory("airstrike").FullName;
        var cfg = Path.Combine(dir, "BepInEx", "config", "renrivel.valheim.airstrike.cfg");
        Directory.CreateDirectory(Path.GetDirectoryName(cfg));
        // Hand edits written before loading: an aim distance above the allowed maximum, and a bomb
        // count that is inside the range.
        File.WriteAllText(cfg, "[Horn]\nMaxAimDistance = 700\n[Bombs]\nBombCount = 20\n");
        var sounds = Path.Combine(Path.GetDirectoryName(Peer.Dll), "sounds");
        // Deleting the sounds folder beside the assembly lets the assertion below prove that
        // loading creates it.
        if (Directory.Exists(sounds)) Directory.Delete(sounds, true);
        // A separate peer loads the plug-in against the temporary root, and the file is read only
        // after the peer is disposed.
        using (var peer = new Peer("", dir))
        {
            Assert.True(peer.WaitFor("AirStrike 1.2.1 loaded"), peer.Output);
        }
        var text = File.ReadAllText(cfg);
        // The value of 700 comes back clamped to 500.
        Assert.Contains("MaxAimDistance = 500", text);       // held in range
        Assert.Contains("BombCount = 20", text);             // read back
        Assert.Contains("CooldownSeconds = 600", text);      // defaults written
        // The count covers only lines of the form "key = value" that are not commented out, so it
        // equals the number of bound settings, which is also the menu total checked in
        // SettingsMenuInfo_EverySettingDescribed.
        Assert.Equal(45, text.Split('\n').Count(l => l.Contains(" = ") && !l.StartsWith("#")));
        Assert.True(Directory.Exists(sounds));
        // Loading must have installed a Harmony postfix on Aoe.ShouldHit; an empty Postfixes list
        // means the damage rules never run.
        Assert.NotEmpty(HarmonyLib.Harmony.GetPatchInfo(typeof(Aoe).GetMethod(nameof(Aoe.ShouldHit))).Postfixes);
    }

    [Fact]
    public void HornAndRecipe_BuiltRegisteredAndFollowSettings()
    {
        // The horn's shared data is compared against the antler it is built from, to show it got
        // its own name and does not stack.
        var horn = ObjectDB.instance.GetItemPrefab(Prefabs.HornName).GetComponent<ItemDrop>().m_itemData.m_shared;
        var antler = ObjectDB.instance.GetItemPrefab("HardAntler").GetComponent<ItemDrop>().m_itemData.m_shared;
        Assert.Equal("$item_airstrike_horn", horn.m_name);
        Assert.Equal(1, horn.m_maxStackSize);
        Assert.NotEqual(antler.m_name, horn.m_name);
        var px = horn.m_icons[0].texture.GetPixels()[0];
        // The first pixel of the icon must lean red, a rough check that the horn has its own
        // tinted icon.
        Assert.True(px.r > px.g && px.r > px.b);
        foreach (var name in new[] { Prefabs.ExplosionName, Prefabs.RocketExplosionName, Prefabs.NapalmName })
            Assert.True(ZNetScene.instance.GetPrefab(name));
        Assert.True(ObjectDB.instance.TryGetTerrainOp(Prefabs.CraterName, out _));

        var recipe = ObjectDB.instance.m_recipes.Single(r => r.m_item && r.m_item.name == Prefabs.HornName);
        Assert.Equal("Bronze:5 SurtlingCore:3 HardAntler:1", Describe(recipe));
        Assert.Equal("forge", recipe.m_craftingStation.name);

        // Of these four entries only "Bronze:2" is valid: Nope is an unknown item and is logged,
        // SurtlingCore has no amount, and HardAntler:x has an amount that is not a number. The
        // three bad entries are dropped rather than failing the whole recipe.
        Set("Horn", "Recipe", "Bronze:2,Nope:1,SurtlingCore,HardAntler:x");
        // An empty station name removes the crafting-station requirement, so the recipe's station
        // becomes null.
        Set("Horn", "CraftingStation", "");
        Assert.Equal("Bronze:2", Describe(recipe));
        Assert.Null(recipe.m_craftingStation);
        Assert.Contains("unknown item Nope", Printed);
    }

    /// <summary>
    /// Formats the recipe's resources as space-separated "name:amount" pairs, the same form the
    /// assertions and the recipe setting use.
    /// </summary>
    private static string Describe(Recipe r) => string.Join(" ", r.m_resources.Select(q => q.m_resItem.name + ":" + q.m_amount));

    [Fact]
    public void Aiming_MarkerModesAndCancels()
    {
        Look(Target);
        Horn();
        Assert.True(Aim.Active);
        Assert.Contains(Object.FindObjectsOfType<AudioSource>(), s => s.clip == Sounds.Horn);
        var outline = Object.FindObjectsOfType<LineRenderer>().First(l => l.name == "outline");
        Assert.True(outline.transform.parent.gameObject.activeSelf);
        // Red is the bombing colour, and aiming starts in that mode.
        Assert.Equal(new Color(1f, 0.15f, 0.1f, 0.9f), outline.startColor);

        // Each press of the mode key steps to the next mode: bombs, then napalm, then helicopters.
        ZInput.PressKey(Cfg.ModeKey);
        Run(0.05f);
        Assert.Equal(new Color(1f, 0.55f, 0.05f, 0.9f), outline.startColor);   // napalm
        ZInput.PressKey(Cfg.ModeKey);
        Run(0.05f);
        // In helicopter mode the outline becomes a ring of 65 points instead of the strip shape.
        Assert.Equal(65, outline.positionCount);                                 // helicopter ring
        Assert.Contains(GUI.Labels, l => l.Contains("Helicopters"));

        // Looking straight up gives no ground hit, so the click is refused.
        Look(Player.m_localPlayer.transform.position + Vector3.up * 50f);        // the sky: no target
        Click(0);
        Assert.Contains("No target", MessageHud.instance.m_lastMessage);
        // The attack count stays at zero, which shows the aiming code consumed the left click
        // before the player's own attack could use it.
        Assert.Equal(0, Player.m_localPlayer.m_attacks);                         // the click never reached the player
        // A right click cancels aiming.
        Click(1);
        Assert.False(Aim.Active);

        Horn();
        // Opening the inventory also cancels aiming, one frame later.
        InventoryGui.instance.Show();
        Run(0.05f);
        Assert.False(Aim.Active);
        InventoryGui.instance.Hide();

        // The horn refuses to start aiming inside an interior.
        Player.m_localPlayer.m_inInterior = true;
        Horn();
        Assert.False(Aim.Active);
        Assert.Contains("indoors", MessageHud.instance.m_lastMessage);
    }

    [Fact]
    public void Call_StampsCooldownPerGroupAndRunsOwnStrike()
    {
        // A successful call writes the time stamp and starts exactly one bombing runner.
        Call(Target);
        Assert.True(Player.m_localPlayer.m_customData.ContainsKey("AirStrike_LastCall"));
        Assert.Single(Object.FindObjectsOfType<StrikeRunner>());
        Assert.Contains("Air strike inbound", Printed);

        // Mode 1 is napalm, which reads the same stamp as the bombers, so it is refused and the
        // remaining time is shown.
        Call(Target, 1);                                                         // napalm shares the bombers' clock
        Assert.Contains("Not ready yet: 5:00", MessageHud.instance.m_lastMessage);
        var outline = Object.FindObjectsOfType<LineRenderer>().First(l => l.name == "outline");
        // While the current mode is cooling down, the outline turns grey but aiming stays open.
        Assert.Equal(new Color(0.65f, 0.65f, 0.65f, 0.9f), outline.startColor);            // grey on cooldown
        Assert.True(Aim.Active);
        ZInput.PressKey(Cfg.ModeKey);
        Run(0.05f);
        // Helicopters keep a separate stamp, so switching to that mode and clicking launches them
        // right away.
        Click(0);                                                                // helicopters have their own
        Assert.Single(Object.FindObjectsOfType<ValkyrieRunner>());
    }

    [Fact]
    public void CarpetBombing_DamagesAlongTheStripLeavesCratersAndCleansUp()
    {
        // The near enemy stands at the centre of the strip, while the far deer stands 80 m to the
        // side, outside the strip's width.
        var near = World.SpawnCharacter("Greyling", Target, 1000f, Character.Faction.ForestMonsters);
        var far = World.SpawnCharacter("Deer", new Vector3(80f, 0f, 60f), 1000f, Character.Faction.AnimalsVeg);
        var craters = TerrainOp.s_applied.Count;
        Call(Target);
        // Arrival plus eight seconds leaves time for every bomb to fall and explode.
        Run(Cfg.Arrival + 8f);
        Assert.True(near.m_health < 1000f);
        Assert.Equal(1000f, far.m_health);
        // Each bomb leaves exactly one crater on dry, open ground.
        Assert.Equal(Cfg.BombCount, TerrainOp.s_applied.Count - craters);
        Assert.True(GameCamera.instance.m_shakes > 0);
        // 1100 m at the bombers' speed gives them time to fly clear, after which the runner and
        // every bomber object must be gone.
        Run(1100f / Cfg.Speed);
        Assert.Empty(Object.FindObjectsOfType<StrikeRunner>());
        Assert.Equal(0, GameObjectsNamed("AirStrike_Bomber"));
    }

    [Fact]
    public void Napalm_PoolsBurnAndFireSpreadsInTheZone()
    {
        var enemy = World.SpawnCharacter("Greyling", Target, 1000f, Character.Faction.ForestMonsters);
        var wall = World.SpawnPiece("woodwall", Target + new Vector3(2f, 0f, 0f), 400f);
        // Eight walls in a row at x = -4, in addition to the wall next to the target, give the
        // fire more pieces than it may light.
        for (var i = 0; i < 8; i++) World.SpawnPiece("woodwall", Target + new Vector3(-4f, 0f, i - 4f), 400f);
        // With one canister on a 5 m strip, all the fire starts in one place, which makes the
        // counts below exact.
        Set("Napalm", "CanisterCount", 1);                                      // one canister on the spot: six pieces at most
        Set("Napalm", "StripLength", 5f);
        Call(Target, 1);
        Run(Cfg.Arrival + 8f);
        // Each canister leaves three burning-pool area effects.
        Assert.Equal(3 * Cfg.CanisterCount, Object.FindObjectsOfType<Aoe>().Count(a => a.name.StartsWith(Prefabs.NapalmName)));
        Assert.True(enemy.m_health < 1000f);
        Assert.True(wall.m_health < 400f);
        // The fire zone reaches 20 m past the strip's half width, where no pool lies, to show that
        // spreading fire is allowed beyond the pools.
        Assert.True(FireZones.Contains(Target + new Vector3(Cfg.NapalmWidth / 2f + 20f, 0f, 0f)));
        var spawners = Object.FindObjectsOfType<CinderSpawner>();
        // Only six of the nine walls catch fire, which is the cap the comment on the canister
        // count refers to.
        Assert.Equal(6, spawners.Count(s => s.name.StartsWith("HouseFire")));
        Run(5f);
        // Cinders spawned after five seconds show that spreading ran inside the zone.
        Assert.True(CinderSpawner.s_totalSpawned > 0);                                  // vanilla would refuse here
    }

    [Fact]
    public void Helicopters_ShootEnemiesInTheZoneOnly()
    {
        var enemy = World.SpawnCharacter("Troll", Target, 5000f, Character.Faction.ForestMonsters);
        // This enemy stands 10 m beyond the helicopter zone's radius, so the gunners must ignore
        // it.
        var outside = World.SpawnCharacter("Greydwarf", Target + new Vector3(Cfg.HeliZone + 10f, 0f, 0f), 500f, Character.Faction.ForestMonsters);
        // The deer is 3 m from the target, inside the zone, but its faction is not hostile.
        var deer = World.SpawnCharacter("Deer", Target + new Vector3(3f, 0f, 0f), 500f, Character.Faction.AnimalsVeg);
        // With rocket damage at zero, any harm to the troll comes from the guns, and rockets still
        // mark where they burst through their craters.
        Set("Valkyries", "RocketDamage", 0f);                                    // what hurts is the guns
        Call(Target, 2);
        // The squadron is spawned as soon as it is called.
        Assert.Equal(Cfg.HeliCount, GameObjectsNamed("AirStrike_Helicopter"));
        Run(Cfg.HeliArrival + Cfg.HeliOrbitSeconds + 25f);
        Assert.True(enemy.m_health < 5000f);
        // Rockets are aimed at the only enemy in the zone, so each one leaves a crater and the
        // total is helicopter count times rockets.
        Assert.Equal(Cfg.HeliCount * Cfg.Rockets, TerrainOp.s_applied.Count);  // every rocket burst by the enemy
        Assert.Equal(500f, outside.m_health);
        Assert.Equal(500f, deer.m_health);
        Assert.Equal(0, GameObjectsNamed("AirStrike_Helicopter"));
    }

    /// <summary>
    /// Counts scene objects by exact name, which is how the tests check that spawned aircraft have
    /// been cleaned up.
    /// </summary>
    private static int GameObjectsNamed(string name) => Object.FindObjectsOfType<Transform>().Count(t => t.name == name);

    [Fact]
    public void DamageRules_PlayersWardsAndRockets()
    {
        // With player damage switched off, the caller standing in the strip must stay unhurt.
        Set("Damage", "DamagePlayers", false);
        var player = Player.m_localPlayer;
        player.transform.position = Target + new Vector3(0f, 0f, -30f);
        // The 8 m ward is centred on the wall, and the creature stands 1 m from that centre, well
        // inside the ward's radius.
        World.SpawnWard(Target + new Vector3(0f, 0f, 20f), 8f);
        var warded = World.SpawnPiece("woodwall", Target + new Vector3(0f, 0f, 20f), 400f);
        var creature = World.SpawnCharacter("Greyling", Target + new Vector3(0f, 0f, 21f), 1000f, Character.Faction.ForestMonsters);
        var health = player.m_health;
        Look(Target);
        Horn();
        // The player moves into the strip after aiming but before clicking, so the call is made
        // from where the bombs will fall.
        player.transform.position = Target;                                      // stands in the strip
        Click(0);
        Run(Cfg.Arrival + 8f);
        Assert.Equal(health, player.m_health);
        Assert.Equal(400f, warded.m_health);
        // Wards shield building pieces and terrain but not creatures, so the creature is hurt
        // while the wall is not.
        Assert.True(creature.m_health < 1000f);
        // No crater may be centred within the ward's 8 m radius.
        Assert.DoesNotContain(TerrainOp.s_applied, c => Vector3.Distance(c.position, Target + new Vector3(0f, 0f, 20f)) < 8f);
    }

    [Fact]
    public void StrikeSound_VoiceThenMusicMutesGameMusicAndFades()
    {
        var dir = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "sounds");
        try
        {
            // The three recordings are written as short test tones; the music file is long enough
            // to still be playing when it is checked.
            Wav(Path.Combine(dir, "good_morning.wav"), 1f);
            Wav(Path.Combine(dir, "fortunate_son.wav"), 60f);
            Wav(Path.Combine(dir, "rotor.wav"), 1f);
            World.Stop();
            // Clips are loaded at game start, so the world is restarted to pick up the new files.
            World.Start();                                                       // sounds load again on game start
            Run(0.1f);
            // A rotor recording on disk takes the place of the synthesized rotor sound.
            Assert.Same(Sounds.RotorRecording, Sounds.Rotor);
            // A strike 10 m beyond the hearing radius, started from a network message, must not
            // start the music here.
            StrikeRunner.Begin(StrikeData.FromConfig(new Vector3(0f, 0f, Cfg.HearRadius + 10f), Vector3.forward, StrikeMode.Bombs, "Ragnar"), false);
            Run(1f);
            Assert.False(Sounds.MusicPlaying);                                   // beyond MusicRadius: not heard
            Call(Target);
            Run(1f);
            Assert.True(Sounds.MusicPlaying);
            // While the strike music plays, the game's own music is silenced.
            Assert.Equal(0f, MusicMan.instance.GetCurrentVolume());
            Run(Cfg.Arrival + 40f);
            Assert.False(Sounds.MusicPlaying);
            // Once the music is done, the game's music volume comes back.
            Assert.True(MusicMan.instance.GetCurrentVolume() > 0f);
        }
        finally { Directory.Delete(dir, true); Sounds.RotorRecording = Sounds.Voice = Sounds.Music = null; }
    }

    /// <summary>
    /// Writes a mono 16-bit PCM WAV at 8000 Hz, using the standard 44-byte RIFF header. For one
    /// second, n = 8000 samples, the data chunk is 16000 bytes and the RIFF size field is 16036.
    /// The byte rate is rate × 2 and the block align is 2, since each sample is two bytes.
    /// </summary>
    private static void Wav(string path, float seconds)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        int rate = 8000, n = (int)(rate * seconds);
        using var w = new BinaryWriter(File.Create(path));
        w.Write("RIFF"u8.ToArray()); w.Write(36 + n * 2); w.Write("WAVEfmt "u8.ToArray());
        w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16);
        w.Write("data"u8.ToArray()); w.Write(n * 2);
        // The sine advances 0.1 rad per sample, which gives about 127 Hz at 8000 Hz, with an
        // amplitude of 8000 out of the 32767 that 16 bits allow.
        for (var i = 0; i < n; i++) w.Write((short)(System.Math.Sin(i * 0.1) * 8000));
    }

    [Fact]
    public void SynthesizedSounds_MadeOnceAndWhistleLastsTheFall()
    {
        // Repeated reads return the same clip instance, so each sound is synthesized only once.
        Assert.Same(Sounds.Engine, Sounds.Engine);
        Assert.Same(Sounds.Horn, Sounds.Horn);
        // The whistle is sized to the fall time it is given; a fall of 3.42 s gives a clip of 3.4
        // s to two decimal places.
        Assert.Equal(3.4f, Sounds.Whistle(3.42f).length, 2);
        // Gun bursts are cached per argument pair.
        Assert.Same(Sounds.GunBurst(8, 0.1f), Sounds.GunBurst(8, 0.1f));
        Assert.True(Sounds.Rocket.length > 1f && Sounds.Rotor.length > 1f);
    }

    [Fact]
    public void Texts_TokensFollowLanguageWithEnglishFallback()
    {
        Assert.Equal("Air Strike Horn", Localization.instance.Localize("$item_airstrike_horn"));
        Localization.instance.SetLanguage("German");
        // German has no entry for this token, so the English text is used.
        Assert.Equal("Air Strike Horn", Localization.instance.Localize("$item_airstrike_horn"));
        var info = MenuInfos().First();
        Assert.Equal("Horn recipe", info.Name);
        Assert.Equal("no.such.key", ModCommon.Lang.Text("no.such.key"));                 // then the key
        // When no language has the key, Setting falls back to the text passed in by the code.
        Assert.Equal("Русский", ModCommon.Lang.Setting("no.such.key", "Русский"));        // then the code's text
        Localization.instance.SetLanguage("Russian");
        // The same info object returns the Russian name after the language changes, so its Name is
        // looked up on each read.
        Assert.Equal("Рецепт рога", info.Name);
        Assert.EndsWith("While joined to a server, the server's value is used.", MenuInfos().First(i => i.HostControlled).Description);
        // The language is set back to English so later tests see English text.
        Localization.instance.SetLanguage("English");
    }

    private static ModCommon.MenuInfo[] MenuInfos() =>
        Plugin.Config.Entries.Select(e => e.Description.Tags.OfType<ModCommon.MenuInfo>().Single()).OrderBy(i => i.Order).ToArray();

    [Fact]
    public void SettingsMenuInfo_EverySettingDescribed()
    {
        var infos = MenuInfos();
        Assert.Equal(45, infos.Length);
        // The menu orders must form 45 consecutive numbers with no gaps or duplicates.
        Assert.Equal(Enumerable.Range(infos[0].Order, 45), infos.Select(i => i.Order));
        var key = infos.Single(i => i.RussianName == "Клавиша смены режима");
        // The mode key is a local key binding, so a host never controls it.
        Assert.False(key.HostControlled);
        Assert.True(infos.Single(i => i.RussianName == "Радиус воронки, м").NeedsRestart);
        // With no server joined, no setting is locked.
        Assert.All(infos, i => Assert.False(i.LockedByHost()));
        Assert.Equal("Air Strike", infos[0].ModName);
        Assert.Contains("carpet bombing", infos[0].ModDescription);
    }
}
