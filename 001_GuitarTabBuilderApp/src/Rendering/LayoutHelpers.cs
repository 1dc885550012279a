using System.Collections.Generic;
using System.Linq;
using GuitarTabBuilder.Core.Models;
using GuitarTabBuilder.Core.Music;

namespace GuitarTabBuilder.App.Rendering;

/// <summary>
/// Shared layout helpers used by the notation view (Notation tab) and the
/// Tablature view (Tab tab) to stay in horizontal lockstep.
/// </summary>
public static class LayoutHelpers
{
    /// <summary>
    /// The slot grid walks only these voices, so a voice missing from this list never gets its own
    /// columns.
    /// </summary>
    private static readonly Voice[] AllVoices =
    {
        Voice.Melody, Voice.Bass, Voice.Other,
    };

    /// <summary>
    /// Default stem direction for a voice. Melody defaults to stems up;
    /// every other voice defaults down.
    /// </summary>
    public static bool StemUpForVoice(Voice v) => v == Voice.Melody;

    /// <summary>
    /// Compute the effective stem direction for a beat. Only Counter supports
    /// per-beat override via the Beat.Stem field; Melody/Bass always use the
    /// voice default. For Counter beats with StemDirection.Auto, the voice
    /// default applies.
    /// </summary>
    public static bool StemUp(Voice voice, Beat beat)
    {
        if (voice == Voice.Other)
        {
            // Auto and any other value fall back to the Counter default, which is stems down.
            return beat.Stem switch
            {
                StemDirection.Up => true,
                StemDirection.Down => false,
                _ => StemUpForVoice(Voice.Other),
            };
        }
        // Melody and Bass ignore beat.Stem entirely.
        return StemUpForVoice(voice);
    }

    /// <summary>
    /// Whether two integer step values are within one chromatic step —
    /// i.e. the notes are adjacent on the fretboard OR on the staff and
    /// would visually collide if rendered side-by-side at staff-center.
    ///
    /// Adjacent staff lines (E4=8 / F4=9) and adjacent frets produce the
    /// same visual conflict, so the rule stands for both the notation
    /// staff and the tab staff.
    ///
    /// Chord-style tones (≥ 2 chromatic steps apart, e.g. E and G of a C
    /// major chord) return false — they don't conflict.
    /// </summary>
    public static bool HasChromaticCollision(
        int step,
        IReadOnlyCollection<int>? otherSteps)
    {
        // Null or empty means no neighbour to collide with. A duplicate step (difference 0) counts
        // as a collision, as does a difference of 1.
        if (otherSteps == null || otherSteps.Count == 0) return false;
        foreach (var s in otherSteps)
            if (System.Math.Abs(step - s) <= 1) return true;
        return false;
    }

    // ---- Time-based slot architecture ----------------------------------
    // Two positions shown on screen at the same time-within-measure share a
    // single column (a "slot"). The slot grid for a measure is the union of
    // every voice's beat-onset times, plus a baseline grid of measure-beat
    // positions (capacity / numerator) so empty beats appear at the right
    // visual column. Beat-grid positions that fall inside a tuplet are left
    // out.

    /// <summary>
    /// Duration of one beat: the measure capacity divided by the numerator.
    /// </summary>
    public static Rational BeatStep(TimeSignature ts)
    {
        // The floor of 1 keeps a zero or negative numerator from producing a zero denominator.
        // With a capacity of 3/4 and a numerator of 3, the step is 1/4.
        var numerator = System.Math.Max(ts.Numerator, 1);
        return ts.Capacity() * new Rational(1, numerator);
    }

