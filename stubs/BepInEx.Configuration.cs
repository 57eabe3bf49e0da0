// Stand-in for the BepInEx loader's config file (BepInEx.Configuration): `[Section]` headers,
// `Key = Value` lines and `#` comments. It is only read; a missing file or key gives the default.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace BepInEx.Configuration;

public sealed class ConfigFile
{
    readonly Dictionary<string, string> values = new();

    public ConfigFile(string path)
    {
        if (!File.Exists(path)) return;
        string section = "";
        foreach (string line in File.ReadAllLines(path))
        {
            string text = line.Trim();
            if (text.StartsWith('[') && text.EndsWith(']')) section = text[1..^1].Trim();
            else if (!text.StartsWith('#') && text.Split('=', 2) is [string key, string value])
                values[section + "." + key.Trim()] = value.Trim();
        }
    }

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
        new(values.TryGetValue(section + "." + key, out string text)
            ? (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture)
            : defaultValue);
}

public sealed class ConfigEntry<T>(T value)
{
    public T Value => value;
}
