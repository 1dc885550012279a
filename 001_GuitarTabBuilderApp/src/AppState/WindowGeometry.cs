namespace GuitarTabBuilder.App.AppState;

/// <summary>
/// The main window's restore bounds and maximized state, as saved in window-state.json.
/// </summary>
public sealed record WindowGeometry(double Left, double Top, double Width, double Height, bool IsMaximized);
