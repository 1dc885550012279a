using System;
using System.Linq;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using GuitarTabBuilder.Core.Models;
using GuitarTabBuilder.Core.Music;
using GuitarTabBuilder.Core.Style;

namespace GuitarTabBuilder.App.Rendering;

public sealed partial class ScoreView : FrameworkElement
{
    // Per-note accidental X centers. The column assignment comes from
    // `SlotEnvelopeCalculator.AssignAccidentalColumns`; NaN marks a note without an accidental column.
    static double[] ComputeAccidentalXPositions(
        List<(int Step, Accidental Acc, Note Note)> notesInfo, double slotX, double ss, double noteheadLeftShiftInSpaces)
    {
        var columns = SlotEnvelopeCalculator.AssignAccidentalColumns(
            notesInfo.Select(n => (n.Step, n.Acc)).ToList());
        var xs = new double[notesInfo.Count];
        for (int k = 0; k < notesInfo.Count; k++)
        {
            // A negative column means the note has no accidental. NaN lets callers skip it with
            // double.IsNaN instead of checking the column a second time.
            xs[k] = columns[k] < 0
                ? double.NaN
                : slotX - ss * SlotEnvelopeCalculator.AccidentalCenterLeftInSpaces(columns[k], noteheadLeftShiftInSpaces);
        }
        return xs;
    }

    void DrawAccidentalAt(IRenderSurface dc, Accidental acc, double x, double y, double dpi)
    {
        // Unsupported accidental values yield no glyph and are silently not drawn.
        if (MakeAccidentalGlyph(acc, dpi) is not var (ft, anchorFrac)) return;
        GlyphPlacement.DrawSmuflCenteredXFractionY(dc, ft, x, y, anchorFrac);
    }

    // Shared accidental glyph factory. Glyph selection and fractional y anchor:
    //  Sharp  → E262 with y anchor 0.5
    //  Flat   → E260 with y anchor 0.737
    //  Natural→ E261 with y anchor 0.5
    (FormattedText ft, double anchorFrac)? MakeAccidentalGlyph(Accidental acc, double dpi)
    {
        string glyph = acc switch
        {
            Accidental.Sharp => Smufl.Sharp,
            Accidental.Flat => Smufl.Flat,
            Accidental.Natural => Smufl.Natural,
            _ => string.Empty,
        };
        // Any accidental other than sharp, flat or natural returns null. Both drawing and obstacle
        // collection then skip it.
        if (string.IsNullOrEmpty(glyph)) return null;

        var ft = TextHelpers.Make(glyph, FontResources.Bravura, RenderConstants.AccidentalGlyphSize,
            InkBrush, dpi);
        // The flat's anchor sits lower in the ink box because of its tall ascender. The anchor
        // must stay identical to the one used in AccidentalInkVerticalRange, or obstacles will not
        // match the painted ink.
        double anchorFrac = acc switch
        {
            Accidental.Flat => 0.737,
            Accidental.Sharp => 0.5,
            Accidental.Natural => 0.5,
            _ => 0.5,
        };
        return (ft, anchorFrac);
    }

    // Ink bounds (absolute Y, matches `DrawAccidentalAt` paint mapping `y - anchorFrac*bounds.H`)
    // of one accidental glyph at notehead center `y` — used to register the accidental's
    // obstacle in CollectSlotLeftObstacles.
    (double top, double bottom)? AccidentalInkVerticalRange(Accidental acc, double y, double dpi)
    {
        if (MakeAccidentalGlyph(acc, dpi) is not var (ft, anchorFrac)) return null;
        var vb = GlyphPlacement.GetVisualBounds(ft);
        if (vb.IsEmpty) return null;
        // This mirrors the paint mapping. For example, a glyph 20 px high with anchor 0.737 at y =
        // 100 spans from 85.26 to 105.26.
        double top = y - anchorFrac * vb.Height;
        return (top, top + vb.Height);
    }