    /// <summary>
    /// Compute the shared slot grid for a measure.
    ///
    /// Returns the sorted set of unique time positions in the measure where
    /// at least one voice has a beat onset, plus the end of each voice's
    /// beats when it stops short of the capacity, plus the baseline beat grid.
    ///
    /// Two voices with the same onset time share the same slot (a single
    /// column containing both voices' notes).
    /// </summary>
    public static Rational[] ComputeSlotTimePositions(Track? track, int measureIdx, TimeSignature ts)
    {
        // 1. Collect ALL candidate positions from beat onsets across voices.
        var candidates = new SortedSet<Rational>();
        // These are the time spans covered by tuplet beats. Only grid points strictly inside a
        // span are dropped later, so a tuplet's own start stays a slot.
        var tupletSlices = new List<(Rational Start, Rational End)>();
        if (track != null && measureIdx < track.Measures.Count)
        {
            var m = track.Measures[measureIdx];
            foreach (var v in AllVoices)
            {
                var t = Rational.Zero;
                foreach (var b in m.GetBeats(v))
                {
                    // The SortedSet drops duplicates, so voices with the same onset share one
                    // slot.
                    candidates.Add(t);
                    if (b.Duration.Tuplet != null)
                        tupletSlices.Add((t, t + b.Duration.Length()));
                    t += b.Duration.Length();
                }
                // The end of a short voice becomes a slot, so the cursor can sit after its last
                // beat. An overfull voice adds nothing here.
                if (t < ts.Capacity()) candidates.Add(t);  // empty tail
            }
        }

        // 2. Baseline beat positions: every beatStep boundary in this time
        //    signature, so empty beats still get their column.
        var step = BeatStep(ts);
        // With a numerator of 0 or less, no baseline positions are added. With no track either,
        // the grid is empty.
        for (int i = 0; i < ts.Numerator; i++)
        {
            var pos = step * i;
            bool insideTuplet = false;
            foreach (var (s, e) in tupletSlices)
                if (s < pos && pos < e) { insideTuplet = true; break; }
            if (!insideTuplet) candidates.Add(pos);
        }

        return candidates.ToArray();
    }

    /// <summary>Number of slot columns in this measure.</summary>
    public static int SlotCountForMeasure(Track? track, int measureIdx, TimeSignature ts)
    {
        return ComputeSlotTimePositions(track, measureIdx, ts).Length;
    }

    /// <summary>
    /// Per-slot spacing weights, shared across every voice in the measure.
    /// Each slot's weight is the gap to the NEXT onset (or to the measure
    /// end), so every voice reads from the same array and notes at a given
    /// onset share one column horizontally.
    /// </summary>
    public static double[] SlotWeights(Track? track, int measureIdx, TimeSignature ts, int slotCount)
    {
        var positions = ComputeSlotTimePositions(track, measureIdx, ts);
        var capacity = ts.Capacity();
        Rational lastCellEnd = capacity;
        // When the last slot sits at or past capacity (an overfull voice's tail), that slot gets
        // one beat step of width instead of a zero or negative gap.
        if (positions.Length > 0 && positions[^1] >= capacity)
            lastCellEnd = positions[^1] + BeatStep(ts);
        var weights = new double[slotCount];
        for (int i = 0; i < slotCount; i++)
        {
            // Indexes past the grid get start == next, so they fall to the 1.0 weight below.
            var start = i < positions.Length ? positions[i] : lastCellEnd;
            var next = i + 1 < positions.Length ? positions[i + 1] : lastCellEnd;
            // Example: slots 0, 1/4, 1/2, 3/4 with capacity 1 give weights 0.25 each.
            var raw = (next - start).ToDouble();
            // A gap of zero or less still gets a positive weight, so no column collapses to
            // nothing.
            weights[i] = raw > 0 ? raw : 1.0;
        }
        return weights;
    }

    /// <summary>
    /// Upper bound for the cursor's slot index in a measure: the number of
    /// slots, never less than 1. Without a track or measure, falls back to
    /// the time signature's numerator.
    /// </summary>
    public static int VoiceBeatBound(Track? track, int measureIdx, Voice voice, TimeSignature ts)
    {
        if (track == null || measureIdx >= track.Measures.Count)
            return System.Math.Max(1, ts.Numerator);
        int count = ComputeSlotTimePositions(track, measureIdx, ts).Length;
        return System.Math.Max(1, count);
    }

    // ---- Time-anchored cursor positioning ----
    //
    // The cursor index refers to a position in the shared slot grid
    // (independent of which voice is focused), so cursor X is determined by
    // time-within-measure, which is the same across voices.

    /// <summary>
    /// Time-within-measure for the given slot index, clamped to the grid.
    /// </summary>
    public static Rational CursorTimeAt(Track? track, int measureIdx, TimeSignature ts, int slotIdx)
    {
        var slots = ComputeSlotTimePositions(track, measureIdx, ts);
        // With an empty grid the cursor sits at the measure start.
        if (slots.Length == 0) return Rational.Zero;
        // Out-of-range indexes clamp to the first or last slot instead of throwing.
        int idx = System.Math.Clamp(slotIdx, 0, slots.Length - 1);
        return slots[idx];
    }

