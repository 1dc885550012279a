namespace GuitarTabBuilder.App.Diagnostics;

/// <summary>
/// Compile-time constants shared by debug logging and related diagnostics surfaces.
/// </summary>
internal static class DiagnosticsConstants
{
    /// <summary>Application-specific folder name under <see cref="Environment.SpecialFolder.LocalApplicationData"/> where the log lives.</summary>
    public const string LogFolderName = "GuitarTabBuilder";

    /// <summary>File name of the plain-text debug log placed in the application folder.</summary>
    public const string LogFileName = "debug.log";

    /// <summary>
    /// Byte threshold above which the log file is trimmed.
    /// </summary>
    public const long LogMaxBytesBeforeTrim = 5 * 1024 * 1024;
}
