using System.Windows;
using System.Windows.Media;
using GuitarTabBuilder.Core.Models;
using GuitarTabBuilder.Core.Music;

namespace GuitarTabBuilder.App.Rendering;

/// <summary>
/// Computes the horizontal extents each time slot of a measure needs, taken across all voices
/// sharing the slot, so chord direction symbols and chromatic adjacency are accounted for in both
/// layout candidates and final rendering.
/// </summary>
public static class SlotEnvelopeCalculator
{
    /// <summary>
    /// Returns one envelope per slot position of the measure, in staff spaces, each the maximum
    /// over every beat of every voice that starts at that slot. Slots no beat lands on stay at
    /// SlotHorizontalEnvelope.Empty.
    /// </summary>
    public static SlotHorizontalEnvelope[] ComputeForMeasure(
        Track track, int measureIdx, KeySignature key, bool autoConcertKey,
        TimeSignature ts, double pixelsPerDip,
        double leftFingerWidthInSpaces)
    {
        Measure measure = track.Measures[measureIdx];
        Rational[] positions = LayoutHelpers.ComputeSlotTimePositions(track, measureIdx, ts);
        var result = new SlotHorizontalEnvelope[positions.Length];
        for (int i = 0; i < result.Length; i++) result[i] = SlotHorizontalEnvelope.Empty;

        var accidentalMap = MeasureAccidentalDisplay.Compute(measure, track, key, autoConcertKey);

        // Voice1 is checked for cross-voice clusters against Voice0 only, while Voice2 is checked
        // against Voice0 and Voice1 together. Entries stay null for slots where those voices have
        // no sounding notes.
        var melodySteps = BuildStepsPerSlot(track, measure, key, autoConcertKey, positions, new[] { Voice.Melody });
        var melodyAndBassSteps = BuildStepsPerSlot(track, measure, key, autoConcertKey, positions,
            new[] { Voice.Melody, Voice.Bass });
        var slotHasDirectionSymbol = new bool[positions.Length];
        var chordLeftReachInSpaces = new double[positions.Length];
        var hasLeftFinger = new bool[positions.Length];
        // Set only for a left-hand finger on a non-grace note in the first slot. It adds a bare
        // left-finger column to slot 0 even when no arpeggio or cutting symbol is present.
        bool firstSlotHasOmittedLeftFinger = false;

        foreach (Voice voice in AllVoices)
        {
            var beats = measure.GetBeats(voice);
            bool[] beamedFlags = LayoutHelpers.ComputeBeamedFlags(beats, ts);
            Rational time = Rational.Zero;
            for (int i = 0; i < beats.Count; i++)
            {
                Beat beat = beats[i];
                // Beats whose start time matches no slot position (-1) add nothing to any slot,
                // but their duration still advances the running time.
                int slotIdx = FindSlotIndex(positions, time);
                if (slotIdx >= 0)
                {
                    HashSet<int>? crossVoiceSteps = voice switch
                    {
                        Voice.Bass => slotIdx < melodySteps.Length ? melodySteps[slotIdx] : null,
                        Voice.Other when slotIdx < melodyAndBassSteps.Length => melodyAndBassSteps[slotIdx],
                        _ => null,
                    };
                    var env = ComputeForBeat(track, beat, key, autoConcertKey, voice, pixelsPerDip,
                        accidentalMap, beamedFlags[i], crossVoiceSteps);
                    // MaxWith merges per side, so overlapping voices reserve the widest left and
                    // right reach any of them needs, not the sum.
                    result[slotIdx] = result[slotIdx].MaxWith(env);
                    if (beat.Arpeggio != ArpeggioDirection.None || beat.Cutting != CuttingDirection.None)
                        slotHasDirectionSymbol[slotIdx] = true;
                    // The reach is taken per voice with that voice's own stem direction and kept
                    // as a maximum. The direction-symbol center below then clears the widest chord
                    // in the slot.
                    chordLeftReachInSpaces[slotIdx] = Math.Max(chordLeftReachInSpaces[slotIdx],
                        ComputeBeatChordLeftReachInSpaces(track, beat, LayoutHelpers.StemUp(voice, beat), key, autoConcertKey, accidentalMap));
                    foreach (Note note in beat.Notes)
                    {
                        // Only fingers 1 to 5 count, matching the labels built by
                        // MakeLeftFingerLabel. Other values get no column.
                        if (note.Effects.LeftHandFinger is >= 1 and <= 5)
                        {
                            hasLeftFinger[slotIdx] = true;
                            if (slotIdx == 0 && note.Effects.GraceFret == null)
                                firstSlotHasOmittedLeftFinger = true;
                        }
                    }
                }
                time += beat.Duration.Length();
            }
        }

        // This pass runs after all voices are merged, because the symbol center depends on the
        // slot-wide chord reach and finger column, not on any single beat.
        for (int i = 0; i < result.Length; i++)
        {
            if (slotHasDirectionSymbol[i])
            {
                // Example: a chord reach of 0.59 with no finger gives 0.59 + 0.16 + 0.25 + 0.25 =
                // 1.25 spaces to the left.
                double reach = SymbolCenterLeftInSpaces(chordLeftReachInSpaces[i], hasLeftFinger[i], leftFingerWidthInSpaces) + 0.25;
                result[i] = result[i].MaxWith(new SlotHorizontalEnvelope(reach, 0));
            }
        }

        if (result.Length > 0 && firstSlotHasOmittedLeftFinger)
        {
            // Example: a chord reach of 0.59 and a finger width of 0.6 reserve 1.44 spaces to the
            // left.
            double bareWidth = chordLeftReachInSpaces[0] + 0.25 + leftFingerWidthInSpaces;
            result[0] = result[0].MaxWith(new SlotHorizontalEnvelope(bareWidth, 0));
        }

        return result;
    }