    // Builds the per-measure staff info list for a beat: (staffStep, accidental, note) triples.
    // Accidentals come from `PitchConverter.ToStaffPosition`, resolved against the measure's accidentals.
    List<(int Step, Accidental Acc, Note Note)> BuildStaffNotesInfo(
        Track track, Beat beat, KeySignature key, bool autoConcertKey)
    {
        var info = new List<(int Step, Accidental Acc, Note Note)>(beat.Notes.Count);
        foreach (var note in beat.Notes)
        {
            var (step, keyAcc) = PitchConverter.ToStaffPosition(
                note.StringIndex, note.Fret,
                note.Effects.Harmonic, note.Effects.HarmonicTouchFret,
                track.Tuning, track.CapoFret, autoConcertKey, key);
            info.Add((step, MeasureAccidentalDisplay.Lookup(_measureAccidentals, beat, note.StringIndex, keyAcc), note));
        }
        // Sort ascending by staff step.
        info.Sort((x, y) => x.Step.CompareTo(y.Step));
        return info;
    }

    // Obstacle registration for a slot's left-of-notehead envelope.
    List<StaffLeftObstacle> CollectSlotLeftObstacles(
        Track track, int measureIdx, Rational slotTime, double slotX,
        double staffTop, double ss, KeySignature key, bool autoConcertKey,
        Voice ownVoice, bool ownStemUp, double dpi)
    {
        var list = new List<StaffLeftObstacle>();
        // This matches halfNW in ComputeStemEnds. Keep the two in sync so obstacles line up with
        // drawn noteheads.
        double noteheadHalfWidth = ss * RenderConstants.NoteheadHalfWidthInSpaces;   // notehead half-width
        double cHalf = ss * RenderConstants.NoteheadHalfHeightInSpaces;     // half-height of a notehead's obstacle rectangle
        double accHalf = ss * RenderConstants.AccidentalVisualHalfWidthInSpaces;   // half-width of an accidental's obstacle rectangle
        var m = track.Measures[measureIdx];

        foreach (var vObj in AllVoices)
        {
            // Locate this voice's beat at `slotTime`.
            Beat? beat = null;
            Rational acc0 = Rational.Zero;
            // This walks the beats, adding up their durations, to find the one starting exactly at
            // slotTime. It stops early once past slotTime, so voices with no onset there
            // contribute nothing.
            foreach (var b in m.GetBeats(vObj))
            {
                if (acc0 == slotTime) { beat = b; break; }
                acc0 += b.Duration.Length();
                if (acc0 > slotTime) break;
            }
            if (beat is null || beat.IsRest || beat.Notes.Count == 0) continue;

            // Other voices use their default stem direction. Only the current voice uses the
            // already-resolved direction.
            bool stemUp = vObj == ownVoice ? ownStemUp : LayoutHelpers.StemUp(vObj, beat);
            var noteInfo = BuildStaffNotesInfo(track, beat, key, autoConcertKey);

            // Offsets are in staff spaces; ×ss to px.
            var offsets = SlotEnvelopeCalculator.ComputeClusterNoteheadOffsetsInSpaces(
                noteInfo.Select(n => n.Step).ToList(), stemUp);
            var accX = ComputeAccidentalXPositions(noteInfo, slotX, ss, SlotEnvelopeCalculator.NoteheadLeftShiftInSpaces(offsets));

            for (int k = 0; k < noteInfo.Count; k++)
            {
                double y = StaffPitch.StepToY(noteInfo[k].Step, staffTop, ss);

                // notehead obstacle
                list.Add(new StaffLeftObstacle(slotX + ss * offsets[k] - noteheadHalfWidth, y - cHalf, y + cHalf));

                // acc (accidental at notehead)
                if (!double.IsNaN(accX[k]))
                {
                    var rng = AccidentalInkVerticalRange(noteInfo[k].Acc, y, dpi);
                    // Glyphs with empty ink bounds register no accidental obstacle. The notehead
                    // obstacle is still kept.
                    if (rng is var (atop, abot))
                        list.Add(new StaffLeftObstacle(accX[k] - accHalf, atop, abot));
                }
            }
        }

        return list;
    }


    static double BeamStackThicknessPx(int beamCount, double thickness, double spacing)
    {
        if (beamCount <= 0) return 0;
        // With n beams there are n thicknesses and n - 1 gaps. For example, 3 beams of thickness 5
        // and spacing 3 give 2 * 8 + 5 = 21 px.
        return (beamCount - 1) * (thickness + spacing) + thickness;
    }

    static double MinStemTotalInSpacesForDuration(DurationBase d)
    {
        int beams = LayoutHelpers.BeamCountForBase(d);
        // Three or more beams (32nd and shorter) allow a 1-space minimum stem. Anything with fewer
        // beams needs 2 spaces.
        return beams >= RenderConstants.MinStemShortThresholdBeamCount ? RenderConstants.MinStemTotalInSpacesHighBeamCount : RenderConstants.MinStemTotalInSpaces;
    }

