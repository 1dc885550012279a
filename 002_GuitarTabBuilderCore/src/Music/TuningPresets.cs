/*
 * Built-in guitar tunings, each given as six string pitches ordered from index 0, the highest
 * (first) string, to index 5, the lowest. The display names spell the strings low to high, the
 * reverse of the arrays. Each preset is created once by a getter-only initializer, so every read
 * returns the same instance. All gathers them in menu order.
 */
using GuitarTabBuilder.Core.Models;

namespace GuitarTabBuilder.Core.Music;

public static class TuningPresets
{
    /// <summary>
    /// Shorthand that keeps the pitch arrays readable.
    /// </summary>
    private static Pitch P(NoteName n, int oct) => Pitch.FromNoteName(n, oct);

    public static Tuning Standard { get; } = new()
    {
        Name = "Standard (E-A-D-G-B-E)",
        StringPitches = new[] { P(NoteName.E, 4), P(NoteName.B, 3), P(NoteName.G, 3), P(NoteName.D, 3), P(NoteName.A, 2), P(NoteName.E, 2) }
    };

    /// <summary>
    /// This matches Standard except for index 5, where the lowest string drops from E2 to D2.
    /// </summary>
    public static Tuning DropD { get; } = new()
    {
        Name = "Drop D (D-A-D-G-B-E)",
        StringPitches = new[] { P(NoteName.E, 4), P(NoteName.B, 3), P(NoteName.G, 3), P(NoteName.D, 3), P(NoteName.A, 2), P(NoteName.D, 2) }
    };

    public static Tuning DADGAD { get; } = new()
    {
        Name = "DADGAD (D-A-D-G-A-D)",
        StringPitches = new[] { P(NoteName.D, 4), P(NoteName.A, 3), P(NoteName.G, 3), P(NoteName.D, 3), P(NoteName.A, 2), P(NoteName.D, 2) }
    };

    public static Tuning OpenG { get; } = new()
    {
        Name = "Open G (D-G-D-G-B-D)",
        StringPitches = new[] { P(NoteName.D, 4), P(NoteName.B, 3), P(NoteName.G, 3), P(NoteName.D, 3), P(NoteName.G, 2), P(NoteName.D, 2) }
    };

    public static Tuning OpenD { get; } = new()
    {
        Name = "Open D (D-A-D-F#-A-D)",
        StringPitches = new[] { P(NoteName.D, 4), P(NoteName.A, 3), P(NoteName.FSharp, 3), P(NoteName.D, 3), P(NoteName.A, 2), P(NoteName.D, 2) }
    };

    /// <summary>
    /// The flats in the name are stored as their enharmonic sharps, for example D#4 for the top Eb,
    /// because only these NoteName members are used here.
    /// </summary>
    public static Tuning HalfStepDown { get; } = new()
    {
        Name = "Half Step Down (Eb-Ab-Db-Gb-Bb-Eb)",
        StringPitches = new[] { P(NoteName.DSharp, 4), P(NoteName.ASharp, 3), P(NoteName.FSharp, 3), P(NoteName.CSharp, 3), P(NoteName.GSharp, 2), P(NoteName.DSharp, 2) }
    };

    public static Tuning DADFSharpBD { get; } = new()
    {
        Name = "DADF#BD (D-A-D-F#-B-D)",
        StringPitches = new[] { P(NoteName.D, 4), P(NoteName.B, 3), P(NoteName.FSharp, 3), P(NoteName.D, 3), P(NoteName.A, 2), P(NoteName.D, 2) }
    };

    /// <summary>
    /// Only the lowest two strings differ from Open G: index 4 is G2 and index 5 is C2.
    /// </summary>
    public static Tuning CGDGBD { get; } = new()
    {
        Name = "CGDGBD (C-G-D-G-B-D)",
        StringPitches = new[] { P(NoteName.D, 4), P(NoteName.B, 3), P(NoteName.G, 3), P(NoteName.D, 3), P(NoteName.G, 2), P(NoteName.C, 2) }
    };

    public static Tuning CGDGAD { get; } = new()
    {
        Name = "CGDGAD (C-G-D-G-A-D)",
        StringPitches = new[] { P(NoteName.D, 4), P(NoteName.A, 3), P(NoteName.G, 3), P(NoteName.D, 3), P(NoteName.G, 2), P(NoteName.C, 2) }
    };

    /// <summary>
    /// The collection-expression list fixes the order presets are offered in, with Standard first.
    /// </summary>
    public static IReadOnlyList<Tuning> All { get; } =
    [
        Standard, DropD, DADGAD, OpenG, OpenD, HalfStepDown,
        DADFSharpBD, CGDGBD, CGDGAD,
    ];
}
