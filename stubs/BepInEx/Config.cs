// Stand-in for the BepInEx loader: settings files and entries (BepInEx.Configuration).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;

namespace BepInEx.Configuration;

public class ConfigFile
{
    private static readonly Logging.ManualLogSource Log = Logging.Logger.CreateLogSource("BepInEx");
    private readonly List<ConfigEntryBase> _entries = new();
    // Values in the file that no entry is bound to (yet); Save keeps them.
    private readonly Dictionary<(string Section, string Key), string> _orphans = new();

    public ConfigFile(string configPath, bool saveOnInit)
    {
        ConfigFilePath = configPath;
        if (File.Exists(configPath))
        {
            var section = "";
            foreach (var line in File.ReadAllLines(configPath).Select(l => l.Trim()))
            {
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.IndexOf('=') is var eq and > 0)
                    _orphans[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }
        else if (saveOnInit) Save();
    }

    public string ConfigFilePath { get; }
    public bool SaveOnConfigSet { get; set; } = true;
    public IEnumerable<ConfigEntryBase> Entries => _entries;
    public event EventHandler<SettingChangedEventArgs> SettingChanged;

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description = null)
    {
        var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, description);
        _entries.Add(entry);
        if (_orphans.TryGetValue((section, key), out var text))
        {
            _orphans.Remove((section, key));
            try { entry.SetSerializedValue(text); }
            catch (Exception e) { Log.LogWarning($"{section}.{key} = {text} ignored: {e.Message}"); }
        }
        if (SaveOnConfigSet) Save();
        return entry;
    }

    // Every save goes through here (ModCommon patches it).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save()
    {
        var sb = new StringBuilder();
        foreach (var section in _entries.Select(e => e.Definition.Section).Concat(_orphans.Keys.Select(k => k.Section)).Distinct())
        {
            sb.Append($"[{section}]\n\n");
            foreach (var e in _entries.Where(e => e.Definition.Section == section))
            {
                var d = e.Description;
                if (!string.IsNullOrEmpty(d.Description)) sb.Append($"## {d.Description.Replace("\n", "\n## ")}\n");
                sb.Append($"# Setting type: {TypeName(e.SettingType)}\n");
                sb.Append($"# Default value: {TomlTypeConverter.ConvertToString(e.DefaultValue, e.SettingType)}\n");
                if (d.AcceptableValues != null) sb.Append(d.AcceptableValues.ToDescriptionString() + "\n");
                sb.Append($"{e.Definition.Key} = {e.GetSerializedValue()}\n\n");
            }
            foreach (var o in _orphans.Where(o => o.Key.Section == section)) sb.Append($"{o.Key.Key} = {o.Value}\n\n");
        }
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
        File.WriteAllText(ConfigFilePath, sb.ToString());
    }

    private static string TypeName(Type t) => t.IsEnum ? t.Name : Type.GetTypeCode(t) switch
    {
        TypeCode.Single => "float", TypeCode.Double => "double", TypeCode.Int32 => "int",
        TypeCode.Boolean => "bool", TypeCode.String => "string", _ => t.Name,
    };

    internal void OnSettingChanged(ConfigEntryBase entry)
    {
        // As in BepInEx, a throwing handler is logged and the others still run.
        foreach (EventHandler<SettingChangedEventArgs> h in SettingChanged?.GetInvocationList() ?? new Delegate[0])
        {
            try { h(this, new SettingChangedEventArgs(entry)); }
            catch (Exception e) { Log.LogError(e); }
        }
        if (SaveOnConfigSet) Save();
    }
}

public sealed class ConfigDefinition
{
    public ConfigDefinition(string section, string key) => (Section, Key) = (section, key);
    public string Section { get; }
    public string Key { get; }
}

public class ConfigDescription
{
    public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags) =>
        (Description, AcceptableValues, Tags) = (description, acceptableValues, tags ?? new object[0]);
    public string Description { get; }
    public AcceptableValueBase AcceptableValues { get; }
    public object[] Tags { get; }
}

public abstract class ConfigEntryBase
{
    public ConfigFile ConfigFile { get; private protected set; }
    public ConfigDefinition Definition { get; private protected set; }
    public ConfigDescription Description { get; private protected set; }
    public Type SettingType { get; private protected set; }
    public object DefaultValue { get; private protected set; }
    public abstract object BoxedValue { get; set; }

    public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);
    // Throws on text that does not parse as SettingType.
    public void SetSerializedValue(string value) => BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType);

    private protected object Clamp(object value) => Description.AcceptableValues?.Clamp(value) ?? value;
}

public sealed class ConfigEntry<T> : ConfigEntryBase
{
    private T _typedValue;

    internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
    {
        (ConfigFile, Definition, SettingType, DefaultValue) = (file, definition, typeof(T), defaultValue);
        Description = description ?? new ConfigDescription("");
        _typedValue = (T)Clamp(defaultValue);
    }

    public T Value
    {
        get => _typedValue;
        set
        {
            value = (T)Clamp(value);
            if (Equals(_typedValue, value)) return;
            _typedValue = value;
            ConfigFile.OnSettingChanged(this);
        }
    }

    public override object BoxedValue { get => Value; set => Value = (T)value; }
}

public sealed class SettingChangedEventArgs : EventArgs
{
    public SettingChangedEventArgs(ConfigEntryBase changedSetting) => ChangedSetting = changedSetting;
    public ConfigEntryBase ChangedSetting { get; }
}

public abstract class AcceptableValueBase
{
    protected AcceptableValueBase(Type valueType) => ValueType = valueType;
    public Type ValueType { get; }
    public abstract object Clamp(object value);
    public abstract bool IsValid(object value);
    public abstract string ToDescriptionString();
}

public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
{
    public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T)) => (MinValue, MaxValue) = (minValue, maxValue);
    public T MinValue { get; }
    public T MaxValue { get; }

    public override object Clamp(object value) =>
        MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    public override bool IsValid(object value) => MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;
    public override string ToDescriptionString() => "# Acceptable value range: From " +
        TomlTypeConverter.ConvertToString(MinValue, ValueType) + " to " + TomlTypeConverter.ConvertToString(MaxValue, ValueType);
}

// string, numbers, bool ("true"/"false") and enums (by name), culture-invariant.
public static class TomlTypeConverter
{
    public static string ConvertToString(object value, Type valueType) =>
        valueType == typeof(bool) ? ((bool)value ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);

    public static object ConvertToValue(string value, Type valueType) =>
        valueType.IsEnum ? Enum.Parse(valueType, value, true) : Convert.ChangeType(value, valueType, CultureInfo.InvariantCulture);
}
