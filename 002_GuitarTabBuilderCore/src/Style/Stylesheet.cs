using System.Text.Json;
using GuitarTabBuilder.Core.IO;

namespace GuitarTabBuilder.Core.Style;

/// <summary>
/// A score's page layout, font sizes and fermata lengths. A new instance holds the built-in
/// values, which reproduce the App's original constant layout.
/// </summary>
public sealed class Stylesheet
{
    public double PageMarginTopMm { get; set; } = 14.0;
    public double PageMarginBottomMm { get; set; } = 14.0;
    public double PageMarginLeftMm { get; set; } = 5.0;
    public double PageMarginRightMm { get; set; } = 5.0;

    public double StaffSpaceMm { get; set; } = 2.0;
    public double TabToStaffSpaceRatio { get; set; } = 1.25;
    public double StaffToTabGapInStaffSpaces { get; set; } = 6.0;

    public int MeasuresPerSystem { get; set; } = 4;
    public int SystemsPerPage { get; set; } = 4;
    public bool VerticalJustify { get; set; } = true;

    public FontSizes FontSizes { get; set; } = new();

    /// <summary>
    /// How much longer a note under a fermata is held in playback; only values above 1 lengthen
    /// it. Ordered as FermataKind precedence: Short &lt; Normal &lt; Long &lt; VeryLong.
    /// </summary>
    public double FermataMultiplierShort { get; set; } = 1.5;
    public double FermataMultiplierNormal { get; set; } = 2.0;
    public double FermataMultiplierLong { get; set; } = 2.5;
    public double FermataMultiplierVeryLong { get; set; } = 3.0;

    /// <summary>A deep copy: no FontSizes group or FontSpec is shared with the original.</summary>
    public Stylesheet Clone() =>
        JsonSerializer.Deserialize<Stylesheet>(JsonSerializer.Serialize(this, ScoreFile.JsonOptions), ScoreFile.JsonOptions)!;
}
