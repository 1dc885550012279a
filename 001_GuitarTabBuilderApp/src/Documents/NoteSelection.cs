using System;

namespace GuitarTabBuilder.App.Documents;

/// <summary>
/// Immutable multi-note selection spanning beats from (StartMeasureIndex, StartBeatIndex)
/// to (EndMeasureIndex, EndBeatIndex), limited to strings [MinString, MaxString].
/// Strings follow the project convention: 0 = string 6 (low E), 1 = string 5, ..., 5 = string 1 (high e).
/// </summary>
public sealed class NoteSelection
{
    public int StartMeasureIndex { get; init; }
    public int StartBeatIndex { get; init; }
    public int EndMeasureIndex { get; init; }
    public int EndBeatIndex { get; init; }
    public int MinString { get; init; }
    public int MaxString { get; init; }

    /// <summary>
    /// This is false for a one-beat selection even when it spans several strings.
    /// </summary>
    public bool HasMultipleBeats =>
        StartMeasureIndex != EndMeasureIndex || StartBeatIndex != EndBeatIndex;

    public bool IntersectsMeasure(int measureIdx) =>
        measureIdx >= StartMeasureIndex && measureIdx <= EndMeasureIndex;

    public bool ContainsBeat(int measureIdx, int beatIdx)
    {
        if (measureIdx < StartMeasureIndex || measureIdx > EndMeasureIndex) return false;
        // The beat bounds apply only in the first and last measure. Any measure strictly between
        // them is included whole.
        if (measureIdx == StartMeasureIndex && beatIdx < StartBeatIndex) return false;
        if (measureIdx == EndMeasureIndex && beatIdx > EndBeatIndex) return false;
        return true;
    }

    /// <summary>
    /// Beat endpoints are ordered by measure, then by beat, so drag direction does not matter.
    /// Strings are ordered on their own: (3,1,s5) to (2,4,s0) gives start (2,4), end (3,1), strings
    /// 0..5.
    /// </summary>
    public static NoteSelection FromTwoPoints(int m1, int b1, int s1, int m2, int b2, int s2)
    {
        var swap = m1 > m2 || (m1 == m2 && b1 > b2);
        return new NoteSelection
        {
            StartMeasureIndex = swap ? m2 : m1,
            StartBeatIndex = swap ? b2 : b1,
            EndMeasureIndex = swap ? m1 : m2,
            EndBeatIndex = swap ? b1 : b2,
            MinString = Math.Min(s1, s2),
            MaxString = Math.Max(s1, s2)
        };
    }

    /// <summary>Single-measure / single-beat selection spanning multiple strings (drag or shift-click in a column).</summary>
    public static NoteSelection FromTwoStrings(int measureIdx, int beatIdx, int s1, int s2) =>
        FromTwoPoints(measureIdx, beatIdx, s1, measureIdx, beatIdx, s2);
}