    /// <summary>
    /// Find the slot index whose time is the largest value at-or-before
    /// targetTime. Returns 0 when the grid is empty.
    /// </summary>
    public static int CursorBeatIndexForTime(
        Track? track, int measureIdx, TimeSignature ts, Rational targetTime)
    {
        var slots = ComputeSlotTimePositions(track, measureIdx, ts);
        if (slots.Length == 0) return 0;
        // Return the slot index whose time is the largest value <= targetTime.
        // slots is sorted ascending by construction.
        int best = 0;
        for (int i = 0; i < slots.Length; i++)
        {
            // A target before the first slot still yields 0.
            if (slots[i] <= targetTime) best = i;
            else break;
        }
        return best;
    }

    /// <summary>
    /// Given a slot index in the shared grid, find the focused voice's beat
    /// list index whose real onset matches the slot's time. Returns -1 if
    /// no beat in that voice has an onset at this slot (e.g. this slot is
    /// unique to another voice).
    /// </summary>
    public static int SlotToBeatIndex(
        Track? track, int measureIdx, Voice voice,
        TimeSignature ts, int slotIdx)
    {
        var slots = ComputeSlotTimePositions(track, measureIdx, ts);
        if (slotIdx < 0 || slotIdx >= slots.Length) return -1;
        if (track == null || measureIdx >= track.Measures.Count) return -1;

        var slotTime = slots[slotIdx];
        var beats = track.Measures[measureIdx].GetBeats(voice);
        Rational t = Rational.Zero;
        for (int i = 0; i < beats.Count; i++)
        {
            // The onset is checked before adding the duration, so a slot at the voice's end (its
            // empty tail) falls through to -1.
            if (t == slotTime) return i;
            if (t > slotTime) return -1;   // slot time falls between real onsets
            t += beats[i].Duration.Length();
        }
        return -1;
    }

    /// <summary>
    /// Inverse of <see cref="SlotToBeatIndex"/>: the slot index whose time
    /// equals the onset of the given beat in this voice. Returns -1 when the
    /// beat doesn't exist or no slot sits at its onset.
    /// </summary>
    public static int RealBeatIndexToSlot(
        Track? track, int measureIdx, Voice voice,
        TimeSignature ts, int realBeatIdx)
    {
        if (track == null || measureIdx < 0 || measureIdx >= track.Measures.Count) return -1;
        var beats = track.Measures[measureIdx].GetBeats(voice);
        if (realBeatIdx < 0 || realBeatIdx >= beats.Count) return -1;

        var onset = Rational.Zero;
        // The onset is the sum of the durations of all earlier beats in the voice.
        for (int i = 0; i < realBeatIdx; i++) onset += beats[i].Duration.Length();

        var slots = ComputeSlotTimePositions(track, measureIdx, ts);
        for (int i = 0; i < slots.Length; i++)
            if (slots[i] == onset) return i;
        return -1;
    }

    /// <summary>
    /// Snap-style normalize: if the slot lands in the middle of a beat of
    /// this voice, snap it to the slot at that beat's start. Returns the
    /// clamped index when no beat of the voice covers the slot.
    /// </summary>
    public static int NormalizeToBeatStart(
        Track? track, int measureIdx, Voice voice,
        TimeSignature ts, int slotIdx)
    {
        var slots = ComputeSlotTimePositions(track, measureIdx, ts);
        if (slots.Length == 0) return 0;
        int idx = System.Math.Clamp(slotIdx, 0, slots.Length - 1);
        if (track == null || measureIdx >= track.Measures.Count) return idx;

        var targetTime = slots[idx];
        var beats = track.Measures[measureIdx].GetBeats(voice);
        var t = Rational.Zero;
        for (int i = 0; i < beats.Count; i++)
        {
            var end = t + beats[i].Duration.Length();
            // The interval is half-open, so a slot exactly on a beat boundary belongs to the later
            // beat.
            if (t <= targetTime && targetTime < end)
                return CursorBeatIndexForTime(track, measureIdx, ts, t);
            t = end;
        }
        // Slots past the voice's last beat, or in a voice with no beats, are left where they are.
        return idx;
    }

    /// <summary>
    /// Map a time-signature denominator to its note value (e.g. 4 → quarter,
    /// 8 → eighth). Unknown denominators fall back to quarter.
    /// </summary>
    public static DurationBase BeatStepDurationBase(int denominator) => denominator switch
    {
        1 => DurationBase.Whole,
        2 => DurationBase.Half,
        4 => DurationBase.Quarter,
        8 => DurationBase.Eighth,
        16 => DurationBase.Sixteenth,
        32 => DurationBase.ThirtySecond,
        64 => DurationBase.SixtyFourth,
        _ => DurationBase.Quarter,
    };

