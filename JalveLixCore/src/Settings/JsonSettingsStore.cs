/*
 * Stores AppSettings as indented JSON at one path, with a sibling .bak copy. Load tries the main
 * file, then the backup, then defaults, and copies an unreadable main file aside first. Save backs
 * up the current file only while it still parses, then writes through a temp file. Parse also maps
 * older folder-list keys onto the current lists.
 */
namespace JalveLix.Core.Settings;

using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

/// <summary>JSON settings store. Missing or corrupt files yield defaults; a bad
/// file is preserved for diagnosis rather than silently overwritten.</summary>
public sealed class JsonSettingsStore : ISettingsStore
{
    private static readonly JsonSerializerOptions WriteOptions = new() { WriteIndented = true };

    private readonly string _path;
    /// <summary>
    /// False until a Load returns parsed settings or a Save completes; reset whenever Load falls
    /// back to defaults.
    /// </summary>
    private bool _loadedSuccessfully;

    public JsonSettingsStore(string path) => _path = path;

    public string Path => _path;

    public string BackupPath => _path + ".bak";

    public bool LoadedSuccessfully => _loadedSuccessfully;

    public AppSettings Load()
    {
        try
        {
            if (File.Exists(_path))
            {
                if (TryRead(_path, out var primary))
                {
                    _loadedSuccessfully = true;
                    return primary!;
                }
                // The main file exists but could not be read or parsed; a timestamped copy is kept
                // before the backup is tried.
                PreserveCorrupt(_path);
            }

            if (File.Exists(BackupPath) && TryRead(BackupPath, out var backup))
            {
                _loadedSuccessfully = true;
                return backup!;
            }
        }
        catch (Exception)
        {
            _loadedSuccessfully = false;
        }

        _loadedSuccessfully = false;
        return new AppSettings();
    }

    public void Save(AppSettings settings)
    {
        var dir = System.IO.Path.GetDirectoryName(_path);
        if (!string.IsNullOrWhiteSpace(dir))
            Directory.CreateDirectory(dir);

        // The current file is checked before it is replaced, so only content that still parses
        // becomes the .bak and a corrupt file never overwrites a good backup.
        if (File.Exists(_path))
        {
            if (TryRead(_path, out _))
            {
                File.Copy(_path, BackupPath, overwrite: true);
            }
            else
            {
                PreserveCorrupt(_path);
            }
        }

        var json = JsonSerializer.Serialize(settings, WriteOptions);

        // Crash-safe: write a temp file, then move it into place
        string tmp = _path + ".tmp";
        File.WriteAllText(tmp, json);
        File.Move(tmp, _path, overwrite: true);
        // On a first save there was no earlier file to back up, so the new file seeds the backup.
        if (!File.Exists(BackupPath))
            File.Copy(_path, BackupPath);
        _loadedSuccessfully = true;
    }

    internal static bool TryRead(string path, out AppSettings? settings)
    {
        settings = null;
        try
        {
            var json = File.ReadAllText(path);
            // Parse throws on malformed JSON; that and any read failure are reported as false.
            settings = Parse(json);
            return settings != null;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public static AppSettings? Parse(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        // Rejecting array, string and number roots here also keeps the later EnumerateObject scans
        // off non-object elements.
        if (root.ValueKind != JsonValueKind.Object) return null;

        var settings = JsonSerializer.Deserialize<AppSettings>(json);
        if (settings == null) return null;
        // Older key names are tried only when the current key gave nothing, in the listed order;
        // for example {"LogFolder": " D:\Logs "} yields ["D:\Logs"].
        if (settings.ExtraFolders.Count == 0)
        {
            settings.ExtraFolders = ReadStringList(document.RootElement,
                "ExtraFolders", "CustomLogFolders", "CustomFolders", "WatchFolders", "LogFolders", "LogFolder");
        }
        if (settings.VodFolders.Count == 0)
        {
            settings.VodFolders = ReadStringList(document.RootElement,
                "VodFolders", "CustomVodFolders", "CustomVideoFolders", "VideoFolders", "VodFolder", "VideoFolder");
        }

        // Forced to true only when no key matches this name under any casing.
        if (!TryGetPropertyIgnoreCase(root, nameof(AppSettings.AutoInstallAddon), out _))
            settings.AutoInstallAddon = true;
        if (!TryGetPropertyIgnoreCase(root, nameof(AppSettings.AutoUpdateApp), out _))
            settings.AutoUpdateApp = true;

        return settings;
    }

    private void PreserveCorrupt(string path)
    {
        // The UTC timestamp has one-second resolution and overwrite is on, so two copies in the
        // same second leave only the later one; a failed copy is ignored.
        string stamp = DateTimeOffset.UtcNow.ToString("yyyyMMddHHmmss");
        string bad = path + ".bad-" + stamp + ".bak";
        try
        {
            File.Copy(path, bad, overwrite: true);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Returns the list from the first named key that yields an entry: a string gives one trimmed
    /// entry, an array keeps its non-blank string items trimmed, and any other kind counts as empty
    /// so the next name is tried.
    /// </summary>
    private static List<string> ReadStringList(JsonElement root, params string[] names)
    {
        foreach (var name in names)
        {
            if (!TryGetPropertyIgnoreCase(root, name, out var value)) continue;

            var list = new List<string>();
            if (value.ValueKind == JsonValueKind.String)
            {
                var text = value.GetString();
                if (!string.IsNullOrWhiteSpace(text)) list.Add(text.Trim());
            }
            else if (value.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in value.EnumerateArray())
                {
                    if (item.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(item.GetString()))
                        list.Add(item.GetString()!.Trim());
                }
            }
            if (list.Count > 0) return list;
        }
        return new List<string>();
    }

    private static bool TryGetPropertyIgnoreCase(JsonElement root, string name, out JsonElement value)
    {
        if (root.TryGetProperty(name, out value)) return true;
        foreach (var property in root.EnumerateObject())
        {
            if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                value = property.Value;
                return true;
            }
        }
        value = default;
        return false;
    }
}
