namespace GuitarTabBuilder.App.AppState;

/// <summary>
/// Public constants for window-state persistence and defaults.
/// </summary>
public static class WindowStateConstants
{
    /// <summary>Application folder name used under LocalApplicationData.</summary>
    public const string AppFolderName = "GuitarTabBuilder";

    /// <summary>Window state file name stored under the application folder.</summary>
    public const string WindowStateFileName = "window-state.json";

    /// <summary>Application preferences file name stored under the application folder.</summary>
    public const string AppPreferencesFileName = "app-preferences.json";

    /// <summary>Minimum acceptable saved window width in pixels.</summary>
    public const double MinWidth = 200;

    /// <summary>Minimum acceptable saved window height in pixels.</summary>
    public const double MinHeight = 200;

    /// <summary>Default initial window width in pixels.</summary>
    public const double InitialWindowWidth = 1280;

    /// <summary>Default initial window height in pixels.</summary>
    public const double InitialWindowHeight = 960;
}
