// The host's part: loads the plug-in as BepInEx does, starts the game stand-in's world and runs it
// in real time (about 30 frames a second), taking one typed command a line between frames.
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;
using Out = System.Console;

internal static class Program
{
    /// <summary>
    /// Fixed step in seconds, given to every Engine.Step and added to the pacing target. Game time
    /// therefore advances exactly 1/30 s per frame, whatever the real delay.
    /// </summary>
    private const float Frame = 1f / 30f;
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private static BepInEx.BaseUnityPlugin s_plugin;
    /// <summary>
    /// Game time before which no further typed line is taken. The wait command sets it, and it also
    /// keeps the loop running after input ends until that time passes.
    /// </summary>
    private static float s_waitUntil;

    private static int Main(string[] args)
    {
        var mode = World.Mode.Single;
        var port = 0;
        var name = "Viking";
        // Arguments are read in pairs, so a trailing flag without a value is ignored, as is any
        // unknown flag. A port that is not a number throws here and ends the program. For example,
        // --join 7777 --name Scout gives Client mode, port 7777 and the name Scout.
        for (var i = 0; i + 1 < args.Length; i += 2)
        {
            if (args[i] == "--host") { mode = World.Mode.Host; port = int.Parse(args[i + 1]); }
            else if (args[i] == "--join") { mode = World.Mode.Client; port = int.Parse(args[i + 1]); }
            else if (args[i] == "--name") name = args[i + 1];
        }

        // The plug-in assembly is loaded from beside the executable. The returned instance is kept
        // so that Set and Menu can reach its Config.
        s_plugin = Chainloader.Load(Assembly.LoadFrom(System.IO.Path.Combine(System.AppContext.BaseDirectory, "AirStrike.dll")));
        World.Start(mode, port, name);

        var lines = new BlockingCollection<string>();
        // ReadLine blocks, so lines are read on their own thread and queued for the frame loop.
        // CompleteAdding at the end of input lets the loop finish, and the background flag stops
        // this thread from holding the process open.
        new Thread(() =>
        {
            string line;
            while ((line = Out.ReadLine()) != null) lines.Add(line);
            lines.CompleteAdding();
        }) { IsBackground = true }.Start();

        var clock = System.Diagnostics.Stopwatch.StartNew();
        // Real time, in seconds, at which the current frame should end. It grows by Frame on each
        // pass and the loop sleeps only for the remainder, so an overrun is made up by later
        // frames running without sleep rather than by slowing the game.
        var next = 0.0;
        // The loop stops on quit, or once input is exhausted and any pending wait has run out. A
        // piped script that ends in wait 5 therefore still plays five more game seconds.
        for (var quit = false; !quit && !(lines.IsCompleted && Time.time >= s_waitUntil);)
        {
            // All queued lines run before the next step, but a wait stops the draining at once,
            // since a line is taken only while no wait is pending. Quit also ends the draining
            // after it runs.
            while (!quit && Time.time >= s_waitUntil && lines.TryTake(out var line))
            {
                quit = line.Trim() == "quit";
                // Bad input, such as a missing argument or an unparsable number, throws inside Run
                // and is reported without stopping the loop.
                try { Run(line.Trim().Split(' ', System.StringSplitOptions.RemoveEmptyEntries)); }
                catch (System.Exception e) { Out.WriteLine("error: " + e.Message); }
            }
            Engine.Step(Frame);
            next += Frame;
            var sleep = next - clock.Elapsed.TotalSeconds;
            if (sleep > 0) Thread.Sleep(System.TimeSpan.FromSeconds(sleep));
        }
        World.Stop();
        Out.WriteLine("bye");
        return 0;
    }

    /// <summary>
    /// Invariant culture, so 2.5 parses with a dot under any system locale.
    /// </summary>
    private static float F(string s) => float.Parse(s, Inv);
    /// <summary>
    /// Two arguments give x and z; the height is always 0.
    /// </summary>
    private static Vector3 At(string[] a, int i) => new Vector3(F(a[i]), 0f, F(a[i + 1]));

