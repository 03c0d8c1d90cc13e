// Stand-in for the BepInEx loader: the plug-in attribute, PluginInfo, Paths and BaseUnityPlugin.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx;

[AttributeUsage(AttributeTargets.Class)]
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
    public BaseUnityPlugin Instance { get; internal set; }
}

public static class Paths
{
    // BepInEx/config under the working directory (read on each use).
    public static string ConfigPath => Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
}

public abstract class BaseUnityPlugin : MonoBehaviour
{
    // Set up in the constructor, as BepInEx does, so everything is ready before Awake.
    protected BaseUnityPlugin()
    {
        var meta = GetType().GetCustomAttribute<BepInPlugin>()
            ?? throw new InvalidOperationException(GetType() + " has no [BepInPlugin]");
        Info = new PluginInfo { Metadata = meta, Location = GetType().Assembly.Location, Instance = this };
        Logger = Logging.Logger.CreateLogSource(meta.Name);
        Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true);
    }

    public PluginInfo Info { get; }
    protected ManualLogSource Logger { get; }
    public ConfigFile Config { get; }
}