    /// <summary>
    /// Collects the staff positions of every sounding note per slot for the given voices. Rests and
    /// empty beats leave their slot's set null, and duplicate positions collapse in the set.
    /// </summary>
    private static HashSet<int>[] BuildStepsPerSlot(
        Track track, Measure measure, KeySignature key, bool autoConcertKey,
        Rational[] positions,
        IEnumerable<Voice> sourceVoices)
    {
        var steps = new HashSet<int>[positions.Length];
        foreach (Voice v in sourceVoices)
        {
            var beats = measure.GetBeats(v);
            Rational t = Rational.Zero;
            for (int i = 0; i < beats.Count; i++)
            {
                Beat b = beats[i];
                if (!b.IsRest && b.Notes.Count > 0)
                {
                    int slotIdx = FindSlotIndex(positions, t);
                    if (slotIdx >= 0)
                    {
                        steps[slotIdx] ??= new HashSet<int>();
                        foreach (Note n in b.Notes)
                        {
                            int step = PitchConverter.ToStaffPosition(n.StringIndex, n.Fret,
                                n.Effects.Harmonic, n.Effects.HarmonicTouchFret, track.Tuning, track.CapoFret, autoConcertKey, key).Step;
                            steps[slotIdx].Add(step);
                        }
                    }
                }
                t += b.Duration.Length();
            }
        }
        return steps;
    }

    /// <summary>
    /// Linear search by exact Rational equality, so a beat starting between listed positions finds
    /// no slot.
    /// </summary>
    private static int FindSlotIndex(Rational[] positions, Rational t)
    {
        for (int i = 0; i < positions.Length; i++)
            if (positions[i] == t) return i;
        return -1;
    }