    static double BeamOrFlagReachInSpaces(DurationBase d)
    {
        int beams = LayoutHelpers.BeamCountForBase(d);
        if (beams <= 0) return 0;
        // The first beam or flag reaches 0.4 space, and each extra one adds 0.65. For example, a
        // 16th reaches 0.65 + 0.4 = 1.05 spaces.
        return (beams - 1) * 0.65 + 0.4;
    }

    /// <summary>Maximum end Y of staff stem pointing down.</summary>
    double ComputeMaxStemEndDownY(double staffTop, double ss)
    {
        // The staff is 4 spaces tall. The limit lies at the bottom line plus the staff-to-tab gap
        // (base plus this system's extra), minus this system's stem reserve.
        return staffTop + ss * (4.0 + PageMetrics.StaffToTabGapInStaffSpaces + _currentSystemExtraStaffTabGapInSpaces)
               - ss * _currentSystemStemEndDownReserveInSpaces;
    }

    (double stemTop, double stemBottom, double xLine) ComputeStemEnds(
        double slotX, double ss, double staffTop, int minStep, int maxStep, bool stemUp,
        double? stemXOverride = null, double? bassUpperY = null,
        bool hasFlag = false)
    {
        double yTopNote = StaffPitch.StepToY(maxStep, staffTop, ss);
        double yBottomNote = StaffPitch.StepToY(minStep, staffTop, ss);
        double halfNW = ss * RenderConstants.NoteheadHalfWidthInSpaces;

        double stemLengthPx = ss * RenderConstants.StemLengthInSpaces;
        double maxChordPlusStemPx = ss * RenderConstants.MaxStemTotalInSpaces;
        double minStemPx = ss * RenderConstants.MinStemExtensionInSpaces;
        // This is the vertical pixel span of the chord, not a step count. With ss = 10 and notes
        // two spaces apart, it is 20.
        double chordSpanPx = yBottomNote - yTopNote;
        double staffBottomLineY = StaffPitch.StepToY(StaffPitch.BottomLineStep, staffTop, ss);

        // Wide chords shorten the stem so the chord plus stem stays within 10 spaces. With ss = 10
        // and a 20 px span, this is 100 - 20 = 80 px. The cap used is then min(35, 80) = 35.
        double stemMaxStepsByNotes = maxChordPlusStemPx - chordSpanPx;

        // The stem is never shorter than 1.5 spaces, even when the chord span alone exceeds the
        // 10-space budget.
        double effectiveMaxStemSpaces = Math.Max(Math.Min(stemLengthPx, stemMaxStepsByNotes), minStemPx);

        if (stemUp)
        {
            double stemX = stemXOverride ?? (slotX + halfNW);
            double yTopBound = yTopNote - effectiveMaxStemSpaces;
            // The up-stem top never ends below the top staff line. Notes far below the staff get a
            // stem that reaches up to it.
            double topY = Math.Min(yTopBound, staffTop);
            return (topY, yBottomNote, stemX);
        }

        double stemXDefault = stemXOverride ?? (slotX - halfNW);

        // The bottom bound is capped by ComputeMaxStemEndDownY(), which includes the
        // staff→tab gap and the stem lower reserve.
        // Flagged notes (8th, 16th, etc.) require at least 2.5 spaces so the flag doesn't overlap the
        // notehead; other notes 2 spaces.
        double flagMinLength = ss * (hasFlag ? RenderConstants.MinStemForFlagInSpaces : RenderConstants.MinStemTotalInSpaces);
        // The down-stem end reaches at least the Y of step 30, so low-lying stems still extend to
        // that line.
        double defaultBottomY = Math.Max(yBottomNote + effectiveMaxStemSpaces, staffBottomLineY);
        // Another voice's upper edge, when given, caps the down-stem so the two voices don't
        // overlap.
        if (bassUpperY is { } ub)  defaultBottomY = Math.Min(defaultBottomY, ub);
        double maxStemEndDownY = ComputeMaxStemEndDownY(staffTop, ss);
        defaultBottomY = Math.Min(defaultBottomY, maxStemEndDownY);

        // This minimum is applied last, so it wins over every cap above. A flagged down-stem is
        // always at least 2.5 spaces below the top notehead, even when that passes the
        // staff-to-tab limit.
        double minBottomY = Math.Max(yBottomNote, yTopNote + flagMinLength);
        double bottomY = Math.Max(defaultBottomY, minBottomY);

        return (yTopNote, bottomY, stemXDefault);
    }

