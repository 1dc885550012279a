using System.IO;
using System.Text.Json;

namespace GuitarTabBuilder.App.AppState;

/// <summary>
/// Reads and writes <see cref="AppPreferences"/> as JSON under LocalApplicationData.
/// </summary>
public static class AppPreferencesStore
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    /// <summary>
    /// Shares the GuitarTabBuilder folder with the debug log.
    /// </summary>
    private static string FilePath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        WindowStateConstants.AppFolderName,
        WindowStateConstants.AppPreferencesFileName);

    public static AppPreferences Load()
    {
        try
        {
            if (!File.Exists(FilePath))
            {
                // A missing file is normal on first run and gives the defaults.
                return AppPreferences.Default;
            }

            var json = File.ReadAllText(FilePath);
            var parsed = JsonSerializer.Deserialize<AppPreferences>(json, JsonOptions);
            // Deserialize returns null when the file holds the JSON literal null.
            return parsed ?? AppPreferences.Default;
        }
        catch
        {
            // Unreadable or malformed JSON also falls back to the defaults, so a corrupt file
            // never blocks startup.
            return AppPreferences.Default;
        }
    }

    public static void Save(AppPreferences prefs)
    {
        try
        {
            var dir = Path.GetDirectoryName(FilePath);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }
            var json = JsonSerializer.Serialize(prefs, JsonOptions);
            // Replaces the whole file on every save.
            File.WriteAllText(FilePath, json);
        }
        catch
        {
            // Preferences are convenience-only; ignore write errors silently so that a
            // disk-full or permission issue doesn't crash the app at exit.
        }
    }
}
