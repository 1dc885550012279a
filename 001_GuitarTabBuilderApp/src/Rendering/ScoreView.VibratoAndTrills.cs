/*
 * Draws vibrato runs and trill marks for a track on both the notation staff and the tab staff, and
 * supplies helpers for tie lookup, per-slot pitch ranges and visible rest slots. Both drawing
 * paths first map each measure index to its laid-out system and measure hit from _systemHits, then
 * work voice by voice, fading voices other than the edited one. Each mark gets a natural Y from
 * note pitches or string rows, is pushed outward past whatever _outsideLedger already holds for
 * the beats it covers, is drawn, and then records its own outer edge back into _outsideLedger.
 * Because of that shared ledger, marks drawn later stack beyond the ones drawn earlier, so call
 * order decides stacking. A vibrato run that crosses a system break is drawn as one segment per
 * system.
 */
using System.Windows;
using System.Windows.Media;
using GuitarTabBuilder.App.Documents;
using GuitarTabBuilder.App.Playback;
using GuitarTabBuilder.Core.Models;
using GuitarTabBuilder.Core.Music;
using GuitarTabBuilder.Core.Style;

namespace GuitarTabBuilder.App.Rendering;

public sealed partial class ScoreView : FrameworkElement
{
    /// <summary>Returns true when a tied vibrato note in the source beat continues as a vibrato
    /// note on the same string in the target beat.</summary>
    private static bool IsTiedVibratoLink(Beat src, Beat tgt)
    {
        // A rest carries no notes that could hold a vibrato, so a rest on either side means there
        // is no link.
        if (src.IsRest || tgt.IsRest) return false;
        foreach (var n in src.Notes)
        {
            // Only a source note flagged with both vibrato and tie can start a link.
            if (!n.Effects.Vibrato || !n.Effects.Tie) continue;
            // Only the first target note on the same string is checked, and the target note does
            // not need its own tie flag.
            var matched = tgt.Notes.FirstOrDefault(t => t.StringIndex == n.StringIndex);
            if (matched != null && matched.Effects.Vibrato) return true;
        }
        return false;
    }

    /// <summary>True if the note continues a tie from the note on the same string in the
    /// preceding beat. Walks back across measure boundaries.</summary>
    private static bool IsTieTargetNote(Track track, int measureIdx, Voice voice, List<Beat> voiceBeats, int beatIdx, Note note)
        => GetTiePredecessor(track, measureIdx, voice, voiceBeats, beatIdx, note) != null;

    /// <summary>Returns the preceding-beat note that this note is tied from, or null when the
    /// preceding beat is missing or a rest, has no note on this string, or that note is not
    /// tied. Walks back across measure boundaries.</summary>
    private static Note? GetTiePredecessor(Track track, int measureIdx, Voice voice, List<Beat> voiceBeats, int beatIdx, Note note)
    {
        Beat? src;
        // Inside a measure the predecessor is simply the previous beat in the same voice list.
        if (beatIdx > 0)
        {
            src = voiceBeats[beatIdx - 1];
        }
        else if (measureIdx > 0)
        {
            // At the first beat of a measure the search moves to the last beat of the same voice
            // in the previous measure only; if that measure is empty for this voice there is no
            // predecessor, and it does not look further back.
            var prevMeasureBeats = track.Measures[measureIdx - 1].GetBeats(voice);
            src = prevMeasureBeats.Count > 0 ? prevMeasureBeats[^1] : null;
        }
        else
        {
            // The first beat of the first measure never has a predecessor.
            src = null;
        }

        if (src == null || src.IsRest) return null;
        var srcNote = src.Notes.FirstOrDefault(n => n.StringIndex == note.StringIndex);
        // The tie flag is checked on the predecessor note, not on the note passed in.
        if (srcNote == null || !srcNote.Effects.Tie) return null;
        return srcNote;
    }