    // Stem X from the rendered notehead X positions: stem-up uses the leftmost notehead,
    // stem-down the rightmost; without notes it falls back to ±halfNW around slotX.
    static double ComputeDynamicStemX(double[] noteX, bool stemUp, double halfNW, double slotX)
    {
        // With no notehead positions, this falls back to the default notehead edge, the same as
        // ComputeStemEnds uses without an override.
        if (noteX == null || noteX.Length == 0)
            return stemUp ? slotX + halfNW : slotX - halfNW;

        if (stemUp)
        {
            // Stem-up: edge is minX + halfNW
            double minX = noteX[0];
            for (int k = 1; k < noteX.Length; k++)
                if (noteX[k] < minX) minX = noteX[k];
            return minX + halfNW;
        }
        else
        {
            // Stem-down: edge is maxX - halfNW
            double maxX = noteX[0];
            for (int k = 1; k < noteX.Length; k++)
                if (noteX[k] > maxX) maxX = noteX[k];
            return maxX - halfNW;
        }
    }

    // Y of the beat's stem tip as drawn: on a beamed beat the outer face of the beam stack where it
    // meets this stem (as in DrawStemToBeam), otherwise the far end from ComputeStemEnds. Null for
    // rests, empty beats and whole notes, which have no stem. stemX is the slot x of the beat.
    double? ComputeStemTipY(Beat beat, BeamGroup? group, double stemX, double staffTop, double ss,
        Track track, KeySignature key, bool autoConcertKey, bool stemUp)
    {
        if (beat.IsRest || beat.Notes.Count == 0 || beat.Duration.Base == DurationBase.Whole) return null;

        if (group is not null)
        {
            double x = group.StemUp ? stemX + ss * RenderConstants.NoteheadHalfWidthInSpaces : stemX - ss * RenderConstants.NoteheadHalfWidthInSpaces;
            double dx = group.BeamX2 - group.BeamX1;
            double frac = Math.Abs(dx) >= double.Epsilon ? (x - group.BeamX1) / dx : 0.0;
            double beamY = group.BeamY1 + frac * (group.BeamY2 - group.BeamY1);
            double stack = BeamStackThicknessPx(BeamCountFor(group.MinDuration), ss * RenderConstants.BeamThicknessInSpaces, ss * RenderConstants.BeamSpacingInSpaces);
            return group.StemUp ? beamY - stack : beamY + stack;
        }

        // Sorted ascending, so the first entry is the lowest step and the last the highest.
        var notes = BuildStaffNotesInfo(track, beat, key, autoConcertKey);
        bool hasFlag = !string.IsNullOrEmpty(FlagGlyphFor(beat.Duration.Base, stemUp));
        var (stemTop, stemBottom, _) = ComputeStemEnds(stemX, ss, staffTop, notes[0].Step, notes[^1].Step, stemUp, hasFlag: hasFlag);
        return stemUp ? stemTop : stemBottom;
    }

    void DrawStem(IRenderSurface dc,
        double slotX, double ss, double staffTop,
        int minStep, int maxStep, bool stemUp,
        double? stemXOverride = null, double? bassUpperY = null, bool hasFlag = false)
    {
        var (stemTop, stemBottom, xLine) = ComputeStemEnds(
            slotX, ss, staffTop, minStep, maxStep, stemUp, stemXOverride, bassUpperY, hasFlag);
        dc.DrawLine(_stemPen, new Point(xLine, stemTop), new Point(xLine, stemBottom));
    }

    void DrawFlag(IRenderSurface dc, string glyph,
        double slotX, double ss, double staffTop,
        int minStep, int maxStep, bool stemUp, double dpi,
        double? stemXOverride = null, double? bassUpperY = null)
    {
        var (stemTop, stemBottom, xLine) = ComputeStemEnds(
            slotX, ss, staffTop, minStep, maxStep, stemUp, stemXOverride, bassUpperY, hasFlag: true);
        // The flag hangs from the stem's far end: the top for up-stems and the bottom for
        // down-stems.
        double flagY = stemUp ? stemTop : stemBottom;
        var ft = TextHelpers.Make(glyph, FontResources.Bravura, RenderConstants.FlagGlyphSize, InkBrush, dpi);
        GlyphPlacement.DrawSmuflAtOrigin(dc, ft, xLine, flagY);
    }