    /// <summary>
    /// Computes the horizontal extent (in staff-space units) a beat needs to the left and right of its
    /// notehead slot. The accidental display map is passed by the caller so it is not recomputed for
    /// every voice.
    /// </summary>
    public static SlotHorizontalEnvelope ComputeForBeat(
        Track track, Beat beat, KeySignature key, bool autoConcertKey,
        Voice voice, double pixelsPerDip,
        IReadOnlyDictionary<Beat, Dictionary<int, Accidental>>? accidentalMap = null,
        bool isInBeamGroup = false,
        IReadOnlyCollection<int>? otherVoiceSteps = null)
    {
        // All values from here on are in staff spaces. Each rule only raises a side with Math.Max
        // and never shrinks one already reserved.
        double left = 0;
        double right = 0;

        if (beat.IsRest)
        {
            right = Math.Max(right, RenderConstants.RestVisualHalfWidthInSpaces);
            left = Math.Max(left, RenderConstants.RestVisualHalfWidthInSpaces);
            // Rest augmentation dots are drawn beside the rest, so reserve horizontal space
            // for them before the next slot.
            if (beat.Duration.Dots > 0)
            {
                // One dot needs 1.1 spaces, and each further dot adds 0.4. Example: 2 dots give
                // 1.5.
                double restDotReach = 1.0 + RenderConstants.AugmentationDotSpacingInSpaces * (beat.Duration.Dots - 1) + RenderConstants.AugmentationDotVisualHalfWidthInSpaces;
                right = Math.Max(right, restDotReach);
            }
            return new SlotHorizontalEnvelope(left, right);
        }

        right = Math.Max(right, RenderConstants.NoteheadHalfWidthInSpaces);
        left = Math.Max(left, RenderConstants.NoteheadHalfWidthInSpaces);

        int maxDigits = 0;
        foreach (Note n in beat.Notes)
        {
            // Dead notes draw as one glyph. Ghost notes add two characters for the parentheses, so
            // fret 12 counts as 4.
            int digits = n.Effects.Dead ? 1 : n.Effects.Ghost ? n.Fret.ToString().Length + 2 : n.Fret.ToString().Length;
            if (digits > maxDigits) maxDigits = digits;
        }
        if (maxDigits > 0)
        {
            // The tab digit widths are centered on the slot, hence the factor 0.5 applied to each
            // side.
            double digitSpaces = maxDigits * RenderConstants.TabDigitWidthPerDigitInTabSpaces * PageMetrics.TabToStaffSpaceRatio * 0.5;
            right = Math.Max(right, digitSpaces);
            left = Math.Max(left, digitSpaces);
        }

        foreach (Note n in beat.Notes)
        {
            var markers = TabHarmonicMarkerLayout.Compute(n, PageMetrics.TabSpace, System.Windows.Media.Brushes.Black, pixelsPerDip);
            if (markers == null) continue;
            left = Math.Max(left, markers.Value.LeftReach / PageMetrics.StaffSpace);
            right = Math.Max(right, markers.Value.RightReach / PageMetrics.StaffSpace);
        }

        bool hasLedgers = false;
        foreach (Note n in beat.Notes)
        {
            int step = PitchConverter.ToStaffPosition(n.StringIndex, n.Fret,
                n.Effects.Harmonic, n.Effects.HarmonicTouchFret, track.Tuning, track.CapoFret, autoConcertKey, key).Step;
            // Positions at or above 40 or at or below 28 need ledger lines, whether they are above
            // or below the staff. The first such note is enough to widen both sides to 0.8.
            bool ledgerStepUp = step >= StaffPitch.LedgerAboveStartStep;
            bool ledgerStepDown = step <= StaffPitch.LedgerBelowStartStep;
            if (ledgerStepUp || ledgerStepDown)
            {
                hasLedgers = true;
                break;
            }
        }
        if (hasLedgers)
        {
            right = Math.Max(right, RenderConstants.LedgerHalfWidthInSpaces);
            left = Math.Max(left, RenderConstants.LedgerHalfWidthInSpaces);
        }

        // Only unbeamed beamable durations draw a flag. The flag sits right of a stem-up note and
        // on the left side otherwise.
        if (beat.Duration.Base.IsBeamable() && !isInBeamGroup)
        {
            double flagReach = 1.79;
            if (LayoutHelpers.StemUp(voice, beat)) right = Math.Max(right, flagReach);
            else left = Math.Max(left, flagReach);
        }

        bool hasClusterCollision = HasNoteheadCluster(track, beat, key, autoConcertKey);
        bool clusterStemUp = LayoutHelpers.StemUp(voice, beat);
        // A cluster shifts noteheads right only when the stem is up. The stem-down left shift is
        // covered by the chord left reach further down.
        if (hasClusterCollision && clusterStemUp) right = Math.Max(right, RenderConstants.NoteheadClusterReachInSpaces);

        // Voice0 is never checked for cross-voice clusters, and the lower voices only add right
        // reach here.
        bool hasCrossVoiceCollision = (voice == Voice.Other || voice == Voice.Bass)
            && HasCrossVoiceCluster(track, beat, key, autoConcertKey, otherVoiceSteps);
        if (hasCrossVoiceCollision) right = Math.Max(right, RenderConstants.NoteheadClusterReachInSpaces);

        if (beat.Notes.Any(n => n.Effects.Ghost && !n.Effects.Dead))
        {
            const double ghostHalfWidth = 0.9515;
            left = Math.Max(left, ghostHalfWidth);
            right = Math.Max(right, ghostHalfWidth);
            // The reach of a shifted notehead (two half widths) plus the width of a parenthesised
            // ghost notehead.
            const double clusterGhostReach = (2 * RenderConstants.NoteheadHalfWidthInSpaces) + ghostHalfWidth;
            if (hasClusterCollision)
            {
                if (clusterStemUp) right = Math.Max(right, clusterGhostReach);
                else left = Math.Max(left, clusterGhostReach);
            }
            if (hasCrossVoiceCollision) right = Math.Max(right, clusterGhostReach);
        }

        // Reserve room for augmentation dots to the right of the notehead.
        if (beat.Duration.Dots > 0)
        {
            // Same dot pattern as for rests, starting further right: one dot needs 1.19 spaces.
            double noteDotReach = 1.09 + RenderConstants.AugmentationDotSpacingInSpaces * (beat.Duration.Dots - 1) + RenderConstants.AugmentationDotVisualHalfWidthInSpaces;
            right = Math.Max(right, noteDotReach);
        }

        // Reserve the chord's left reach, including accidental columns and any notehead
        // cluster shift, so the rendered chord stays inside the slot.
        left = Math.Max(left,
            ComputeBeatChordLeftReachInSpaces(track, beat, clusterStemUp, key, autoConcertKey, accidentalMap));

        return new SlotHorizontalEnvelope(left, right);
    }