    private void DrawVibratoRuns(IRenderSurface dc, Score score, Track track)
    {
        if (track.Measures.Count == 0) return;
        // Maps measure index to the system and measure hit it was laid out in. Measures past the
        // track's count are skipped, and a measure that no system covers gets no entry, so
        // segments touching it are not drawn.
        var lookup = new Dictionary<int, (SystemHit Sys, MeasureHit Mh)>(track.Measures.Count);
        foreach (var sys in _systemHits)
        {
            for (var i = 0; i < sys.MeasureCount; i++)
            {
                var idx = sys.FirstMeasure + i;
                if (idx < track.Measures.Count) lookup[idx] = (sys, sys.Measures[i]);
            }
        }

        // With no edit cursor, the melody voice counts as the edited voice and is drawn unfaded.
        var editVoice = EditCursor?.CurrentVoice ?? Voice.Melody;
        // During export every voice is drawn at full opacity.
        var showAllVoices = (EditCursor?.ShowAllVoices ?? false) || _exporting;
        var ss = PageMetrics.StaffSpace;
        var tss = PageMetrics.TabSpace;
        var dpi = Dpi;

        // The wiggle glyph is built once and reused for every tile of every run.
        var vibFt = TextHelpers.Make(Smufl.WiggleVibrato, FontResources.Bravura, RenderConstants.VibratoGlyphSize, InkBrush, dpi);

        foreach (var voice in AllVoices)
        {
            var runs = DetectVibratoRuns(track, voice);
            if (runs.Count == 0) continue;

            var faded = !(showAllVoices || voice == editVoice);
            // Each PushOpacity here is matched by the Pop after the runs of this voice are drawn.
            if (faded) dc.PushOpacity(RenderConstants.MutedVoiceOpacity);

            foreach (var run in runs)
            {
                var voiceBeats = track.Measures[run.StartMeasureIdx].GetBeats(voice);
                var runTs = track.EffectiveTimeSignatureAt(score.TimeSignature, run.StartMeasureIdx);
                // Stem direction is taken from the run's first beat only and decides the side for
                // the whole run, on every system it spans.
                var voiceStemUp = LayoutHelpers.ComputeEffectiveStemUp(voiceBeats, runTs, voice)[run.StartBeatIdx];
                DrawSingleVibratoRun(dc, score, track, voice, voiceStemUp, run, lookup, vibFt, ss, tss);
            }

            if (faded) dc.Pop();
        }
    }