    static string FlagGlyphFor(DurationBase d, bool stemUp) => d switch
    {
        DurationBase.Eighth => stemUp ? Smufl.Flag8thUp : Smufl.Flag8thDown,
        DurationBase.Sixteenth => stemUp ? Smufl.Flag16thUp : Smufl.Flag16thDown,
        DurationBase.ThirtySecond => stemUp ? Smufl.Flag32ndUp : Smufl.Flag32ndDown,
        DurationBase.SixtyFourth => stemUp ? Smufl.Flag64thUp : Smufl.Flag64thDown,
        _ => string.Empty,
    };
    void DrawLedgerLines(IRenderSurface dc, double centerX, double staffTop, double ss, int step)
    {
        double halfW = RenderConstants.LedgerHalfWidth;

        // Even steps from 40 up to the note get ledger lines above the staff, and even steps from
        // 28 down get lines below. A note on an odd step skips the line at its own position. Steps
        // strictly between 28 and 40 draw nothing.
        for (int k = StaffPitch.LedgerAboveStartStep; k <= step; k += 2)
        {
            double y = StaffPitch.StepToY(k, staffTop, ss);
            dc.DrawLine(_staffPen, new Point(centerX - halfW, y), new Point(centerX + halfW, y));
        }
        for (int k = StaffPitch.LedgerBelowStartStep; k >= step; k -= 2)
        {
            double y = StaffPitch.StepToY(k, staffTop, ss);
            dc.DrawLine(_staffPen, new Point(centerX - halfW, y), new Point(centerX + halfW, y));
        }
    }



    void DrawTabLegatoArcs(
        IRenderSurface dc,
        List<Beat> voiceBeats,
        int[] beatToSlot,
        MeasureHit mh,
        double tabTop, double tss,
        bool[] effectiveStemUp,
        Voice voice,
        Brush brush)
    {
        double dpi = Dpi;

        for (int i = 0; i + 1 < voiceBeats.Count; i++)
        {
            int s1Idx = beatToSlot[i];
            int s2Idx = beatToSlot[i + 1];
            if (s1Idx < 0 || s1Idx >= mh.Slots.Length) continue;
            if (s2Idx < 0 || s2Idx >= mh.Slots.Length) continue;

            // Arc is above the note for stem-up voices, below for stem-down voices.
            // This keeps the arc on the opposite side from the stem so arcs and stems don't collide.
            bool curveDown = !effectiveStemUp[i];

            var b1 = voiceBeats[i];
            var b2 = voiceBeats[i + 1];

            double sx1 = mh.Slots[s1Idx].LeftX;
            double sx2 = mh.Slots[s2Idx].LeftX;
            StaffSide arcSide = curveDown ? StaffSide.Below : StaffSide.Above;

            // Collect pending labels so CollapseHpLabels can emit one label per group of arcs.
            // Item1 = HP label text, Item3 = label arc base Y.
            var pendingLabels = new List<(string label, double, double labelArcBaseY)>();

            foreach (var note in b1.Notes)
            {
                var noteEffA = note.Effects;
                if (!noteEffA.HammerOn && !noteEffA.PullOff) continue;
                // Only a note on the same string in the next beat completes a hammer-on or
                // pull-off. A note without one draws no arc.
                var matchingNote = b2.Notes.FirstOrDefault(n => n.StringIndex == note.StringIndex);
                if (matchingNote is null) continue;

                double tabGap = tss * RenderConstants.LegatoArcTabAnchorOffsetRatio;
                double arcBaseY = tabTop + note.StringIndex * tss
                                  + (curveDown ? tabGap : -tabGap);

                var start = new Point(sx1, arcBaseY);
                var end = new Point(sx2, arcBaseY);

                LegatoArcRenderer.DrawArc(dc, brush, start, end, curveDown, tss);
                // Track the arc apex so the TAB region gets extra space.
                double arcApexY = LegatoArcRenderer.ComputeArcApexY(start, end, curveDown, tss);
                // The apex is recorded on both beats so either slot reserves room outside the tab.
                _outsideLedger.Update(StaffArea.Tab, arcSide, voice, mh.MeasureIndex, i, arcApexY);
                _outsideLedger.Update(StaffArea.Tab, arcSide, voice, mh.MeasureIndex, i + 1, arcApexY);

                string? label = HammerPullLabel(noteEffA, note, matchingNote);
                if (label != null)
                {
                    double arcWidthPxOuter = sx2 - sx1;
                    double arcHeight = LegatoArcRenderer.ComputeArcHeight(arcWidthPxOuter, tss);
                    // The label base is moved past the arc's height on the arc side, so the label
                    // clears the curve.
                    double labelArcBaseYOuter = arcSide == StaffSide.Below
                        ? arcBaseY + arcHeight
                        : arcBaseY - arcHeight;
                    pendingLabels.Add((label, 0.0, labelArcBaseYOuter));
                }
            }

            foreach (var (label, _, labelArcBaseY) in CollapseHpLabels(pendingLabels, curveDown))
            {
                var labelFt = TextHelpers.Make(label, FontResources.TextFont, FontSizes.Tab.LegatoLabel, brush, dpi,
                    FontWeights.SemiBold);
                // All labels for this beat pair are centered on the same midpoint. Only their Y
                // differs.
                double arcMidX = (sx1 + sx2) / 2;
                double labelX = arcMidX - labelFt.Width / 2;
                // Gap between arc base and label grows with tss so the curve
                // doesn't collide with the label at larger line spacing.
                double gapLabelArc = tss * RenderConstants.LegatoLabelGapRatio;
                double labelYBeforeSnap = curveDown
                    ? labelArcBaseY + gapLabelArc + labelFt.Height / 2
                    : labelArcBaseY - gapLabelArc - labelFt.Height / 2;
                // Snap the legato label center to the space grid.
                double labelCenterY = SnapLabelCenterToSpace(labelYBeforeSnap, tabTop, tss, 6, 0);
                double labelY = labelCenterY - labelFt.Height / 2;
                dc.DrawText(labelFt, new Point(labelX, labelY));
            }
        }
    }


