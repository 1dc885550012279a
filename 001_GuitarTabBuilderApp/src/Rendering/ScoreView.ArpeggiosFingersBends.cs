/*
 * Draws per-measure ornaments on the staff and tab, each at the notes of a slot or beat. These are
 * arpeggio wavy lines, cutting arrows, left- and right-hand finger labels, slide lines with an "S"
 * label, bend arcs with amount labels, and tab harmonic markers and labels. Every method positions
 * marks from the MeasureHit slots (LeftX and TimePosition), the staff and tab tops, and the space
 * sizes ss and tss, turning notes into staff Y via PitchConverter and StaffPitch. The staff
 * left-finger fallback, right-finger, slide and bend drawers record outer ink edges per beat and
 * side in _outsideLedger. Right fingers read the ledger to stack beyond earlier marks, so they
 * must draw after the marks they should clear. Cuttings are skipped on any slot that also has an
 * arpeggio.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using GuitarTabBuilder.Core;
using GuitarTabBuilder.Core.Models;
using GuitarTabBuilder.Core.Music;
using GuitarTabBuilder.Core.Style;

namespace GuitarTabBuilder.App.Rendering;

public sealed partial class ScoreView : FrameworkElement
{
    // ---- Arpeggio symbol (wavy line) ----------------------------------------
    // The wavy line spans the notes of the slot, once on the staff and once on the tab,
    // with an arrowhead at the end the arpeggio runs towards.

    private void DrawMeasureArpeggios(IRenderSurface dc, Track track, Measure measure,
        MeasureHit mh, double staffTop, double tabTop, double ss, double tss,
        KeySignature key, bool autoConcertKey, Brush brush)
    {
        // On the tab the symbol sits a fixed gap left of the slot. On the staff its offset depends
        // on the chord's left reach and on any finger column.
        double notePad = tss * RenderConstants.ArpeggioTabGapFromChordInSpaces;
        double symbolPadY = ss * RenderConstants.ArpeggioExtensionInSpaces;
        double symbolPadTab = tss * RenderConstants.ArpeggioExtensionInSpaces;
        // Each slot is handled on its own. The direction, the chord reach and the notes are
        // gathered over every voice that has a beat starting exactly at the slot's time.
        foreach (var slot in mh.Slots)
        {
            // Stays None unless some voice's beat at this slot carries an arpeggio.
            ArpeggioDirection arpDir = ArpeggioDirection.None;
            double preStaffOffset = 0;
            var sameTimeNotes = new List<(Beat Beat, Note Note)>();

            // Each voice keeps its own running start time, so voices with different rhythms are
            // matched independently.
            foreach (var voice in AllVoices)
            {
                var vBeats = measure.GetBeats(voice);
                // Exact rational time from the measure start lets the equality test against
                // TimePosition succeed without rounding error.
                var beatTime = Rational.Zero;
                foreach (var beat in vBeats)
                {
                    if (beatTime == slot.TimePosition)
                    {
                        // The first voice in AllVoices order with an arpeggio decides the
                        // direction; later voices cannot change it.
                        if (arpDir == ArpeggioDirection.None && beat.Arpeggio != ArpeggioDirection.None)
                            arpDir = beat.Arpeggio;
                        // Rests add no notes and no chord reach, but their arpeggio direction
                        // still counts.
                        if (!beat.IsRest)
                        {
                            foreach (var n in beat.Notes)
                                sameTimeNotes.Add((beat, n));
                            // The largest left reach across voices keeps the symbol clear of the
                            // widest chord and its accidentals.
                            preStaffOffset = Math.Max(preStaffOffset, SlotEnvelopeCalculator.ComputeBeatChordLeftReachInSpaces(
                                track, beat, LayoutHelpers.StemUp(voice, beat), key, autoConcertKey, _measureAccidentals));
                        }
                        // Only one beat per voice can start at a given time, so scanning stops
                        // after a match.
                        break;
                    }
                    beatTime += beat.Duration.Length();
                    // Once the running time passes the slot, the voice has nothing starting there.
                    // For example, with two quarters and a slot at 1/8: 0 ≠ 1/8, then 1/4 > 1/8
                    // stops the scan.
                    if (beatTime > slot.TimePosition) break;
                }
            }

            // A slot needs both an arpeggio and at least one sounding note; this also guarantees
            // the min/max bounds below get real values.
            if (arpDir == ArpeggioDirection.None || sameTimeNotes.Count == 0)
                continue;

            var lx = slot.LeftX;

            // Starting at the infinities lets the first note set both ends of each range.
            double minY = double.PositiveInfinity, maxY = double.NegativeInfinity;
            double tabMin = double.PositiveInfinity, tabMax = double.NegativeInfinity;
            bool anyFinger = false;
            foreach (var (beat, note) in sameTimeNotes)
            {
                int pos = PitchConverter.ToStaffPosition(note.StringIndex, note.Fret, note.Effects.Harmonic,
                    note.Effects.HarmonicTouchFret, track.Tuning, track.CapoFret, autoConcertKey, key).Step;
                // An in-range left-hand finger means a finger label column sits between the symbol
                // and the chord, which pushes the staff symbol further left.
                if (note.Effects.LeftHandFinger is >= MusicConstants.MinLeftHandFinger and <= MusicConstants.MaxLeftHandFinger)
                    anyFinger = true;
                // A smaller Y is higher on the page, so minY tracks the highest notehead.
                double noteY = StaffPitch.StepToY(pos, staffTop, ss);
                if (noteY < minY) minY = noteY;
                if (noteY > maxY) maxY = noteY;
                // Tab Y is the string index times the tab spacing below the tab top, so string 0
                // is the top tab line.
                double noteTabY = tabTop + note.StringIndex * tss;
                if (noteTabY < tabMin) tabMin = noteTabY;
                if (noteTabY > tabMax) tabMax = noteTabY;
            }

            // Both ends are extended slightly past the outermost notes on each system, in that
            // system's own space size.
            minY -= symbolPadY;
            maxY += symbolPadY;
            tabMin -= symbolPadTab;
            tabMax += symbolPadTab;

            // The symbol's distance left of the slot comes from the chord reach, plus the finger
            // column when anyFinger is set, converted from spaces.
            var slotSymCenter = ss * SlotEnvelopeCalculator.SymbolCenterLeftInSpaces(preStaffOffset, anyFinger,
                LeftFingerLabelMaxWidthInSpaces());
            DrawArpeggioWavyLine(dc, lx - slotSymCenter, minY, maxY,
                arpDir, ss, brush);
            // The tab line uses the tab's vertical span, while its wave and arrow are still sized
            // from the staff space ss.
            DrawArpeggioWavyLine(dc, lx - notePad, tabMin, tabMax,
                arpDir, ss, brush);
        }
    }

    /// <summary>
    /// Wraps the calculator call with the tab left-finger font size and the current Dpi, so the
    /// reserved column width matches the label actually drawn.
    /// </summary>
    private double LeftFingerLabelMaxWidthInSpaces() =>
        SlotEnvelopeCalculator.LeftFingerLabelMaxWidthInSpaces(FontSizes.Tab.LeftFinger, Dpi);

    private static void DrawArpeggioWavyLine(IRenderSurface dc, double centerX, double topY, double bottomY,
        ArpeggioDirection direction, double ss, Brush brush)
    {
        double height = bottomY - topY;
        // Nothing is drawn for a zero or inverted span.
        if (height <= 0) return;

        double amplitude = ss * RenderConstants.ArpeggioWaveAmplitudeInSpaces;
        double waveLen = ss * RenderConstants.ArpeggioWaveLengthInSpaces;
        double strokeThickness = ss * RenderConstants.ArpeggioLineThicknessInSpaces;
        // 單點箭頭：箭尖落在尾端（上/下音高點之外）
        double arrowHalfWidth = ss * RenderConstants.ArpeggioArrowHalfWidthInSpaces;
        double arrowLength = ss * RenderConstants.ArpeggioArrowLengthInSpaces;

        // Wave count is the span divided by the wave length, rounded, with at least two. For
        // example, a span of 4.6 wave lengths gives 5 waves, each span/5 tall, so the curve always
        // fills the span exactly.
        int waves = Math.Max(2, (int)Math.Round(height / waveLen));
        double waveHeight = height / waves;
        // Control points a quarter wave height above and below each apex give the bulge a rounded
        // rather than pointed shape.
        double controlOffset = waveHeight * 0.25;

        // Wavy line — open curve with round joins
        var wavePen = new Pen(brush, strokeThickness) { LineJoin = PenLineJoin.Round };
        // Freezing the pen and geometries makes them immutable WPF Freezables, which are cheaper
        // to render.
        wavePen.Freeze();

        var wave = new StreamGeometry();
        using (var wCtx = wave.Open())
        {
            // The curve starts on the centre line at the top and returns to it at every node,
            // ending exactly at bottomY.
            wCtx.BeginFigure(new Point(centerX, topY), isFilled: true, isClosed: false);
            for (int i = 1; i <= waves; i++)
            {
                // Odd segments bulge to the right (+x) and even ones to the left, giving the
                // alternating wave.
                double sign = (i % 2 == 1) ? 1 : -1;
                double peakY = topY + (i - 0.5) * waveHeight;  // curve apex
                double nodeY = topY + i * waveHeight;            // curve midpoint (closing at centerX)

                double peakX = centerX + sign * amplitude;
                var cp1 = new Point(peakX, peakY - controlOffset);
                var cp2 = new Point(peakX, peakY + controlOffset);
                var node = new Point(centerX, nodeY);

                // Each segment is one cubic Bezier whose two control points share the apex X, so
                // it swings out to the amplitude and back to the centre line.
                wCtx.BezierTo(cp1, cp2, node, isStroked: true, isSmoothJoin: false);
            }
        }
        wave.Freeze();
        dc.DrawGeometry(null, wavePen, wave);

        // Arrowhead: tip extends beyond the end the arpeggio runs towards.
        bool isUp = direction == ArpeggioDirection.Up;
        // An up arpeggio puts the tip above the top end and a down one below the bottom end. The
        // arrow adds arrowLength beyond the padded span.
        double tipY = isUp ? topY - arrowLength : bottomY + arrowLength;
        double arrowBaseY = isUp ? topY : bottomY;     // Arrowhead base at the wave end
        var arrow = new StreamGeometry();
        using (var aCtx = arrow.Open())
        {
            // A closed triangle: the tip plus two base corners, arrowHalfWidth either side of the
            // line.
            aCtx.BeginFigure(new Point(centerX, tipY), isFilled: true, isClosed: true);
            aCtx.LineTo(new Point(centerX - arrowHalfWidth, arrowBaseY), isStroked: true, isSmoothJoin: false);
            aCtx.LineTo(new Point(centerX + arrowHalfWidth, arrowBaseY), isStroked: true, isSmoothJoin: false);
        }
        arrow.Freeze();
        // The head is filled with the brush and has no outline pen.
        dc.DrawGeometry(brush, null, arrow);
    }

    private void DrawMeasureCuttings(IRenderSurface dc, Track track, Measure measure,
        MeasureHit mh, double staffTop, double tabTop, double ss, double tss,
        KeySignature key, bool autoConcertKey, Brush brush)
    {
        // Same padding and offsets as the arpeggio, so a cutting arrow occupies the same place an
        // arpeggio would.
        double notePad = tss * RenderConstants.ArpeggioTabGapFromChordInSpaces;
        double symbolPadY = ss * RenderConstants.ArpeggioExtensionInSpaces;
        double symbolPadTab = tss * RenderConstants.ArpeggioExtensionInSpaces;
        foreach (var slot in mh.Slots)
        {
            CuttingDirection cutDir = CuttingDirection.None;
            // Set when any voice has an arpeggio at this slot. The arpeggio pass then owns the
            // slot and no cutting is drawn.
            bool hasArp = false;
            double preStaffOffset = 0;
            var sameTimeNotes = new List<(Beat Beat, Note Note)>();

            foreach (var voice in AllVoices)
            {
                var vBeats = measure.GetBeats(voice);
                var beatTime = Rational.Zero;
                foreach (var beat in vBeats)
                {
                    if (beatTime == slot.TimePosition)
                    {
                        if (beat.Arpeggio != ArpeggioDirection.None) hasArp = true;
                        // The first voice in AllVoices order with a cutting decides the direction.
                        if (cutDir == CuttingDirection.None && beat.Cutting != CuttingDirection.None)
                            cutDir = beat.Cutting;
                        if (!beat.IsRest)
                        {
                            foreach (var n in beat.Notes)
                                sameTimeNotes.Add((beat, n));
                            preStaffOffset = Math.Max(preStaffOffset, SlotEnvelopeCalculator.ComputeBeatChordLeftReachInSpaces(
                                track, beat, LayoutHelpers.StemUp(voice, beat), key, autoConcertKey, _measureAccidentals));
                        }
                        break;
                    }
                    beatTime += beat.Duration.Length();
                    if (beatTime > slot.TimePosition) break;
                }
            }

            // Skips slots with no cutting, with an arpeggio, or with only rests.
            if (cutDir == CuttingDirection.None || hasArp || sameTimeNotes.Count == 0)
                continue;

            var lx = slot.LeftX;

            double minY = double.PositiveInfinity, maxY = double.NegativeInfinity;
            double tabMin = double.PositiveInfinity, tabMax = double.NegativeInfinity;
            bool anyFinger = false;
            foreach (var (beat, note) in sameTimeNotes)
            {
                int pos = PitchConverter.ToStaffPosition(note.StringIndex, note.Fret, note.Effects.Harmonic,
                    note.Effects.HarmonicTouchFret, track.Tuning, track.CapoFret, autoConcertKey, key).Step;
                if (note.Effects.LeftHandFinger is >= MusicConstants.MinLeftHandFinger and <= MusicConstants.MaxLeftHandFinger)
                    anyFinger = true;
                double noteY = StaffPitch.StepToY(pos, staffTop, ss);
                if (noteY < minY) minY = noteY;
                if (noteY > maxY) maxY = noteY;

                double noteTabY = tabTop + note.StringIndex * tss;
                if (noteTabY < tabMin) tabMin = noteTabY;
                if (noteTabY > tabMax) tabMax = noteTabY;
            }

            minY -= symbolPadY;
            maxY += symbolPadY;
            tabMin -= symbolPadTab;
            tabMax += symbolPadTab;

            var slotSymCenter = ss * SlotEnvelopeCalculator.SymbolCenterLeftInSpaces(preStaffOffset, anyFinger,
                LeftFingerLabelMaxWidthInSpaces());
            // Staff and tab arrows share the direction; only their X and vertical span differ.
            DrawCuttingArrow(dc, lx - slotSymCenter, minY, maxY, cutDir, ss, brush);
            DrawCuttingArrow(dc, lx - notePad, tabMin, tabMax, cutDir, ss, brush);
        }
    }

    private static void DrawCuttingArrow(IRenderSurface dc, double centerX, double topY, double bottomY,
        CuttingDirection direction, double ss, Brush brush)
    {
        double height = bottomY - topY;
        // A zero or inverted span draws nothing.
        if (height <= 0) return;

        // Reuses the arpeggio thickness and arrow sizes, so both symbol kinds match in weight.
        double strokeThickness = ss * RenderConstants.ArpeggioLineThicknessInSpaces;
        double arrowHalfWidth = ss * RenderConstants.ArpeggioArrowHalfWidthInSpaces;
        double arrowLength = ss * RenderConstants.ArpeggioArrowLengthInSpaces;

        bool isUp = direction == CuttingDirection.Up;

        var pen = new Pen(brush, strokeThickness) { LineJoin = PenLineJoin.Round };
        pen.Freeze();
        // A straight vertical shaft across the whole padded span, in place of the wave.
        dc.DrawLine(pen, new Point(centerX, topY), new Point(centerX, bottomY));

        // The tip lies beyond the end the cut runs towards, with the base at that end of the
        // shaft.
        double headTip = isUp ? topY - arrowLength : bottomY + arrowLength;
        double headBase = isUp ? topY : bottomY;
        var arrow = new StreamGeometry();
        using (var aCtx = arrow.Open())
        {
            aCtx.BeginFigure(new Point(centerX, headTip), isFilled: true, isClosed: true);
            aCtx.LineTo(new Point(centerX - arrowHalfWidth, headBase), isStroked: true, isSmoothJoin: false);
            aCtx.LineTo(new Point(centerX + arrowHalfWidth, headBase), isStroked: true, isSmoothJoin: false);
        }
        arrow.Freeze();
        dc.DrawGeometry(brush, null, arrow);
    }

    /// <summary>
    /// 在和弦符號正左側放置左手指法標籤。
    /// </summary>
    private static (double x, double y) ComputeLeftFingerPosition(
        FormattedText ft, double labelCenterY,
        double leftBoundary, bool hasPrevSlot, double ss,
        double currentRightBoundary, double fingerFontSize)
    {
        // The label's right edge sits one gap left of the boundary, so it is right-aligned against
        // the nearest obstacle.
        double gap = ss * RenderConstants.LeftFingerLeftGapInSpaces;
        double fingerX = currentRightBoundary - gap - ft.Width;

        // Only in the measure's first slot is the label kept from starting left of leftBoundary.
        // Later slots may reach back into the previous slot's space.
        if (!hasPrevSlot && fingerX < leftBoundary)
            fingerX = leftBoundary;

        // The Y is converted from the wanted ink centre to the text's drawing origin.
        var fingerY = LeftFingerDrawYFromCenter(ft, labelCenterY, fingerFontSize);
        return (fingerX, fingerY);
    }

    /// <summary>
    /// 左手指法標籤中心 Y。若音位於線上，依 <see cref="LeftFingerShiftDirSign"/> 移開半個間距。
    /// </summary>
    private static double LeftFingerLabelCenterY(double noteY, int step, double ss, bool voiceStemUp)
    {
        // Notes in a space keep their centre, since no line crosses the label.
        if (!StaffPitch.IsOnLine(step))
            return noteY;

        var sgn = LeftFingerShiftDirSign(step, voiceStemUp);
        // On-line notes move half a space, which puts the label centre in the adjacent space,
        // above or below.
        return noteY + sgn * ss * 0.5;
    }

    /// <summary>
    /// 無和弦符號時，將 "N" 左手指法標籤放在音符頭上方或下方（依音高決定）。
    /// </summary>
    private static (double x, double y) ComputeLeftFingerFallbackPosition(
        FormattedText ft, double noteX, double noteY, double ss,
        bool placeAbove, double staffTop, double fingerFontSize)
    {
        double gap = ss * RenderConstants.LeftFingerFallbackOffsetInSpaces;
        // The fallback label is centred horizontally over the slot's notehead X.
        double fingerX = noteX - ft.Width * 0.5;

        // Y is the top of the text box. Above, the whole text height plus the gap sits over the
        // note; below, the box starts one gap under it.
        double fingerY = placeAbove
            ? noteY - gap - ft.Height
            : noteY + gap;

        // 標籤墨水幾何中心（起筆 y + Baseline − 半高）
        double halfH = fingerFontSize * RenderConstants.LeftFingerCapHeightRatio / 2;
        // The ink centre is the box top plus the baseline, minus half the cap height, the inverse
        // of LeftFingerDrawYFromCenter.
        double labelInkCenter = fingerY + ft.Baseline - halfH;

        bool onStaffLine = false;
        // Checks the five staff lines for one that falls within half the cap height of the ink
        // centre.
        for (int i = 0; i < 5; i++)
        {
            // Staff line i lies i spaces below the staff top.
            double lineY = staffTop + i * ss;
            if (lineY >= labelInkCenter - halfH && lineY <= labelInkCenter + halfH)
            {
                onStaffLine = true;
                break;
            }
        }

        if (onStaffLine)
        {
            // dir = -1 → 'up' (center above staff), dir = +1 → 'down' (center below staff)
            double snapped = SnapLabelCenterToSpace(labelInkCenter, staffTop, ss, 5, placeAbove ? -1 : 1);
            // The snapped centre is converted back to a drawing Y. The X stays centred over the
            // note.
            fingerY = LeftFingerDrawYFromCenter(ft, snapped, fingerFontSize);
        }

        return (fingerX, fingerY);
    }

    /// <summary>
    /// 將幾何中心 Y 換算為文字排版「起筆 y」。
    /// </summary>
    private static double LeftFingerDrawYFromCenter(FormattedText ft, double labelCenterY, double fingerFontSize) =>
        labelCenterY - (ft.Baseline - fingerFontSize * RenderConstants.LeftFingerCapHeightRatio / 2);

    /// <summary>
    /// 線上音的標籤移動方向（+1 向下、-1 向上）；中間音域依聲部符桿方向決定。
    /// </summary>
    private static double LeftFingerShiftDirSign(int step, bool voiceStemUp)
    {
        // Steps beyond the outer line steps get a fixed direction whatever the stem; only steps
        // within that range follow the voice's stem.
        if (step > StaffPitch.TopLineStep)
            return 1.0;
        if (step < StaffPitch.BottomLineStep)
            return -1.0;
        if (!voiceStemUp)
            return 1.0;                                // down when voice stem is down
        return -1.0;                                   // up when voice stem is up
    }

    /// <summary>
    /// 將標籤中心對齊到 <paramref name="lineCount"/> 線譜某一間的中央，使其離開線：
    /// direction -1 取上方的間、+1 取下方的間、0 取最近的間。離外側線超過半個間距的中心不動。
    /// </summary>
    private static double SnapLabelCenterToSpace(double centerY, double top, double space, int lineCount, int direction)
    {
        // Beyond half a space outside the outer lines there is no line left to avoid.
        if (centerY < top - space * 0.5 || centerY > top + (lineCount - 0.5) * space)
            return centerY;

        // Space k is centred half a space below line k; space -1 is the half space above the top line.
        double k = (centerY - top) / space - 0.5;
        k = direction < 0 ? Math.Floor(k) : direction > 0 ? Math.Ceiling(k) : Math.Round(k);
        // k = -1 maps to half a space above the top line, and k = lineCount - 1 to half a space
        // below the bottom line.
        return top + (k + 0.5) * space;
    }

    // ---- 五線左手指法（1-4 / T）----

    private void DrawStaffLeftFingers(IRenderSurface dc, Track track,
        List<Beat> voiceBeats, int[] beatToSlot, MeasureHit mh,
        double staffTop, double ss, KeySignature key, bool autoConcertKey,
        bool[] effectiveStemUp, Voice voice, Brush brush)
    {
        double dpi = Dpi;
        double fontSize = FontSizes.Tab.LeftFinger;
        // Half the label's cap height, used both for the overlap test and for the ledger ink
        // edges.
        double halfH = fontSize * RenderConstants.LeftFingerCapHeightRatio / 2;
        // Vertical padding added around obstacles, so labels that only nearly touch a notehead
        // still move left of it.
        double pad = ss * RenderConstants.LeftFingerObstacleVerticalPadInSpaces;

        // Slots whose arpeggio or cutting symbol leaves a finger column between it and the chord
        // (SlotEnvelopeCalculator.SymbolCenterLeftInSpaces).
        var symbolSlots = new bool[mh.Slots.Length];
        // The symbol slots are gathered over every voice of the measure, so one voice's arpeggio
        // or cutting reserves the column for the labels of all voices.
        foreach (var v in AllVoices)
        {
            var beats = track.Measures[mh.MeasureIndex].GetBeats(v);
            // Slot indices are range-checked, because beats that map to no slot come back out of
            // range.
            int[] slots = MapVoiceBeatsToSlots(beats, mh);
            for (int k = 0; k < beats.Count; k++)
                if (slots[k] >= 0 && slots[k] < symbolSlots.Length
                    && (beats[k].Arpeggio != ArpeggioDirection.None || beats[k].Cutting != CuttingDirection.None))
                    symbolSlots[slots[k]] = true;
        }

        for (int bi = 0; bi < voiceBeats.Count; bi++)
        {
            int slot = beatToSlot[bi];
            // Beats without a valid slot get no finger labels.
            if (slot < 0 || slot >= mh.Slots.Length) continue;
            bool stemUp = effectiveStemUp[bi];
            double noteX = mh.Slots[slot].LeftX;
            List<StaffLeftObstacle>? obstacles = null;

            foreach (var note in voiceBeats[bi].Notes)
            {
                int finger = note.Effects.LeftHandFinger;
                // Finger values outside the allowed range, including "no finger", draw nothing.
                if (finger is < MusicConstants.MinLeftHandFinger or > MusicConstants.MaxLeftHandFinger) continue;
                var ft = SlotEnvelopeCalculator.MakeLeftFingerLabel(finger, fontSize, brush, dpi);
                int step = StaffStep(track, note, key, autoConcertKey);
                double noteY = StaffPitch.StepToY(step, staffTop, ss);

                // The layout reserves the column left of the chord only in symbol slots and, for
                // non-grace notes, in the first slot; elsewhere the label goes above or below the
                // notehead.
                if (!symbolSlots[slot] && !(slot == 0 && note.Effects.GraceFret == null))
                {
                    // The label goes to the same side an on-line label would shift towards: above,
                    // or below.
                    bool above = LeftFingerShiftDirSign(step, stemUp) < 0;
                    var (fx, fy) = ComputeLeftFingerFallbackPosition(ft, noteX, noteY, ss, above, staffTop, fontSize);
                    // The ledger receives the label's outer ink edge: its ink top (baseline minus
                    // cap height) when above, its baseline when below.
                    dc.DrawText(ft, new Point(fx, fy));
                    // Right-hand fingers and later marks on this side stack beyond the label's ink.
                    _outsideLedger.Update(StaffArea.Staff, above ? StaffSide.Above : StaffSide.Below, voice, mh.MeasureIndex, bi,
                        above ? fy + ft.Baseline - 2 * halfH : fy + ft.Baseline);
                    // Fallback labels skip the obstacle-based column placement entirely.
                    continue;
                }

                double centerY = LeftFingerLabelCenterY(noteY, step, ss, stemUp);
                // Obstacles are collected once per beat, on the first labelled note that needs
                // them, and reused for the rest of the chord.
                obstacles ??= CollectSlotLeftObstacles(track, mh.MeasureIndex, mh.Slots[slot].TimePosition, noteX,
                    staffTop, ss, key, autoConcertKey, voice, stemUp, dpi);
                // The label ends left of the leftmost notehead or accidental at its height.
                double rightBoundary = noteX;
                // Only obstacles that overlap the label's padded vertical band narrow the
                // boundary. The label ends left of the leftmost such notehead or accidental.
                foreach (var (left, top, bottom) in obstacles)
                    if (top - pad < centerY + halfH && bottom + pad > centerY - halfH)
                        rightBoundary = Math.Min(rightBoundary, left);
                // Passing slot > 0 as hasPrevSlot limits the measure-left clamp to the first slot.
                var (x, y) = ComputeLeftFingerPosition(ft, centerY, mh.Left, slot > 0, ss, rightBoundary, fontSize);
                dc.DrawText(ft, new Point(x, y));
            }
        }
    }

    // ---- 五線右手撥奏指法（p / i / m / a）----

    private void DrawStaffRightFingers(IRenderSurface dc, Track track,
        List<Beat> voiceBeats, int[] beatToSlot, MeasureHit mh,
        double staffTop, double ss, KeySignature key, bool autoConcertKey,
        bool[] effectiveStemUp, Voice voice, Brush brush)
    {
        double dpi = Dpi;
        // Gap kept between a new label and the previously reserved outer edge on the same side.
        double gap = ss * 0.5;
        double pad = ss * RenderConstants.RightFingerOffsetInSpaces;

        for (int bi = 0; bi < voiceBeats.Count; bi++)
        {
            int slot = beatToSlot[bi];
            if (slot < 0 || slot >= mh.Slots.Length) continue;
            var beat = voiceBeats[bi];

            bool stemUp = effectiveStemUp[bi];
            // Right-hand labels go on the stem side: above for stem-up beats, below for stem-down
            // ones.
            var s = stemUp ? StaffSide.Above : StaffSide.Below;
            double noteX = mh.Slots[slot].LeftX;

            // outer edge already reserved on this side for this beat
            double? fingerPrev = _outsideLedger.Get(StaffArea.Staff, s, voice, mh.MeasureIndex, bi);
            // Labels for the notes of one chord stack outward in note order; each label's outer
            // edge becomes the limit for the next.
            foreach (var note in beat.Notes)
            {
                if (note.Effects.Fingering == Fingering.None) continue;
                string label = RightFingerLabel(note.Effects.Fingering);
                // Fingering values with no letter produce an empty label and are skipped.
                if (string.IsNullOrEmpty(label)) continue;

                var ft = TextHelpers.Make(label, FontResources.TextFont, FontSizes.Tab.RightFinger, brush, dpi,
                    weight: FontWeights.SemiBold);
                int notePos = PitchConverter.ToStaffPosition(note.StringIndex, note.Fret, note.Effects.Harmonic,
                    note.Effects.HarmonicTouchFret, track.Tuning, track.CapoFret, autoConcertKey, key).Step;
                double noteY = StaffPitch.StepToY(notePos, staffTop, ss);

                // FormattedText 的起筆 y 是行框頂端，不是字形墨水範圍；以 Baseline 與字高換算墨水上下緣的位移。
                double inkHeight = FontSizes.Tab.RightFinger * RenderConstants.RightFingerCapHeightRatio;
                // The offsets convert between the text box top used for drawing and the glyph ink.
                double inkTopOffset = ft.Baseline - inkHeight;   // ink top relative to ft.Y (ft.Y is line box top)
                double inkBottomOffset = ft.Baseline;            // ink bottom relative to ft.Y
                double fingerX = noteX - ft.Width / 2;

                double fingerY, outerEdge;
                if (s == StaffSide.Above)
                {
                    // Above, taking the smaller Y both clears the note by pad and stays a gap
                    // beyond the previous edge. For example, with note 100, pad 5 and ink bottom
                    // 12, the label goes at 83; a previous edge at 90 with gap 5 gives 73, and 73
                    // wins.
                    fingerY = noteY - pad - inkBottomOffset;     // ink bottom placed `pad` above note
                    if (fingerPrev != null)
                        fingerY = Math.Min(fingerY, fingerPrev.Value - gap - inkBottomOffset);
                    outerEdge = fingerY + inkTopOffset;
                }
                else
                {
                    // Below, taking the larger Y keeps the label past both the note and the
                    // previous edge.
                    fingerY = noteY + pad - inkTopOffset;       // ink top placed `pad` below note
                    if (fingerPrev != null)
                        fingerY = Math.Max(fingerY, fingerPrev.Value + gap - inkTopOffset);
                    outerEdge = fingerY + inkBottomOffset;
                }

                dc.DrawText(ft, new Point(fingerX, fingerY));
                // Records the new outermost ink edge so later marks on this side stack beyond it.
                _outsideLedger.Update(StaffArea.Staff, s, voice, mh.MeasureIndex, bi, outerEdge);
                fingerPrev = outerEdge;
            }
        }
    }

    /// <summary>
    /// Maps right-hand fingering to p, i, m or a. Any other value gives an empty string, which the
    /// caller skips.
    /// </summary>
    private static string RightFingerLabel(Fingering f) => f switch
    {
        Fingering.Thumb => "p",
        Fingering.Index => "i",
        Fingering.Middle => "m",
        Fingering.Annular => "a",
        _ => string.Empty
    };

    // ---- 五線滑音符號「S」+ 斜線 ----

    private void DrawStaffSlides(IRenderSurface dc, Track track,
        List<Beat> voiceBeats, int[] beatToSlot, BeamGroup[] beatToGroup,
        MeasureHit mh, double staffTop, double ss, KeySignature key, bool autoConcertKey,
        bool[] effectiveStemUp, Voice voice, Brush brush)
    {
        var slidePen = new Pen(brush, ss * 0.15);
        slidePen.Freeze();
        double dpi = Dpi;

        // Each beat is paired with the next one in the voice. The last beat has no successor, so
        // it starts no slide.
        for (int bi = 0; bi + 1 < voiceBeats.Count; bi++)
        {
            int slotA = beatToSlot[bi];
            int slotB = beatToSlot[bi + 1];
            if (slotA < 0 || slotB < 0 || slotA >= mh.Slots.Length || slotB >= mh.Slots.Length) continue;

            var beatA = voiceBeats[bi];
            var beatB = voiceBeats[bi + 1];
            // The stem direction of the first beat decides which side the "S" goes on.
            bool stemUp = effectiveStemUp[bi];

            double axX = mh.Slots[slotA].LeftX;
            double axB = mh.Slots[slotB].LeftX;

            // Tracks the slide endpoint nearest the label side: the topmost Y for stem up, the
            // lowest for stem down.
            double slidePrev = stemUp ? double.PositiveInfinity : double.NegativeInfinity;
            bool hasSlide = false;

            foreach (var noteA in beatA.Notes)
            {
                if (noteA.Effects.Slide == SlideType.None) continue;
                // The target is the first note on the same string in the next beat. A missing
                // target or an unchanged fret draws no line.
                var noteB = beatB.Notes.FirstOrDefault(n => n.StringIndex == noteA.StringIndex);
                if (noteB == null || noteB.Fret == noteA.Fret) continue;

                int stepA = PitchConverter.ToStaffPosition(noteA.StringIndex, noteA.Fret, noteA.Effects.Harmonic,
                    noteA.Effects.HarmonicTouchFret, track.Tuning, track.CapoFret, autoConcertKey, key).Step;
                int stepB = PitchConverter.ToStaffPosition(noteB.StringIndex, noteB.Fret, noteB.Effects.Harmonic,
                    noteB.Effects.HarmonicTouchFret, track.Tuning, track.CapoFret, autoConcertKey, key).Step;
                double yA = StaffPitch.StepToY(stepA, staffTop, ss);
                double yB = StaffPitch.StepToY(stepB, staffTop, ss);

                double lineGap = ss * 0.4;
                double dx = axB - axX, dy = yB - yA;
                double len = Math.Sqrt(dx * dx + dy * dy);
                // The line is trimmed by lineGap at both ends; if it is shorter than twice that,
                // nothing would remain, so it is skipped.
                if (len < lineGap * 2) continue;
                // The unit direction vector lets the trim follow the slope, so both ends pull back
                // along the line.
                double ox = dx / len, oy = dy / len;
                var p1 = new Point(axX + ox * lineGap, yA + oy * lineGap);
                var p2 = new Point(axB - ox * lineGap, yB - oy * lineGap);
                dc.DrawLine(slidePen, p1, p2);
                hasSlide = true;
                slidePrev = stemUp ? Math.Min(slidePrev, Math.Min(p1.Y, p2.Y)) : Math.Max(slidePrev, Math.Max(p1.Y, p2.Y));
            }

            // The "S" is drawn only when at least one note pair produced a line.
            if (!hasSlide) continue;

            var sText = TextHelpers.Make("S", FontResources.TextFont, FontSizes.Tab.LegatoLabel, brush, dpi,
                weight: FontWeights.SemiBold);
            // Visual bounds give the true ink height, since the label is placed by its centre.
            var sInk = GlyphPlacement.GetVisualBounds(sText);
            double halfH = sInk.Height / 2;

            // Stem tips may be absent (no value); then the slide line itself is the reference.
            double? midStemTipA = ComputeStemTipY(beatA, beatToGroup[bi], axX, staffTop, ss, track, key, autoConcertKey, stemUp);
            double? midStemTipB = ComputeStemTipY(beatB, beatToGroup[bi + 1], axB, staffTop, ss, track, key, autoConcertKey, stemUp);

            double absMidX = (axX + axB) / 2;
            // With a stem on either beat, the label shifts half a notehead: right for stem up,
            // left for stem down.
            if (midStemTipA.HasValue || midStemTipB.HasValue)
                absMidX += ss * RenderConstants.NoteheadHalfWidthInSpaces * (stemUp ? 1.0 : -1.0);

            double absMidY;

            if (stemUp)
            {
                double extreme = double.PositiveInfinity;
                if (midStemTipA.HasValue) extreme = Math.Min(extreme, midStemTipA.Value);
                if (midStemTipB.HasValue) extreme = Math.Min(extreme, midStemTipB.Value);
                // With no stem tip at all, the label sits beyond the slide line's outermost
                // endpoint.
                if (double.IsPositiveInfinity(extreme)) extreme = slidePrev;
                // Gap of 0.3 space plus half the ink height, because the Y is the label's centre.
                absMidY = extreme - ss * 0.3 - halfH;
            }
            else
            {
                double extreme = double.NegativeInfinity;
                if (midStemTipA.HasValue) extreme = Math.Max(extreme, midStemTipA.Value);
                if (midStemTipB.HasValue) extreme = Math.Max(extreme, midStemTipB.Value);
                if (double.IsNegativeInfinity(extreme)) extreme = slidePrev;
                // Mirror of the stem-up case, measured below the lowest stem tip or slide
                // endpoint.
                absMidY = extreme + ss * 0.3 + halfH;
            }

            double? bracketEdgeAtLabel =
                ComputeTupletBracketEdgeForLabel(
                    track, voiceBeats, beatToSlot, beatToGroup, mh, bi, bi + 1, staffTop, ss, key, autoConcertKey, stemUp);
            if (bracketEdgeAtLabel.HasValue)
                absMidY = ClampLabelCenterToBracket(absMidY, sText, bracketEdgeAtLabel.Value, ss, stemUp);

            GlyphPlacement.DrawSmuflCentered(dc, sText, absMidX, absMidY);

            // Stem up: register S ink top bound.
            if (stemUp)
            {
                double stySAbove = absMidY - halfH;
                // Recorded for both beats, since the label sits between them and marks on either
                // must clear it.
                _outsideLedger.Update(StaffArea.Staff, StaffSide.Above, voice, mh.MeasureIndex, bi, stySAbove);
                _outsideLedger.Update(StaffArea.Staff, StaffSide.Above, voice, mh.MeasureIndex, bi + 1, stySAbove);
            }
        }
    }

    // ---- 五線推弦音弧線與標籤 ----

    private void DrawStaffBends(IRenderSurface dc, Track track,
        List<Beat> voiceBeats, int[] beatToSlot, MeasureHit mh,
        double staffTop, double ss, KeySignature key, bool autoConcertKey,
        bool[] effectiveStemUp, Voice voice, Brush brush)
    {
        var bendPen = new Pen(brush, ss * RenderConstants.BendCurveThicknessInSpaces);
        bendPen.Freeze();

        double dpi = Dpi;

        for (int bi = 0; bi < voiceBeats.Count; bi++)
        {
            int slot = beatToSlot[bi];
            if (slot < 0 || slot >= mh.Slots.Length) continue;
            var beat = voiceBeats[bi];
            bool stemUp = effectiveStemUp[bi];
            // Arcs rise (-1) for stem-up beats and fall (+1) for stem-down beats.
            double dir = stemUp ? -1 : 1;
            double noteX = mh.Slots[slot].LeftX;

            foreach (var note in beat.Notes)
            {
                var bend = note.Effects.Bend;
                if (bend == null) continue;
                if (bend.PeakQuarter <= 0 && bend.OriginQuarter <= 0 && bend.DestinationQuarter <= 0)
                    continue;

                int notePos = PitchConverter.ToStaffPosition(note.StringIndex, note.Fret, note.Effects.Harmonic,
                    note.Effects.HarmonicTouchFret, track.Tuning, track.CapoFret, autoConcertKey, key).Step;
                double noteY = StaffPitch.StepToY(notePos, staffTop, ss);

                // The arc starts half a space from the note, on the stem side.
                double barTopY = noteY + dir * ss * 0.5;
                // A full bend of four quarter tones reaches BendCurveHeightInSpaces spaces; each
                // quarter tone adds a quarter of that.
                double risePerQuarter = ss * RenderConstants.BendCurveHeightInSpaces / 4;

                double GetY(double value) => barTopY + dir * value * risePerQuarter;

                // 弧線總寬：取 1.2 間距與至下一拍距離 70% 之較小者，再乘 DurationPercent%
                double maxWidth = ss * RenderConstants.BendCurveWidthInSpaces;
                double availableW = maxWidth;
                // The last beat of the voice, or a next beat with no valid slot, keeps the maximum
                // width.
                if (bi + 1 < voiceBeats.Count)
                {
                    int nextSlot = beatToSlot[bi + 1];
                    if (nextSlot >= 0 && nextSlot < mh.Slots.Length)
                        availableW = (mh.Slots[nextSlot].LeftX - noteX) * 0.7;
                }
                double displayWidth = Math.Min(maxWidth, availableW);
                // DurationPercent is clamped to 1–100. For example, a width of 12 at 50% leaves 6.
                double percentLimited = displayWidth * Math.Clamp(bend.DurationPercent, 1, 100) / 100.0;

                // A release exists when the destination is below the peak; the width is then split
                // between the up and down arcs.
                bool hasRelease = bend.PeakQuarter > bend.DestinationQuarter;
                int segCount = hasRelease ? 2 : 1;
                // Each segment is at least 0.4 space. For example, 6 split over two arcs is 3
                // each, but with ss = 10 the floor makes each 4.
                double segWidth = Math.Max(ss * 0.4, percentLimited / segCount);

                // The cursor (cx, cy) walks right as each arc is drawn, so the label lands after
                // the last one.
                double cx = noteX, cy = barTopY;
                double bendPeakY = GetY(bend.PeakQuarter);
                double bendDestY = GetY(bend.DestinationQuarter);

                double labelY = cy;    // percentage-label reference line y

                // Up phase
                if (bend.PeakQuarter > 0)
                {
                    double x1 = cx + segWidth;
                    DrawBendArc(dc, bendPen, brush, cx, cy, x1, bendPeakY, ss, dir);
                    cx = x1;   // arc right endpoint is x1, not cx + segWidth
                    labelY = bendPeakY;
                }

                // Draw down phase only when there is a release
                if (hasRelease)
                {
                    double x2 = cx + segWidth;
                    // The release arc runs from the peak back to the destination height in the
                    // opposite direction.
                    DrawBendArc(dc, bendPen, brush, cx, bendPeakY, x2, bendDestY, ss, -dir);
                    cx = x2;
                    labelY = bendPeakY;  // Percentage is drawn at the peak height
                }

                // Label vertically centred on the reference line, right of the arc end.
                string label = FormatBendQuarter(bend.PeakQuarter);
                if (!string.IsNullOrEmpty(label))
                {
                    var tb = TextHelpers.Make(label, FontResources.TextFont, FontSizes.Tab.BendLabel, brush, dpi,
                        weight: FontWeights.SemiBold);
                    // The label starts a small gap right of the final arc end.
                    double labelX = cx + ss * RenderConstants.BendLabelGapRatio;
                    // Half the text height is subtracted, so the text box is centred on the
                    // reference line.
                    double labelYPos = labelY - tb.Height * 0.5;
                    dc.DrawText(tb, new Point(labelX, labelYPos));

                    // Stem up: register the label top in the outside ledger.
                    if (stemUp)
                        _outsideLedger.Update(StaffArea.Staff, StaffSide.Above, voice, mh.MeasureIndex, bi, labelYPos);
                }
            }
        }
    }

    /// <summary>
    /// 一段推弦弧線：從 (x0, y0) 水平出發，轉向 (x1, y1)，箭頭尖端落在 (x1, y1)，朝 dir（-1 向上、+1 向下）。
    /// </summary>
    private static void DrawBendArc(IRenderSurface dc, Pen pen, Brush brush,
        double x0, double y0, double x1, double y1, double ss, double dir)
    {
        // A short rise shortens the head so the curve never turns back.
        double headLength = Math.Min(ss * RenderConstants.BendArrowHeadLengthInSpaces, Math.Abs(y1 - y0));
        double headHalfWidth = ss * RenderConstants.BendArrowHeadWidthInSpaces / 2;
        // The head's base sits headLength back from the tip, against the arc's direction, and the
        // curve ends there.
        double headBaseY = y1 - dir * headLength;

        var curve = new StreamGeometry();
        using (var ctx = curve.Open())
        {
            ctx.BeginFigure(new Point(x0, y0), isFilled: false, isClosed: false);
            // The control point at (x1, y0) makes the curve leave horizontally and arrive
            // vertically into the arrowhead base.
            ctx.QuadraticBezierTo(new Point(x1, y0), new Point(x1, headBaseY), isStroked: true, isSmoothJoin: false);
        }
        curve.Freeze();
        dc.DrawGeometry(null, pen, curve);

        var head = new StreamGeometry();
        using (var ctx = head.Open())
        {
            // A filled triangle whose tip is exactly the target point and whose base is centred on
            // x1.
            ctx.BeginFigure(new Point(x1, y1), isFilled: true, isClosed: true);
            ctx.LineTo(new Point(x1 - headHalfWidth, headBaseY), isStroked: true, isSmoothJoin: false);
            ctx.LineTo(new Point(x1 + headHalfWidth, headBaseY), isStroked: true, isSmoothJoin: false);
        }
        head.Freeze();
        dc.DrawGeometry(brush, null, head);
    }

    /// <summary>
    /// 推弦量標籤（四分之一音為單位）：1 → ¼、2 → ½、4 → full、6 → 1½；0 以下為空字串。
    /// </summary>
    private static string FormatBendQuarter(int quarters)
    {
        if (quarters <= 0) return string.Empty;
        if (quarters == 4) return "full";
        // Only the remainder modulo 4 picks the fraction glyph.
        string fraction = (quarters % 4) switch { 1 => "¼", 2 => "½", 3 => "¾", _ => string.Empty };
        // Whole tones are prefixed for amounts above 4: for example, 5 → "1¼", and 8 → "2" because
        // the remainder is empty.
        return quarters < 4 ? fraction : $"{quarters / 4}{fraction}";
    }

    /// <summary>
    /// The same font, size and weight as the staff bend labels, at the current Dpi.
    /// </summary>
    private FormattedText MakeBendLabel(int quarters, Brush brush) =>
        TextHelpers.Make(FormatBendQuarter(quarters), FontResources.TextFont, FontSizes.Tab.BendLabel, brush, Dpi,
            weight: FontWeights.SemiBold);

    /// <summary>
    /// TAB 推弦箭頭從琴格數字旁半個間距處起算的高度：全音（4 個四分之一音）為 BendCurveHeightInSpaces。
    /// </summary>
    private static double TabBendRise(int quarters, double tss) =>
        tss * RenderConstants.BendCurveHeightInSpaces * quarters / 4;

    // ---- TAB 推弦箭頭與標籤 ----

    private void DrawTabBends(IRenderSurface dc, List<Beat> voiceBeats, int[] beatToSlot, MeasureHit mh,
        double tabTop, double tss, bool[] effectiveStemUp, Brush brush)
    {
        var bendPen = new Pen(brush, tss * RenderConstants.BendCurveThicknessInSpaces);
        bendPen.Freeze();
        // Tab arrows use a fixed width, unlike staff arcs, which narrow towards the next slot.
        double width = tss * RenderConstants.BendCurveWidthInSpaces;
        double labelGap = tss * RenderConstants.BendLabelGapRatio;

        for (int bi = 0; bi < voiceBeats.Count; bi++)
        {
            int slot = beatToSlot[bi];
            if (slot < 0 || slot >= mh.Slots.Length) continue;
            // As on the staff, the arrow rises for stem-up voices and drops for stem-down ones.
            double dir = effectiveStemUp[bi] ? -1 : 1;
            double noteX = mh.Slots[slot].LeftX;

            foreach (var note in voiceBeats[bi].Notes)
            {
                var bend = note.Effects.Bend;
                // Tab bends are drawn only with a positive peak; release-only data draws nothing
                // here.
                if (bend == null || bend.PeakQuarter <= 0) continue;

                // The arrow starts half a tab space off the string line, towards the arrow
                // direction.
                double startY = tabTop + note.StringIndex * tss + dir * tss * 0.5;
                double peakY = startY + dir * TabBendRise(bend.PeakQuarter, tss);
                // A release (destination below the peak) shares the width with the up arrow.
                bool hasRelease = bend.PeakQuarter > bend.DestinationQuarter;
                // With a release, the up arrow takes half the width and the release the other
                // half.
                double upEndX = noteX + (hasRelease ? width / 2 : width);
                DrawBendArc(dc, bendPen, brush, noteX, startY, upEndX, peakY, tss, dir);
                if (hasRelease)
                    DrawBendArc(dc, bendPen, brush, upEndX, peakY, noteX + width,
                        startY + dir * TabBendRise(bend.DestinationQuarter, tss), tss, -dir);

                // The amount stands just beyond the arrow tip.
                GlyphPlacement.DrawSmuflCenteredX(dc, MakeBendLabel(bend.PeakQuarter, brush), upEndX, peakY + dir * labelGap,
                    dir < 0 ? BravuraAnchor.VisualBottom : BravuraAnchor.VisualTop);
            }
        }
    }

    private void DrawTabHarmonicMarkers(IRenderSurface dc, Track track, int measureIdx, Voice voice,
        List<Beat> voiceBeats, int[] beatToSlot, MeasureHit mh,
        double tabTop, double tss, Brush brush)
    {
        double dpi = Dpi;
        // Harmonic labels sit one tab space above the top tab line.
        double topZone = tss * 1.0;

        for (int bi = 0; bi < voiceBeats.Count; bi++)
        {
            int slot = beatToSlot[bi];
            if (slot < 0 || slot >= mh.Slots.Length) continue;
            var beat = voiceBeats[bi];
            double noteX = mh.Slots[slot].LeftX;

            // Per-beat flags decide the single "A.H." or "T.H." label drawn above the beat.
            bool hasArtificial = false, hasTapped = false;
            foreach (var note in beat.Notes)
            {
                var harmonic = note.Effects.Harmonic;
                if (harmonic == HarmonicType.None) continue;
                // Notes that continue a tie get no marker, only the note that starts it.
                if (IsTieTargetNote(track, measureIdx, voice, voiceBeats, bi, note)) continue;

                double noteY = tabTop + note.StringIndex * tss;
                // The nullable result of Compute is taken directly for every harmonic note.
                var markers = TabHarmonicMarkerLayout.Compute(note, tss, brush, dpi)!.Value;
                // A tie-continued harmonic does not set these flags, because it was skipped above.
                if (harmonic == HarmonicType.Artificial) hasArtificial = true;
                if (harmonic == HarmonicType.Tap) hasTapped = true;

                var tb1 = markers.Left;
                // The left marker is optional; the right marker is drawn for every harmonic note.
                if (tb1 != null)
                {
                    // The baseline is placed half its height above the string line, shifted by
                    // FretBaselineAdjustRatio, to centre the text on the string.
                    double y1 = noteY - tb1.Baseline / 2 - tb1.Baseline * RenderConstants.FretBaselineAdjustRatio;
                    dc.DrawText(tb1, new Point(noteX + markers.LeftOffsetX, y1));
                }

                var tb2 = markers.Right;
                double y2 = noteY - tb2.Baseline / 2 - tb2.Baseline * RenderConstants.FretBaselineAdjustRatio;
                dc.DrawText(tb2, new Point(noteX + markers.RightOffsetX, y2));
            }

            if (hasArtificial || hasTapped)
            {
                // When a beat has both kinds, the artificial label wins; only one label is drawn
                // per beat.
                string label = hasArtificial ? "A.H." : "T.H.";
                var labelTb = MakeTabHarmonicLabel(label, brush);
                // The text origin is chosen so that its baseline sits topZone above the tab top.
                double ly = tabTop - topZone - labelTb.Baseline;
                // The label is centred horizontally on the slot's X.
                double lx = noteX - (labelTb.Width / 2);
                dc.DrawText(labelTb, new Point(lx, ly));
            }
        }
    }
}
