using System;
using System.IO;
using System.Linq;

namespace GuitarTabBuilder.App.Playback;

/// <summary>
/// Resolves the SoundFonts the app ships with.
///
/// Folder layout (anchored on AppContext.BaseDirectory):
/// - &lt;BaseDirectory&gt;\Assets\SoundFonts\*.sf2
///   <see cref="FluidR3Path"/> is the bundled default; any other .sf2 here is
///   treated as an additionally installed SoundFont.
/// </summary>
public static class SoundFontAssets
{
    /// <summary>File name of the bundled FluidR3_GM SF2. Path resolution lives in <see cref="FluidR3Path"/>.</summary>
    public const string FluidR3FileName = "FluidR3_GM_GTB.sf2";

    /// <summary>
    /// Download page for the additional SoundFont.
    /// </summary>
    public const string JnDownloadUrl = "https://musical-artifacts.com/artifacts/6636";

    /// <summary>Filename prefix of the bundled FluidR3 SoundFont.</summary>
    public const string FluidR3FileNamePrefix = "FluidR3";

    /// <summary>
    /// Folder where all bundled SoundFonts live.
    /// </summary>
    public static string FolderPath => Path.Combine(AppContext.BaseDirectory, "Assets", "SoundFonts");

    /// <summary>
    /// Fully qualified path to the bundled FluidR3 SoundFont.
    /// </summary>
    public static string FluidR3Path => Path.Combine(FolderPath, FluidR3FileName);

    /// <summary>
    /// Return the first .sf2 in <see cref="FolderPath"/> that is NOT the FluidR3 SoundFont, or
    /// null if none exists.
    /// </summary>
    public static string? FindJnSoundFontPath()
    {
        if (!Directory.Exists(FolderPath))
        {
            return null;
        }

        // The first file whose name does not start with the FluidR3 prefix is returned,
        // case-insensitively; enumeration order is set by the file system, so with several extra
        // files the pick is not fixed.
        return Directory.EnumerateFiles(FolderPath, "*.sf2")
            .FirstOrDefault(p => !Path.GetFileName(p).StartsWith(
                FluidR3FileNamePrefix, StringComparison.OrdinalIgnoreCase));
    }
}
