/*
 * BepInEx entry point: Awake sets up config sync, settings, Harmony patches, language tokens and
 * sounds, and Update and OnGUI forward each frame to Aim.
 */
using System.IO;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace AirStrike;

[BepInPlugin(Guid, "AirStrike", Version)]
public class Plugin : BaseUnityPlugin
{
    public const string Guid = "renrivel.valheim.airstrike";
    public const string Version = "1.2.1";
    public const string MenuName = "Авиаудар";
    public const string MenuDescription =
        "Боевой рог: ковровая бомбардировка B-2, напалм и вертолёты «Валькирии». Неофициальный мод.";

    internal static ManualLogSource Log;
    internal static Plugin Instance;
    internal static string Dir;

    private void Awake()
    {
        Log = base.Logger;
        Instance = this;
        Dir = Path.GetDirectoryName(Info.Location);

        // Init comes before Cfg.Bind, which binds every entry through ModCommon.ConfigSync.
        ModCommon.ConfigSync.Init(this, Version);
        Cfg.Bind(Config);
        Config.SettingChanged += (_, __) =>
        {
            // Any setting change rebuilds the recipe, but only once ObjectDB exists and holds
            // items.
            if (ObjectDB.instance && ObjectDB.instance.m_items.Count > 0)
                Prefabs.UpdateRecipe(ObjectDB.instance);
        };

        new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);
        ModCommon.Lang.AddTokens();
        ReloadSounds();

        Log.LogInfo($"AirStrike {Version} loaded");
    }

    /// <summary>
    /// Relies on Instance being set in Awake, since the load runs as a coroutine on the plugin; the
    /// Game.Start patch calls it again.
    /// </summary>
    internal static void ReloadSounds() =>
        Instance.StartCoroutine(Sounds.Load(Path.Combine(Dir, "sounds")));

    private void Update() => Aim.Update();
    private void OnGUI() => Aim.OnGUI();
}