    private static void Run(string[] a)
    {
        if (a.Length == 0) return;
        switch (a[0])
        {
            case "spawn":
                // Form: spawn kind name x z [hp], with hp defaulting to 100 and unused for
                // players. Every kind except animal gets the forest-monster faction, and only
                // tamed sets the tamed flag. For example, spawn tamed Wolf 3 4 200 gives a tamed
                // ForestMonsters creature with 200 hp at (3, 0, 4).
                var hp = a.Length > 5 ? F(a[5]) : 100f;
                if (a[1] == "player") World.SpawnPlayer(a[2], At(a, 3));
                else World.SpawnCharacter(a[2], At(a, 3), hp,
                    a[1] == "animal" ? Character.Faction.AnimalsVeg : Character.Faction.ForestMonsters,
                    a[1] == "tamed");
                break;
            // Form: piece name x z [hp], with hp defaulting to 400.
            case "piece": World.SpawnPiece(a[1], At(a, 2), a.Length > 4 ? F(a[4]) : 400f); break;
            // Form: ward x z radius, and likewise for nobuild.
            case "ward": World.SpawnWard(At(a, 1), F(a[3])); break;
            case "nobuild": World.AddNoBuildArea(At(a, 1), F(a[3])); break;
            // The word off puts the level at -10000; any other word is parsed as the level.
            case "liquid": Floating.s_liquidLevel = a[1] == "off" ? -10000f : F(a[1]); break;
            case "move": Player.m_localPlayer.transform.position = At(a, 1); break;
            case "look":
                var cam = GameCamera.instance.transform;
                // The camera goes 2 m above the local player and turns toward the given x and z at
                // height 0. With no local player this throws, and the error is reported.
                cam.position = Player.m_localPlayer.transform.position + Vector3.up * 2f;
                cam.rotation = Quaternion.LookRotation(At(a, 1) - cam.position);
                break;
            case "horn":
                // The horn is found by its item name token. If the player does not carry one, null
                // is passed on.
                var horn = Player.m_localPlayer.m_inventory.FirstOrDefault(it => it.m_shared.m_name == "$item_airstrike_horn");
                Player.m_localPlayer.UseItem(horn, false);
                break;
            // Key names match KeyCode without regard to case. ZInput reports the press during the
            // following frame only.
            case "key": ZInput.PressKey((KeyCode)System.Enum.Parse(typeof(KeyCode), a[1], true)); break;
            // The word right selects button 1; any other word gives button 0.
            case "click": ZInput.Click(a[1] == "right" ? 1 : 0); break;
            // Measured in game time, which Engine.Step advances, not in wall-clock time.
            case "wait": s_waitUntil = Time.time + F(a[1]); break;
            case "open": Ui(a[1], true); break;
            case "close": Ui(a[1], false); break;
            // The value is the remaining words joined by single spaces, so runs of spaces in the
            // typed text collapse to one.
            case "set": Set(a[1], string.Join(" ", a.Skip(2))); break;
            case "lang": Localization.instance.SetLanguage(a[1]); break;
            case "menu": Menu(); break;
            case "state": State(); break;
            case "quit": break;
            default: Out.WriteLine("unknown command " + a[0]); break;
        }
    }

    private static void Ui(string what, bool open)
    {
        // An unknown name does nothing.
        switch (what)
        {
            case "inventory": if (open) InventoryGui.instance.Show(); else InventoryGui.instance.Hide(); break;
            case "menu": global::Menu.s_visible = open; break;
            case "map": Minimap.s_open = open; break;
            case "console": global::Console.s_visible = open; break;
            case "text": TextInput.s_visible = open; break;
            case "interior": Player.m_localPlayer.m_inInterior = open; break;
        }
    }