    /// <summary>
    /// Returns true when two noteheads of the beat's chord sit on the same or adjacent staff
    /// positions, so the renderer has to offset them to the other side of the stem.
    /// </summary>
    public static bool HasNoteheadCluster(
        Track track, Beat beat, KeySignature key, bool autoConcertKey)
    {
        // A chord with fewer than two notes can't form a cluster. Positions that differ by 0 or 1,
        // unison or seconds, count as a collision.
        if (beat.Notes.Count < 2) return false;
        var sorted = new List<int>(beat.Notes.Count);
        foreach (Note n in beat.Notes)
        {
            int step = PitchConverter.ToStaffPosition(n.StringIndex, n.Fret,
                n.Effects.Harmonic, n.Effects.HarmonicTouchFret, track.Tuning, track.CapoFret, autoConcertKey, key).Step;
            sorted.Add(step);
        }
        sorted.Sort();
        for (int i = 0; i + 1 < sorted.Count; i++)
            if (sorted[i + 1] - sorted[i] <= 1) return true;
        return false;
    }

    /// <summary>
    /// Whether any note of this beat collides chromatically with a notehead of another voice
    /// at the same slot (<paramref name="otherVoiceSteps"/>).
    /// </summary>
    private static bool HasCrossVoiceCluster(
        Track track, Beat beat, KeySignature key, bool autoConcertKey, IReadOnlyCollection<int>? otherVoiceSteps)
    {
        // A null or empty set means no other voice sounds at this slot.
        if (otherVoiceSteps is null || otherVoiceSteps.Count == 0) return false;
        if (beat.Notes.Count == 0) return false;
        foreach (Note n in beat.Notes)
        {
            int step = PitchConverter.ToStaffPosition(n.StringIndex, n.Fret,
                n.Effects.Harmonic, n.Effects.HarmonicTouchFret, track.Tuning, track.CapoFret, autoConcertKey, key).Step;
            if (LayoutHelpers.HasChromaticCollision(step, otherVoiceSteps))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Counts the number of accidental columns a single beat's chord requires after column
    /// greedy assignment (notes sorted from highest to lowest pitch, each accidental placed at
    /// the first column whose existing accidentals all differ by at least 5 staff positions; a new
    /// column opens for any pitch with no fitting column). Zero means the chord has no
    /// accidentals at all and contributes 0 reserved columns. <paramref name="key"/> plus
    /// <paramref name="accidentalMap"/> decide which notes show an accidental at all.
    /// </summary>
    public static int CountAccidentalColumns(
        Track track, Beat beat, KeySignature key, bool autoConcertKey,
        IReadOnlyDictionary<Beat, Dictionary<int, Accidental>>? accidentalMap)
    {
        var acc = new List<(int Step, Accidental Accidental)>(beat.Notes.Count);
        foreach (Note n in beat.Notes)
        {
            var (step, rawAccidental) = PitchConverter.ToStaffPosition(n.StringIndex, n.Fret,
                n.Effects.Harmonic, n.Effects.HarmonicTouchFret, track.Tuning, track.CapoFret, autoConcertKey, key);
            acc.Add((step, MeasureAccidentalDisplay.Lookup(accidentalMap, beat, n.StringIndex, rawAccidental)));
        }
        // Starts at -1 so that a chord with no displayed accidentals returns 0 columns.
        int maxColumn = -1;
        foreach (int col in AssignAccidentalColumns(acc))
            maxColumn = Math.Max(maxColumn, col);
        return maxColumn + 1;
    }

    /// <summary>
    /// Computes the staff-space x-offset of each notehead in a sorted chord. Within each run of
    /// adjacent staff positions every second notehead is moved to the other side of the stem:
    /// to the right by two notehead half widths for stems-up chords (counting from the bottom),
    /// to the left for stems-down chords (counting from the top).
    /// </summary>
    public static double[] ComputeClusterNoteheadOffsetsInSpaces(IReadOnlyList<int> sortedSteps, bool stemUp)
    {
        // 0.59 is the notehead half width used throughout, so the shift moves a notehead by one
        // full head width.
        double shift = (stemUp ? 2 : -2) * RenderConstants.NoteheadHalfWidthInSpaces;
        var offsets = new double[sortedSteps.Count];
        int start = 0;
        while (start < sortedSteps.Count)
        {
            int end = start;
            // Extends the run while neighbouring positions differ by at most 1. A single isolated
            // note keeps offset 0.
            while (end + 1 < sortedSteps.Count && sortedSteps[end + 1] - sortedSteps[end] <= 1)
                end++;
            if (end > start)
            {
                bool shifted = false;
                if (stemUp)
                {
                    for (int i = start; i <= end; i++)
                    {
                        offsets[i] = shifted ? shift : 0;
                        shifted = !shifted;
                    }
                }
                else
                {
                    // Stems-down chords alternate from the top note, so the top note stays on the
                    // stem side.
                    for (int i = end; i >= start; i--)
                    {
                        offsets[i] = shifted ? shift : 0;
                        shifted = !shifted;
                    }
                }
            }
            start = end + 1;
        }
        return offsets;
    }

    /// <summary>
    /// Distance in staff spaces by which the leftmost notehead is shifted left of the slot
    /// origin, or 0 if no notehead is shifted left.
    /// </summary>
    public static double NoteheadLeftShiftInSpaces(double[] noteheadOffsetsInSpaces)
    {
        // Starts at 0, so right-shifted (positive) offsets never count as a left shift.
        double leftmost = 0;
        foreach (double o in noteheadOffsetsInSpaces)
            if (o < leftmost) leftmost = o;
        return -leftmost;
    }

    /// <summary>
    /// Staff-space distance left of the slot origin to the center of the given accidental column.
    /// </summary>
    public static double AccidentalCenterLeftInSpaces(int column, double noteheadLeftShiftInSpaces)
    {
        // Match the rendered chord accidental positions: one shared staff-space column width
        // with a fixed glyph gap from the leftmost notehead, including any cluster shift.
        return noteheadLeftShiftInSpaces
            + RenderConstants.AccidentalLeftOffset / PageMetrics.StaffSpace
            + column * (RenderConstants.AccidentalColumnWidth / PageMetrics.StaffSpace);
    }

    /// <summary>
    /// Left reach of a chord in staff spaces: the shifted notehead half width, or the outermost
    /// accidental column plus half a glyph width, whichever is larger.
    /// </summary>
    public static double ChordLeftReachInSpaces(double noteheadLeftShiftInSpaces, int accidentalColumns)
    {
        // Example: with no shift and one accidental column, the reach is the larger of 0.59 and
        // the accidental offset plus 0.5.
        double chordLeftReach = noteheadLeftShiftInSpaces + RenderConstants.NoteheadHalfWidthInSpaces;
        if (accidentalColumns > 0)
        {
            chordLeftReach = Math.Max(chordLeftReach,
                AccidentalCenterLeftInSpaces(accidentalColumns - 1, noteheadLeftShiftInSpaces)
                + RenderConstants.AccidentalVisualHalfWidthInSpaces);
        }
        return chordLeftReach;
    }

    public static double ComputeBeatChordLeftReachInSpaces(
        Track track, Beat beat, bool stemUp, KeySignature key, bool autoConcertKey,
        IReadOnlyDictionary<Beat, Dictionary<int, Accidental>>? accidentalMap)
    {
        // Rests and empty beats reserve no chord reach, so they leave the slot maximum unchanged.
        if (beat.IsRest || beat.Notes.Count == 0) return 0;

        var sorted = new List<int>(beat.Notes.Count);
        foreach (Note n in beat.Notes)
        {
            int step = PitchConverter.ToStaffPosition(n.StringIndex, n.Fret,
                n.Effects.Harmonic, n.Effects.HarmonicTouchFret, track.Tuning, track.CapoFret, autoConcertKey, key).Step;
            sorted.Add(step);
        }
        sorted.Sort();
        // The offsets need the positions sorted ascending, which the Sort above guarantees.
        double clusterShiftInSpaces = NoteheadLeftShiftInSpaces(ComputeClusterNoteheadOffsetsInSpaces(sorted, stemUp));
        int accidentalColumns = CountAccidentalColumns(track, beat, key, autoConcertKey, accidentalMap);
        return ChordLeftReachInSpaces(clusterShiftInSpaces, accidentalColumns);
    }

    /// <summary>
    /// The horizontal center of a chord direction symbol, measured as a staff-space
    /// offset left of the notehead slot origin. Uses the chord's left reach plus the left-finger column,
    /// a fixed gap, and half the direction-symbol width to keep chord symbols aligned with one another.
    /// </summary>
    public static double SymbolCenterLeftInSpaces(double chordLeftReachInSpaces, bool hasLeftFinger, double leftFingerWidthInSpaces)
    {
        double offset = chordLeftReachInSpaces;
        if (hasLeftFinger)
            offset += 0.25 + leftFingerWidthInSpaces;
        // 0.16 is the fixed gap and 0.25 is half the direction-symbol width, as the summary
        // describes.
        return offset + 0.16 + 0.25;
    }

    public static FormattedText MakeLeftFingerLabel(int finger, double fontSize, System.Windows.Media.Brush brush, double pixelsPerDip)
    {
        // Finger 5 is labelled "T"; the others show their digit.
        return TextHelpers.Make(finger == 5 ? "T" : finger.ToString(), FontResources.TextFont, fontSize, brush, pixelsPerDip, weight: FontWeights.SemiBold);
    }

    /// <summary>
    /// Measures all five labels so every slot reserves the same finger column width, whichever
    /// finger it carries.
    /// </summary>
    public static double LeftFingerLabelMaxWidthInSpaces(double fontSize, double pixelsPerDip)
    {
        double maxWidth = 0;
        for (int finger = 1; finger <= 5; finger++)
            maxWidth = Math.Max(maxWidth, MakeLeftFingerLabel(finger, fontSize, System.Windows.Media.Brushes.Black, pixelsPerDip).Width);
        return maxWidth / PageMetrics.StaffSpace;
    }

    /// <summary>
    /// Returns a column index per note (parallel to <paramref name="notes"/>) using greedy
    /// packing from the highest pitch down. A note with no accidental gets -1. Notes share a
    /// column only when their absolute step distance is at least 5 from every accidental
    /// already in it.
    /// </summary>
    public static int[] AssignAccidentalColumns(IReadOnlyList<(int Step, Accidental Accidental)> notes)
    {
        var columns = new int[notes.Count];
        Array.Fill(columns, -1);

        var order = new List<int>();
        for (int i = 0; i < notes.Count; i++)
            if (notes[i].Accidental != Accidental.None) order.Add(i);
        // Sorted highest first, so upper accidentals take the innermost columns.
        order.Sort((a, b) => notes[b].Step.CompareTo(notes[a].Step));

        const int minDelta = RenderConstants.AccidentalSameColumnMinStepDelta;
        var columnSteps = new List<List<int>>();
        foreach (int noteIdx in order)
        {
            int step = notes[noteIdx].Step;
            int chosen = 0;
            // Only a distance of 5 or more lets two accidentals share a column. Example: positions
            // 40 and 36 need two columns, while 40 and 35 share column 0.
            while (chosen < columnSteps.Count
                && columnSteps[chosen].Any(s => Math.Abs(s - step) < minDelta))
                chosen++;
            if (chosen >= columnSteps.Count)
                columnSteps.Add(new List<int>());
            columnSteps[chosen].Add(step);
            columns[noteIdx] = chosen;
        }

        return columns;
    }

    private static readonly Voice[] AllVoices = { Voice.Melody, Voice.Bass, Voice.Other };
}
