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
    private readonly List<ConfigEntryBase> _entries = new();
    private readonly Dictionary<(string, string), string> _fileValues = new();

    public ConfigFile(string configPath)
    {
        ConfigFilePath = configPath;
        if (!File.Exists(configPath)) return;
        var section = "";
        foreach (var line in File.ReadAllLines(configPath).Select(l => l.Trim()))
        {
            var pair = line.Split('=', 2);
            if (line.StartsWith("[")) section = line.Trim('[', ']');
            else if (pair.Length == 2 && !line.StartsWith("#")) _fileValues[(section, pair[0].Trim())] = pair[1].Trim();
        }
    }

    public string ConfigFilePath { get; }
    public bool SaveOnConfigSet { get; set; } = true;
    public IEnumerable<ConfigEntryBase> Entries => _entries;
    public event EventHandler<SettingChangedEventArgs> SettingChanged;

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
    {
        // Binding a section and key that are already bound adds a second entry here, whereas
        // BepInEx returns the entry it already holds. A null description also throws here, because
        // the entry's constructor reads it; BepInEx accepts a null description.
        var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, description);
        _entries.Add(entry);
        if (_fileValues.TryGetValue((section, key), out var text)) entry.SetSerializedValue(text);
        if (SaveOnConfigSet) Save();
        return entry;
    }

    // Every save goes through here (ModCommon patches it).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save()
    {
        var sb = new StringBuilder();
        foreach (var section in _entries.GroupBy(e => e.Definition.Section))
        {
            sb.Append($"[{section.Key}]\n\n");
            foreach (var e in section)
            {
                var d = e.Description;
                sb.Append($"## {d.Description.Replace("\n", "\n## ")}\n");
                sb.Append($"# Setting type: {TypeName(e.SettingType)}\n");
                sb.Append($"# Default value: {TomlTypeConverter.ConvertToString(e.DefaultValue, e.SettingType)}\n");
                if (d.AcceptableValues != null) sb.Append(d.AcceptableValues.ToDescriptionString() + "\n");
                sb.Append($"{e.Definition.Key} = {e.GetSerializedValue()}\n\n");
            }
        }
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
        File.WriteAllText(ConfigFilePath, sb.ToString());
    }

    private static string TypeName(Type t) =>
        t == typeof(float) ? "float" : t == typeof(int) ? "int" : t == typeof(bool) ? "bool" : t == typeof(string) ? "string" : t.Name;

    internal void OnSettingChanged(ConfigEntryBase entry)
    {
        SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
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
    /// <summary>
    /// A null description is accepted here but throws later in Save; BepInEx rejects it in this
    /// constructor with ArgumentNullException.
    /// </summary>
    public ConfigDescription(string description, AcceptableValueBase acceptableValues, params object[] tags) =>
        (Description, AcceptableValues, Tags) = (description, acceptableValues, tags);
    public string Description { get; }
    public AcceptableValueBase AcceptableValues { get; }
    public object[] Tags { get; }
}

public abstract class ConfigEntryBase
{
    public ConfigDefinition Definition { get; private protected set; }
    public ConfigDescription Description { get; private protected set; }
    public Type SettingType { get; private protected set; }
    public object DefaultValue { get; private protected set; }
    public abstract object BoxedValue { get; set; }

    public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);
    public void SetSerializedValue(string value) => BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType);
}

public sealed class ConfigEntry<T> : ConfigEntryBase
{
    private readonly ConfigFile _file;
    private T _typedValue;

    internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
    {
        (_file, Definition, Description, SettingType, DefaultValue) = (file, definition, description, typeof(T), defaultValue);
        _typedValue = Clamp(defaultValue);
    }

    private T Clamp(T value) => (T)(Description.AcceptableValues?.Clamp(value) ?? value);

    public T Value
    {
        get => _typedValue;
        set
        {
            value = Clamp(value);
            if (Equals(_typedValue, value)) return;
            _typedValue = value;
            _file.OnSettingChanged(this);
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
    public abstract object Clamp(object value);
    public abstract string ToDescriptionString();
}

public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
{
    /// <summary>
    /// Nothing checks that min is below max, which BepInEx enforces with an ArgumentException.
    /// </summary>
    public AcceptableValueRange(T minValue, T maxValue) => (MinValue, MaxValue) = (minValue, maxValue);
    public T MinValue { get; }
    public T MaxValue { get; }

    public override object Clamp(object value) =>
        MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    public override string ToDescriptionString() =>
        FormattableString.Invariant($"# Acceptable value range: From {MinValue} to {MaxValue}");
}

public static class TomlTypeConverter
{
    /// <summary>
    /// Strings pass through unescaped here, whereas BepInEx escapes them. A type without a
    /// registered converter fails in BepInEx but goes through Convert here.
    /// </summary>
    public static string ConvertToString(object value, Type valueType) =>
        value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);

    public static object ConvertToValue(string value, Type valueType) =>
        valueType.IsEnum ? Enum.Parse(valueType, value, true) : Convert.ChangeType(value, valueType, CultureInfo.InvariantCulture);
}
