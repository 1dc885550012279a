namespace GuitarTabBuilder.App.Rendering;

/// <summary>
/// Reference heights for Bravura glyphs expressed as a fraction of the em.
/// </summary>
/// <remarks>
/// Each constant records the vertical footprint of the glyph as a share of the em square.
/// </remarks>
internal static class BravuraReferenceFraction
{
    /// <summary>
    /// Treble G-clef (<c>U+E050</c>) height as a fraction of the em.
    /// </summary>
    public const double GClef = 0.625;

    /// <summary>
    /// Six-string TAB clef height as a fraction of the em (<c>U+E06D</c>).
    /// </summary>
    public const double TabClef6Line = 0.24;

    /// <summary>
    /// Flat accidental height as a fraction of the em (<c>U+E260</c>).
    /// </summary>
    public const double AccidentalFlat = 0.737;

    /// <summary>
    /// Sharp accidental height as a fraction of the em (<c>U+E262</c>).
    /// </summary>
    public const double AccidentalSharp = 0.5;

    /// <summary>
    /// Natural accidental height as a fraction of the em (<c>U+E261</c>).
    /// </summary>
    public const double AccidentalNatural = 0.5;
}
