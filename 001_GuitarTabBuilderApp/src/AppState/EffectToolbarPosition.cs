namespace GuitarTabBuilder.App.AppState;

/// <summary>
/// Placement of the effect toolbar in the main window.
/// </summary>
public enum EffectToolbarPosition
{
    /// <summary>Toolbar docked on the left.</summary>
    Left = 0,

    /// <summary>Toolbar docked on the right.</summary>
    Right = 1,

    /// <summary>Toolbar not shown.</summary>
    Hidden = 2,
}
