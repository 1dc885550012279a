namespace GuitarTabBuilder.App.Rendering;

/// <summary>
/// Overlay (cursor / playback) highlight layers drawn on top of the canvas.
/// </summary>
/// <remarks>
/// Layers are listed bottom-up in drawing order.
/// </remarks>
public enum OverlayLayer
{
    /// <summary>
    /// The first layer (drawn lowest): background of the column slot under the cursor.
    /// </summary>
    CursorSlotBackground = 0,

    /// <summary>
    /// The second layer: wash over the selected range of beats.
    /// </summary>
    SelectionRange = 1,

    /// <summary>
    /// The third layer: a horizontal bar marking the cursor's active string.
    /// </summary>
    CursorStringBar = 2,

    /// <summary>
    /// The fourth layer (drawn on top): highlight around the designated notes.
    /// </summary>
    NoteHighlight = 3,
}
