namespace GuitarTabBuilder.App.Rendering;


/// <summary>
/// Vertical anchoring mode applied to a Bravura glyph.
/// </summary>
public enum BravuraAnchor
{
    /// <summary>Keep the caller-supplied line at the bbox's visual top.</summary>
    VisualTop,

    /// <summary>Center the bbox on the caller-supplied line.</summary>
    VisualCenter,

    /// <summary>Keep the caller-supplied line at the bbox's visual bottom.</summary>
    VisualBottom,
}