    /// <summary>
    /// Cumulative time at the start of the beat at the given index within
    /// this voice's beat list. Returns the end time if beatIndex &gt;= Count.
    /// </summary>
    public static Rational CumulativeTimeAt(List<Beat> beats, int beatIndex)
    {
        var t = Rational.Zero;
        // Indexes past the end clamp, giving the voice's total length.
        int last = System.Math.Min(beatIndex, beats.Count);
        for (int i = 0; i < last; i++) t += beats[i].Duration.Length();
        return t;
    }

    /// <summary>
    /// One beamable group of consecutive beats that share a beam: the index
    /// of its first beat, its beat count, and its shortest duration base.
    /// </summary>
    public readonly record struct BeamGroupRange(
        int StartBeatIndex, int BeatCount, DurationBase MinDuration);

    /// <summary>
    /// The unit within which notes auto-beam together. For simple meters this
    /// is one denominator unit (quarter in 4/4 or 2/4); for compound meters
    /// with the count divisible by 3 (6/8, 9/8, 12/8) it's three units.
    /// </summary>
    public static Rational BeamGroupBeatUnit(TimeSignature ts)
    {
        int denom = System.Math.Max(ts.Denominator, 1);
        // Numerators of 6 and up that divide by 3 group in threes: 6/8 gives 3/8, 4/4 gives 1/4.
        // 3/8 stays simple and gives 1/8.
        bool compound = ts.Numerator >= 6 && ts.Numerator % 3 == 0;
        return new Rational(compound ? 3 : 1, denom);
    }

    /// <summary>
    /// Which unit index a time falls in, i.e. the whole part of
    /// <paramref name="t"/> divided by <paramref name="beatUnit"/>.
    /// </summary>
    public static long BeatNumberAt(Rational t, Rational beatUnit)
    {
        var r = t / beatUnit;
        // Integer division floors for non-negative times. Example: t = 5/8 with unit 3/8 gives
        // 5/3, so unit 1.
        return r.Numerator / r.Denominator;
    }

    /// <summary>
    /// True when this beat should participate in beam grouping:
    /// - Beamable base (eighth or shorter — sixteenth, thirty-second, etc.).
    /// - Not a rest. Beaming across a rest produces a confusing visual where
    ///   the rest appears in the middle of a beam run; most engravers honor
    ///   the rhythmic pattern with separate flags on either side of the rest.
    /// - Has at least one note (defensive: a real beat normally does).
    /// </summary>
    public static bool IsBeamableNoteBeat(Beat b) =>
        b.Duration.Base.IsBeamable() && !b.IsRest && b.Notes.Count > 0;

    /// <summary>
    /// Walk this voice's real beats and yield each beamable group.
    /// Boundaries: a non-beamable beat, an explicit
    /// <see cref="Beat.BeamBreakBefore"/>, a beam-unit boundary crossing
    /// outside a tuplet, and a tuplet segment boundary inside one.
    /// </summary>
    public static IEnumerable<BeamGroupRange> EnumerateBeamGroupRanges(
        List<Beat> beats, TimeSignature ts)
    {
        var beatUnit = BeamGroupBeatUnit(ts);

        // Pre-pass: tuplet runs group by their own segment length instead
        // of the beam unit.
        var tupletSegments = ComputeTupletSegments(beats);

        var currentPos = Rational.Zero;
        int i = 0;
        while (i < beats.Count)
        {
            var b = beats[i];
            var dur = b.Duration.Length();

            if (!IsBeamableNoteBeat(b))
            {
                // The position still advances over non-beamable beats, so later unit boundaries
                // stay correct.
                currentPos += dur;
                i++;
                continue;
            }

            int groupStart = i;
            int groupBeats = 1;
            DurationBase minBase = b.Duration.Base;
            // The beam unit is fixed by the group's first beat. Later beats are tested against the
            // end of that unit.
            long groupUnit = BeatNumberAt(currentPos, beatUnit);
            var groupUnitEnd = beatUnit * (groupUnit + 1);
            // From here on, currentPos is the start of beat j when it is examined.
            currentPos += dur;

            for (int j = i + 1; j < beats.Count; j++)
            {
                var next = beats[j];
                if (next.BeamBreakBefore) break;
                if (!IsBeamableNoteBeat(next)) break;

                // Within the same tuplet, the run breaks only where the
                // previous and the next beat fall in different segments.
                bool sameTuplet = SameTuplet(
                    beats[j - 1].Duration.Tuplet, next.Duration.Tuplet);
                if (sameTuplet)
                {
                    if (tupletSegments[j] is { } segment)
                    {
                        var prevLen = beats[j - 1].Duration.Length();
                        // This is the previous beat's start, measured from the tuplet run's
                        // origin.
                        var prevUnit = BeatNumberAt(
                            currentPos - prevLen - segment.RunStart,
                            segment.SegmentLength);
                        var unit = BeatNumberAt(
                            currentPos - segment.RunStart,
                            segment.SegmentLength);
                        if (prevUnit != unit) break;
                    }
                }

                // Outside a tuplet, a beat starting at or past the first beat's unit end starts a
                // new group. Beats in the same tuplet may cross the unit line.
                if (currentPos >= groupUnitEnd && !sameTuplet) break;

                // The group keeps the base with the most beam levels, which is its shortest value.
                if (BeamCountForBase(next.Duration.Base) > BeamCountForBase(minBase))
                    minBase = next.Duration.Base;
                groupBeats++;
                currentPos += next.Duration.Length();
            }

            // ≥2 beats required for a beam; single beats get a flag instead.
            if (groupBeats >= 2)
                yield return new BeamGroupRange(groupStart, groupBeats, minBase);

            // The breaking beat is not consumed. It is re-examined as a possible new group start,
            // and currentPos already stands at its onset.
            i = groupStart + groupBeats;
        }
    }

