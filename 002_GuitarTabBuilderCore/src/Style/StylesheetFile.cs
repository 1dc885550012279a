using System.Text;
using System.Text.Json;
using GuitarTabBuilder.Core.IO;

namespace GuitarTabBuilder.Core.Style;

/// <summary>
/// Reads and writes a <see cref="Stylesheet"/> as a .gtbstyle file: the same JSON as the
/// stylesheet inside a .gtb. The user default lives under LocalApplicationData.
/// </summary>
public static class StylesheetFile
{
    public const string Extension = ".gtbstyle";

    private static string UserDefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "GuitarTabBuilder",
        "default" + Extension);

    public static void Save(Stylesheet stylesheet, string path)
    {
        File.WriteAllText(path, JsonSerializer.Serialize(stylesheet, ScoreFile.JsonOptions), new UTF8Encoding(true));
    }

    public static Stylesheet Load(string path)
    {
        var stylesheet = JsonSerializer.Deserialize<Stylesheet>(File.ReadAllText(path), ScoreFile.JsonOptions)
            ?? throw new InvalidDataException("Stylesheet JSON is empty or invalid.");
        stylesheet.FontSizes.FillUnspecified();
        return stylesheet;
    }

    public static void SaveAsUserDefault(Stylesheet stylesheet)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(UserDefaultPath)!);
        Save(stylesheet, UserDefaultPath);
    }

    /// <summary>The saved user default, or the built-in stylesheet when none can be read.</summary>
    public static Stylesheet LoadUserDefaultOrBuiltIn()
    {
        try
        {
            if (File.Exists(UserDefaultPath)) return Load(UserDefaultPath);
        }
        catch (Exception)
        {
            // A broken default file is ignored; the built-in stylesheet is used instead.
        }
        return new Stylesheet();
    }
}
