using GuitarTabBuilder.Core.Playback;
using GuitarTabBuilder.Core.Models;
using GuitarTabBuilder.Core.Music;

namespace GuitarTabBuilder.App.Playback;

/// <summary>
/// Maps the audio playback clock to a (measure index, whole‑note position in that
/// measure) pair.
///
/// The map is built from the same measure spans the sequence builder produced, so
/// the cursor and the audio agree on where each measure begins. Each measure owns
/// keyframes from its start (position 0), its end (position = measure capacity)
/// and the start of every beat inside it.
/// </summary>
public sealed class PlaybackPositionMap
{
    private readonly MeasureTrack[] _measures;

    /// <summary>Span of one measure plus its (time ms, position in whole notes) keyframes.</summary>
    private sealed class MeasureTrack
    {
        public int MeasureIndex;
        public double StartMs, EndMs;
        public (double TimeMs, double Pos)[] Keyframes = [];
    }

    /// <summary>
    /// Separates measures using the spans of <paramref name="sequence"/>, with
    /// measure capacities and beat positions taken from the first track of
    /// <paramref name="score"/>.
    /// </summary>
    public PlaybackPositionMap(
        MidiSequence sequence,
        Score score)
    {
        // Only the first track supplies time signatures and beat durations; without tracks each
        // measure counts as one whole note.
        Track? track = score.Tracks.Count > 0 ? score.Tracks[0] : null;
        var timeline = sequence.MeasureTimeline;
        this._measures = new MeasureTrack[timeline.Count];
        var keyframes = new List<(double TimeMs, double Pos)>[timeline.Count];
        for (int i = 0; i < timeline.Count; i++)
        {
            var span = timeline[i];
            double capacity = track != null
                ? track.EffectiveTimeSignatureAt(score.TimeSignature, span.MeasureIndex).Capacity().ToDouble()
                : 1d;
            keyframes[i] = new List<(double TimeMs, double Pos)>
            {
                (span.StartTimeMs, 0d),
                (span.EndTimeMs, capacity)
            };
            this._measures[i] = new MeasureTrack
            {
                MeasureIndex = span.MeasureIndex,
                StartMs = span.StartTimeMs,
                EndMs = span.EndTimeMs
            };
        }

        foreach (BeatTimestamp bt in sequence.BeatTimestamps)
        {
            int spanIndex = this.FindSpanIndex(bt.StartTimeMs);
            if (spanIndex >= 0)
            {
                // Beats outside every span are dropped; a beat at the very end of the song has no
                // span and is never added.
                keyframes[spanIndex].Add((bt.StartTimeMs, MusicalPositionInMeasure(track, bt)));
            }
        }

        for (int i = 0; i < this._measures.Length; i++)
        {
            List<(double TimeMs, double Pos)> list = keyframes[i];
            // Beat keyframes are added after the two boundary frames, so sorting restores the time
            // order that InterpolatePos needs.
            list.Sort((a, b) => a.TimeMs.CompareTo(b.TimeMs));
            this._measures[i].Keyframes = list.ToArray();
        }
    }

    /// <summary>
    /// Whole‑note position of <paramref name="timeMs"/> within its measure, interpolated
    /// between the measure's keyframes. Times outside the map clamp to the first or
    /// last measure.
    /// </summary>
    /// <param name="timeMs">Current playback clock in milliseconds.</param>
    /// <param name="measureIndex">Index of the measure that owns this time, or -1 if the map is empty.</param>
    /// <param name="positionWholeNotes">Whole‑note offset into that measure.</param>
    public bool TryQuery(double timeMs, out int measureIndex, out double positionWholeNotes)
    {
        measureIndex = -1;
        positionWholeNotes = 0;
        if (this._measures.Length == 0)
        {
            return false;
        }

        int i = this.FindSpanIndex(timeMs);
        if (i < 0)
        {
            // Times before the map clamp to the first measure and times at or after the end clamp
            // to the last, where interpolation reaches its capacity.
            i = timeMs < this._measures[0].StartMs ? 0 : this._measures.Length - 1;
        }

        MeasureTrack span = this._measures[i];
        measureIndex = span.MeasureIndex;
        positionWholeNotes = InterpolatePos(span.Keyframes, timeMs);
        return true;
    }

    /// <summary>
    /// Index of the measure containing <paramref name="timeMs"/>, or -1 when
    /// the time is before the first measure starts or at/after the end.
    /// </summary>
    private int FindSpanIndex(double timeMs)
    {
        if (this._measures.Length == 0)
        {
            return -1;
        }

        if (timeMs < this._measures[0].StartMs)
        {
            return -1;
        }

        // EndMs of the last measure is exclusive, matching the half-open spans.
        if (timeMs >= this._measures[^1].EndMs)
        {
            return -1;
        }

        int lo = 0;
        int hi = this._measures.Length - 1;
        while (lo < hi)
        {
            // Rounding up keeps the loop moving when lo = mid; it finds the last measure whose
            // start is not after timeMs.
            int mid = (lo + hi + 1) / 2;
            if (this._measures[mid].StartMs <= timeMs)
            {
                lo = mid;
            }
            else
            {
                hi = mid - 1;
            }
        }

        return lo;
    }

    /// <summary>
    /// Piecewise‑linear interpolation over sorted keyframes. Clamps to the first / last
    /// keyframe outside the range.
    /// </summary>
    private static double InterpolatePos((double TimeMs, double Pos)[] kfs, double timeMs)
    {
        if (kfs.Length == 0)
        {
            return 0;
        }

        if (timeMs <= kfs[0].TimeMs)
        {
            return kfs[0].Pos;
        }

        if (timeMs >= kfs[^1].TimeMs)
        {
            return kfs[^1].Pos;
        }

        // Binary search for enclosing segment [lo, hi].
        int lo = 0, hi = kfs.Length - 1;
        while (hi - lo > 1)
        {
            int mid = (lo + hi) / 2;
            if (kfs[mid].TimeMs <= timeMs)
            {
                lo = mid;
            }
            else
            {
                hi = mid;
            }
        }

        double dt = kfs[hi].TimeMs - kfs[lo].TimeMs;
        // Two keyframes at the same time would divide by zero; the earlier one's position is used
        // instead.
        double t = dt > 0 ? (timeMs - kfs[lo].TimeMs) / dt : 0;
        // Example: keyframes (1000 ms, 0) and (1500 ms, 0.25) put 1250 ms at position 0.125.
        return kfs[lo].Pos + t * (kfs[hi].Pos - kfs[lo].Pos);
    }

    private static double MusicalPositionInMeasure(Track? track, BeatTimestamp bt)
    {
        if (track == null || bt.MeasureIndex < 0 || bt.MeasureIndex >= track.Measures.Count)
        {
            return 0;
        }

        Measure m = track.Measures[bt.MeasureIndex];
        // Any voice other than Melody or Bass reads OtherBeats.
        List<Beat> beats = (bt.Voice == Voice.Melody ? m.MelodyBeats : bt.Voice == Voice.Bass ? m.BassBeats : m.OtherBeats);
        double sum = 0;
        // The beat's position is the sum of the durations of the beats before it in the same
        // voice; an index past the list stops at its end.
        for (int i = 0; i < bt.BeatIndex && i < beats.Count; i++)
        {
            sum += beats[i].Duration.Length().ToDouble();
        }

        return sum;
    }
}
