/*
 * Loads one TOML file and keeps two of its top-level tables, one per device. It offers lookups
 * that return text, environment variable values or string lists from either table. The constructor
 * requires the file to exist and each table to be present, be a table, and hold a non-null type
 * entry; otherwise it throws FileNotFoundException or FormatException. Later lookups never throw
 * for missing keys.
 */
using System.IO;
using Tomlyn;
using Tomlyn.Model;
using Tomlyn.Syntax;

namespace App;

internal class TomlConfig
{
    private readonly TomlTable _primary;
    private readonly TomlTable _secondary;

    public TomlConfig(string path)
    {
        // A relative path is resolved against the current working directory, so the same argument
        // can reach different files depending on where the process starts.
        string absolutePath = Path.IsPathRooted(path)
            ? path
            : Path.GetFullPath(path, Directory.GetCurrentDirectory());
        if (!File.Exists(absolutePath))
        {
            throw new FileNotFoundException(Strings.StringTable.GetText75(), absolutePath);
        }
        string text = File.ReadAllText(absolutePath);
        // A null result becomes an empty table, which then fails the primary-table check below
        // with FormatException.
        TomlTable model = Tomlyn.TomlSerializer.Deserialize<TomlTable>(text)
            ?? new TomlTable();
        if (!model.TryGetValue(Strings.StringTable.GetText76(), out object? rawPrimary) || rawPrimary is not TomlTable primaryTable)
        {
            throw new FormatException(Strings.StringTable.GetText77());
        }
        // This checks only that the type entry exists and is not null; an empty type string passes
        // and is rejected later by DeviceFactory.
        if (!primaryTable.TryGetValue(Strings.StringTable.GetText14(), out object? rawType) || rawType == null)
        {
            throw new FormatException(Strings.StringTable.GetText78());
        }
        _primary = primaryTable;
        if (!model.TryGetValue(Strings.StringTable.GetText79(), out object? rawSecondary) || rawSecondary is not TomlTable secondaryTable)
        {
            throw new FormatException(Strings.StringTable.GetText80());
        }
        if (!secondaryTable.TryGetValue(Strings.StringTable.GetText14(), out object? rawSecondaryType) || rawSecondaryType == null)
        {
            throw new FormatException(Strings.StringTable.GetText81());
        }
        _secondary = secondaryTable;
    }

    public string GetPrimarySetting(string key) => GetValue(_primary, key);

    public string GetSecondarySetting(string key) => GetValue(_secondary, key);

    public string? GetPrimaryEnvValue(string key) => GetEnvValue(_primary, key);

    public string? GetSecondaryEnvValue(string key) => GetEnvValue(_secondary, key);

    public IReadOnlyList<string> GetPrimaryList(string key)
        => GetList(_primary, Strings.StringTable.GetText76(), key);

    public IReadOnlyList<string> GetSecondaryList(string key)
        => GetList(_secondary, Strings.StringTable.GetText79(), key);

    private static string GetValue(TomlTable table, string key)
    {
        // Missing or null entries become the empty string; other values go through ToString, so a
        // TOML integer 500 comes back as the text 500.
        return table.TryGetValue(key, out var value) && value != null ? value.ToString() ?? string.Empty : string.Empty;
    }

    private static string? GetEnvValue(TomlTable table, string key)
    {
        // The setting holds a variable name and is trimmed first. Blank gives null, a set variable
        // gives its value, and an unset one throws FormatException naming it.
        string value = GetValue(table, key).Trim();
        if (value.Length == 0)
        {
            return null;
        }
        string? result = Environment.GetEnvironmentVariable(value);
        return result is not null
            ? result
            : throw new FormatException(Strings.StringTable.GetText82() + value + Strings.StringTable.GetText3());
    }

    /// <summary>
    /// tableName is only used in error messages; key is the lookup name and is trimmed and lowered
    /// first.
    /// </summary>
    private static IReadOnlyList<string> GetList(TomlTable table, string tableName, string key)
    {
        string lookup = key.Trim().ToLowerInvariant();
        // A missing or null entry gives an empty list. A non-array value or any non-string element
        // throws, so [a, 1] fails while [a, b] yields two items.
        if (!table.TryGetValue(lookup, out object? value) || value is null)
        {
            return Array.Empty<string>();
        }
        if (value is not TomlArray array)
        {
            throw new FormatException($"{Strings.StringTable.GetText83()}{tableName}{Strings.StringTable.GetText84()}{lookup}{Strings.StringTable.GetText85()}");
        }

        var result = new List<string>();
        foreach (object? item in array)
        {
            if (item is not string text)
            {
                throw new FormatException($"{Strings.StringTable.GetText83()}{tableName}{Strings.StringTable.GetText84()}{lookup}{Strings.StringTable.GetText85()}");
            }
            result.Add(text);
        }
        return result;
    }
}