    private void DrawSingleVibratoRun(
        IRenderSurface dc, Score score, Track track, Voice voice, bool voiceStemUp,
        VibratoRun run, Dictionary<int, (SystemHit Sys, MeasureHit Mh)> lookup, FormattedText vibFt, double ss, double tss)
    {
        // Stem up puts the wiggle above the staff, where smaller Y is further out, so direction is
        // -1. Stem down puts it below with direction +1.
        var side = voiceStemUp ? StaffSide.Above : StaffSide.Below;
        var direction = voiceStemUp ? -1.0 : 1.0;
        var vibBounds = GlyphPlacement.GetVisualBounds(vibFt);
        // Half the wiggle's visual height serves both as part of the ledger clearance and as the
        // distance from the centre line to the outer edge that gets recorded.
        var wiggleHalfH = vibBounds.Height * 0.5;
        var staffMargin = ss * 0.5;
        var tabMargin = tss * 0.5;

        foreach (var sys in _systemHits)
        {
            var sysFirst = sys.FirstMeasure;
            var sysLast = sys.FirstMeasure + sys.MeasureCount - 1;
            // Clips the run to this system's measures. Example: a run over measures 3 to 7 on a
            // system holding 5 to 9 gives a segment from 5 to 7. That segment starts at beat 0 of
            // measure 5 because 5 is not the run's start measure.
            var segFirst = Math.Max(run.StartMeasureIdx, sysFirst);
            var segLast = Math.Min(run.EndMeasureIdx, sysLast);
            if (segFirst > segLast) continue;

            var firstVoiceBeats = track.Measures[segFirst].GetBeats(voice);
            var lastVoiceBeats = track.Measures[segLast].GetBeats(voice);
            // A segment whose first or last measure has no beats in this voice is skipped.
            if (firstVoiceBeats.Count == 0 || lastVoiceBeats.Count == 0) continue;

            var startBeat = segFirst == run.StartMeasureIdx ? run.StartBeatIdx : 0;
            var endBeat = segLast == run.EndMeasureIdx ? run.EndBeatIdx : lastVoiceBeats.Count - 1;

            // Beat indices past the end of the measure's beat list would index out of range, so
            // the segment is dropped.
            if (startBeat >= firstVoiceBeats.Count || endBeat >= lastVoiceBeats.Count) continue;
            if (!lookup.TryGetValue(segFirst, out var firstLoc) || !lookup.TryGetValue(segLast, out var lastLoc)) continue;

            // The slot maps convert a voice beat index to a layout slot index; a negative value
            // means the beat has no slot.
            var firstSlotMap = MapVoiceBeatsToSlots(firstVoiceBeats, firstLoc.Mh);
            var lastSlotMap = MapVoiceBeatsToSlots(lastVoiceBeats, lastLoc.Mh);
            var startSlot = firstSlotMap[startBeat];
            var endSlot = lastSlotMap[endBeat];
            if (startSlot < 0 || startSlot >= firstLoc.Mh.Slots.Length) continue;
            if (endSlot < 0 || endSlot >= lastLoc.Mh.Slots.Length) continue;

            var startX = firstLoc.Mh.Slots[startSlot].LeftX;
            // Tiles span from the left edge of the first slot to the left edge of the last slot.
            // The tile routine extends past both ends.
            var lastSlotX = lastLoc.Mh.Slots[endSlot].LeftX;

            var startBeatRef = firstVoiceBeats[startBeat];
            var keyForMeasure = EffectiveKeyForMeasure(score, track, segFirst);
            // The natural height comes from the segment's first beat only. Later beats affect
            // placement only through the ledger check below.
            var naturalStaffY = ComputeStaffVibratoY(startBeatRef, track, firstLoc.Sys.StaffTop, ss, voiceStemUp, keyForMeasure, score.AutoConcertKey);
            var naturalTabY = ComputeTabVibratoY(startBeatRef, firstLoc.Sys.TabTop, tss, voiceStemUp);

            // Materialised once because the same beat list is read by four ledger calls.
            var ledgerBeats = EnumerateRunBeats(track, voice, segFirst, startBeat, segLast, endBeat).ToList();
            var worstStaffLedger = _outsideLedger.GetWorstInRange(StaffArea.Staff, side, voice, ledgerBeats);
            var worstTabLedger = _outsideLedger.GetWorstInRange(StaffArea.Tab, side, voice, ledgerBeats);

            naturalStaffY = AdjustOutsideLedger(
                naturalStaffY, side, worstStaffLedger, staffMargin + wiggleHalfH);
            naturalTabY = AdjustOutsideLedger(
                naturalTabY, side, worstTabLedger, tabMargin + wiggleHalfH);

            // Staff and tab share the same horizontal extent and differ only in Y.
            DrawVibratoTilesRange(dc, vibFt, startX, lastSlotX, naturalStaffY);
            DrawVibratoTilesRange(dc, vibFt, startX, lastSlotX, naturalTabY);

            // The recorded edge is the wiggle's side facing away from the staff, so the next
            // outside mark clears the whole glyph.
            var wiggleEdgeStaffY = naturalStaffY + direction * wiggleHalfH;
            var wiggleEdgeTabY = naturalTabY + direction * wiggleHalfH;
            _outsideLedger.UpdateRange(StaffArea.Staff, side, voice, ledgerBeats, wiggleEdgeStaffY);
            _outsideLedger.UpdateRange(StaffArea.Tab, side, voice, ledgerBeats, wiggleEdgeTabY);
        }
    }