    // Slur arcs on the tab (SlurStart note to the next SlurEnd note of the voice), placed like the
    // hammer-on arcs: 0.55 tab spaces off the strings, so they clear the fret digits.
    void DrawTabSlurArcs(IRenderSurface dc, List<Beat> voiceBeats, int[] beatToSlot, MeasureHit mh,
        double tabTop, double tss, bool[] effectiveStemUp, Voice voice, Brush brush, OutsideStaffLedger ledger) =>
        DrawNoteArcs(dc, EnumerateSlurs(voiceBeats), n => tabTop + n.StringIndex * tss, tss * RenderConstants.LegatoArcTabAnchorOffsetRatio, tss, StaffArea.Tab,
            beatToSlot, mh, effectiveStemUp, voice, brush, ledger);


    void DrawTabSlides(
        IRenderSurface dc,
        List<Beat> voiceBeats,
        int[] beatToSlot,
        MeasureHit mh,
        double tabTop, double tss,
        Brush brush)
    {
        double dpi = Dpi;
        var penLines = new Pen(brush, tss * 0.15);
        penLines.Freeze();

        for (int i = 0; i + 1 < voiceBeats.Count; i++)
        {
            int s1Idx = beatToSlot[i];
            int s2Idx = beatToSlot[i + 1];
            // Slots are unmapped or out of range when this beat or the next isn't placed in this
            // measure. No slide is drawn across them.
            if (s1Idx < 0 || s2Idx < 0) continue;
            if (s1Idx >= mh.Slots.Length || s2Idx >= mh.Slots.Length) continue;

            var b1 = voiceBeats[i];
            var b2 = voiceBeats[i + 1];

            double sx1 = mh.Slots[s1Idx].LeftX;
            double sx2 = mh.Slots[s2Idx].LeftX;
            double midX = (sx1 + sx2) / 2;

            // The stroke spans 60% of the gap between the two slots, centered between them.
            double offset = (sx2 - sx1) * 0.3;      // half-width of the slide stroke
            double dropAmt = tss * 0.4;             // half-height of the slide stroke

            // Per-note slide direction comes from the slide type.
            double slideMinTabY = double.PositiveInfinity; // for "S" label placement
            foreach (var slideNote in b1.Notes)
            {
                if (slideNote.Effects.Slide == SlideType.None) continue;
                var matchingNote = b2.Notes.FirstOrDefault(n => n.StringIndex == slideNote.StringIndex);
                if (matchingNote is null) continue;
                // A slide to the same fret is not drawn and doesn't place the "S" label.
                if (matchingNote.Fret == slideNote.Fret) continue; // no actual move

                bool upward = slideNote.Effects.Slide.IsUpward();

                // Per-note Y: the slide note's own string row
                double noteTabY = tabTop + slideNote.StringIndex * tss;
                Point p1, p2;
                if (upward) // upward: p1 lower, p2 upper
                {
                    p1 = new Point(midX - offset, noteTabY + dropAmt);
                    p2 = new Point(midX + offset, noteTabY - dropAmt);
                }
                else
                {
                    p1 = new Point(midX - offset, noteTabY - dropAmt);
                    p2 = new Point(midX + offset, noteTabY + dropAmt);
                }
                dc.DrawLine(penLines, p1, p2);

                // Track the minimum (topmost) Y of this slide for the "S" label.
                slideMinTabY = Math.Min(slideMinTabY, Math.Min(p1.Y, p2.Y));
            }

            // Label "S" centered above the topmost slide stroke.
            if (!double.IsPositiveInfinity(slideMinTabY))
            {
                var sFt = TextHelpers.Make("S", FontResources.TextFont,
                    FontSizes.Tab.LegatoLabel, brush, dpi,
                    FontWeights.SemiBold);
                double slideY = slideMinTabY - tss * 0.3 - sFt.Height;
                double slideX = midX - sFt.Width / 2;
                dc.DrawText(sFt, new Point(slideX, slideY));
            }
        }
    }

