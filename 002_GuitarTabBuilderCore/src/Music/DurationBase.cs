namespace GuitarTabBuilder.Core.Music;

/// <summary>
/// Written note value before dot and tuplet overrides.
/// Ordered from longest to shortest.
/// </summary>
public enum DurationBase
{
    /// <summary>Whole note.</summary>
    Whole,

    /// <summary>Half note.</summary>
    Half,

    /// <summary>Quarter note.</summary>
    Quarter,

    /// <summary>Eighth note.</summary>
    Eighth,

    /// <summary>Sixteenth note.</summary>
    Sixteenth,

    /// <summary>Thirty-second note.</summary>
    ThirtySecond,

    /// <summary>Sixty-fourth note.</summary>
    SixtyFourth
}

/// <summary>Helpers for <see cref="DurationBase"/>.</summary>
public static class DurationBaseExtensions
{
    /// <summary>True for eighth notes and shorter, which may participate in beaming groups.</summary>
    public static bool IsBeamable(this DurationBase d) => d is >= DurationBase.Eighth;
}