    /// <summary>Time origin of a tuplet run and its segment length
    /// (= smallest cell duration × tuplet ActualCount).</summary>
    private readonly record struct TupletSegment(Rational RunStart, Rational SegmentLength);

    /// <summary>
    /// For each beat index, returns the segment of the tuplet run it belongs
    /// to, or null if the beat isn't part of a tuplet. A run is a sequence of
    /// consecutive beats with the same tuplet ratio; its segment length is
    /// the run's smallest cell length times the tuplet's ActualCount.
    /// </summary>
    private static TupletSegment?[] ComputeTupletSegments(List<Beat> beats)
    {
        var result = new TupletSegment?[beats.Count];

        var runningTime = Rational.Zero;
        int k = 0;
        while (k < beats.Count)
        {
            var tup = beats[k].Duration.Tuplet;
            // Beats outside a tuplet only advance the running time, so a run's origin is its true
            // onset in the measure.
            if (tup == null) { runningTime += beats[k].Duration.Length(); k++; continue; }

            var runStart = runningTime;
            var minCellLen = beats[k].Duration.Length();
            int j = k;
            // A run ends at the first beat whose tuplet ratio differs, or which has no tuplet.
            while (j < beats.Count && SameTuplet(beats[j].Duration.Tuplet, tup))
            {
                var cellLen = beats[j].Duration.Length();
                if (cellLen < minCellLen) minCellLen = cellLen;
                runningTime += cellLen;
                j++;
            }

            var thisCount = tup.Value.ActualCount;
            // Example: eighth-note triplet cells of length 1/12 with ActualCount 3 give a segment
            // of 1/4. A run of six such cells then beams as two groups of three.
            var segmentLength = minCellLen * new Rational(thisCount, 1);

            var segment = new TupletSegment(runStart, segmentLength);
            for (int m = k; m < j; m++)
                result[m] = segment;

            k = j;
        }
        return result;
    }

    /// <summary>
    /// Per-beat stem direction for a voice's beats. Every beat inside a beam
    /// group takes the stem direction of the group's first beat.
    /// </summary>
    public static bool[] ComputeEffectiveStemUp(List<Beat> beats, TimeSignature ts, Voice voice)
    {
        var stemUps = new bool[beats.Count];
        for (int i = 0; i < beats.Count; i++)
            stemUps[i] = StemUp(voice, beats[i]);

        foreach (var g in EnumerateBeamGroupRanges(beats, ts))
        {
            // One direction per beam, so a Counter beat's per-beat Stem only counts when it starts
            // the group.
            var groupStemUp = StemUp(voice, beats[g.StartBeatIndex]);
            for (int i = g.StartBeatIndex; i < g.StartBeatIndex + g.BeatCount; i++)
                stemUps[i] = groupStemUp;
        }

        return stemUps;
    }