    // Paints the beat-level stroke marker (beat.Stroke) on every beat that has one.
    // Two markers per beat:
    //  (a) staff bow beyond the stem tip (or the staff edge), kept clear of a tuplet bracket;
    //  (b) tab bow above string 0 for stem-up voices, below string 5 for stem-down voices.
    void DrawStrokeMarkers(
        IRenderSurface dc, Track track, List<Beat> voiceBeats, int[] beatToSlot, BeamGroup[] beatToGroup,
        MeasureHit mh, double staffTop, double tabTop, double ss, double tss,
        KeySignature key, bool autoConcertKey,
        bool[] effectiveStemUp, Voice voice,
        Brush brush)
    {
        double bowWidth = ss * RenderConstants.StrokeMarkerWidthInSpaces;
        double bowHeight = ss * RenderConstants.StrokeMarkerHeightInSpaces;
        double thickness = ss * RenderConstants.StrokeMarkerThicknessInSpaces;
        // Distance from the stem tip (or staff/tab edge) to the bow center.
        double bowOuter = ss * RenderConstants.StrokeMarkerOffsetInSpaces;
        double halfBow = bowHeight * 0.5;

        for (int i = 0; i < voiceBeats.Count; i++)
        {
            int slotIdx = beatToSlot[i];
            if (slotIdx < 0 || slotIdx >= mh.Slots.Length) continue;
            var beat = voiceBeats[i];
            if (beat.Stroke == StrokeDirection.None) continue;

            bool beatStemUp = effectiveStemUp[i];
            // This is -1 for stem-up (upward on screen) and +1 for stem-down. It pushes both bows
            // away from the noteheads on the stem side.
            double dir = beatStemUp ? -1 : 1;

            var notes = beat.Notes;
            if (notes.Count == 0) continue;
            double stemX = mh.Slots[slotIdx].LeftX;

            bool brushDown = beat.Stroke == StrokeDirection.Down;

            // (a) Staff bow beyond the stem tip; without a stem tip, beyond the staff edge on the stem side.
            double? stemTipY = ComputeStemTipY(beat, beatToGroup[i], stemX, staffTop, ss, track, key, autoConcertKey, beatStemUp);
            double staffBowY = stemTipY.HasValue
                ? stemTipY.Value + dir * bowOuter
                : (beatStemUp ? staffTop : staffTop + ss * 4.0) + dir * bowOuter;

            // Keep the bow clear of a tuplet bracket.
            double? bracketEdgeY = ComputeBracketEdgeIfTuplet(
                track, voiceBeats, beatToSlot, beatToGroup, mh, i, staffTop, ss, key, autoConcertKey, beatStemUp);
            if (bracketEdgeY.HasValue)
            {
                double clearance = ss * 0.25;
                double clearY = beatStemUp
                    ? bracketEdgeY.Value - halfBow - clearance
                    : bracketEdgeY.Value + halfBow + clearance;
                // The bow only moves further out, never closer to the notes. The outer position of
                // the stem result and the bracket clearance is used.
                staffBowY = beatStemUp ? Math.Min(staffBowY, clearY) : Math.Max(staffBowY, clearY);
            }

            DrawStrokeMarker(dc, brush, stemX, staffBowY, isDown: brushDown, bowWidth, bowHeight, thickness);

            // Only stem-up bows are recorded in the ledger, as space above the staff. Stem-down
            // bows and tab bows reserve nothing.
            if (beatStemUp)
            {
                double bowTopY = staffBowY - halfBow;
                _outsideLedger.Update(StaffArea.Staff, StaffSide.Above, voice,
                    mh.MeasureIndex, i, bowTopY);
            }

            // (b) Tab bow.
            double tabBowY = (beatStemUp ? tabTop : tabTop + tss * 5.0) + dir * bowOuter;
            DrawStrokeMarker(dc, brush, stemX, tabBowY, isDown: brushDown, bowWidth, bowHeight, thickness);
        }
    }

