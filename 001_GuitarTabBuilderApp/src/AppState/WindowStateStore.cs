namespace GuitarTabBuilder.App.AppState;

using System.IO;
using System.Text.Json;

/// <summary>
/// Persists window geometry between sessions.
/// </summary>
public static class WindowStateStore
{
    /// <summary>
    /// Resolved once per process; load and save both use this path, so a file written by Save is
    /// the one Load reads back.
    /// </summary>
    private static string FilePath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        WindowStateConstants.AppFolderName,
        WindowStateConstants.WindowStateFileName);

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
    };

    /// <summary>Loads window geometry from disk, or returns <see langword="null"/> if unavailable.</summary>
    public static WindowGeometry? Load()
    {
        try
        {
            if (!File.Exists(FilePath))
            {
                return null;
            }

            var json = File.ReadAllText(FilePath);
            var geometry = JsonSerializer.Deserialize<WindowGeometry>(json, JsonOptions);
            // A file holding the JSON literal null deserializes to null rather than throwing.
            if (geometry == null)
            {
                return null;
            }

            // Geometry narrower or shorter than the minimum is treated as unusable and discarded,
            // so a shrunken saved window falls back to default sizing instead of reopening too
            // small to use.
            if (geometry.Width < WindowStateConstants.MinWidth)
            {
                return null;
            }

            if (geometry.Height < WindowStateConstants.MinHeight)
            {
                return null;
            }

            return geometry;
        }
        catch
        {
            // Silently ignore all load failures; start with default geometry.
            return null;
        }
    }

    /// <summary>Saves window geometry to disk.</summary>
    public static void Save(WindowGeometry geometry)
    {
        try
        {
            var directory = Path.GetDirectoryName(FilePath);
            if (!string.IsNullOrEmpty(directory))
            {
                // Creates the folder on first save; CreateDirectory does nothing if it already
                // exists.
                Directory.CreateDirectory(directory);
            }

            var json = JsonSerializer.Serialize(geometry, JsonOptions);
            // Overwrites the previous file in full on every save.
            File.WriteAllText(FilePath, json);
        }
        catch
        {
            // Silently ignore all save failures.
        }
    }
}
