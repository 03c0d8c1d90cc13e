// Stand-in for the BepInEx loader: the plug-in attribute, PluginInfo and BaseUnityPlugin.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx;

public class BepInPlugin : Attribute
{
    public BepInPlugin(string GUID, string Name, string Version) =>
        (this.GUID, this.Name, this.Version) = (GUID, Name, new Version(Version));
    public string GUID { get; }
    public string Name { get; }
    public Version Version { get; }
}

public class PluginInfo
{
    public BepInPlugin Metadata { get; internal set; }
    public string Location { get; internal set; }
}

public abstract class BaseUnityPlugin : MonoBehaviour
{
    // Set up in the constructor, ready before Awake.
    protected BaseUnityPlugin()
    {
        var meta = GetType().GetCustomAttribute<BepInPlugin>();
        Info = new PluginInfo { Metadata = meta, Location = GetType().Assembly.Location };
        Logger = Logging.Logger.CreateLogSource(meta.Name);
        // Uses the working directory, whereas BepInEx keeps plug-in settings in its own config
        // folder under the game root.
        Config = new ConfigFile(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", meta.GUID + ".cfg"));
    }

    public PluginInfo Info { get; }
    protected ManualLogSource Logger { get; }
    public ConfigFile Config { get; }
}