    static void DrawStrokeMarker(IRenderSurface dc, Brush brush,
        double cx, double cy, bool isDown,
        double w, double h, double thickness)
    {
        double left = cx - w * 0.5;
        double right = cx + w * 0.5;
        double top = cy - h * 0.5;
        double bottom = cy + h * 0.5;

        // A pen with LineJoin.Miter gives sharp corners.
        var pen = new Pen(brush, thickness) { LineJoin = PenLineJoin.Miter };
        pen.Freeze();

        var g = new StreamGeometry();
        using (var ctx = g.Open())
        {
            // isDown draws an open ⊓ bracket; otherwise a ∨ with its apex at cy + h/2.
            if (isDown)
            {
                // The figure is left open, so with isFilled set only the three drawn edges are
                // stroked. The fill is not visible because the brush passed to DrawGeometry is
                // null.
                ctx.BeginFigure(new Point(left,  bottom), isFilled: true, isClosed: false);
                ctx.LineTo(new Point(left,  top), isStroked: true, isSmoothJoin: false);
                ctx.LineTo(new Point(right, top), isStroked: true, isSmoothJoin: false);
                ctx.LineTo(new Point(right, bottom), isStroked: true, isSmoothJoin: false);
            }
            else
            {
                ctx.BeginFigure(new Point(left,  top), isFilled: true, isClosed: false);
                ctx.LineTo(new Point(cx,    bottom), isStroked: true, isSmoothJoin: false);
                ctx.LineTo(new Point(right, top), isStroked: true, isSmoothJoin: false);
            }
        }
        g.Freeze();
        dc.DrawGeometry(null, pen, g);
    }

    // Paints the golpe mark (beat.Golpe; finger and thumb share the ✱ glyph) GolpeGap above the
    // beat's highest notehead or the staff, whichever is higher, and GolpeGap above the tab.
    void DrawGolpe(
        IRenderSurface dc, Track track, List<Beat> voiceBeats, int[] beatToSlot,
        MeasureHit mh, double staffTop, double tabTop, double ss, double tss,
        KeySignature key, bool autoConcertKey,
        Brush brush)
    {
        var ft = TextHelpers.Make("✱", FontResources.TextFont, FontSizes.Tab.Golpe, brush, Dpi);

        for (int i = 0; i < voiceBeats.Count; i++)
        {
            int slotIdx = beatToSlot[i];
            if (slotIdx < 0 || slotIdx >= mh.Slots.Length) continue;
            var beat = voiceBeats[i];
            if (beat.Golpe == GolpeKind.None) continue;
            double x = mh.Slots[slotIdx].LeftX;

            // A golpe on a rest sits over the staff; otherwise over the top of the highest notehead
            // (half a space above its centre) when that is higher.
            double staffEdgeY = staffTop;
            if (!beat.IsRest && beat.Notes.Count > 0)
                staffEdgeY = Math.Min(staffEdgeY,
                    StaffPitch.StepToY(BuildStaffNotesInfo(track, beat, key, autoConcertKey)[^1].Step, staffTop, ss) - ss * 0.5);

            GlyphPlacement.DrawSmuflCenteredX(dc, ft, x, staffEdgeY - ss * RenderConstants.GolpeGapInSpaces, BravuraAnchor.VisualBottom);
            GlyphPlacement.DrawSmuflCenteredX(dc, ft, x, tabTop - tss * RenderConstants.GolpeGapInSpaces, BravuraAnchor.VisualBottom);
        }
    }
}
