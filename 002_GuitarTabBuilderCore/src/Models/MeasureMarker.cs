/*
 * A marker pairs a kind with free text, and the text starts empty rather than null.
 */
namespace GuitarTabBuilder.Core.Models;

public sealed class MeasureMarker
{
    public MeasureMarkerKind Kind { get; set; }
    public string Text { get; set; } = "";
}