    private void DrawTrills(IRenderSurface dc, Score score, Track track)
    {
        if (track.Measures.Count == 0) return;
        // Same measure-to-layout map as in the vibrato path. Measures with no entry are skipped
        // below.
        var lookup = new Dictionary<int, (SystemHit Sys, MeasureHit Mh)>(track.Measures.Count);
        foreach (var sys in _systemHits)
        {
            for (var i = 0; i < sys.MeasureCount; i++)
            {
                var idx = sys.FirstMeasure + i;
                if (idx < track.Measures.Count) lookup[idx] = (sys, sys.Measures[i]);
            }
        }

        var editVoice = EditCursor?.CurrentVoice ?? Voice.Melody;
        var showAllVoices = (EditCursor?.ShowAllVoices ?? false) || _exporting;
        var ss = PageMetrics.StaffSpace;
        var tss = PageMetrics.TabSpace;
        var dpi = Dpi;

        // The label and wiggle texts are built once and passed to every trill drawn in this call.
        var labelFt = TextHelpers.Make("tr.", FontResources.TextFont,
            RenderConstants.TrillLabelFontSize, InkBrush, dpi, style: FontStyles.Italic);
        var wiggleFt = TextHelpers.Make(Smufl.WiggleVibrato, FontResources.Bravura,
            RenderConstants.VibratoGlyphSize, InkBrush, dpi);

        foreach (var voice in AllVoices)
        {
            var faded = !(showAllVoices || voice == editVoice);
            if (faded) dc.PushOpacity(RenderConstants.MutedVoiceOpacity);

            for (var measureIdx = 0; measureIdx < track.Measures.Count; measureIdx++)
            {
                if (!lookup.TryGetValue(measureIdx, out var loc)) continue;
                var voiceBeats = track.Measures[measureIdx].GetBeats(voice);
                if (voiceBeats.Count == 0) continue;

                var runTs = track.EffectiveTimeSignatureAt(score.TimeSignature, measureIdx);
                // Stem directions are computed per measure, so each trill uses the direction of
                // its own beat.
                var voiceStemUpBeats = LayoutHelpers.ComputeEffectiveStemUp(voiceBeats, runTs, voice);
                var slotMap = MapVoiceBeatsToSlots(voiceBeats, loc.Mh);
                var key = EffectiveKeyForMeasure(score, track, measureIdx);

                for (var beatIdx = 0; beatIdx < voiceBeats.Count; beatIdx++)
                {
                    var beat = voiceBeats[beatIdx];
                    if (beat.IsRest) continue;
                    // Only beats that have at least one note with a trill fret get a trill mark.
                    if (!beat.Notes.Any(n => n.Effects.TrillFret != null)) continue;
                    DrawSingleTrill(dc, track, voice, loc, measureIdx, voiceBeats, voiceStemUpBeats[beatIdx],
                        slotMap, beatIdx, key, score.AutoConcertKey, ss, tss, labelFt, wiggleFt);
                }
            }

            if (faded) dc.Pop();
        }
    }

    private void DrawSingleTrill(
        IRenderSurface dc, Track track, Voice voice,
        (SystemHit Sys, MeasureHit Mh) loc, int measureIdx, List<Beat> beats, bool voiceStemUp,
        int[] slotMap, int beatIdx, KeySignature key, bool autoConcertKey,
        double ss, double tss, FormattedText labelFt, FormattedText wiggleFt)
    {
        var slotIdx = slotMap[beatIdx];
        // A beat with no valid slot gets no trill and leaves the ledger unchanged.
        if (slotIdx < 0 || slotIdx >= loc.Mh.Slots.Length) return;
        var startX = loc.Mh.Slots[slotIdx].LeftX;

        // Trills are always placed above, whatever the stem direction.
        var side = StaffSide.Above;
        var labelBounds = GlyphPlacement.GetVisualBounds(labelFt);
        var wiggleBounds = GlyphPlacement.GetVisualBounds(wiggleFt);
        // The taller of the label and the wiggle sets the half height, so both glyphs clear the
        // notes.
        var glyphHalfH = Math.Max(labelBounds.Height, wiggleBounds.Height) * 0.5;
        var staffMargin = ss * 0.5;
        var tabMargin = tss * 0.5;

        var beat = beats[beatIdx];
        // The helpers return the lowest allowed bottom edge; subtracting the half height turns
        // that into the centre line the mark is drawn on.
        var naturalStaffY = ComputeStaffTrillBottomY(beat, track, loc.Sys.StaffTop, ss, voiceStemUp, key, autoConcertKey) - glyphHalfH;
        var naturalTabY = ComputeTabTrillBottomY(beat, loc.Sys.TabTop, tss) - glyphHalfH;

        // A trill covers a single beat, so the ledger range holds just this one measure and beat
        // pair.
        var ledgerBeats = new List<(int, int)> { (measureIdx, beatIdx) };
        var worstStaffLedger = _outsideLedger.GetWorstInRange(StaffArea.Staff, side, voice, ledgerBeats);
        var worstTabLedger = _outsideLedger.GetWorstInRange(StaffArea.Tab, side, voice, ledgerBeats);

        naturalStaffY = AdjustOutsideLedger(naturalStaffY, side, worstStaffLedger, staffMargin + glyphHalfH);
        naturalTabY = AdjustOutsideLedger(naturalTabY, side, worstTabLedger, tabMargin + glyphHalfH);

        DrawTrillMark(dc, startX, naturalStaffY, labelFt, wiggleFt);
        DrawTrillMark(dc, startX, naturalTabY, labelFt, wiggleFt);

        // The auxiliary note is drawn on the staff and in the tab at the same X as the mark.
        DrawTrillAuxNote(dc, track, beat, startX, loc.Sys.StaffTop, loc.Sys.TabTop, ss, tss, key, autoConcertKey);

        // Because the side is always above, the outer edge is always the centre minus the half
        // height.
        var wiggleEdgeStaffY = naturalStaffY - glyphHalfH;
        var wiggleEdgeTabY = naturalTabY - glyphHalfH;
        _outsideLedger.UpdateRange(StaffArea.Staff, side, voice, ledgerBeats, wiggleEdgeStaffY);
        _outsideLedger.UpdateRange(StaffArea.Tab, side, voice, ledgerBeats, wiggleEdgeTabY);
    }