    // As a settings menu does: the typed text goes through the entry's own converter.
    private static void Set(string fullKey, string value)
    {
        // The full key splits at its first dot into section and key, so a section name cannot hold
        // a dot. With no dot, Substring(0, -1) throws; First throws when nothing matches. Main
        // reports both.
        var cut = fullKey.IndexOf('.');
        var entry = s_plugin.Config.Entries.First(e =>
            e.Definition.Section == fullKey.Substring(0, cut) && e.Definition.Key == fullKey.Substring(cut + 1));
        // Printing the stored value afterwards shows any clamping the entry applied.
        entry.SetSerializedValue(value);
        Out.WriteLine($"{fullKey} = {entry.GetSerializedValue()}");
    }

    /// <summary>
    /// Reflection is used because the tag's type belongs to the plug-in assembly. A missing
    /// property gives a NullReferenceException.
    /// </summary>
    private static object Get(object o, string property) => o.GetType().GetProperty(property).GetValue(o);

    private static void Menu()
    {
        foreach (var entry in s_plugin.Config.Entries)
        {
            // Tags are matched by type name, and entries without a MenuInfo tag are not listed.
            // LockedByHost holds a delegate that is evaluated now, so the printed lock state is
            // current.
            var info = entry.Description.Tags.FirstOrDefault(t => t?.GetType().Name == "MenuInfo");
            if (info == null) continue;
            var locked = ((System.Func<bool>)Get(info, "LockedByHost"))();
            Out.WriteLine($"[{Get(info, "Section")}] {Get(info, "Name")} ({entry.Definition.Section}.{entry.Definition.Key} = {entry.GetSerializedValue()})" +
                $"{(((bool)Get(info, "HostControlled")) ? " host" : "")}{(locked ? " locked" : "")}: {((string)Get(info, "Description")).Replace("\n", " / ")}");
        }
    }

    private static void State()
    {
        Out.WriteLine("labels: " + string.Join(" | ", GUI.Labels.Distinct()));
        var outline = Object.FindObjectsOfType<LineRenderer>().FirstOrDefault(l => l.name == "outline");   // active ones only
        // Unity's bool conversion treats a missing or destroyed renderer as false, which prints
        // hidden.
        Out.WriteLine(outline
            ? $"marker: shown, colour {outline.startColor}, {outline.positionCount} points"
            : "marker: hidden");
        var recipe = ObjectDB.instance.m_recipes.FirstOrDefault(r => r.name == "Recipe_AirStrike_Horn");
        // No recipe line is printed when the recipe is not registered.
        if (recipe)
            Out.WriteLine("recipe: " + string.Join(", ", recipe.m_resources.Select(r => r.m_resItem.name + ":" + r.m_amount)) +
                " at " + (recipe.m_craftingStation ? recipe.m_craftingStation.name : "(by hand)"));
        foreach (var c in Character.GetAllCharacters())
            Out.WriteLine($"creature {c.m_name}: {c.m_health:0.#} hp at {c.transform.position}");
        foreach (var w in Object.FindObjectsOfType<WearNTear>())
            Out.WriteLine($"piece {w.name}: {w.m_health:0.#} hp");
        Out.WriteLine($"craters: {TerrainOp.s_applied.Count}, fires: {Object.FindObjectsOfType<CinderSpawner>().Length}, cinders: {CinderSpawner.s_totalSpawned}, " +
            $"camera shakes: {GameCamera.instance.m_shakes}");
        var aoes = Object.FindObjectsOfType<Aoe>();
        // Aoe objects are told apart by name, so one whose name holds both words counts twice, and
        // one with neither is not counted.
        Out.WriteLine($"explosions: {aoes.Count(x => x.name.Contains("Explosion"))}, pools: {aoes.Count(x => x.name.Contains("Napalm"))}");
        // Strike music counts only while an AudioSource named AirStrikeMusic is playing.
        Out.WriteLine($"game music volume: {MusicMan.instance.GetCurrentVolume():0.##}, strike music: " +
            (Object.FindObjectsOfType<AudioSource>().Any(s => s.name == "AirStrikeMusic" && s.isPlaying) ? "playing" : "off"));
    }
}
