// Stand-in for BepInEx configuration: settings bound to a .cfg file that a person can edit.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration;

public abstract class AcceptableValueBase
{
    public abstract object Clamp(object value);

    // The comment line written above the entry in the file.
    internal abstract string Describe();
}

public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
{
    /// <summary>
    /// No check is made that minValue lies below maxValue, unlike BepInEx, which throws an
    /// ArgumentException when it does not.
    /// </summary>
    public AcceptableValueRange(T minValue, T maxValue)
    {
        MinValue = minValue;
        MaxValue = maxValue;
    }

    public T MinValue { get; }
    public T MaxValue { get; }

    public override object Clamp(object value)
    {
        if (MaxValue.CompareTo(value) < 0) return MaxValue;
        if (MinValue.CompareTo(value) > 0) return MinValue;
        return value;
    }

    internal override string Describe() =>
        $"# Acceptable value range: From {ConfigFile.Format(MinValue)} to {ConfigFile.Format(MaxValue)}";
}

public class ConfigDescription
{
    public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
    {
        Description = description;
        AcceptableValues = acceptableValues;
    }

    public string Description { get; }
    public AcceptableValueBase AcceptableValues { get; }
}

public sealed class ConfigEntry<T>
{
    private T value;

    internal ConfigEntry(T defaultValue, ConfigDescription description)
    {
        Description = description;
        DefaultValue = defaultValue;
        Value = defaultValue;
    }

    public ConfigDescription Description { get; }
    public T DefaultValue { get; }

    // Clamped on every set, so neither the file nor code can put it out of range.
    public T Value
    {
        get => value;
        // Setting Value here only stores it. BepInEx by default also saves the file and raises
        // SettingChanged on each set.
        set => this.value = Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
    }
}

public class ConfigFile
{
    // What the file needs of an entry without knowing its type.
    private sealed class Slot
    {
        public string Section, Key;
        public object Entry;
        public ConfigDescription Description;
        public Func<string> Write;
        public Action<string> Read;
    }

    private readonly string path;
    private readonly List<Slot> slots = new();
    private Dictionary<(string, string), string> inFile;

    internal ConfigFile(string path)
    {
        this.path = path;
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        inFile = ReadFile();
    }

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
        Bind(section, key, defaultValue, new ConfigDescription(description));

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
    {
        // Binding the same key twice gives the same entry, so the file never holds it twice.
        var old = slots.FirstOrDefault(s => s.Section == section && s.Key == key);
        if (old != null) return (ConfigEntry<T>)old.Entry;

        var entry = new ConfigEntry<T>(defaultValue, description);
        var slot = new Slot
        {
            Section = section, Key = key, Entry = entry, Description = description,
            Write = () => Format(entry.Value),
            Read = text => { if (TryParse(text, out T v)) entry.Value = v; },
        };
        slots.Add(slot);
        if (inFile.TryGetValue((section, key), out string written)) slot.Read(written);
        Save();
        return entry;
    }

    // Picks up hand edits made to the file since it was last read.
    public void Reload()
    {
        inFile = ReadFile();
        foreach (var slot in slots)
            if (inFile.TryGetValue((slot.Section, slot.Key), out string written)) slot.Read(written);
    }

    // Invariant culture both ways, so the file means the same on every machine.
    internal static string Format(object value) => value switch
    {
        bool b => b ? "true" : "false",
        _ => Convert.ToString(value, CultureInfo.InvariantCulture),
    };

    private static bool TryParse<T>(string text, out T value)
    {
        try
        {
            // Convert.ChangeType cannot turn a string into an enum and throws
            // InvalidCastException, so enum values in the file are never read back here. BepInEx
            // parses them by name.
            value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            return true;
        }
        catch (Exception e) when (e is FormatException or InvalidCastException or OverflowException)
        {
            value = default;
            return false;
        }
    }

    private Dictionary<(string, string), string> ReadFile()
    {
        var values = new Dictionary<(string, string), string>();
        if (!File.Exists(path)) return values;
        string section = "";
        foreach (string raw in File.ReadAllLines(path))
        {
            string line = raw.Trim();
            if (line.StartsWith('#') || line.Length == 0) continue;
            if (line.StartsWith('[') && line.EndsWith(']')) { section = line[1..^1].Trim(); continue; }
            int eq = line.IndexOf('=');
            if (eq > 0) values[(section, line[..eq].Trim())] = line[(eq + 1)..].Trim();
        }
        return values;
    }

    private void Save()
    {
        var text = new StringBuilder();
        foreach (var group in slots.GroupBy(s => s.Section))
        {
            text.Append('[').Append(group.Key).AppendLine("]").AppendLine();
            foreach (var slot in group)
            {
                if (!string.IsNullOrEmpty(slot.Description.Description))
                    text.Append("## ").AppendLine(slot.Description.Description.Replace("\n", "\n## "));
                if (slot.Description.AcceptableValues != null)
                    text.AppendLine(slot.Description.AcceptableValues.Describe());
                text.Append(slot.Key).Append(" = ").AppendLine(slot.Write()).AppendLine();
            }
        }
        // Only bound entries are written, so a key in the file that nothing has bound is lost.
        // BepInEx keeps such orphaned entries and writes them back.
        File.WriteAllText(path, text.ToString());
    }
}