    private void DrawTrillAuxNote(
        IRenderSurface dc, Track track, Beat beat, double startX, double staffTop, double tabTop,
        double ss, double tss, KeySignature key, bool autoConcertKey)
    {
        // Only the first note with a trill fret gets an auxiliary note, even when several notes in
        // the beat have one.
        var note = beat.Notes.FirstOrDefault(n => n.Effects.TrillFret != null);
        // The pattern both drops a missing note and unwraps the nullable fret into auxFret.
        if (note?.Effects.TrillFret is not int auxFret) return;
        var dpi = Dpi;

        // The auxiliary pitch is computed on the same string as the main note, with no harmonic
        // and a touch fret of 0.
        var pos = PitchConverter.ToStaffPosition(note.StringIndex, auxFret, HarmonicType.None, 0, track.Tuning, track.CapoFret, autoConcertKey, key);
        var auxStaffPos = pos.Step;
        var auxY = StaffPitch.StepToY(auxStaffPos, staffTop, ss);
        var mainHeadHalfWidth = ss * RenderConstants.NoteheadHalfWidthInSpaces;
        var auxHalfWidth = mainHeadHalfWidth * RenderConstants.TrillAuxNoteheadScale;
        var headGap = ss * RenderConstants.TrillAuxNoteGapInSpaces;
        var parenOffset = ss * 0.3;
        var parenPad = ss * 0.15;
        // The auxiliary head is placed right of the main head: head half width, then a gap, pad and
        // parenthesis offset, then half its own width, so its parentheses clear the main note.
        var auxNoteCenterX = startX + mainHeadHalfWidth + headGap + parenPad + parenOffset + auxHalfWidth;
        var parenSize = RenderConstants.GlyphSize;
        var auxNoteSize = parenSize * RenderConstants.TrillAuxNoteheadScale;

        // Ledger lines are drawn at the auxiliary head's X, so a high or low auxiliary pitch gets
        // its own lines.
        DrawLedgerLines(dc, auxNoteCenterX, staffTop, ss, auxStaffPos);

        DrawNotehead(dc, Smufl.NoteheadBlack, auxNoteCenterX, auxY, auxNoteSize, dpi);

        // The parentheses sit one offset beyond each side of the smaller auxiliary head and use
        // the full glyph size.
        DrawNotehead(dc, Smufl.NoteheadParenthesisLeft, auxNoteCenterX - auxHalfWidth - parenOffset, auxY, parenSize, dpi);
        DrawNotehead(dc, Smufl.NoteheadParenthesisRight, auxNoteCenterX + auxHalfWidth + parenOffset, auxY, parenSize, dpi);

        // Tab rows lie one tab space apart from tabTop, indexed by string.
        var auxRowY = tabTop + note.StringIndex * tss;
        var tabParenSize = FontSizes.Tab.TrillAuxFret;
        // The main fret's half width is estimated from its digit count. Example: fret 12 has 2
        // digits, giving 2 × tss × the per-digit ratio × 0.5.
        var mainFretHW = note.Fret.ToString().Length * tss * RenderConstants.TabDigitWidthPerDigitInTabSpaces * 0.5;
        var fretText = $"({auxFret})";
        var tabParenFt = TextHelpers.Make(fretText, FontResources.TextFont, tabParenSize, InkBrush, dpi, FontWeights.SemiBold);
        var maskHPadding = tss * 0.25;
        var auxFretLeftX = startX + mainFretHW + maskHPadding;
        var clearBaselinePad = tabParenFt.Baseline * RenderConstants.FretBaselineAdjustRatio;
        var auxGlyphTop = auxRowY - tabParenFt.Baseline / 2 - clearBaselinePad;

        var maskWidth = Math.Max(tabParenFt.Width + RenderConstants.FretMaskWidthExtra, RenderConstants.FretMaskMinWidth);
        var maskHeight = RenderConstants.FretMaskHeight;
        // The mask rectangle blanks the string line behind the parenthesised fret. It is filled
        // before the text so that the text lands on top.
        var maskRect = new Rect(auxFretLeftX, auxRowY - maskHeight / 2, maskWidth, maskHeight);
        dc.DrawRectangle(MaskBrush, null, maskRect);
        dc.DrawText(tabParenFt, new Point(auxFretLeftX, auxGlyphTop));
    }

