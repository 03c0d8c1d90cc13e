/*
 * Gives each config setting menu text in the chosen language, and makes host-only settings follow
 * the host while playing on a server. MenuInfo works out its texts through Lang each time they are
 * read, and ConfigSync.Bind creates one for each entry and records host-controlled entries. Init
 * must run before Bind, and Game.Start registers the two RPCs. When the local player spawns, a
 * client asks the host, and the host replies with section/key and value pairs. The client applies
 * these without saving, remembers its own values in s_local, and restores them on Game.Shutdown. A
 * patch on ConfigFile.Save swaps the local values into the entries during each write.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;

namespace ModCommon;

/// <summary>One setting in the local settings menu; texts honor the chosen language.</summary>
internal sealed class MenuInfo
{
    /// <summary>
    /// This is the raw section name, used both for the cfg.section lookup and the config entry's
    /// section.
    /// </summary>
    internal string SectionKey;
    internal string KeyPrefix;      // cfg.<section>.<key>
    internal string RussianName;    // the fallback text
    internal string RussianSection;
    internal string RussianDescription;

    /// <summary>
    /// These are properties rather than stored strings, so a language chosen later shows up on the
    /// next read.
    /// </summary>
    public string Name => Lang.Setting(KeyPrefix + ".name", RussianName);
    public string Section => Lang.Setting("cfg.section." + SectionKey, RussianSection);
    public string Description => ConfigSync.Describe(KeyPrefix, RussianDescription, HostControlled, NeedsRelog, NeedsRestart);
    public string ModName => ConfigSync.ModText("name", "MenuName");
    public string ModDescription => ConfigSync.ModText("description", "MenuDescription");
    public int Order { get; set; }
    public bool HostControlled { get; set; }
    public bool NeedsRelog { get; set; }
    public bool NeedsRestart { get; set; }
    /// <summary>
    /// For host entries this reports HostValuesActive, so the setting shows as locked while the
    /// client runs on host values.
    /// </summary>
    public Func<bool> LockedByHost { get; set; }
}

/// <summary>
/// Shares host-only settings with clients: a client asks the host once its player spawns, takes the
/// host's values without saving them, and gets its own values back when the game shuts down.
/// The host sends changed host-only values again to the clients it has answered.
/// The settings file always keeps the local values.
/// </summary>
internal static class ConfigSync
{
    /// <summary>
    /// Pack writes entries in this list's order, but RPC_Data matches them by section/key. A host
    /// and client that bind in different orders still line up.
    /// </summary>
    private static readonly List<ConfigEntryBase> s_hostEntries = new List<ConfigEntryBase>();
    private static readonly Dictionary<string, string> s_sectionNames = new Dictionary<string, string>();
    /// <summary>
    /// This holds the client's own serialized value for each entry, taken before the first host
    /// value replaced it. Later host packages never overwrite it.
    /// </summary>
    private static readonly Dictionary<ConfigEntryBase, string> s_local = new Dictionary<ConfigEntryBase, string>();
    private static readonly HashSet<long> s_peers = new HashSet<long>();  // clients the host answered (still in this session)
    /// <summary>
    /// The reflection lookup for each ConfigEntry type is cached so each save does not repeat it.
    /// </summary>
    private static readonly Dictionary<System.Type, FieldInfo> s_valueFields = new Dictionary<System.Type, FieldInfo>();

    /// <summary>
    /// This fires after host values are applied, with the host's version string. A handler that
    /// throws is logged and does not stop the sync.
    /// </summary>
    public static event Action<string> Received;
    public static bool HostValuesActive { get; private set; }

    public static void Init(BaseUnityPlugin plugin, string version)
    {
        // These fields are read by Bind, the RPCs and the Save patch, so Init must be called
        // before any of them.
        s_plugin = plugin;
        s_log = BepInEx.Logging.Logger.CreateLogSource(plugin.Info.Metadata.Name + " sync");
        s_cfg = plugin.Config;
        s_version = version;
        var prefix = plugin.Info.Metadata.GUID;
        // Using the plugin GUID in the RPC names keeps two plugins that share this class on
        // separate RPCs.
        s_rpcRequest = prefix + ".ConfigRequest";
        s_rpcData = prefix + ".ConfigData";
        // Host-only values changed on the host go out to its clients.
        s_cfg.SettingChanged += OnSettingChanged;
    }

    /// <summary>Russian name of a menu section; without one the section key is shown.</summary>
    public static void Section(string key, string name) => s_sectionNames[key] = name;

    /// <summary>
    /// Menu order follows bind order. The section's display name is captured here, so Section must
    /// be called for a section before its first Bind.
    /// </summary>
    public static ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string name,
        string description, bool host = true, AcceptableValueBase acceptable = null, bool relog = false, bool restart = false)
    {
        var info = new MenuInfo
        {
            SectionKey = section,
            KeyPrefix = "cfg." + section + "." + key,
            RussianName = name,
            RussianSection = s_sectionNames.TryGetValue(section, out var sectionName) ? sectionName : section,
            RussianDescription = description,
            Order = s_order++,
            HostControlled = host,
            NeedsRelog = relog,
            NeedsRestart = restart,
            LockedByHost = host ? (() => HostValuesActive) : () => false,
        };
        var entry = s_cfg.Bind(section, key, defaultValue,
            new ConfigDescription(info.Description, acceptable, info));
        if (host) s_hostEntries.Add(entry);
        return entry;
    }

    internal static string Describe(string keyPrefix, string russian, bool host, bool relog, bool restart)
    {
        var description = Lang.Setting(keyPrefix + ".desc", russian);
        if (host) description += "\n" + Lang.Text("common.host");
        // Restart and relog notes do not stack. If both are set, only the restart note is shown.
        if (restart) description += "\n" + Lang.Text("common.restart");
        else if (relog) description += "\n" + Lang.Text("common.relog");
        return description;
    }

    /// <summary>A plugin's own menu name/description, in the right language when lang-file has it.</summary>
    internal static string ModText(string key, string constant)
    {
        // This reads a static string field named by the constant, such as MenuName, from the
        // plugin's own type. If the field is missing, the plugin's name is used.
        var field = s_plugin.GetType().GetField(constant,
            BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
        return Lang.Setting("menu." + key, field?.GetValue(null) as string ?? s_plugin.Info.Metadata.Name);
    }

    internal static void RegisterRpcs()
    {
        if (s_cfg == null || ZRoutedRpc.instance == null) return;
        ZRoutedRpc.instance.Register<string>(s_rpcRequest, RPC_Request);
        ZRoutedRpc.instance.Register<ZPackage>(s_rpcData, RPC_Data);
    }

    internal static void RequestFromHost()
    {
        // Only a connected non-server client that has host entries sends a request, with its
        // version for the host to compare.
        if (s_cfg == null || s_hostEntries.Count == 0 || !ZNet.instance || ZNet.instance.IsServer()) return;
        ZRoutedRpc.instance.InvokeRoutedRPC(s_rpcRequest, s_version);
    }

    private static void RPC_Request(long sender, string clientVersion)
    {
        if (!ZNet.instance || !ZNet.instance.IsServer()) return;
        // A version mismatch is only logged. The client still gets an answer.
        if (clientVersion != s_version)
            s_log.LogWarning($"Client {sender} runs version {clientVersion}, this host runs {s_version}");
        s_peers.Add(sender);
        ZRoutedRpc.instance.InvokeRoutedRPC(sender, s_rpcData, Pack());
    }

    /// <summary>
    /// The package is laid out as the version, then a count, then a section/key string and a
    /// serialized value for each entry.
    /// </summary>
    private static ZPackage Pack()
    {
        var p = new ZPackage();
        p.Write(s_version);
        p.Write(s_hostEntries.Count);
        foreach (var entry in s_hostEntries)
        {
            p.Write(entry.Definition.Section + "/" + entry.Definition.Key);
            p.Write(entry.GetSerializedValue());
        }
        return p;
    }

    private static void RPC_Data(long sender, ZPackage p)
    {
        // A host playing locally already uses the same file, so it has nothing to apply.
        if (!ZNet.instance || ZNet.instance.IsServer()) return;     // a local server shares the file
        var hostVersion = p.ReadString();
        var byKey = new Dictionary<string, ConfigEntryBase>();
        foreach (var entry in s_hostEntries) byKey[entry.Definition.Section + "/" + entry.Definition.Key] = entry;
        var saving = s_cfg.SaveOnConfigSet;
        // Save-on-set is turned off while host values are applied, so no SetSerializedValue call
        // writes them out. It is restored in finally even if reading fails.
        s_cfg.SaveOnConfigSet = false;
        // This is set before values change, so SettingChanged handlers and LockedByHost already
        // see host mode.
        HostValuesActive = true;
        try
        {
            int count = p.ReadInt();
            for (int i = 0; i < count; i++)
            {
                var fullKey = p.ReadString();
                var value = p.ReadString();
                // Keys the client does not know are skipped, which lets hosts and clients with
                // different setting sets still sync.
                if (!byKey.TryGetValue(fullKey, out var entry)) continue;
                if (!s_local.ContainsKey(entry)) s_local[entry] = entry.GetSerializedValue();
                if (entry.GetSerializedValue() == value) continue;
                // If the host sends a value the entry rejects, it is logged and the current value
                // stays.
                try { entry.SetSerializedValue(value); }
                catch (Exception e) { s_log.LogWarning("Host value '" + value + "' for " + fullKey + " rejected: " + e.Message); }
            }
        }
        finally { s_cfg.SaveOnConfigSet = saving; }
        s_log.LogInfo("Using the host's settings (host runs version " + hostVersion + ")");
        try { Received?.Invoke(hostVersion); } catch (Exception e) { s_log.LogError(e); }
    }

    internal static void RestoreLocal()
    {
        // Peers are cleared on every shutdown, including the host's, so a later session never
        // sends to old uids.
        s_peers.Clear();                                  // this session's clients are gone; no more sends
        // HostValuesActive is only ever set in RPC_Data, so there is nothing to restore unless
        // that ran.
        if (!HostValuesActive) return;
        HostValuesActive = false;
        var saving = s_cfg.SaveOnConfigSet;
        s_cfg.SaveOnConfigSet = false;
        try
        {
            foreach (var pair in s_local)
                if (pair.Key.GetSerializedValue() != pair.Value) pair.Key.SetSerializedValue(pair.Value);
        }
        finally { s_cfg.SaveOnConfigSet = saving; }
        // The list is emptied so the next join records fresh local values.
        s_local.Clear();
    }

    /// <summary>
    /// This stays true from the first qualifying change until SendSoon wakes.
    /// </summary>
    private static bool s_sendQueued;

    private static void OnSettingChanged(object sender, SettingChangedEventArgs e)
    {
        // Changes that arrive within 0.3 s of the first are sent as one package. For example, five
        // quick edits lead to one send to each peer.
        if (s_sendQueued) return;                              // a burst is one send
        if (s_peers.Count == 0) return;                         // no clients (or not the host): nothing to send
        if (!ZNet.instance || !ZNet.instance.IsServer()) return;
        if (!s_hostEntries.Contains(e.ChangedSetting)) return;  // only host-wide settings get sent
        s_sendQueued = true;
        s_plugin.StartCoroutine(SendSoon());
    }

    private static System.Collections.IEnumerator SendSoon()
    {
        yield return new UnityEngine.WaitForSecondsRealtime(0.3f);
        s_sendQueued = false;
        if (!ZNet.instance || !ZNet.instance.IsServer() || ZRoutedRpc.instance == null) yield break;
        // Clients that dropped are removed, and they ask again when they reconnect.
        s_peers.RemoveWhere(uid => ZNet.instance.GetPeer(uid) == null);  // left since: they connect fresh
        foreach (var uid in s_peers)
            ZRoutedRpc.instance.InvokeRoutedRPC(uid, s_rpcData, Pack());
    }

    /// <summary>
    /// This writes the entry's _typedValue field by reflection instead of through its value setter,
    /// so the swap during a save does not go through that setter.
    /// </summary>
    private static void SetRaw(ConfigEntryBase entry, object value)
    {
        var type = entry.GetType();
        if (!s_valueFields.TryGetValue(type, out var field))
            s_valueFields[type] = field = type.GetField("_typedValue", BindingFlags.NonPublic | BindingFlags.Instance);
        field.SetValue(entry, value);
    }

    private static string s_rpcRequest, s_rpcData, s_version;
    private static BaseUnityPlugin s_plugin;
    private static BepInEx.Logging.ManualLogSource s_log;
    private static ConfigFile s_cfg;
    private static int s_order;

    // BepInEx rewrites the whole file on every save, host-only entries included, which would
    // store the host's values while joined: swap the local values in for the duration of each
    // write, so the file keeps them.
    private static List<KeyValuePair<ConfigEntryBase, object>> s_setAside;

    internal static void SwapToLocal(ConfigFile file)
    {
        // This acts only on this plugin's file and only while host values were taken. It skips a
        // save that is already swapped.
        if (!ReferenceEquals(file, s_cfg) || s_local.Count == 0 || s_setAside != null) return;
        s_setAside = new List<KeyValuePair<ConfigEntryBase, object>>();
        foreach (var pair in s_local)
        {
            // The current host value is kept so SwapBack can put it back after the write.
            s_setAside.Add(new KeyValuePair<ConfigEntryBase, object>(pair.Key, pair.Key.BoxedValue));
            // The stored string is converted back to the setting's type, because the field holds a
            // typed value.
            SetRaw(pair.Key, TomlTypeConverter.ConvertToValue(pair.Value, pair.Key.SettingType));
        }
    }

    internal static void SwapBack(ConfigFile file)
    {
        // Without a matching SwapToLocal there is nothing to put back.
        if (!ReferenceEquals(file, s_cfg) || s_setAside == null) return;
        foreach (var pair in s_setAside) SetRaw(pair.Key, pair.Value);
        s_setAside = null;
    }
}

/// <summary>
/// Registering the RPCs when the game starts places them before any spawn request or host reply.
/// </summary>
[HarmonyLib.HarmonyPatch(typeof(Game), "Start")]
internal static class ConfigSync_GameStart
{
    private static void Postfix() => ConfigSync.RegisterRpcs();
}

[HarmonyLib.HarmonyPatch(typeof(Game), "Shutdown")]
internal static class ConfigSync_GameShutdown
{
    private static void Postfix() => ConfigSync.RestoreLocal();
}

/// <summary>
/// The client requests host values once its own player exists, when routed RPCs can reach the host.
/// </summary>
[HarmonyLib.HarmonyPatch(typeof(Player), "OnSpawned")]
internal static class ConfigSync_PlayerSpawned
{
    // The client's own player, not a remote one (OnSpawned also runs for other loaded players).
    private static void Postfix(Player __instance)
    {
        if (__instance == Player.m_localPlayer)
            ConfigSync.RequestFromHost();
    }
}

[HarmonyLib.HarmonyPatch(typeof(ConfigFile), "Save")]
internal static class ConfigSync_Save
{
    private static void Prefix(ConfigFile __instance) => ConfigSync.SwapToLocal(__instance);
    /// <summary>
    /// Harmony runs the finalizer even if Save throws, so the host values are always put back.
    /// Returning __exception lets any error pass on unchanged.
    /// </summary>
    private static Exception Finalizer(ConfigFile __instance, Exception __exception)
    {
        ConfigSync.SwapBack(__instance);
        return __exception;
    }
}
