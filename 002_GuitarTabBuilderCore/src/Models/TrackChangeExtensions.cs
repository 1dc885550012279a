/*
 * Tempo changes are read from beats, placed at their offset inside the measure, while meter, key
 * and swing changes are read from whole-measure fields. An "At" query for measure i includes
 * measure i's own changes. A "Before" query stops just ahead of measure i. Measure indices outside
 * the track are clamped, not rejected.
 */
using GuitarTabBuilder.Core.Music;

namespace GuitarTabBuilder.Core.Models;

// Resolves the tempo, meter, key and swing feel in effect at a point of a track:
// starts from the score-wide value and applies each change found before that point.
// The "before slot" variants stop at changes at or past the target position; the
// "at slot" variants also take a change sitting exactly on it.
public static class TrackChangeExtensions
{
    /// <summary>
    /// Targets position zero of measure i+1, exclusively, so every change in measures 0..i applies.
    /// For example, with a score tempo of 120 and 90 marked on the first beat of measure 2, At(1)
    /// gives 120 and At(2) gives 90.
    /// </summary>
    public static double EffectiveTempoAt(this Track track, double scoreTempo, int measureIndex) =>
        EffectiveTempoBeforeSlot(track, scoreTempo, measureIndex + 1, Rational.Zero);

    /// <summary>
    /// Only measures before measureIndex count, so a change on its first beat is excluded.
    /// </summary>
    public static double EffectiveTempoBefore(this Track track, double scoreTempo, int measureIndex) =>
        EffectiveTempoBeforeSlot(track, scoreTempo, measureIndex, Rational.Zero);

    public static double EffectiveTempoBeforeSlot(this Track track, double scoreTempo,
                                                  int measureIndex, Rational positionInMeasure) =>
        ApplyTempoChangesUpToSlot(track, scoreTempo, measureIndex, positionInMeasure, inclusive: false);

    /// <summary>
    /// Unlike the "before slot" form, a change sitting exactly at positionInMeasure is applied.
    /// </summary>
    public static double EffectiveTempoAtSlot(this Track track, double scoreTempo,
                                              int measureIndex, Rational positionInMeasure) =>
        ApplyTempoChangesUpToSlot(track, scoreTempo, measureIndex, positionInMeasure, inclusive: true);

    private static double ApplyTempoChangesUpToSlot(Track track, double initial,
                                                    int targetMeasureIndex, Rational targetPosition,
                                                    bool inclusive)
    {
        var cur = initial;
        // A negative index applies no whole measures. An index past the end applies every measure
        // and skips the partial step below.
        var fullMeasures = System.Math.Min(System.Math.Max(targetMeasureIndex, 0), track.Measures.Count);
        for (var i = 0; i < fullMeasures; i++)
            cur = ApplyTempoChangesInMeasure(track.Measures[i], cur, upperPosition: null, inclusive: true);
        if (targetMeasureIndex >= 0 && targetMeasureIndex < track.Measures.Count)
            cur = ApplyTempoChangesInMeasure(track.Measures[targetMeasureIndex], cur, targetPosition, inclusive);
        return cur;
    }

    private static double ApplyTempoChangesInMeasure(Measure measure, double initial,
                                                     Rational? upperPosition, bool inclusive)
    {
        // Changes from all three voices are merged and sorted by position, so the latest change
        // before the limit wins, whichever voice it came from.
        var events = new List<(Rational Position, double Tempo)>();
        CollectTempoChanges(events, measure.MelodyBeats);
        CollectTempoChanges(events, measure.BassBeats);
        CollectTempoChanges(events, measure.OtherBeats);
        events.Sort((a, b) => a.Position.CompareTo(b.Position));

        var cur = initial;
        foreach (var (pos, tempo) in events)
        {
            if (upperPosition is Rational upper)
            {
                // For example, with upper 1/2, a change at 1/2 is applied only when inclusive, and
                // a change at 3/4 never is.
                var beyond = inclusive ? pos.CompareTo(upper) > 0 : pos.CompareTo(upper) >= 0;
                if (beyond) break;
            }
            cur = tempo;
        }
        return cur;
    }

    private static void CollectTempoChanges(List<(Rational, double)> events, List<Beat> beats)
    {
        // A change is placed at the summed length of the beats before it in the same voice, which
        // is the start of its own beat.
        var pos = Rational.Zero;
        foreach (var beat in beats)
        {
            if (beat.TempoChange is double bpm) events.Add((pos, bpm));
            pos += beat.Duration.Length();
        }
    }

    /// <summary>
    /// For example, with a change on measure 3, At(3) returns the new meter and Before(3) returns
    /// the one in force before it.
    /// </summary>
    public static TimeSignature EffectiveTimeSignatureAt(this Track track, TimeSignature scoreTimeSignature, int measureIndex) =>
        ApplyTimeSignatureChanges(track, scoreTimeSignature, measureIndex + 1);

    public static TimeSignature EffectiveTimeSignatureBefore(this Track track, TimeSignature scoreTimeSignature, int measureIndex) =>
        ApplyTimeSignatureChanges(track, scoreTimeSignature, measureIndex);

    private static TimeSignature ApplyTimeSignatureChanges(Track track, TimeSignature initial, int upperExclusive)
    {
        var cur = initial;
        // Clamped like the tempo walk. Each later measure-level change simply replaces the current
        // value.
        var limit = System.Math.Min(System.Math.Max(upperExclusive, 0), track.Measures.Count);
        for (var i = 0; i < limit; i++)
        {
            if (track.Measures[i].TimeSignatureChange is TimeSignature ts) cur = ts;
        }
        return cur;
    }

    /// <summary>
    /// Same include/exclude rule as the time signature queries, applied to KeySignatureChange.
    /// </summary>
    public static KeySignature EffectiveKeySignatureAt(this Track track, KeySignature scoreKeySignature, int measureIndex) =>
        ApplyKeySignatureChanges(track, scoreKeySignature, measureIndex + 1);

    public static KeySignature EffectiveKeySignatureBefore(this Track track, KeySignature scoreKeySignature, int measureIndex) =>
        ApplyKeySignatureChanges(track, scoreKeySignature, measureIndex);

    private static KeySignature ApplyKeySignatureChanges(Track track, KeySignature initial, int upperExclusive)
    {
        var cur = initial;
        var limit = System.Math.Min(System.Math.Max(upperExclusive, 0), track.Measures.Count);
        for (var i = 0; i < limit; i++)
        {
            if (track.Measures[i].KeySignatureChange is KeySignature ks) cur = ks;
        }
        return cur;
    }

    /// <summary>
    /// Same include/exclude rule again, applied to the measure-level SwingFeelChange.
    /// </summary>
    public static SwingFeelKind EffectiveSwingFeelAt(this Track track, SwingFeelKind scoreSwingFeel, int measureIndex) =>
        ApplySwingFeelChanges(track, scoreSwingFeel, measureIndex + 1);

    public static SwingFeelKind EffectiveSwingFeelBefore(this Track track, SwingFeelKind scoreSwingFeel, int measureIndex) =>
        ApplySwingFeelChanges(track, scoreSwingFeel, measureIndex);

    private static SwingFeelKind ApplySwingFeelChanges(Track track, SwingFeelKind initial, int upperExclusive)
    {
        var cur = initial;
        var limit = System.Math.Min(System.Math.Max(upperExclusive, 0), track.Measures.Count);
        for (var i = 0; i < limit; i++)
        {
            if (track.Measures[i].SwingFeelChange is SwingFeelKind sf) cur = sf;
        }
        return cur;
    }
}