    private static double ComputeStaffTrillBottomY(Beat beat, Track track, double staffTop, double ss, bool stemUp, KeySignature key, bool autoConcertKey)
    {
        var naturalBottomClearance = ss * RenderConstants.TrillNoteGapInSpaces;
        // With no notes, the mark falls back to a fixed clearance above the top staff line.
        if (beat.IsRest || beat.Notes.Count == 0)
            return staffTop - naturalBottomClearance;

        // Tracks the highest staff step across the chord, because the trill must clear the topmost
        // note.
        var highestStep = int.MinValue;
        foreach (var n in beat.Notes)
        {
            var pos = PitchConverter.ToStaffPosition(n.StringIndex, n.Fret, n.Effects.Harmonic, n.Effects.HarmonicTouchFret,
                track.Tuning, track.CapoFret, autoConcertKey, key);
            if (pos.Step > highestStep) highestStep = pos.Step;
        }

        var bottomNoteY = StaffPitch.StepToY(highestStep, staffTop, ss);
        var stemExtra = stemUp ? ss * 3.5 : 0;
        // The label sits above the highest-pitched note, with room for an up stem, but never lower
        // than a fixed clearance above the top staff line. Math.Min keeps the higher of the two
        // because Y grows downward.
        return Math.Min(bottomNoteY - naturalBottomClearance - stemExtra, staffTop - naturalBottomClearance);
    }

    private static double ComputeTabTrillBottomY(Beat beat, double tabTop, double tss)
    {
        var naturalBottomClearance = tss * RenderConstants.TrillNoteGapInSpaces;
        if (beat.IsRest || beat.Notes.Count == 0)
            return tabTop - naturalBottomClearance;

        // The smallest string index is the topmost tab row, since rows grow downward with the
        // index. Example: notes on strings 2 and 4 with tss 10 give tabTop + 20 minus the
        // clearance.
        var topSemanticLine = beat.Notes.Min(n => n.StringIndex);
        return tabTop + topSemanticLine * tss - naturalBottomClearance;
    }

    private static void DrawTrillMark(IRenderSurface dc, double startX, double y, FormattedText labelFt, FormattedText wiggleFt)
    {
        var labelBounds = GlyphPlacement.GetVisualBounds(labelFt);
        // Offsetting by the label's visual Y and half its height centres the visible ink on y
        // rather than the text box.
        dc.DrawText(labelFt, new Point(startX, y - labelBounds.Y - labelBounds.Height / 2));
        // The wiggle starts after the label's visible right edge, not after its advance width.
        var wiggleAx = startX + labelBounds.X + labelBounds.Width;
        var afterLabelGap = PageMetrics.StaffSpace * RenderConstants.TrillLabelWiggleGapInSpaces;
        var wiggleCell = GlyphPlacement.GetVisualBounds(wiggleFt).Width;
        var firstCellCenterX = wiggleAx + afterLabelGap + wiggleCell * 0.5;
        const int trillWiggleCells = RenderConstants.TrillWiggleSegmentCount;
        // A trill always draws a fixed number of wiggle cells, however long the note lasts.
        for (var i = 0; i < trillWiggleCells; i++)
            GlyphPlacement.DrawSmuflCentered(dc, wiggleFt, firstCellCenterX + i * wiggleCell, y);
    }

    private static double AdjustOutsideLedger(double naturalY, StaffSide side, double? ledgerY, double margin)
    {
        // With nothing recorded in the ledger for these beats, the natural position stands.
        if (ledgerY == null) return naturalY;
        if (side == StaffSide.Above)
        {
            // Above the staff, the mark must sit at least margin above the recorded edge. Example:
            // natural 50, ledger 55, margin 8 gives a required 47, and Math.Min picks 47.
            var required = ledgerY.Value - margin;
            return Math.Min(naturalY, required);
        }
        else
        {
            // Below the staff the rule is mirrored, and Math.Max keeps the mark at least margin
            // under the recorded edge.
            var required = ledgerY.Value + margin;
            return Math.Max(naturalY, required);
        }
    }

