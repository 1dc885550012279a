namespace GuitarTabBuilder.App.Rendering;

/// <summary>
/// Vertical region of the canvas a cue or label belongs to.
/// </summary>
public enum StaffArea
{
    /// <summary>Standard staff region.</summary>
    Staff = 0,

    /// <summary>Tablature (six-line) region.</summary>
    Tab = 1,
}
