namespace GuitarTabBuilder.App.Localization;

/// <summary>
/// Supported user-interface languages for the desktop application.
/// </summary>
public enum AppLanguage
{
    /// <summary>English interface text.</summary>
    English = 0,

    /// <summary>Japanese interface text.</summary>
    Japanese = 1,
}
