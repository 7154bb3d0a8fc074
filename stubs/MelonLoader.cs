// Stand-in for MelonLoader, the game's mod loader: the mod's base class, its log and its
// preferences. The preferences really are kept in UserData/MelonPreferences.cfg under the working
// directory, so what the mod saves survives a restart.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace MelonLoader;

[AttributeUsage(AttributeTargets.Assembly)]
public sealed class MelonInfoAttribute : Attribute
{
    /// <summary>
    /// Only the type is kept; MelonLoader's attribute also exposes the name, version and author
    /// given here.
    /// </summary>
    public MelonInfoAttribute(Type type, string name, string version, string author)
    {
        SystemType = type;
    }

    // The loader creates the mod of this type.
    public Type SystemType { get; }
}

public abstract class MelonMod
{
    public virtual void OnInitializeMelon()
    {
    }

    public virtual void OnUpdate()
    {
    }

    public virtual void OnDeinitializeMelon()
    {
    }
}

public static class MelonLogger
{
    /// <summary>
    /// Prints the bare text; MelonLoader's logger adds a time stamp and the mod's name, and also
    /// writes its log file.
    /// </summary>
    public static void Msg(string text)
    {
        Console.WriteLine(text);
    }

    public static void Warning(string text)
    {
        Console.WriteLine("[WARNING] " + text);
    }

    public static void Error(string text)
    {
        Console.WriteLine("[ERROR] " + text);
    }
}

public static class MelonPreferences
{
    private static readonly Dictionary<string, MelonPreferences_Category> Categories = new();

    private static string FilePath
    {
        get { return Path.Combine(Directory.GetCurrentDirectory(), "UserData", "MelonPreferences.cfg"); }
    }

    // A category created again (a mod loaded anew) replaces the old one and reads the file afresh.
    public static MelonPreferences_Category CreateCategory(string identifier, string displayName)
    {
        var saved = new Dictionary<string, string>();
        string section = null;
        foreach (string line in File.Exists(FilePath) ? File.ReadAllLines(FilePath) : Array.Empty<string>())
        {
            string text = line.Trim();
            int equals = text.IndexOf('=');
            if (text.StartsWith('[') && text.EndsWith(']'))
            {
                section = text[1..^1];
            }
            else if (equals > 0 && section == identifier)
            {
                saved[text[..equals].Trim()] = text[(equals + 1)..].Trim();
            }
        }
        return Categories[identifier] = new MelonPreferences_Category(saved);
    }

    public static void Save()
    {
        var lines = new List<string>();
        foreach (KeyValuePair<string, MelonPreferences_Category> category in Categories)
        {
            lines.Add("[" + category.Key + "]");
            foreach (KeyValuePair<string, Func<string>> entry in category.Value.Entries)
            {
                lines.Add(entry.Key + " = " + entry.Value());
            }
        }
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
        File.WriteAllLines(FilePath, lines);
    }
}

public sealed class MelonPreferences_Category
{
    private readonly Dictionary<string, string> _saved;

    internal MelonPreferences_Category(Dictionary<string, string> saved)
    {
        _saved = saved;
    }

    internal Dictionary<string, Func<string>> Entries { get; } = new();

    public MelonPreferences_Entry<T> CreateEntry<T>(
        string identifier,
        T defaultValue,
        string displayName,
        string description = null)
    {
        var entry = new MelonPreferences_Entry<T>
        {
            Value = _saved.TryGetValue(identifier, out string text)
                ? (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture)
                : defaultValue
        };
        Entries[identifier] = () => Convert.ToString(entry.Value, CultureInfo.InvariantCulture);
        return entry;
    }
}

public sealed class MelonPreferences_Entry<T>
{
    public T Value { get; set; }
}
