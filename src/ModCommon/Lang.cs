using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using HarmonyLib;

namespace ModCommon;

/// <summary>
/// Texts for the settings menu and the mod's in-game $-tokens. They are read from the embedded
/// common.&lt;Language&gt;.txt and lang.&lt;Language&gt;.txt resources (key=value lines, # comments).
/// </summary>
internal static class Lang
{
    private const string Fallback = "English";
    private const string SettingsSource = "Russian";

    // The language the game last set up; before that, the saved choice.
    private static string s_current;
    private static readonly Dictionary<string, Dictionary<string, string>> s_tables = new Dictionary<string, Dictionary<string, string>>();
    private static readonly MethodInfo s_addWord = AccessTools.Method(typeof(Localization), "AddWord");

    /// <summary>
    /// Until the game has set up a language, this falls back to the saved language preference.
    /// </summary>
    public static string Current => s_current ?? Saved();

    private static string Saved()
    {
        try
        {
            var saved = PlatformPrefs.GetString("language", "");
            // An empty preference, or a read that throws, means English.
            return string.IsNullOrEmpty(saved) ? Fallback : saved;
        }
        catch { return Fallback; }
    }

    private static Dictionary<string, string> Table(string language)
    {
        // Each language's table is read once and then cached. The lang file is read after the
        // common file, so the lang file's value wins when both have the same key.
        if (s_tables.TryGetValue(language, out var table)) return table;
        table = new Dictionary<string, string>();
        Read(table, "common." + language + ".txt");
        Read(table, "lang." + language + ".txt");
        return s_tables[language] = table;
    }

    private static void Read(Dictionary<string, string> table, string resource)
    {
        using var stream = typeof(Lang).Assembly.GetManifestResourceStream(resource);
        // A missing resource adds nothing. A language without files gets an empty table, and every
        // lookup in it falls through to English.
        if (stream == null) return;
        using var reader = new StreamReader(stream, Encoding.UTF8);
        string line;
        while ((line = reader.ReadLine()) != null)
        {
            line = line.Trim();
            if (line.Length == 0 || line[0] == '#') continue;
            var cut = line.IndexOf('=');
            // Lines with no '=' or nothing before it are skipped. The line is trimmed first, so a
            // key kept here is never empty. A literal \n in a value becomes a line break, so
            // "a=b\nc" gives "b", a line break, then "c".
            if (cut <= 0) continue;
            table[line.Substring(0, cut).Trim()] = line.Substring(cut + 1).Trim().Replace("\\n", "\n");
        }
    }

    private static string Find(string language, string key)
        => Table(language).TryGetValue(key, out var text) ? text : null;

    /// <summary>Settings menu text: Valheim's language, then English, then the key itself.</summary>
    public static string Text(string key)
        => Find(Current, key) ?? Find(Fallback, key) ?? key;

    /// <summary>A setting's chosen text: the client's Russian is the current hard-wired text, so it
    /// needs no file; any other language reads its own files, then English, then the Russian.</summary>
    public static string Setting(string key, string russian)
    {
        var language = Current;
        // Russian never reads the files; the caller's text is used as it is.
        if (language == SettingsSource) return russian;
        return Find(language, key) ?? Find(Fallback, key) ?? russian;
    }

    /// <summary>Adds the mod's $-tokens to the game for the language being set up; missing ones
    /// fall back to English.</summary>
    internal static void AddTokens(Localization loc, string language)
    {
        s_current = language;
        var table = Table(language);
        // Only keys found in the English table become tokens. A $-key that exists only in another
        // language is never added.
        foreach (var pair in Table(Fallback))
        {
            if (pair.Key[0] != '$') continue;
            var text = table.TryGetValue(pair.Key, out var asked) ? asked : pair.Value;
            // "$airstrike_mode" is added as "airstrike_mode".
            s_addWord.Invoke(loc, new object[] { pair.Key.Substring(1), text }); // the game stores words without the $
        }
    }

    /// <summary>Adds the tokens for the language already selected.</summary>
    public static void AddTokens()
    {
        var loc = Localization.instance;
        // The object cast makes this a plain reference test.
        if ((object)loc != null) AddTokens(loc, loc.GetSelectedLanguage());
    }
}

/// <summary>Adds the mod's tokens whenever the game sets up a language.</summary>
[HarmonyPatch(typeof(Localization), "SetupLanguage")]
internal static class Lang_SetupLanguage
{
    /// <summary>
    /// This runs after every language setup, so Lang.Current follows each language switch.
    /// </summary>
    private static void Postfix(Localization __instance, string language) => Lang.AddTokens(__instance, language);
}
