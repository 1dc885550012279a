namespace GuitarTabBuilder.App.Rendering;

/// <summary>
/// Side of a cue relative to its staff group.
/// </summary>
public enum StaffSide
{
    /// <summary>Placed above the staff group.</summary>
    Above = 0,

    /// <summary>Placed below the staff group.</summary>
    Below = 1,
}
