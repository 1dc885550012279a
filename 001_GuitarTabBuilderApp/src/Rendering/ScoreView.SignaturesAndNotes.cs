/*
 * Draws key and time signatures and the note content of each laid-out system, and works out how
 * far above or below the staff later markings must sit. DrawNotes walks _systemHits, then each
 * measure and each voice, and draws tab fret numbers, standard-staff beats, beams and the effect
 * overlays. For the duration of one voice it swaps InkBrush and _stemPen and pushes opacity, then
 * restores them. The Register methods write stem and articulation extents as absolute y values
 * into _outsideLedger per voice, measure and beat. The Compute…YBase methods read the worst
 * extents back, so a query only sees beats that were registered before it. The signature methods
 * return the x just past what they drew, so callers can chain them left to right.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using GuitarTabBuilder.Core.Models;
using GuitarTabBuilder.Core.Music;

namespace GuitarTabBuilder.App.Rendering;

public sealed partial class ScoreView : FrameworkElement
{
    /// <summary>
    /// Draws one accidental per sharp or flat, each at the staff step taken from the matching
    /// table, spaced advance apart. It reads steps[0..count-1], so the table must hold at least
    /// count entries. With 3 sharps the glyphs land at x, x+advance and x+2·advance, and the method
    /// returns x+3·advance+AfterKeySigGap.
    /// </summary>
    private double DrawKeySignature(IRenderSurface dc, double x, double staffTop, KeySignature key, double dpi)
    {
        int count = key.SharpCount + key.FlatCount;
        // With no accidentals nothing is drawn and the trailing gap is not added, so the caller's
        // x comes back unchanged.
        if (count == 0)
            return x;

        double ss = PageMetrics.StaffSpace;
        bool sharps = key.SharpCount > 0;
        string glyph = sharps ? Smufl.Sharp : Smufl.Flat;
        int[] steps = sharps ? StaffPitch.SharpKeySigSteps : StaffPitch.FlatKeySigSteps;
        double advance = ss * RenderConstants.KeySigGlyphSpacingInSpaces;
        // Vertical anchor fraction passed to the placement helper. Sharps are anchored at their
        // middle; flats use a different fraction.
        double yFraction = sharps ? 0.5 : 0.737;
        for (int i = 0; i < count; i++)
        {
            // The glyph is built from the current InkBrush on every pass, so a brush swapped by
            // the caller applies to every accidental.
            FormattedText text = TextHelpers.Make(glyph, FontResources.Bravura, RenderConstants.AccidentalGlyphSize, InkBrush, dpi);
            double y = StaffPitch.StepToY(steps[i], staffTop, ss);
            GlyphPlacement.DrawSmuflCenteredXFractionY(dc, text, x + i * advance, y, yFraction);
        }
        // Next free x: the width of all glyphs plus the fixed gap after the signature.
        return x + count * advance + RenderConstants.AfterKeySigGap;
    }

    /// <summary>
    /// Picks what to draw at a key change. A new key with any accidentals is drawn outright,
    /// without first cancelling the old one. A change to no accidentals draws naturals at the old
    /// key's positions. If both keys are empty, nothing is drawn and startX is returned.
    /// </summary>
    private double DrawKeySignatureChange(IRenderSurface dc, double startX, double staffTop, KeySignature priorKey, KeySignature newKey, double dpi)
    {
        int newCount = newKey.SharpCount + newKey.FlatCount;
        int priorCount = priorKey.SharpCount + priorKey.FlatCount;
        if (newCount > 0)
            return DrawKeySignature(dc, startX, staffTop, newKey, dpi);
        // Changing to C major / A minor: cancel the previous accidentals with naturals.
        if (priorCount > 0)
            return DrawCancellationNaturals(dc, startX, staffTop, priorKey, dpi);
        return startX;
    }

    /// <summary>
    /// Draws one natural at the staff position of each accidental of the prior key. The sharp or
    /// flat step table is chosen by the prior key, so after two flats the naturals land on the
    /// first two flat positions. The spacing and trailing gap match DrawKeySignature, so the
    /// returned x advances by the same amount.
    /// </summary>
    private double DrawCancellationNaturals(IRenderSurface dc, double x, double staffTop, KeySignature priorKey, double dpi)
    {
        int count = priorKey.SharpCount + priorKey.FlatCount;
        if (count == 0)
            return x;

        double ss = PageMetrics.StaffSpace;
        int[] steps = priorKey.SharpCount > 0 ? StaffPitch.SharpKeySigSteps : StaffPitch.FlatKeySigSteps;
        double advance = ss * RenderConstants.KeySigGlyphSpacingInSpaces;
        // Naturals are always anchored at their vertical middle, as sharps are.
        double yFraction = 0.5;
        for (int i = 0; i < count; i++)
        {
            FormattedText text = TextHelpers.Make(Smufl.Natural, FontResources.Bravura, RenderConstants.AccidentalGlyphSize, InkBrush, dpi);
            double y = StaffPitch.StepToY(steps[i], staffTop, ss);
            GlyphPlacement.DrawSmuflCenteredXFractionY(dc, text, x + i * advance, y, yFraction);
        }
        return x + count * advance + RenderConstants.AfterKeySigGap;
    }

    /// <summary>
    /// Stacks the numerator glyph over the denominator at fixed offsets from the staff top and
    /// centres both on one axis. The column width is taken from the wider glyph. For 12/8 the "12"
    /// sets the width, and the "8" is centred under it. Returns x + width + AfterTimeSigGap.
    /// </summary>
    private double DrawTimeSignature(IRenderSurface dc, double x, double staffTop, TimeSignature ts, double dpi)
    {
        double ss = PageMetrics.StaffSpace;
        FormattedText numerator = TextHelpers.Make(Smufl.TimeSigNumber(ts.Numerator), FontResources.Bravura, RenderConstants.TimeSigGlyphSize, InkBrush, dpi);
        FormattedText denominator = TextHelpers.Make(Smufl.TimeSigNumber(ts.Denominator), FontResources.Bravura, RenderConstants.TimeSigGlyphSize, InkBrush, dpi);
        double numeratorY = staffTop + RenderConstants.TimeSigNumeratorYInSpaces * ss;
        double denominatorY = staffTop + RenderConstants.TimeSigDenominatorYInSpaces * ss;
        double width = Math.Max(GlyphPlacement.GetVisualBounds(numerator).Width, GlyphPlacement.GetVisualBounds(denominator).Width);
        double centerX = x + width / 2d;
        GlyphPlacement.DrawSmuflCentered(dc, numerator, centerX, numeratorY);
        GlyphPlacement.DrawSmuflCentered(dc, denominator, centerX, denominatorY);
        return x + width + RenderConstants.AfterTimeSigGap;
    }

    /// <summary>
    /// Per system, draws every measure up to the end of the track. Per measure it finds the
    /// effective key (the track's key change, capo and concert setting) and stores the accidental
    /// display in the shared _measureAccidentals field, overwriting it for each measure. It then
    /// draws each voice: beam geometry first, then beats, then beam lines and overlays.
    /// Measure-wide arpeggios and cuttings follow the voices. Figures that can span measures are
    /// drawn last, after every system.
    /// </summary>
    private void DrawNotes(IRenderSurface dc, Score score, Track track)
    {
        if (track is null)
            return;

        double ss = PageMetrics.StaffSpace;
        double tabSpace = PageMetrics.TabSpace;
        double dpi = Dpi;
        double fretFontSize = RenderConstants.FretFontSize;
        double glyphSize = RenderConstants.GlyphSize;

        foreach (SystemHit system in _systemHits)
        {
            ApplySystemStemContext(system);
            for (int i = 0; i < system.MeasureCount; i++)
            {
                int measureIdx = system.FirstMeasure + i;
                // Measure indices only rise within a system, so once one is past the track's end
                // the rest are too.
                if (measureIdx >= track.Measures.Count)
                    break;

                Measure measure = track.Measures[measureIdx];
                MeasureHit measureHit = system.Measures[i];
                // The key used for pitch spelling, derived from any key change up to this measure,
                // the capo fret and the concert-key option.
                KeySignature key = PitchConverter.EffectiveKey(TrackChangeExtensions.EffectiveKeySignatureAt(track, score.KeySignature, measureIdx), track.CapoFret, score.AutoConcertKey);
                _measureAccidentals = MeasureAccidentalDisplay.Compute(measure, track, key, score.AutoConcertKey);

                // Without an edit cursor the melody voice counts as current and the cursor measure
                // is -1, so no measure is exempt from short-measure colouring.
                Voice currentVoice = EditCursor?.CurrentVoice ?? Voice.Melody;
                // While exporting, every voice is treated as active, so none is dimmed and hidden
                // rests are skipped.
                bool showAllVoices = (EditCursor?.ShowAllVoices ?? false) || _exporting;
                int cursorMeasure = EditCursor?.MeasureIndex ?? -1;
                TimeSignature timeSig = TrackChangeExtensions.EffectiveTimeSignatureAt(track, score.TimeSignature, measureIdx);
                Rational capacity = timeSig.Capacity();
                // Per-measure tables read by the rest-offset calculation below.
                Dictionary<(Voice, int), SlotStepInfo> slotSteps = BuildSlotStepRanges(measure, track, key, score.AutoConcertKey, measureHit);
                HashSet<(Voice, int)> visibleRestSlots = BuildVisibleRestSlots(measure, score, measureHit);

                foreach (Voice voice in AllVoices)
                {
                    List<Beat> beats = measure.GetBeats(voice);
                    bool voiceActive = showAllVoices || voice == currentVoice;
                    // Maps each beat index to a slot index in measureHit. Beats that map to -1 or
                    // past the slot array are skipped in the loop below.
                    int[] beatSlots = MapVoiceBeatsToSlots(beats, measureHit);
                    List<BeamGroup> beamGroups = DetectBeamGroups(measure, voice, timeSig);
                    // Geometry for every beam group is computed before any beat is drawn, because
                    // each beat is drawn with its group from beatGroups.
                    foreach (BeamGroup group in beamGroups)
                        ComputeBeamGroupGeometry(group, measure, track, measureHit, system.StaffTop, ss, key, score.AutoConcertKey, beatSlots);

                    BeamGroup[] beatGroups = BuildBeatToGroupMap(beats.Count, beamGroups);
                    bool[] stemUp = LayoutHelpers.ComputeEffectiveStemUp(beats, timeSig, voice);

                    // Sums the voice's beat durations to compare with the time signature's
                    // capacity.
                    Rational filled = Rational.Zero;
                    foreach (Beat beat in beats)
                        filled += beat.Duration.Length();

                    // Short measures (not the one being edited) are drawn in a muted colour.
                    bool isShort = measureIdx != cursorMeasure && beats.Count > 0 && filled != capacity;
                    // Saved so the muted brush and pen apply only to this voice; they are restored
                    // after its overlays.
                    Brush savedInk = InkBrush;
                    Pen savedStemPen = _stemPen;
                    if (isShort)
                    {
                        InkBrush = ShortMeasureBrush;
                        // The stem pen is rebuilt from the muted brush so stems match the
                        // noteheads.
                        _stemPen = MakePen(InkBrush, PageMetrics.StemThickness);
                    }

                    bool dimmed = !voiceActive;
                    // Each push is matched by the Pop after the overlays, so the opacity covers
                    // everything drawn for this voice.
                    if (dimmed)
                        dc.PushOpacity(RenderConstants.MutedVoiceOpacity);

                    bool voiceRestsHidden = AreVoiceRestsHidden(score, voice);
                    for (int b = 0; b < beats.Count; b++)
                    {
                        int slot = beatSlots[b];
                        if (slot < 0 || slot >= measureHit.Slots.Length)
                            continue;

                        Beat beat = beats[b];
                        double x = measureHit.Slots[slot].LeftX;
                        bool hiddenRest = beat.IsRest && (voiceRestsHidden || beat.HideRestGlyph);
                        // When all voices are shown or the score is exporting, hidden rests are
                        // skipped entirely; otherwise they are drawn in HiddenRestBrush.
                        if (hiddenRest && showAllVoices)
                            continue;

                        foreach (Note note in beat.Notes)
                        {
                            // A note reached by a tie gets no fret number or tab effects, unless
                            // it is the measure's first beat. That case is a tie carried in from
                            // the previous measure, and its fret is drawn with the tie flag set.
                            bool isTieTarget = IsTieTargetNote(track, measureIdx, voice, beats, b, note);
                            bool tieIntoMeasure = isTieTarget && b == 0;
                            if (isTieTarget && !tieIntoMeasure)
                                continue;

                            DrawTabFretNumber(dc, note, x, system.TabTop, tabSpace, fretFontSize, dpi, InkBrush, tieIntoMeasure);
                            if (note.Effects.GraceFret.HasValue)
                                DrawTabGraceNote(dc, note, x, system.TabTop, tabSpace, fretFontSize, dpi, InkBrush);
                            if (note.Effects.SlideIn != SlideInType.None || note.Effects.SlideOut != SlideOutType.None)
                                DrawTabSlideInOut(dc, note, x, system.TabTop, tabSpace, fretFontSize, dpi, InkBrush);
                            if (note.Effects.Tap == TapKind.LeftHand)
                                DrawTabLeftHandTapArc(dc, note, x, system.TabTop, tabSpace, fretFontSize, dpi, InkBrush);
                        }

                        // Only rests need a vertical offset to stay clear of other voices; notes
                        // pass 0.
                        int restOffset = beat.IsRest
                            ? ComputeRestVoiceOffset(voice, beat.Duration.Base, beats, beatSlots, stemUp, b, LayoutHelpers.BeamGroupBeatUnit(timeSig), slotSteps, visibleRestSlots)
                            : 0;
                        if (hiddenRest)
                        {
                            // The ink is swapped only for this call and put back at once, so the
                            // following beats use the voice's brush.
                            Brush ink = InkBrush;
                            InkBrush = HiddenRestBrush;
                            DrawBeatOnStandardStaff(dc, beat, track, measureIdx, voice, beats, b, x, system.StaffTop, ss, glyphSize, dpi, key, score.AutoConcertKey, stemUp[b], restOffset, beatGroups[b], slot, slotSteps);
                            InkBrush = ink;
                        }
                        else
                        {
                            DrawBeatOnStandardStaff(dc, beat, track, measureIdx, voice, beats, b, x, system.StaffTop, ss, glyphSize, dpi, key, score.AutoConcertKey, stemUp[b], restOffset, beatGroups[b], slot, slotSteps);
                        }
                    }

                    // Beam lines are drawn after all beats of the voice, using the geometry
                    // computed before the beat loop.
                    foreach (BeamGroup group in beamGroups)
                        DrawBeamLines(dc, group, measure, measureHit, ss, beatSlots);

                    // Overlays run once per voice after its beats, all with the voice's current
                    // brush. The slur and legato-slide calls also receive _outsideLedger.
                    DrawStaffLeftFingers(dc, track, beats, beatSlots, measureHit, system.StaffTop, ss, key, score.AutoConcertKey, stemUp, voice, InkBrush);
                    DrawStaffRightFingers(dc, track, beats, beatSlots, measureHit, system.StaffTop, ss, key, score.AutoConcertKey, stemUp, voice, InkBrush);
                    DrawTabLegatoArcs(dc, beats, beatSlots, measureHit, system.TabTop, tabSpace, stemUp, voice, InkBrush);
                    DrawStaffLegatoArcs(dc, track, beats, beatSlots, beatGroups, measureHit, system.StaffTop, ss, key, score.AutoConcertKey, stemUp, voice, InkBrush);
                    DrawTabSlurArcs(dc, beats, beatSlots, measureHit, system.TabTop, tabSpace, stemUp, voice, InkBrush, _outsideLedger);
                    DrawStaffSlurArcs(dc, track, beats, beatSlots, measureHit, system.StaffTop, ss, key, score.AutoConcertKey, stemUp, voice, InkBrush, _outsideLedger);
                    DrawStaffLegatoSlideArcs(dc, track, beats, beatSlots, measureHit, system.StaffTop, ss, key, score.AutoConcertKey, stemUp, voice, InkBrush, _outsideLedger);
                    DrawTabSlides(dc, beats, beatSlots, measureHit, system.TabTop, tabSpace, InkBrush);
                    DrawStaffSlides(dc, track, beats, beatSlots, beatGroups, measureHit, system.StaffTop, ss, key, score.AutoConcertKey, stemUp, voice, InkBrush);
                    DrawTabBends(dc, beats, beatSlots, measureHit, system.TabTop, tabSpace, stemUp, InkBrush);
                    DrawStaffBends(dc, track, beats, beatSlots, measureHit, system.StaffTop, ss, key, score.AutoConcertKey, stemUp, voice, InkBrush);
                    DrawTabHarmonicMarkers(dc, track, measureIdx, voice, beats, beatSlots, measureHit, system.TabTop, tabSpace, InkBrush);
                    DrawTabTapLabels(dc, beats, beatSlots, measureHit, system.TabTop, tabSpace, InkBrush);
                    DrawGolpe(dc, track, beats, beatSlots, measureHit, system.StaffTop, system.TabTop, ss, tabSpace, key, score.AutoConcertKey, InkBrush);
                    DrawStrokeMarkers(dc, track, beats, beatSlots, beatGroups, measureHit, system.StaffTop, system.TabTop, ss, tabSpace, key, score.AutoConcertKey, stemUp, voice, InkBrush);
                    DrawTupletGroups(dc, track, voice, beats, beatSlots, beatGroups, measureHit, system.StaffTop, ss, glyphSize, dpi, key, score.AutoConcertKey, stemUp);

                    // Popped before the brush and pen are restored, so the push and pop stay
                    // balanced for each voice.
                    if (dimmed)
                        dc.Pop();

                    if (isShort)
                    {
                        InkBrush = savedInk;
                        _stemPen = savedStemPen;
                    }
                }

                // Drawn once per measure after all voices, with the restored InkBrush, so they are
                // neither muted nor dimmed.
                DrawMeasureArpeggios(dc, track, measure, measureHit, system.StaffTop, system.TabTop, ss, tabSpace, key, score.AutoConcertKey, InkBrush);
                DrawMeasureCuttings(dc, track, measure, measureHit, system.StaffTop, system.TabTop, ss, tabSpace, key, score.AutoConcertKey, InkBrush);
            }
        }

        // These calls take the whole score and track rather than one measure, and run after every
        // system is drawn.
        DrawCrossMeasureLegato(dc, score, track);
        DrawVibratoRuns(dc, score, track);
        DrawTrills(dc, score, track);
    }

    /// <summary>
    /// For every voice and measure of the system, computes the top extent of each stem-up beat in
    /// staff spaces. It converts that to an absolute y (staffTop + spaces·ss) and records it on the
    /// Above side of the ledger. With staffTop 200, ss 8 and an extent of -5 spaces, the recorded y
    /// is 160.
    /// </summary>
    private void RegisterStemUpAboveOutermostToLedger(Score score, Track track, SystemHit systemHit, double staffTop, double ss)
    {
        bool autoConcertKey = score.AutoConcertKey;
        foreach (Voice voice in AllVoices)
        {
            foreach (MeasureHit measureHit in systemHit.Measures)
            {
                // Hits that point outside the track's measures are ignored.
                if (measureHit.MeasureIndex < 0 || measureHit.MeasureIndex >= track.Measures.Count)
                    continue;

                List<Beat> beats = track.Measures[measureHit.MeasureIndex].GetBeats(voice);
                KeySignature key = EffectiveKeyForMeasure(score, track, measureHit.MeasureIndex);
                TimeSignature timeSig = TrackChangeExtensions.EffectiveTimeSignatureAt(track, score.TimeSignature, measureHit.MeasureIndex);
                bool[] stemUp = LayoutHelpers.ComputeEffectiveStemUp(beats, timeSig, voice);
                for (int i = 0; i < beats.Count; i++)
                {
                    Beat beat = beats[i];
                    // Rests, empty beats and stem-down beats are skipped; stem-down beats are
                    // handled by RegisterStemDownBelowOutermostToLedger.
                    if (beat.IsRest || beat.Notes.Count == 0 || !stemUp[i])
                        continue;

                    double? topInSpaces = ComputeStemUpBeatAboveOutermostInSpaces(beat, track, key, autoConcertKey);
                    if (topInSpaces.HasValue)
                        _outsideLedger.Update(StaffArea.Staff, StaffSide.Above, voice, measureHit.MeasureIndex, i, staffTop + topInSpaces.Value * ss);
                }
            }
        }
    }

    /// <summary>
    /// Returns the highest point used by a stem-up beat, in staff spaces from the top line, with
    /// negative values above it. The highest notehead sets the stem tip. Flag reach, articulation
    /// glyphs and a reserve for brackets and arcs are then subtracted from it.
    /// </summary>
    private double? ComputeStemUpBeatAboveOutermostInSpaces(Beat beat, Track track, KeySignature key, bool autoConcertKey)
    {
        if (beat.IsRest || beat.Notes.Count == 0)
            return null;

        int highestStep = int.MinValue;
        bool hasAccent = false;
        bool hasStaccato = false;
        foreach (Note note in beat.Notes)
        {
            int step = PitchConverter.ToStaffPosition(note.StringIndex, note.Fret, note.Effects.Harmonic, note.Effects.HarmonicTouchFret, track.Tuning, track.CapoFret, autoConcertKey, key).Item1;
            if (step > highestStep)
                highestStep = step;
            if (note.Effects.Accent)
                hasAccent = true;
            if (note.Effects.Staccato)
                hasStaccato = true;
        }
        if (highestStep == int.MinValue)
            return null;

        // Stem tip, three and a half spaces above the highest notehead, never below the top line.
        double stemTip = Math.Min(StaffPitch.StepToY(highestStep, 0d, 1d) - 3.5, 0d);
        double flagReach = FlagVisualReachSs(beat.Duration.Base, true);
        double top = stemTip - flagReach;
        // The gap is added once if either articulation is present. A staccato adds its full glyph
        // height, plus a stacking step when an accent sits above it. The accent then adds its own
        // height.
        if (hasStaccato || hasAccent)
            top -= RenderConstants.ArticulationStemGapInSpaces;
        if (hasStaccato)
        {
            top -= 2d * ArticulationGlyphHalfHeightSs(Smufl.ArticStaccatoAbove);
            if (hasAccent)
                top -= RenderConstants.ArticulationStackStepInSpaces;
        }
        if (hasAccent)
            top -= 2d * ArticulationGlyphHalfHeightSs(Smufl.ArticAccentAbove);

        // Reserve room for tuplet brackets, stroke/cutting arrows and arcs drawn above the stem.
        double reserve = 0d;
        if (beat.Duration.Tuplet.HasValue)
            reserve = Math.Max(reserve, 1.5);
        if (beat.Stroke != StrokeDirection.None || beat.Cutting != CuttingDirection.None)
            reserve = Math.Max(reserve, 1d);
        foreach (Note note in beat.Notes)
        {
            NoteEffects effects = note.Effects;
            // One note with a hammer-on, pull-off, tie or slide is enough to reserve 1.5, so the
            // search stops at the first match.
            if (effects.HammerOn || effects.PullOff || effects.Tie || effects.Slide != SlideType.None)
            {
                reserve = Math.Max(reserve, 1.5);
                break;
            }
        }
        top -= reserve;
        return top;
    }

    /// <summary>
    /// Mirrors the stem-up registration for stem-down beats, recording the lowest extent on the
    /// Below side. The stem end comes from ComputeStemEnds as an absolute y, so each later addition
    /// is scaled by ss. The stem-up method instead works in spaces and converts at the end.
    /// </summary>
    private void RegisterStemDownBelowOutermostToLedger(Score score, Track track, SystemHit systemHit, double staffTop, double ss)
    {
        bool autoConcertKey = score.AutoConcertKey;
        foreach (Voice voice in AllVoices)
        {
            foreach (MeasureHit measureHit in systemHit.Measures)
            {
                if (measureHit.MeasureIndex < 0 || measureHit.MeasureIndex >= track.Measures.Count)
                    continue;

                List<Beat> beats = track.Measures[measureHit.MeasureIndex].GetBeats(voice);
                KeySignature key = EffectiveKeyForMeasure(score, track, measureHit.MeasureIndex);
                TimeSignature timeSig = TrackChangeExtensions.EffectiveTimeSignatureAt(track, score.TimeSignature, measureHit.MeasureIndex);
                bool[] stemUp = LayoutHelpers.ComputeEffectiveStemUp(beats, timeSig, voice);
                for (int i = 0; i < beats.Count; i++)
                {
                    Beat beat = beats[i];
                    if (beat.IsRest || beat.Notes.Count == 0 || stemUp[i])
                        continue;

                    int lowestStep = int.MaxValue;
                    int highestStep = int.MinValue;
                    bool hasAccent = false;
                    bool hasStaccato = false;
                    foreach (Note note in beat.Notes)
                    {
                        int step = PitchConverter.ToStaffPosition(note.StringIndex, note.Fret, note.Effects.Harmonic, note.Effects.HarmonicTouchFret, track.Tuning, track.CapoFret, autoConcertKey, key).Item1;
                        if (step < lowestStep)
                            lowestStep = step;
                        if (step > highestStep)
                            highestStep = step;
                        if (note.Effects.Accent)
                            hasAccent = true;
                        if (note.Effects.Staccato)
                            hasStaccato = true;
                    }
                    if (highestStep == int.MinValue)
                        continue;

                    // Passed to ComputeStemEnds and true only when a down-stem flag glyph exists
                    // for the duration.
                    bool hasFlag = !string.IsNullOrEmpty(FlagGlyphFor(beat.Duration.Base, false));
                    // Item2 is the stem's lower end for a stem-down beat. Flag reach, the gap and
                    // the articulation heights are added below it in pixels.
                    double bottom = ComputeStemEnds(0d, ss, staffTop, lowestStep, highestStep, false, null, null, hasFlag).Item2;
                    bottom += ss * FlagVisualReachSs(beat.Duration.Base, false);
                    if (hasStaccato || hasAccent)
                        bottom += ss * RenderConstants.ArticulationStemGapInSpaces;
                    if (hasStaccato)
                    {
                        double halfHeight = ArticulationGlyphHalfHeightSs(Smufl.ArticStaccatoBelow);
                        bottom += ss * 2d * halfHeight;
                        if (hasAccent)
                            bottom += ss * RenderConstants.ArticulationStackStepInSpaces;
                    }
                    if (hasAccent)
                    {
                        double halfHeight = ArticulationGlyphHalfHeightSs(Smufl.ArticAccentBelow);
                        bottom += ss * 2d * halfHeight;
                    }
                    _outsideLedger.Update(StaffArea.Staff, StaffSide.Below, voice, measureHit.MeasureIndex, i, bottom);
                }
            }
        }
    }

    /// <summary>
    /// Single-measure form of the multi-measure query.
    /// </summary>
    private double ComputeDynamicAboveYBaseForMeasure(Track track, int measureIdx, double staffTop, double ss, double baseOffsetInSpaces)
    {
        return ComputeDynamicAboveYBaseForMeasures(track, new[] { measureIdx }, staffTop, ss, baseOffsetInSpaces);
    }

    /// <summary>
    /// Like the beat-range query, but never lets the result rise above the header bottom plus the
    /// element's height and a safety gap. With header bottom 100, ss 8, element height 2 and gap g,
    /// y is held at or below 100 + 8·(2+g). A zero height or a missing header (negative infinity)
    /// disables the clamp.
    /// </summary>
    private double ComputeDynamicAboveYBaseForBeatsClamped(Track track, IReadOnlyList<(int, int)> beatRange, double staffTop, double ss, double baseOffsetInSpaces, double clampElementHeightInSpaces)
    {
        double y = ComputeDynamicAboveYBaseForBeats(track, beatRange, staffTop, ss, baseOffsetInSpaces);
        if (clampElementHeightInSpaces > 0d && !double.IsNegativeInfinity(_headerBottomY))
        {
            double minY = _headerBottomY + ss * (clampElementHeightInSpaces + RenderConstants.HeaderToMarkerSafetyGapInSpaces);
            if (y < minY)
                y = minY;
        }
        return y;
    }

    /// <summary>
    /// Builds a (measure, beat) list covering every beat index of every voice in the given
    /// measures. It then finds the highest recorded above-staff extent and returns the higher of
    /// the default position and half a space above that extent. With staffTop 200, ss 8 and offset
    /// 3, the default is 176. A worst of 170 gives min(176, 166) = 166, while a worst of 190 leaves
    /// 176.
    /// </summary>
    private double ComputeDynamicAboveYBaseForMeasures(Track track, IReadOnlyCollection<int> measureIndices, double staffTop, double ss, double baseOffsetInSpaces)
    {
        double baseY = staffTop - ss * baseOffsetInSpaces;
        if (track is null || measureIndices.Count == 0)
            return baseY;

        var beatRange = new List<(int, int)>();
        foreach (int measureIdx in measureIndices)
        {
            if (measureIdx < 0 || measureIdx >= track.Measures.Count)
                continue;

            Measure measure = track.Measures[measureIdx];
            foreach (Voice voice in AllVoices)
            {
                // An empty voice still contributes beat index 0, so the measure is never left out
                // of the range.
                int slots = Math.Max(1, measure.GetBeats(voice).Count);
                for (int beatIdx = 0; beatIdx < slots; beatIdx++)
                    beatRange.Add((measureIdx, beatIdx));
            }
        }

        // Smaller y is higher, so the minimum across voices is the worst. An infinity left
        // unchanged means the ledger had no entry in the range.
        double worst = double.PositiveInfinity;
        foreach (Voice voice in AllVoices)
        {
            double? y = _outsideLedger.GetWorstInRange(StaffArea.Staff, StaffSide.Above, voice, beatRange);
            if (y.HasValue && y.Value < worst)
                worst = y.Value;
        }
        if (double.IsInfinity(worst))
            return baseY;

        double clearY = worst - ss * 0.5;
        return Math.Min(baseY, clearY);
    }

    /// <summary>
    /// Same rule as the measure query, over a range the caller supplies.
    /// </summary>
    private double ComputeDynamicAboveYBaseForBeats(Track track, IReadOnlyList<(int, int)> beatRange, double staffTop, double ss, double baseOffsetInSpaces)
    {
        double baseY = staffTop - ss * baseOffsetInSpaces;
        if (track is null || beatRange.Count == 0)
            return baseY;

        double worst = double.PositiveInfinity;
        foreach (Voice voice in AllVoices)
        {
            double? y = _outsideLedger.GetWorstInRange(StaffArea.Staff, StaffSide.Above, voice, beatRange);
            if (y.HasValue && y.Value < worst)
                worst = y.Value;
        }
        if (double.IsInfinity(worst))
            return baseY;

        double clearY = worst - ss * 0.5;
        return Math.Min(baseY, clearY);
    }

    /// <summary>
    /// System-wide form: the range covers every beat of every valid measure in the system. The
    /// optional clamp keeps the result below the header as in the clamped beat query, and a null
    /// track skips the ledger but still applies the clamp.
    /// </summary>
    private double ComputeDynamicAboveYBase(Track track, SystemHit systemHit, double staffTop, double ss, double baseOffsetInSpaces, double clampElementHeightInSpaces = 0d)
    {
        double baseY = staffTop - ss * baseOffsetInSpaces;
        double result;
        if (track is null)
        {
            result = baseY;
        }
        else
        {
            var beatRange = new List<(int, int)>();
            foreach (MeasureHit measureHit in systemHit.Measures)
            {
                if (measureHit.MeasureIndex < 0 || measureHit.MeasureIndex >= track.Measures.Count)
                    continue;

                Measure measure = track.Measures[measureHit.MeasureIndex];
                foreach (Voice voice in AllVoices)
                {
                    int slots = Math.Max(1, measure.GetBeats(voice).Count);
                    for (int beatIdx = 0; beatIdx < slots; beatIdx++)
                        beatRange.Add((measureHit.MeasureIndex, beatIdx));
                }
            }

            double worst = double.PositiveInfinity;
            foreach (Voice voice in AllVoices)
            {
                double? y = _outsideLedger.GetWorstInRange(StaffArea.Staff, StaffSide.Above, voice, beatRange);
                if (y.HasValue && y.Value < worst)
                    worst = y.Value;
            }

            if (double.IsInfinity(worst))
            {
                result = baseY;
            }
            else
            {
                double clearY = worst - ss * 0.5;
                result = Math.Min(baseY, clearY);
            }
        }

        // Keep the element below the song-information header.
        if (clampElementHeightInSpaces > 0d && !double.IsNegativeInfinity(_headerBottomY))
        {
            double minY = _headerBottomY + ss * (clampElementHeightInSpaces + RenderConstants.HeaderToMarkerSafetyGapInSpaces);
            if (result < minY)
                result = minY;
        }
        return result;
    }

    /// <summary>
    /// Mirror of the above query for the space under the staff. The largest recorded y is the
    /// worst, and Max pushes the result down to half a space below it. With staffBottom 232, ss 8
    /// and offset 2, the default is 248. A worst of 250 gives 254.
    /// </summary>
    private double ComputeDynamicBelowYBase(Track track, SystemHit systemHit, double staffBottom, double ss, double baseOffsetInSpaces)
    {
        double baseY = staffBottom + ss * baseOffsetInSpaces;
        if (track is null)
            return baseY;

        var beatRange = new List<(int, int)>();
        foreach (MeasureHit measureHit in systemHit.Measures)
        {
            if (measureHit.MeasureIndex < 0 || measureHit.MeasureIndex >= track.Measures.Count)
                continue;

            Measure measure = track.Measures[measureHit.MeasureIndex];
            foreach (Voice voice in AllVoices)
            {
                int slots = Math.Max(1, measure.GetBeats(voice).Count);
                for (int beatIdx = 0; beatIdx < slots; beatIdx++)
                    beatRange.Add((measureHit.MeasureIndex, beatIdx));
            }
        }

        double worst = double.NegativeInfinity;
        foreach (Voice voice in AllVoices)
        {
            double? y = _outsideLedger.GetWorstInRange(StaffArea.Staff, StaffSide.Below, voice, beatRange);
            if (y.HasValue && y.Value > worst)
                worst = y.Value;
        }
        if (double.IsNegativeInfinity(worst))
            return baseY;

        double clearY = worst + ss * 0.5;
        return Math.Max(baseY, clearY);
    }

    /// <summary>
    /// Passes layerTopY to the ledger for every beat index of every voice in the given measures,
    /// including index 0 of an empty voice. Later above-staff queries over those beats then see the
    /// layer.
    /// </summary>
    private void PushAboveLayerTopToLedger(Track track, IReadOnlyCollection<int> layerMeasures, double layerTopY)
    {
        if (track is null)
            return;

        foreach (Voice voice in AllVoices)
        {
            foreach (int measureIdx in layerMeasures)
            {
                if (measureIdx < 0 || measureIdx >= track.Measures.Count)
                    continue;

                int slots = Math.Max(1, track.Measures[measureIdx].GetBeats(voice).Count);
                for (int beatIdx = 0; beatIdx < slots; beatIdx++)
                    _outsideLedger.Update(StaffArea.Staff, StaffSide.Above, voice, measureIdx, beatIdx, layerTopY);
            }
        }
    }

    /// <summary>
    /// With no track, the score's key is used with capo 0; otherwise the track's key change and
    /// capo apply, as in DrawNotes.
    /// </summary>
    private static KeySignature EffectiveKeyForMeasure(Score score, Track track, int measureIdx)
    {
        if (track is null)
            return PitchConverter.EffectiveKey(score.KeySignature, 0, score.AutoConcertKey);
        return PitchConverter.EffectiveKey(TrackChangeExtensions.EffectiveKeySignatureAt(track, score.KeySignature, measureIdx), track.CapoFret, score.AutoConcertKey);
    }
}