    /// <summary>
    /// Produce a per-beat "is part of a beam group" array for the given voice's
    /// beat list, using <see cref="EnumerateBeamGroupRanges"/> — so a beat at
    /// index <c>i</c> is true iff it lies inside a beamable group of ≥ 2 beats.
    /// </summary>
    public static bool[] ComputeBeamedFlags(List<Beat> beats, TimeSignature ts)
    {
        var beamed = new bool[beats.Count];
        foreach (var g in EnumerateBeamGroupRanges(beats, ts))
            for (int i = g.StartBeatIndex; i < g.StartBeatIndex + g.BeatCount; i++)
                beamed[i] = true;
        return beamed;
    }

    /// <summary>Two Tuplet? values represent the same tuplet group when both
    /// are non-null and their ActualCount and NormalCount match. Used by
    /// beam-grouping to tell "two triplet cells in a row" apart from
    /// boundaries between a triplet run and a normal note.</summary>
    public static bool SameTuplet(Tuplet? a, Tuplet? b) =>
        a != null && b != null
        && a.Value.ActualCount == b.Value.ActualCount
        && a.Value.NormalCount == b.Value.NormalCount;

    /// <summary>Number of beam levels (= stacked beam lines) produced by the
    /// given duration base. Quarter-or-longer notes get 0 (no flag/beam);
    /// eighth 1, sixteenth 2, thirty-second 3, sixty-fourth 4.</summary>
    public static int BeamCountForBase(DurationBase d) => d switch
    {
        DurationBase.Eighth => 1,
        DurationBase.Sixteenth => 2,
        DurationBase.ThirtySecond => 3,
        DurationBase.SixtyFourth => 4,
        _ => 0,
    };

    /// <summary>
    /// Allocate per-slot widths using min-clamped weighted distribution.
    /// </summary>
    public static double[] AllocateSlotWidths(
        double[] weights, double totalWeight, double usableWidth, double[] minSlotWidths)
    {
        int n = weights.Length;
        var result = new double[n];
        if (n == 0) return result;

        double sumMin = 0;
        for (int i = 0; i < n; i++) sumMin += minSlotWidths[i];
        // When the minimums alone don't fit, every slot gets its minimum and the total exceeds
        // usableWidth.
        if (sumMin >= usableWidth)
        {
            for (int i = 0; i < n; i++) result[i] = minSlotWidths[i];
            return result;
        }

        // Without usable weights the width is split evenly. Example: 300 across 3 slots gives 100
        // each.
        if (totalWeight <= 0)
        {
            double equal = usableWidth / n;
            for (int i = 0; i < n; i++) result[i] = equal;
            return result;
        }

        var clamped = new bool[n];
        var remainingWidth = usableWidth;
        var remainingWeight = totalWeight;
        bool changed;
        // Clamping a slot removes its width and weight from the pool. That raises the share for
        // the rest, and the rest must be re-checked, so the loop repeats until nothing new clamps.
        do
        {
            changed = false;
            for (int i = 0; i < n; i++)
            {
                if (clamped[i]) continue;
                var proportional = (weights[i] / remainingWeight) * remainingWidth;
                if (proportional < minSlotWidths[i])
                {
                    result[i] = minSlotWidths[i];
                    clamped[i] = true;
                    remainingWidth -= minSlotWidths[i];
                    remainingWeight -= weights[i];
                    changed = true;
                }
            }
        } while (changed && remainingWeight > 0);

        if (remainingWeight > 0)
        {
            for (int i = 0; i < n; i++)
                if (!clamped[i])
                    result[i] = (weights[i] / remainingWeight) * remainingWidth;
        }

        return result;
    }

    /// <summary>
    /// Find the beat index whose start time is at-or-before the given target.
    /// Walks the beat list cumulatively. If targetTime reaches or exceeds
    /// the end of the beats, returns beats.Count while they end before
    /// capacity, otherwise the last beat's index.
    /// </summary>
    public static int FindBeatIndexByTime(List<Beat> beats, Rational targetTime, Rational capacity)
    {
        var t = Rational.Zero;
        for (int i = 0; i < beats.Count; i++)
        {
            // A target exactly on an onset returns that beat. A target inside a beat returns the
            // beat that covers it.
            if (t == targetTime) return i;
            var nextT = t + beats[i].Duration.Length();
            if (nextT > targetTime) return i;
            t = nextT;
        }
        // Past the end, an underfull voice points one past its last beat (the append position). A
        // full or overfull voice stays on its last beat, or on 0 when the list is empty.
        return t < capacity
            ? beats.Count
            : System.Math.Max(0, beats.Count - 1);
    }
}
