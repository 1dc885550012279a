/*
 * Draws legato marks that run from the last beat of one measure to the first beat of the next, on
 * both the tab and the standard staff. DrawCrossMeasureLegato links each measure index to the
 * system and measure layout that placed it, picks the beat pair for each voice, and works out stem
 * direction and slot x positions. It then calls the tab pass and the staff pass. Each pass draws a
 * whole arc, or two half-arcs when a system break falls between the measures, plus slide strokes.
 * Arc apex heights go into _outsideLedger, and H/P labels are collected, thinned by
 * CollapseHpLabels and placed by DrawArcApexLabel. Vibrato runs that cross barlines through linked
 * beats are also found here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GuitarTabBuilder.App.Documents;
using GuitarTabBuilder.Core.Models;
using GuitarTabBuilder.Core.Music;
using GuitarTabBuilder.Core.Style;
using System.Windows;
using System.Windows.Media;

namespace GuitarTabBuilder.App.Rendering;

public sealed partial class ScoreView : FrameworkElement
{
    // ------------------------------------------------------------------
    // Cross-measure legato: ties, hammer-ons, pull-offs and slides whose
    // target is the first beat of the next measure. This pass walks adjacent
    // measure pairs (M, M+1). When both measures sit in the same system the
    // curve is drawn once, spanning the barline. When they fall in different
    // systems a half-curve is drawn out of the source beat and another one
    // leading into the target beat, so the mark is not lost at the break.

    private void DrawCrossMeasureLegato(IRenderSurface dc, GuitarTabBuilder.Core.Models.Score score, Track track)
    {
        // A pair needs two adjacent measures, so with zero or one measure there is nothing to
        // join.
        if (track.Measures.Count < 2)
            return;

        // Each measure index maps to the system that laid it out and its measure hit. If a measure
        // appears in more than one system, the last one written wins. Measures missing from this
        // map are skipped later, so a pair is drawn only when both sides were laid out.
        var measureHits = new Dictionary<int, (SystemHit System, MeasureHit Hit)>(track.Measures.Count);
        foreach (var sh in _systemHits)
        {
            for (int k = 0; k < sh.MeasureCount; k++)
            {
                // Measure k of a system is the absolute measure FirstMeasure + k; for example,
                // FirstMeasure 8 with k 2 gives measure 10. Indices past the track's measure count
                // are dropped.
                int mi = sh.FirstMeasure + k;
                if (mi < track.Measures.Count)
                    measureHits[mi] = (sh, sh.Measures[k]);
            }
        }

        // With no edit cursor, the melody voice counts as active and ShowAllVoices counts as
        // false. Exporting forces every voice to draw at full opacity.
        var activeVoice = EditCursor?.CurrentVoice ?? Voice.Melody;
        bool showAll = (EditCursor?.ShowAllVoices ?? false) || _exporting;
        var staffSpace = PageMetrics.StaffSpace;
        var tabSpace = PageMetrics.TabSpace;

        // Visits each adjacent pair (mi, mi+1). With 5 measures that is the pairs 0–1, 1–2, 2–3
        // and 3–4.
        for (int mi = 0; mi + 1 < track.Measures.Count; mi++)
        {
            if (!measureHits.TryGetValue(mi, out var src)) continue;
            if (!measureHits.TryGetValue(mi + 1, out var nxt)) continue;
            // The same SystemHit instance means both measures sit on one line, so a single arc can
            // span the barline. Otherwise each pass draws a stub on each side of the break.
            bool sameSystem = ReferenceEquals(src.System, nxt.System);
            // Keys are resolved per measure, so a key change at the barline moves the target notes
            // to their own staff positions.
            var srcKey = EffectiveKeyForMeasure(score, track, mi);
            var nxtKey = EffectiveKeyForMeasure(score, track, mi + 1);

            foreach (var voice in AllVoices)
            {
                bool isActive = showAll || voice == activeVoice;

                var srcBeats = track.Measures[mi].GetBeats(voice);
                var nxtBeats = track.Measures[mi + 1].GetBeats(voice);
                // A voice with no beats in either measure has no pair to join.
                if (srcBeats.Count == 0 || nxtBeats.Count == 0) continue;

                // Only the last beat of measure M and the first beat of measure M+1 take part in
                // this pass.
                var srcBeat = srcBeats[^1];
                var tgtBeat = nxtBeats[0];
                // A rest on either side means there is no note to attach a mark to.
                if (srcBeat.IsRest || tgtBeat.IsRest) continue;

                // Cheap filter that skips the layout work below unless at least one source note
                // has a tie, hammer-on, pull-off or slide. The tab pass later acts only on
                // hammer-ons, pull-offs and slides, while the staff pass also draws ties.
                bool hasInterested = false;
                foreach (var sn in srcBeat.Notes)
                {
                    var fx = sn.Effects;
                    if (fx.Tie || fx.HammerOn || fx.PullOff || fx.Slide != SlideType.None)
                    { hasInterested = true; break; }
                }
                if (!hasInterested) continue;

                // Stem direction for the anchor must come from the full voice
                // beat list, not a single beat: the stem-continuity pass reads
                // the neighbouring beats as context.
                var timeSignature = track.EffectiveTimeSignatureAt(score.TimeSignature, mi);
                var voiceStemUp = LayoutHelpers.ComputeEffectiveStemUp(
                    srcBeats, timeSignature, voice);
                // Takes the stem flag for the last source beat. Both passes curve their marks away
                // from the stem (curveDown = !stemUp).
                bool srcStemUp = voiceStemUp[srcBeats.Count - 1];

                // Layout slots of the last source beat and the first target beat.
                var srcBeatSlots = MapVoiceBeatsToSlots(srcBeats, src.Hit);
                var tgtBeatSlots = MapVoiceBeatsToSlots(nxtBeats, nxt.Hit);
                int srcSlotIdx = srcBeatSlots[srcBeats.Count - 1];
                int tgtSlotIdx = tgtBeatSlots[0];
                if (srcSlotIdx < 0 || srcSlotIdx >= src.Hit.Slots.Length) continue;
                if (tgtSlotIdx < 0 || tgtSlotIdx >= nxt.Hit.Slots.Length) continue;
                // Both ends anchor at the left edge of their slot.
                double srcX = src.Hit.Slots[srcSlotIdx].LeftX;
                double tgtX = nxt.Hit.Slots[tgtSlotIdx].LeftX;
                // These beat indices are only used as ledger keys: the last beat of M and beat 0
                // of M+1.
                int srcBeatIdx = srcBeats.Count - 1;
                int tgtBeatIdx = 0;

                // Inactive voices render as light ghosts so cross-measure
                // legato details stay paired with their dimmed voice.
                bool dimmed = !isActive;

                // The opacity push wraps both passes and must be balanced by the Pop below. Any
                // extra early exit between them would leave the surface dimmed.
                if (dimmed) dc.PushOpacity(RenderConstants.MutedVoiceOpacity);
                // The tab pass runs first, then the staff pass. Each one uses the top edge and
                // spacing of its own area in each system.
                DrawCrossMeasureTabPair(
                    dc, srcBeat, tgtBeat, src.Hit, nxt.Hit,
                    src.System.TabTop, nxt.System.TabTop,
                    srcX, tgtX, tabSpace,
                    sameSystem, srcStemUp, voice,
                    srcBeatIdx, tgtBeatIdx,
                    InkBrush);
                DrawCrossMeasureStaffPair(
                    dc, track, srcBeat, tgtBeat, src.Hit, nxt.Hit,
                    src.System.StaffTop, nxt.System.StaffTop,
                    srcX, tgtX, staffSpace, srcKey, nxtKey,
                    score.AutoConcertKey, sameSystem, srcStemUp, voice,
                    srcBeatIdx, tgtBeatIdx, InkBrush);
                if (dimmed) dc.Pop();
            }
        }
    }

    /// <summary>
    /// Draws the tab-side marks for one beat pair. Ties are ignored here; only hammer-ons,
    /// pull-offs and slides whose target note lies on the same string are drawn. Hammer/pull arcs
    /// sit arcOffset off the string line on the side away from the stem, and are split into two
    /// stubs across a system break. Slides get a diagonal stroke, or two short strokes when split.
    /// After the note loop, collected H/P labels are drawn and then a single "S" label for the
    /// slides.
    /// </summary>
    private void DrawCrossMeasureTabPair(
        IRenderSurface dc, Beat srcBeat, Beat tgtBeat, MeasureHit srcMh, MeasureHit tgtMh,
        double srcTabTop, double tgtTabTop, double srcX, double tgtX, double tss,
        bool sameSystem, bool voiceStemUp, Voice voice, int srcBeatIdx, int tgtBeatIdx, Brush brush)
    {
        double dpi = Dpi;
        // Stem down means the curve bulges downward and the ledger side is Below; stem up gives
        // Above.
        bool curveDown = !voiceStemUp;
        var side = curveDown ? StaffSide.Below : StaffSide.Above;
        // The vertical gap between the string line and the arc endpoints, as a fraction of tab
        // spacing. yOffset applies it toward the bulging side.
        double arcOffset = tss * RenderConstants.LegatoArcTabAnchorOffsetRatio;
        // The length of each half-arc drawn at a system break, measured in tab spaces.
        double stubLength = tss * RenderConstants.LegatoArcSystemBreakExtensionInSpaces;
        double yOffset = curveDown ? arcOffset : -arcOffset;
        // The slide stroke is 0.15 tab spaces thick. Freezing the WPF pen makes it unmodifiable
        // for the many DrawLine calls.
        var slidePen = new Pen(brush, tss * 0.15);
        slidePen.Freeze();

        // The smallest y of any same-system slide stroke. It stays +infinity when none is drawn,
        // and that gates the centred "S" label below.
        double slideTopY = double.PositiveInfinity;
        // Seeded with the infinity that any real value replaces. Each seed then keeps the
        // outermost y on the curve side: the maximum when curving down, the minimum when curving
        // up.
        double tgtSlideEdgeY = curveDown ? double.NegativeInfinity : double.PositiveInfinity;
        double srcSlideEdgeY = curveDown ? double.NegativeInfinity : double.PositiveInfinity;
        double srcSlideMidX = 0.0;
        bool hasBrokenSlide = false;
        // Whole-arc and target-stub labels share one list, while source-stub labels get their own.
        // This way each collapse only compares labels drawn at one location.
        var labels = new List<(string, double, double)>();
        var srcStubLabels = new List<(string, double, double)>();

        foreach (var note in srcBeat.Notes)
        {
            var fx = note.Effects;
            bool isHammerPull = fx.HammerOn || fx.PullOff;
            bool isSlide = fx.Slide != SlideType.None;
            if (!isHammerPull && !isSlide) continue;

            // The target is the first note on the same string in the target beat. A source note
            // with no such partner draws nothing.
            var target = tgtBeat.Notes.FirstOrDefault(n => n.StringIndex == note.StringIndex);
            if (target is null) continue;

            // String i lies i tab spaces below TabTop. For example, with TabTop 100, tss 8 and
            // string 2, the line is at y 116, and yOffset then moves it toward the curve side.
            double srcY = srcTabTop + note.StringIndex * tss + yOffset;
            double tgtY = tgtTabTop + target.StringIndex * tss + yOffset;
            // Computed once per note and reused for both stubs when the arc is split.
            string? label = HammerPullLabel(fx, note, target);

            if (isHammerPull)
            {
                if (sameSystem)
                {
                    var start = new Point(srcX, srcY);
                    var end = new Point(tgtX, tgtY);
                    LegatoArcRenderer.DrawArc(dc, brush, start, end, curveDown, tss);
                    double apexY = LegatoArcRenderer.ComputeArcApexY(start, end, curveDown, tss);
                    // The same apex y is recorded for both beats, so later items outside the staff
                    // on either side of the barline clear the arc.
                    _outsideLedger.Update(StaffArea.Tab, side, voice, srcMh.MeasureIndex, srcBeatIdx, apexY);
                    _outsideLedger.Update(StaffArea.Tab, side, voice, tgtMh.MeasureIndex, tgtBeatIdx, apexY);
                    if (label != null)
                    {
                        var (labelX, labelY) = ComputeArcApex(srcX, srcY, tgtX, tgtY, tss, curveDown);
                        labels.Add((label, labelX, labelY));
                    }
                }
                else
                {
                    // The source stub stays flat at srcY and runs from the note past the measure's
                    // right edge by stubLength.
                    double stubEndX = srcMh.Right + stubLength;
                    var srcStart = new Point(srcX, srcY);
                    var srcEnd = new Point(stubEndX, srcY);
                    LegatoArcRenderer.DrawArc(dc, brush, srcStart, srcEnd, curveDown, tss);
                    double srcApexY = LegatoArcRenderer.ComputeArcApexY(srcStart, srcEnd, curveDown, tss);
                    _outsideLedger.Update(StaffArea.Tab, side, voice, srcMh.MeasureIndex, srcBeatIdx, srcApexY);

                    // The target stub starts stubLength before the note, but never closer to the
                    // measure's left edge than the minimum lead. When tgtX is near that edge, the
                    // start is clamped and the stub gets shorter.
                    double stubStartX = Math.Max(tgtX - stubLength, tgtMh.Left + tss * RenderConstants.LegatoArcLeadStartMinFromBarlineInSpaces);
                    var tgtStart = new Point(stubStartX, tgtY);
                    var tgtEnd = new Point(tgtX, tgtY);
                    LegatoArcRenderer.DrawArc(dc, brush, tgtStart, tgtEnd, curveDown, tss);
                    double tgtApexY = LegatoArcRenderer.ComputeArcApexY(tgtStart, tgtEnd, curveDown, tss);
                    _outsideLedger.Update(StaffArea.Tab, side, voice, tgtMh.MeasureIndex, tgtBeatIdx, tgtApexY);

                    if (label != null)
                    {
                        // Each stub carries its own copy of the label at its own apex: the target
                        // copy goes into labels, the source copy into srcStubLabels.
                        var (tgtLabelX, tgtLabelY) = ComputeArcApex(stubStartX, tgtY, tgtX, tgtY, tss, curveDown);
                        labels.Add((label, tgtLabelX, tgtLabelY));
                        var (srcLabelX, srcLabelY) = ComputeArcApex(srcX, srcY, stubEndX, srcY, tss, curveDown);
                        srcStubLabels.Add((label, srcLabelX, srcLabelY));
                    }
                }
            }

            // A slide between equal frets has no direction, so nothing is drawn for it.
            if (isSlide && target.Fret != note.Fret)
            {
                if (sameSystem)
                {
                    bool upward = fx.Slide.IsUpward();
                    // The same-system slide is centred between the beats and spans 60% of the gap,
                    // rising or falling 0.4 tab spaces around the string line. For example, srcX
                    // 100 and tgtX 200 give a stroke from x 120 to 180.
                    double midX = (srcX + tgtX) * 0.5;
                    double lineY = srcTabTop + note.StringIndex * tss;
                    double halfWidth = (tgtX - srcX) * 0.3;
                    double halfRise = tss * 0.4;
                    Point from, to;
                    if (upward)
                    {
                        from = new Point(midX - halfWidth, lineY + halfRise);
                        to = new Point(midX + halfWidth, lineY - halfRise);
                    }
                    else
                    {
                        from = new Point(midX - halfWidth, lineY - halfRise);
                        to = new Point(midX + halfWidth, lineY + halfRise);
                    }
                    dc.DrawLine(slidePen, from, to);
                    // Keeps the topmost end point of every slide stroke, which the single "S"
                    // label is placed from.
                    slideTopY = Math.Min(slideTopY, Math.Min(from.Y, to.Y));
                }
                else
                {
                    bool upward = fx.Slide.IsUpward();
                    // A split slide draws a 0.9-space diagonal after the source fret number and
                    // another one ending before the target fret number. Each keeps a 0.25-space
                    // gap from the half-width of the measured fret text.
                    double slideLength = tss * 0.9;
                    double halfRise = tss * 0.5;
                    double gap = tss * 0.25;

                    var srcFretText = TextHelpers.Make(note.Fret.ToString(), FontResources.TextFont, RenderConstants.FretFontSize,
                        brush, dpi, FontWeights.SemiBold, null, TextAlignment.Left);
                    double srcLineY = srcTabTop + note.StringIndex * tss;
                    // The stroke starts half the source fret number's width plus the gap to the
                    // right of srcX, so its position depends on the number of digits.
                    double srcStartX = srcX + srcFretText.Width / 2.0 + gap;
                    double srcEndX = srcStartX + slideLength;
                    if (upward)
                        dc.DrawLine(slidePen, new Point(srcStartX, srcLineY + halfRise), new Point(srcEndX, srcLineY - halfRise));
                    else
                        dc.DrawLine(slidePen, new Point(srcStartX, srcLineY - halfRise), new Point(srcEndX, srcLineY + halfRise));
                    // Takes the slash end on the curve side. Only the most outward source edge and
                    // its stroke midpoint are kept, for the source "S" label.
                    double srcEdge = curveDown ? srcLineY + halfRise : srcLineY - halfRise;
                    if (curveDown ? srcEdge > srcSlideEdgeY : srcEdge < srcSlideEdgeY)
                    {
                        srcSlideEdgeY = srcEdge;
                        srcSlideMidX = (srcStartX + srcEndX) / 2.0;
                    }

                    var tgtFretText = TextHelpers.Make(target.Fret.ToString(), FontResources.TextFont, RenderConstants.FretFontSize,
                        brush, dpi, FontWeights.SemiBold, null, TextAlignment.Left);
                    double tgtLineY = tgtTabTop + target.StringIndex * tss;
                    double tgtEndX = tgtX - tgtFretText.Width / 2.0 - gap;
                    double tgtStartX = tgtEndX - slideLength;
                    if (upward)
                        dc.DrawLine(slidePen, new Point(tgtStartX, tgtLineY + halfRise), new Point(tgtEndX, tgtLineY - halfRise));
                    else
                        dc.DrawLine(slidePen, new Point(tgtStartX, tgtLineY - halfRise), new Point(tgtEndX, tgtLineY + halfRise));
                    // On the target side the string line itself is tracked, not the slash end, so
                    // the label below is placed by adding pad from that line.
                    tgtSlideEdgeY = curveDown ? Math.Max(tgtSlideEdgeY, tgtLineY) : Math.Min(tgtSlideEdgeY, tgtLineY);
                    hasBrokenSlide = true;
                }
            }
        }

        // Labels are drawn after the note loop, so the collapse sees every note in the chord at
        // once.
        foreach (var (text, labelX, labelY) in CollapseHpLabels(labels, curveDown))
            DrawArcApexLabel(dc, text, labelX, labelY, tss, curveDown, brush, dpi, FontSizes.Tab.LegatoLabel);
        foreach (var (text, labelX, labelY) in CollapseHpLabels(srcStubLabels, curveDown))
            DrawArcApexLabel(dc, text, labelX, labelY, tss, curveDown, brush, dpi, FontSizes.Tab.LegatoLabel);

        // For one system, a single "S" is centred between the beats, 0.3 spaces above the highest
        // slide point. The early return skips the split-system block.
        if (sameSystem && !double.IsPositiveInfinity(slideTopY))
        {
            var slideText = TextHelpers.Make("S", FontResources.TextFont, FontSizes.Tab.LegatoLabel,
                brush, dpi, FontWeights.SemiBold, null, TextAlignment.Left);
            double textX = (srcX + tgtX) * 0.5 - slideText.Width * 0.5;
            double textY = slideTopY - tss * 0.3 - slideText.Height;
            dc.DrawText(slideText, new Point(textX, textY));
            return;
        }

        if (!sameSystem && hasBrokenSlide)
        {
            var slideText = TextHelpers.Make("S", FontResources.TextFont, FontSizes.Tab.LegatoLabel,
                brush, dpi, FontWeights.SemiBold, null, TextAlignment.Left);
            double pad = tss * 0.5;
            // The target "S" is centred on the stub midpoint but kept at least pad inside the
            // measure's left edge. Vertically it sits pad beyond the tracked string line on the
            // curve side.
            double tgtTextX = Math.Max(tgtX - stubLength * 0.5, tgtMh.Left + pad) - slideText.Width * 0.5;
            double tgtTextY = curveDown ? tgtSlideEdgeY + pad : tgtSlideEdgeY - pad - slideText.Height;
            dc.DrawText(slideText, new Point(tgtTextX, tgtTextY));
            // Guards against an infinite seed. Any drawn split slide replaces it, because its
            // first edge compares past infinity.
            if (!double.IsInfinity(srcSlideEdgeY))
            {
                double srcTextX = srcSlideMidX - slideText.Width * 0.5;
                double srcTextY = curveDown ? srcSlideEdgeY + pad : srcSlideEdgeY - pad - slideText.Height;
                dc.DrawText(slideText, new Point(srcTextX, srcTextY));
            }
        }
    }

    /// <summary>
    /// Draws the standard-staff marks for one beat pair, using the same scheme as the tab pass,
    /// with three differences. Ties are drawn along with hammer-ons and pull-offs. Note heights
    /// come from pitch and key rather than string number. A same-system slide is a straight line
    /// from one notehead toward the other instead of a fixed slash.
    /// </summary>
    private void DrawCrossMeasureStaffPair(
        IRenderSurface dc, Track track, Beat srcBeat, Beat tgtBeat, MeasureHit srcMh, MeasureHit tgtMh,
        double srcStaffTop, double tgtStaffTop, double srcX, double tgtX, double ss,
        KeySignature srcKey, KeySignature tgtKey, bool autoConcertKey, bool sameSystem, bool voiceStemUp,
        Voice voice, int srcBeatIdx, int tgtBeatIdx, Brush brush)
    {
        double dpi = Dpi;
        bool curveDown = !voiceStemUp;
        var side = curveDown ? StaffSide.Below : StaffSide.Above;
        double arcOffset = ss * RenderConstants.LegatoArcStaffAnchorOffsetRatio;
        double yOffset = curveDown ? arcOffset : -arcOffset;
        double stubLength = ss * RenderConstants.LegatoArcSystemBreakExtensionInSpaces;
        var slidePen = new Pen(brush, ss * 0.15);
        slidePen.Freeze();

        double slideEdgeY = curveDown ? double.NegativeInfinity : double.PositiveInfinity;
        double tgtSlideEdgeY = curveDown ? double.NegativeInfinity : double.PositiveInfinity;
        double srcSlideEdgeY = curveDown ? double.NegativeInfinity : double.PositiveInfinity;
        double srcSlideMidX = 0.0;
        bool hasSlide = false;
        bool hasBrokenSlide = false;
        var labels = new List<(string, double, double)>();
        var srcStubLabels = new List<(string, double, double)>();

        foreach (var note in srcBeat.Notes)
        {
            var fx = note.Effects;
            // Unlike the tab pass, ties produce arcs here as well.
            bool isLegato = fx.Tie || fx.HammerOn || fx.PullOff;
            bool isSlide = fx.Slide != SlideType.None;
            if (!isLegato && !isSlide) continue;

            var target = tgtBeat.Notes.FirstOrDefault(n => n.StringIndex == note.StringIndex);
            if (target is null) continue;

            // Item1 of ToStaffPosition is the staff step for the note, worked out from string,
            // fret, harmonic, tuning, capo, the concert-key flag and that measure's own key.
            // StepToY then converts the step to y within that system's staff.
            int srcStep = PitchConverter.ToStaffPosition(note.StringIndex, note.Fret, note.Effects.Harmonic,
                note.Effects.HarmonicTouchFret, track.Tuning, track.CapoFret, autoConcertKey, srcKey).Item1;
            int tgtStep = PitchConverter.ToStaffPosition(target.StringIndex, target.Fret, target.Effects.Harmonic,
                target.Effects.HarmonicTouchFret, track.Tuning, track.CapoFret, autoConcertKey, tgtKey).Item1;
            double srcNoteY = StaffPitch.StepToY(srcStep, srcStaffTop, ss);
            double tgtNoteY = StaffPitch.StepToY(tgtStep, tgtStaffTop, ss);
            // The arc endpoints sit arcOffset off the notehead centre toward the curve side. The
            // slide code below uses the unshifted notehead y values.
            double srcY = srcNoteY + yOffset;
            double tgtY = tgtNoteY + yOffset;
            string? label = HammerPullLabel(fx, note, target);

            if (isLegato)
            {
                if (sameSystem)
                {
                    var start = new Point(srcX, srcY);
                    var end = new Point(tgtX, tgtY);
                    LegatoArcRenderer.DrawArc(dc, brush, start, end, curveDown, ss);
                    double apexY = LegatoArcRenderer.ComputeArcApexY(start, end, curveDown, ss);
                    _outsideLedger.Update(StaffArea.Staff, side, voice, srcMh.MeasureIndex, srcBeatIdx, apexY);
                    _outsideLedger.Update(StaffArea.Staff, side, voice, tgtMh.MeasureIndex, tgtBeatIdx, apexY);
                    if (label != null)
                    {
                        var (labelX, labelY) = ComputeArcApex(srcX, srcY, tgtX, tgtY, ss, curveDown);
                        labels.Add((label, labelX, labelY));
                    }
                }
                else
                {
                    double stubEndX = srcMh.Right + stubLength;
                    var srcStart = new Point(srcX, srcY);
                    var srcEnd = new Point(stubEndX, srcY);
                    LegatoArcRenderer.DrawArc(dc, brush, srcStart, srcEnd, curveDown, ss);
                    double srcApexY = LegatoArcRenderer.ComputeArcApexY(srcStart, srcEnd, curveDown, ss);
                    _outsideLedger.Update(StaffArea.Staff, side, voice, srcMh.MeasureIndex, srcBeatIdx, srcApexY);

                    double stubStartX = Math.Max(tgtX - stubLength, tgtMh.Left + ss * RenderConstants.LegatoArcLeadStartMinFromBarlineInSpaces);
                    var tgtStart = new Point(stubStartX, tgtY);
                    var tgtEnd = new Point(tgtX, tgtY);
                    LegatoArcRenderer.DrawArc(dc, brush, tgtStart, tgtEnd, curveDown, ss);
                    double tgtApexY = LegatoArcRenderer.ComputeArcApexY(tgtStart, tgtEnd, curveDown, ss);
                    _outsideLedger.Update(StaffArea.Staff, side, voice, tgtMh.MeasureIndex, tgtBeatIdx, tgtApexY);

                    if (label != null)
                    {
                        var (tgtLabelX, tgtLabelY) = ComputeArcApex(stubStartX, tgtY, tgtX, tgtY, ss, curveDown);
                        labels.Add((label, tgtLabelX, tgtLabelY));
                        var (srcLabelX, srcLabelY) = ComputeArcApex(srcX, srcY, stubEndX, srcY, ss, curveDown);
                        srcStubLabels.Add((label, srcLabelX, srcLabelY));
                    }
                }
            }

            if (isSlide && target.Fret != note.Fret)
            {
                if (sameSystem)
                {
                    // The line is shortened by 0.4 staff spaces at each end along its own
                    // direction. For example, with dx 30, dy 40 and ss 10, the length is 50, the
                    // unit vector is (0.6, 0.8), and the start moves by (2.4, 3.2). Lines shorter
                    // than two insets are skipped because their ends would cross.
                    double inset = ss * 0.4;
                    double dx = tgtX - srcX;
                    double dy = tgtNoteY - srcNoteY;
                    double length = Math.Sqrt(dx * dx + dy * dy);
                    if (length >= inset * 2.0)
                    {
                        double ux = dx / length;
                        double uy = dy / length;
                        var from = new Point(srcX + ux * inset, srcNoteY + uy * inset);
                        var to = new Point(tgtX - ux * inset, tgtNoteY - uy * inset);
                        dc.DrawLine(slidePen, from, to);
                        hasSlide = true;
                        // Tracks the outermost stroke end on the curve side, and the "S" label
                        // sits beyond it.
                        slideEdgeY = curveDown
                            ? Math.Max(slideEdgeY, Math.Max(from.Y, to.Y))
                            : Math.Min(slideEdgeY, Math.Min(from.Y, to.Y));
                    }
                }
                else
                {
                    bool upward = fx.Slide.IsUpward();
                    // Split staff slides are spaced from the notehead half-width instead of from a
                    // measured fret-number width.
                    double headHalfWidth = ss * RenderConstants.NoteheadHalfWidthInSpaces;
                    double slideLength = ss * 0.9;
                    double halfRise = ss * 0.5;
                    double gap = ss * 0.25;

                    double srcStartX = srcX + headHalfWidth + gap;
                    double srcEndX = srcStartX + slideLength;
                    if (upward)
                        dc.DrawLine(slidePen, new Point(srcStartX, srcNoteY + halfRise), new Point(srcEndX, srcNoteY - halfRise));
                    else
                        dc.DrawLine(slidePen, new Point(srcStartX, srcNoteY - halfRise), new Point(srcEndX, srcNoteY + halfRise));
                    double srcEdge = curveDown ? srcNoteY + halfRise : srcNoteY - halfRise;
                    if (curveDown ? srcEdge > srcSlideEdgeY : srcEdge < srcSlideEdgeY)
                    {
                        srcSlideEdgeY = srcEdge;
                        srcSlideMidX = (srcStartX + srcEndX) / 2.0;
                    }

                    double tgtEndX = tgtX - headHalfWidth - gap;
                    double tgtStartX = tgtEndX - slideLength;
                    if (upward)
                        dc.DrawLine(slidePen, new Point(tgtStartX, tgtNoteY + halfRise), new Point(tgtEndX, tgtNoteY - halfRise));
                    else
                        dc.DrawLine(slidePen, new Point(tgtStartX, tgtNoteY - halfRise), new Point(tgtEndX, tgtNoteY + halfRise));
                    tgtSlideEdgeY = curveDown ? Math.Max(tgtSlideEdgeY, tgtNoteY) : Math.Min(tgtSlideEdgeY, tgtNoteY);
                    hasBrokenSlide = true;
                }
            }
        }

        foreach (var (text, labelX, labelY) in CollapseHpLabels(labels, curveDown))
            DrawArcApexLabel(dc, text, labelX, labelY, ss, curveDown, brush, dpi, FontSizes.Tab.LegatoLabel);
        foreach (var (text, labelX, labelY) in CollapseHpLabels(srcStubLabels, curveDown))
            DrawArcApexLabel(dc, text, labelX, labelY, ss, curveDown, brush, dpi, FontSizes.Tab.LegatoLabel);

        if (sameSystem && hasSlide)
        {
            var slideText = TextHelpers.Make("S", FontResources.TextFont, FontSizes.Tab.LegatoLabel,
                brush, dpi, FontWeights.SemiBold, null, TextAlignment.Left);
            double textX = (srcX + tgtX) * 0.5 - slideText.Width * 0.5;
            // Unlike the tab pass, the same-system "S" here goes on the curve side, 0.3 spaces
            // beyond the outermost stroke end.
            double textY = curveDown ? slideEdgeY + ss * 0.3 : slideEdgeY - ss * 0.3 - slideText.Height;
            dc.DrawText(slideText, new Point(textX, textY));
            return;
        }

        if (!sameSystem && hasBrokenSlide)
        {
            var slideText = TextHelpers.Make("S", FontResources.TextFont, FontSizes.Tab.LegatoLabel,
                brush, dpi, FontWeights.SemiBold, null, TextAlignment.Left);
            double pad = ss * 0.5;
            // The target "S" is centred on the stub midpoint but kept at least pad inside the
            // measure's left edge, then offset pad beyond the target notehead y.
            double tgtTextX = Math.Max(tgtX - stubLength * 0.5, tgtMh.Left + pad) - slideText.Width * 0.5;
            double tgtTextY = curveDown ? tgtSlideEdgeY + pad : tgtSlideEdgeY - pad - slideText.Height;
            dc.DrawText(slideText, new Point(tgtTextX, tgtTextY));
            if (!double.IsInfinity(srcSlideEdgeY))
            {
                double srcTextX = srcSlideMidX - slideText.Width * 0.5;
                double srcTextY = curveDown ? srcSlideEdgeY + pad : srcSlideEdgeY - pad - slideText.Height;
                dc.DrawText(slideText, new Point(srcTextX, srcTextY));
            }
        }
    }

    /// <summary>
    /// "H" for a hammer-on to a higher fret, "P" for a pull-off to a lower one;
    /// null when the note has neither effect or both frets are the same.
    /// </summary>
    private static string? HammerPullLabel(NoteEffects fx, Note source, Note target)
    {
        if (!fx.HammerOn && !fx.PullOff)
            return null;
        if (target.Fret == source.Fret)
            return null;
        // The label follows the fret direction, not which flag is set. For example, a note flagged
        // HammerOn going from fret 7 to fret 5 gets "P".
        return target.Fret > source.Fret ? "H" : "P";
    }

    /// <summary>
    /// When every label in a chord reads the same, keeps only the outermost one.
    /// </summary>
    private static List<(string, double, double)> CollapseHpLabels(List<(string, double, double)> labels, bool curveDown)
    {
        // Zero or one label is returned as the same list instance.
        if (labels.Count <= 1)
            return labels;

        // Any label whose text differs from the first keeps every label; for example, H, H, P
        // draws all three.
        for (int i = 1; i < labels.Count; i++)
        {
            if (labels[i].Item1 != labels[0].Item1)
                return labels;
        }

        // The outermost label has the largest y when curving down and the smallest when curving
        // up. Equal values keep the earliest label.
        var outermost = labels[0];
        for (int i = 1; i < labels.Count; i++)
        {
            if (curveDown ? labels[i].Item3 > outermost.Item3 : labels[i].Item3 < outermost.Item3)
                outermost = labels[i];
        }
        return new List<(string, double, double)> { outermost };
    }

    /// <summary>
    /// Returns the chord midpoint pushed along the unit normal by a sag of length ×
    /// LegatoArcHeightRatio, clamped between the minimum and maximum heights in spaces. For a
    /// left-to-right horizontal chord (dy 0, dx &gt; 0) the normal is (0, sign), so curveDown moves
    /// the point down by sag.
    /// </summary>
    private static (double, double) ComputeArcApex(double sx, double sy, double tx, double ty, double refSpace, bool curveDown)
    {
        double dx = tx - sx;
        double dy = ty - sy;
        double length = Math.Sqrt(dx * dx + dy * dy);
        // Coincident endpoints have no normal, so the midpoint is returned instead of dividing by
        // zero.
        if (length < 1e-6)
            return ((sx + tx) * 0.5, (sy + ty) * 0.5);

        double sag = length * RenderConstants.LegatoArcHeightRatio;
        double minSag = RenderConstants.LegatoArcMinHeightInSpaces * refSpace;
        double maxSag = RenderConstants.LegatoArcMaxHeightInSpaces * refSpace;
        if (sag < minSag) sag = minSag;
        if (sag > maxSag) sag = maxSag;

        double sign = curveDown ? 1.0 : -1.0;
        double nx = -dy / length * sign;
        double ny = dx / length * sign;
        double midX = (sx + tx) * 0.5;
        double midY = (sy + ty) * 0.5;
        return (midX + nx * sag, midY + ny * sag);
    }

    /// <summary>
    /// Centres the label horizontally on the apex. Vertically, the centre of the visible ink sits a
    /// gap beyond the apex on the curve side, so the glyph clears the arc whatever its line-box
    /// padding.
    /// </summary>
    private static void DrawArcApexLabel(IRenderSurface dc, string label, double apexX, double apexY, double refSpace,
        bool curveDown, Brush brush, double dpi, double labelSize)
    {
        var text = TextHelpers.Make(label, FontResources.TextFont, labelSize, brush, dpi,
            FontWeights.SemiBold, null, TextAlignment.Left);
        var bounds = GlyphPlacement.GetVisualBounds(text);
        double halfInk = bounds.Height * 0.5;
        double clearance = refSpace * RenderConstants.LegatoLabelGapRatio;
        // The half ink height uses the visual bounds, but the draw origin below subtracts half of
        // the full text height. The ink centre therefore lands on centerY only as far as the ink
        // is centred in the text box.
        double centerY = curveDown ? apexY + clearance + halfInk : apexY - clearance - halfInk;
        double x = apexX - text.Width * 0.5;
        double y = centerY - text.Height * 0.5;
        dc.DrawText(text, new Point(x, y));
    }

    /// <summary>
    /// Detects vibrato glyph runs for one voice. A run may cross a barline through tied beats.
    /// </summary>
    private static List<VibratoRun> DetectVibratoRuns(Track track, Voice voice)
    {
        // Flattens every beat of the voice across all measures into one sequence, so a run can
        // step from a measure's last beat into the next measure's first.
        var runs = new List<VibratoRun>();
        var beats = new List<(int MeasureIdx, int BeatIdx, Beat Beat)>();
        for (int mi = 0; mi < track.Measures.Count; mi++)
        {
            var mBeats = track.Measures[mi].GetBeats(voice);
            for (int bi = 0; bi < mBeats.Count; bi++)
                beats.Add((mi, bi, mBeats[bi]));
        }

        int i = 0;
        while (i < beats.Count)
        {
            // A run can only start on a beat that has vibrato; any other beat is passed over.
            if (!HasBeatVibrato(beats[i].Beat)) { i++; continue; }

            int end = i;
            // Extends the run while IsTiedVibratoLink holds between each beat and the next one in
            // the flattened order.
            while (end + 1 < beats.Count && IsTiedVibratoLink(beats[end].Beat, beats[end + 1].Beat))
                end++;

            // A run stores its start and end as measure and beat index pairs; a single beat gives
            // equal start and end.
            runs.Add(new VibratoRun(
                beats[i].MeasureIdx, beats[i].BeatIdx,
                beats[end].MeasureIdx, beats[end].BeatIdx));
            // Scanning resumes after the run's last beat, so no beat belongs to two runs.
            i = end + 1;
        }
        return runs;
    }

    /// <summary>
    /// A rest never counts. Any single note with the vibrato effect marks the whole beat.
    /// </summary>
    private static bool HasBeatVibrato(Beat beat) =>
        !beat.IsRest && beat.Notes.Any(n => n.Effects.Vibrato);
}