    /// <summary>
    /// Lazily yields each measure and beat pair from (firstM, firstB) to (lastM, lastB) inclusive.
    /// Middle measures contribute all their beats, and when firstM equals lastM only firstB to
    /// lastB is yielded.
    /// </summary>
    private static IEnumerable<(int Mi, int Bi)> EnumerateRunBeats(Track track, Voice voice, int firstM, int firstB, int lastM, int lastB)
    {
        for (var mi = firstM; mi <= lastM; mi++)
        {
            var beats = track.Measures[mi].GetBeats(voice);
            var fromBi = mi == firstM ? firstB : 0;
            var toBi = mi == lastM ? lastB : beats.Count - 1;
            for (var bi = fromBi; bi <= toBi; bi++)
                yield return (mi, bi);
        }
    }

    private static double ComputeStaffVibratoY(
        Beat beat, Track track, double staffTop, double ss, bool stemUp,
        KeySignature key, bool autoConcertKey)
    {
        // With no notes there is no pitch to clear, so the mark sits on the top staff line.
        if (beat.IsRest || beat.Notes.Count == 0) return staffTop;
        var lowest = int.MaxValue;
        var highest = int.MinValue;
        foreach (var n in beat.Notes)
        {
            var pos = PitchConverter.ToStaffPosition(n.StringIndex, n.Fret, n.Effects.Harmonic, n.Effects.HarmonicTouchFret,
                track.Tuning, track.CapoFret, autoConcertKey, key);
            if (pos.Step < lowest) lowest = pos.Step;
            if (pos.Step > highest) highest = pos.Step;
        }
        // With stem up the mark goes above the highest note, and with stem down below the lowest,
        // so it clears the chord's outer note on that side.
        var notePosForStaff = stemUp ? highest : lowest;
        var notePosY = StaffPitch.StepToY(notePosForStaff, staffTop, ss);
        var hasAccent = beat.Notes.Any(n => n.Effects.Accent);
        var hasStaccato = beat.Notes.Any(n => n.Effects.Staccato);
        var baseDistance = ss * RenderConstants.VibratoOffsetInSpaces;
        // Accent and staccato each add one stacking step of extra distance, so both together add
        // two steps.
        var accentStaccatoExtra = (hasAccent || hasStaccato)
            ? ss * RenderConstants.ArticulationStackStepInSpaces * ((hasAccent && hasStaccato) ? 2 : 1)
            : 0;
        var distance = baseDistance + accentStaccatoExtra;
        return stemUp ? notePosY - distance : notePosY + distance;
    }

    private static double ComputeTabVibratoY(
        Beat beat, double tabTop, double tss, bool stemUp)
    {
        if (beat.IsRest || beat.Notes.Count == 0) return tabTop;
        var direction = stemUp ? -1.0 : 1.0;
        // Stem up measures from the top row (lowest string index) and stem down from the bottom
        // row (highest index).
        var topSemanticLine = stemUp ? beat.Notes.Min(n => n.StringIndex) : beat.Notes.Max(n => n.StringIndex);
        var strFy = tabTop + topSemanticLine * tss;
        var baseDistance = tss * RenderConstants.VibratoOffsetInSpaces;
        var accentStaccatoStep = tss * RenderConstants.ArticulationStackStepInSpaces;
        var hasAccent = beat.Notes.Any(n => n.Effects.Accent);
        var hasStaccato = beat.Notes.Any(n => n.Effects.Staccato);
        var accentStaccatoExtra = (hasAccent || hasStaccato)
            ? accentStaccatoStep * ((hasAccent && hasStaccato) ? 2 : 1)
            : 0;
        // The total offset works out to 2 × base − step, plus one step for each of accent and
        // staccato present, all applied in the chosen direction.
        return strFy + direction * baseDistance + direction * accentStaccatoExtra + direction * (baseDistance - accentStaccatoStep);
    }

