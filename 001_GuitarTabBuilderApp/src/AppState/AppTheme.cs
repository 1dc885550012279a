namespace GuitarTabBuilder.App.AppState;

/// <summary>
/// Visual theme of the application.
/// </summary>
public enum AppTheme
{
    /// <summary>Light theme.</summary>
    Light = 0,

    /// <summary>Dark theme.</summary>
    Dark = 1,
}
