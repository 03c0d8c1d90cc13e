// Stand-in for the BepInEx loader: the chainloader that adds the plug-ins at game launch.
using System;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap;

public static class Chainloader
{
    // Adds each [BepInPlugin] type of the assembly to one DontDestroyOnLoad object; returns the first.
    public static BaseUnityPlugin Load(Assembly assembly)
    {
        var log = Logger.CreateLogSource("BepInEx");
        var manager = new GameObject("BepInEx_Manager");
        UnityEngine.Object.DontDestroyOnLoad(manager);
        BaseUnityPlugin first = null;
        foreach (var type in assembly.GetTypes())
        {
            var meta = type.GetCustomAttribute<BepInPlugin>();
            if (meta == null || type.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(type)) continue;
            var name = $"[{meta.Name} {meta.Version}]";
            log.LogInfo("Loading " + name);
            try
            {
                var plugin = (BaseUnityPlugin)manager.AddComponent(type);
                first ??= plugin;
            }
            catch (Exception e) { log.LogError($"Error loading {name} : {e}"); }
        }
        return first;
    }
}
