// Stand-in for the BepInEx loader: the chainloader that adds the plug-in at game launch.
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace BepInEx.Bootstrap;

public static class Chainloader
{
    public static BaseUnityPlugin Load(Assembly assembly)
    {
        var manager = new GameObject("BepInEx_Manager");
        Object.DontDestroyOnLoad(manager);
        var type = assembly.GetTypes().First(t => t.GetCustomAttribute<BepInPlugin>() != null);
        return (BaseUnityPlugin)manager.AddComponent(type);
    }
}
