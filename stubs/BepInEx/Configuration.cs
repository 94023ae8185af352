// Stand-in for BepInEx's configuration: settings bound from and saved to a plain "<guid>.cfg" text file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
namespace BepInEx.Configuration;
public class ConfigDefinition
{
    /// <summary>
    /// There is no check on the characters of section and key here. BepInEx's ConfigDefinition
    /// throws for characters such as '=' or '[' in them.
    /// </summary>
    public ConfigDefinition(string section, string key) { Section = section; Key = key; }
    public string Section { get; }
    public string Key { get; }
    public override bool Equals(object obj) => obj is ConfigDefinition d && d.Section == Section && d.Key == Key;
    public override int GetHashCode() => (Section, Key).GetHashCode();
}
public class ConfigDescription
{
    public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { Description = description; AcceptableValues = acceptableValues; }
    public string Description { get; }
    public AcceptableValueBase AcceptableValues { get; }
}
public abstract class AcceptableValueBase
{
    public abstract object Clamp(object value);
    // The "# ..." line Save writes under the entry's default value.
    public abstract string ToDescriptionString();
}
public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
{
    private readonly T min, max;
    /// <summary>
    /// A minimum above the maximum is accepted here. BepInEx's AcceptableValueRange throws
    /// ArgumentException for it.
    /// </summary>
    public AcceptableValueRange(T minValue, T maxValue) { min = minValue; max = maxValue; }
    public override object Clamp(object value)
    {
        var v = (T)value;
        return min.CompareTo(v) > 0 ? min : max.CompareTo(v) < 0 ? max : v;
    }
    public override string ToDescriptionString() => string.Format(CultureInfo.InvariantCulture, "# Acceptable value range: From {0} to {1}", min, max);
}
public abstract class ConfigEntryBase
{
    private protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type type, object defaultValue, ConfigDescription description)
    {
        ConfigFile = file; Definition = definition; SettingType = type; DefaultValue = defaultValue; Description = description;
    }
    public ConfigFile ConfigFile { get; }
    public ConfigDefinition Definition { get; }
    public ConfigDescription Description { get; }
    public Type SettingType { get; }
    public object DefaultValue { get; }
    public abstract object BoxedValue { get; set; }
    public string GetSerializedValue() => Serialize(BoxedValue);
    // An unparsable text leaves the value as it was.
    public void SetSerializedValue(string value) { if (TryParse(value, SettingType, out var v)) BoxedValue = v; }
    internal static string Serialize(object v) => v is bool b ? (b ? "true" : "false") : Convert.ToString(v, CultureInfo.InvariantCulture);
    internal static bool TryParse(string s, Type type, out object v)
    {
        try { v = type.IsEnum ? Enum.Parse(type, s, true) : Convert.ChangeType(s, type, CultureInfo.InvariantCulture); return true; }
        catch { v = null; return false; }
    }
}
public sealed class ConfigEntry<T> : ConfigEntryBase
{
    private T current;
    internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description, string saved)
        : base(file, definition, typeof(T), defaultValue, description)
    {
        // Set directly: taking the saved value at Bind is no change, so no events.
        current = Clamp(defaultValue);
        if (saved != null && TryParse(saved, typeof(T), out var v)) current = Clamp((T)v);
    }
    public event EventHandler SettingChanged;
    public T Value
    {
        get => current;
        set
        {
            value = Clamp(value);
            if (EqualityComparer<T>.Default.Equals(value, current)) return;
            current = value;
            SettingChanged?.Invoke(this, EventArgs.Empty);
            ConfigFile.OnSettingChanged(this);
        }
    }
    public override object BoxedValue { get => Value; set => Value = (T)value; }
    private T Clamp(T v) => Description?.AcceptableValues is { } range ? (T)range.Clamp(v) : v;
}
public class SettingChangedEventArgs : EventArgs
{
    public SettingChangedEventArgs(ConfigEntryBase changedSetting) => ChangedSetting = changedSetting;
    public ConfigEntryBase ChangedSetting { get; }
}
public class ConfigFile
{
    private readonly bool saveOnInit;
    private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new();
    // Values read from the file for keys not bound yet; Save keeps them in the file.
    private readonly Dictionary<ConfigDefinition, string> saved = new();
    public ConfigFile(string configPath, bool saveOnInit)
    {
        ConfigFilePath = configPath;
        this.saveOnInit = saveOnInit;
        // A missing file is not written here, even with saveOnInit set. BepInEx's ConfigFile saves
        // a new file at once when saveOnInit is true.
        if (!File.Exists(configPath)) return;
        string section = "";
        foreach (string raw in File.ReadAllLines(configPath))
        {
            string line = raw.Trim();
            if (line.Length == 0 || line[0] == '#') continue;
            if (line[0] == '[' && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
            int eq = line.IndexOf('=');
            if (eq > 0) saved[new ConfigDefinition(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
        }
    }
    public string ConfigFilePath { get; }
    public event EventHandler<SettingChangedEventArgs> SettingChanged;
    public ConfigEntryBase this[string section, string key] => entries[new ConfigDefinition(section, key)];
    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
        Bind(section, key, defaultValue, new ConfigDescription(description));
    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
    {
        var definition = new ConfigDefinition(section, key);
        if (entries.TryGetValue(definition, out var bound)) return (ConfigEntry<T>)bound;
        saved.TryGetValue(definition, out string text);
        saved.Remove(definition);
        var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription, text);
        entries[definition] = entry;
        // BepInEx saves after a new Bind only when SaveOnConfigSet is true, while this stub uses
        // saveOnInit. A change made through Value saves here in every case.
        if (saveOnInit) Save();
        return entry;
    }
    internal void OnSettingChanged(ConfigEntryBase entry)
    {
        SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
        Save();
    }
    public void Save()
    {
        var text = new StringBuilder();
        var blocks = entries.Values.Select(e => (e.Definition, Text: Block(e)))
            .Concat(saved.Select(s => (Definition: s.Key, Text: s.Key.Key + " = " + s.Value)));
        // Sections are written in the order first met. BepInEx sorts them by name and also writes
        // a header naming the plug-in.
        foreach (var section in blocks.GroupBy(b => b.Definition.Section))
        {
            text.Append('[').Append(section.Key).Append("]\n\n");
            foreach (var b in section) text.Append(b.Text).Append("\n\n");
        }
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
        File.WriteAllText(ConfigFilePath, text.ToString());
    }
    private static string Block(ConfigEntryBase e)
    {
        var d = e.Description;
        var s = new StringBuilder();
        if (!string.IsNullOrEmpty(d?.Description)) s.Append("## ").Append(d.Description.Replace("\n", "\n## ")).Append('\n');
        s.Append("# Setting type: ").Append(e.SettingType.Name).Append("\n# Default value: ").Append(ConfigEntryBase.Serialize(e.DefaultValue)).Append('\n');
        if (d?.AcceptableValues != null) s.Append(d.AcceptableValues.ToDescriptionString()).Append('\n');
        return s.Append(e.Definition.Key).Append(" = ").Append(e.GetSerializedValue()).ToString();
    }
}
