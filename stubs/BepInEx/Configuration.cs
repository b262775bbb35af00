// Stand-in for BepInEx's configuration files.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace BepInEx.Configuration;

public sealed class ConfigFile
{
    private readonly string path;
    private readonly BepInPlugin owner;
    private readonly Dictionary<(string, string), string> read = new();
    private readonly List<(string Section, string Key, object Entry, Func<string> Text)> entries = new();

    public ConfigFile(string path, BepInPlugin owner)
    {
        this.path = path;
        this.owner = owner;
        var section = "";
        foreach (var raw in File.Exists(path) ? File.ReadAllLines(path) : [])
        {
            var line = raw.Trim();
            var eq = line.IndexOf('=');
            if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1].Trim();
            else if (!line.StartsWith('#') && eq > 0) read[(section, line[..eq].Trim())] = line[(eq + 1)..].Trim();
        }
    }

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
    {
        var bound = entries.FindIndex(e => e.Section == section && e.Key == key);
        if (bound >= 0) return (ConfigEntry<T>)entries[bound].Entry;
        var value = defaultValue;
        if (read.TryGetValue((section, key), out var text))
        {
            // A value that does not parse as T leaves the default in place.
            try { value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
            catch (Exception e) when (e is FormatException or InvalidCastException or OverflowException) { }
        }
        var entry = new ConfigEntry<T>(this, key, description, defaultValue, value);
        entries.Add((section, key, entry, entry.Text));
        // Each save rewrites the file from bound entries only, so keys read from disk but not yet
        // bound are lost, where BepInEx keeps them as orphaned entries.
        Save();
        return entry;
    }

    internal void Save()
    {
        var text = $"# Settings of {owner.Name} {owner.Version} ({owner.GUID}).\n";
        foreach (var section in entries.Select(e => e.Section).Distinct())
            text += $"\n[{section}]\n" + string.Concat(entries.Where(e => e.Section == section).Select(e => "\n" + e.Text()));
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
        File.WriteAllText(path, text);
    }
}

public sealed class ConfigEntry<T>
{
    private readonly ConfigFile file;
    private readonly string key, description;
    private T value;

    internal ConfigEntry(ConfigFile file, string key, string description, T defaultValue, T value)
    {
        (this.file, this.key, this.description, DefaultValue, this.value) = (file, key, description, defaultValue, value);
    }

    public T DefaultValue { get; }

    public T Value
    {
        get => value;
        set
        {
            this.value = value;
            file.Save();
        }
    }

    internal string Text() =>
        $"## {description?.ReplaceLineEndings("\n## ")}\n# Setting type: {typeof(T).Name}\n# Default value: {Format(DefaultValue)}\n{key} = {Format(value)}\n";

    // The invariant culture reads back on any machine, and .NET writes floats round-trippably ("9.8").
    private static string Format(T v) => Convert.ToString(v, CultureInfo.InvariantCulture);
}