    private static void DrawVibratoTilesRange(
        IRenderSurface dc, FormattedText vibFt,
        double firstSlotX, double lastSlotX, double y)
    {
        const int vibratoTileMinCount = 3;
        var glyphWidth = vibFt.Width;
        // With a minimum of 3 tiles, (3 − 1) × 0.5 extends the row by one glyph width on each side
        // of the slots.
        var tilesStartCenter = firstSlotX - (vibratoTileMinCount - 1) * 0.5 * glyphWidth;
        var tilesEndCenter = lastSlotX + (vibratoTileMinCount - 1) * 0.5 * glyphWidth;
        var naturalSpan = tilesEndCenter - tilesStartCenter;
        // Example: slots at 100 and 140 with glyph width 10 give centres from 90 to 150, a span of
        // 60, and round(6) + 1 = 7 tiles. A single-slot run has a span of 20 and gets the minimum
        // 3.
        var tileCount = Math.Max(vibratoTileMinCount, (int)Math.Round(naturalSpan / glyphWidth) + 1);
        // The step spreads the span evenly, so the first and last tile centres land exactly on the
        // ends even if the step differs slightly from the glyph width.
        var step = tileCount > 1 ? naturalSpan / (tileCount - 1) : 0.0;
        for (var i = 0; i < tileCount; i++)
            GlyphPlacement.DrawSmuflCentered(dc, vibFt, tilesStartCenter + i * step, y);
    }

    /// <summary>Build per-voice staff-step ranges (lowest, highest and every note position) for
    /// each slot of a measure, keyed by voice and slot index.</summary>
    private static Dictionary<(Voice V, int Si), SlotStepInfo> BuildSlotStepRanges(
        Measure measure, Track track, KeySignature key, bool autoConcertKey, MeasureHit mh)
    {
        var result = new Dictionary<(Voice V, int Si), SlotStepInfo>();
        foreach (var voice in AllVoices)
        {
            var voiceBeats = measure.GetBeats(voice);
            var voiceSlotIdx = MapVoiceBeatsToSlots(voiceBeats, mh);
            for (var beatIdx = 0; beatIdx < voiceBeats.Count; beatIdx++)
            {
                var beat = voiceBeats[beatIdx];
                if (beat.IsRest || beat.Notes.Count == 0) continue;
                // Beats that map to no slot are left out of the result.
                var si = voiceSlotIdx[beatIdx];
                if (si < 0) continue;

                var lowest = int.MaxValue;
                var highest = int.MinValue;
                var positions = new List<int>(beat.Notes.Count);
                foreach (var note in beat.Notes)
                {
                    var pos = PitchConverter.ToStaffPosition(note.StringIndex, note.Fret, note.Effects.Harmonic, note.Effects.HarmonicTouchFret,
                        track.Tuning, track.CapoFret, autoConcertKey, key);
                    if (pos.Step < lowest) lowest = pos.Step;
                    if (pos.Step > highest) highest = pos.Step;
                    positions.Add(pos.Step);
                }
                // Keyed by voice and slot, so a later beat of the same voice mapping to the same
                // slot replaces the earlier entry. Positions keep the order of the notes in the
                // beat.
                result[(voice, si)] = new SlotStepInfo(lowest, highest, positions);
            }
        }
        return result;
    }

    /// <summary>
    /// Any voice not listed here never has its rests hidden.
    /// </summary>
    private static bool AreVoiceRestsHidden(Score score, Voice voice) => voice switch
    {
        Voice.Melody => score.HideMelodyRests,
        Voice.Bass => score.HideBassRests,
        Voice.Other => score.HideOtherRests,
        _ => false,
    };

    /// <summary>Collect (voice, slotIndex) pairs where a rest should be drawn. Voices whose rests
    /// are hidden, rests with a hidden glyph and rests that map to no slot are skipped.</summary>
    private static HashSet<(Voice V, int Si)> BuildVisibleRestSlots(Measure measure, Score score, MeasureHit mh)
    {
        var result = new HashSet<(Voice V, int Si)>();
        foreach (var voice in AllVoices)
        {
            if (AreVoiceRestsHidden(score, voice)) continue;
            var voiceBeats = measure.GetBeats(voice);
            var voiceSlotIdx = MapVoiceBeatsToSlots(voiceBeats, mh);
            for (var beatIdx = 0; beatIdx < voiceBeats.Count; beatIdx++)
            {
                // A rest is kept only when its own glyph is not hidden and it maps to a slot. The
                // set collapses beats that share a voice and slot into one entry.
                if (voiceBeats[beatIdx].IsRest && !voiceBeats[beatIdx].HideRestGlyph && voiceSlotIdx[beatIdx] >= 0)
                    result.Add((voice, voiceSlotIdx[beatIdx]));
            }
        }
        return result;
    }
}
