namespace GuitarTabBuilder.App.Documents;

/// <summary>
/// Immutable beat range spanning measures. Used as a lightweight selection context
/// for applying notation attributes (e.g. key signature) across multiple beats.
/// Both endpoints are inclusive.
/// </summary>
public sealed class SelectionRange
{
    public int StartMeasureIndex { get; init; }
    public int StartBeatIndex { get; init; }
    public int EndMeasureIndex { get; init; }
    public int EndBeatIndex { get; init; }

    public bool HasMultipleBeats =>
        StartMeasureIndex != EndMeasureIndex || StartBeatIndex != EndBeatIndex;

    public bool IntersectsMeasure(int measureIdx) =>
        measureIdx >= StartMeasureIndex && measureIdx <= EndMeasureIndex;

    public bool Contains(int measureIdx, int beatIdx)
    {
        // Measures inside the range match every beat. Only the edge measures check the beat index.
        if (measureIdx < StartMeasureIndex || measureIdx > EndMeasureIndex) return false;
        if (measureIdx == StartMeasureIndex && beatIdx < StartBeatIndex) return false;
        if (measureIdx == EndMeasureIndex && beatIdx > EndBeatIndex) return false;
        return true;
    }

    /// <summary>
    /// Endpoints are swapped when the first point is later, comparing measure first and then beat.
    /// For example, (4,0) and (2,7) give start (2,7) and end (4,0).
    /// </summary>
    public static SelectionRange FromTwoPoints(int m1, int b1, int m2, int b2)
    {
        var swap = m1 > m2 || (m1 == m2 && b1 > b2);
        return new SelectionRange
        {
            StartMeasureIndex = swap ? m2 : m1,
            StartBeatIndex = swap ? b2 : b1,
            EndMeasureIndex = swap ? m1 : m2,
            EndBeatIndex = swap ? b1 : b2
        };
    }
}
