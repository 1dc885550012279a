/*
 * Lays out and draws one system of standard staff plus tablature, then overlays the layers that
 * sit above the staff. DrawSystem turns per-measure width demands into measure widths, draws staff
 * and tab lines that break at measure gaps, picks each barline style, and records measure and slot
 * geometry in a SystemHit appended to _systemHits. DrawSystemAboveLayers takes such a SystemHit,
 * so it runs after DrawSystem for that system. It draws each above-staff layer only when a
 * SystemHas* scan finds something for it. Chord symbols and let-ring spans use the stored slot
 * positions and report their topmost ink through PushAboveLayerTopToLedger, and glyph extents are
 * cached in _glyphMetricCache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using GuitarTabBuilder.Core.Music;
using GuitarTabBuilder.Core.Models;
using GuitarTabBuilder.Core.Style;

namespace GuitarTabBuilder.App.Rendering;

public sealed partial class ScoreView : FrameworkElement
{
    /// <summary>
    /// Draws the system whose top staff line is at yTop, covering measureCount measures from
    /// firstMeasure. Every track access is guarded, so a null track falls back to the score's key
    /// and time signature and draws measures with no content.
    /// </summary>
    private void DrawSystem(IRenderSurface dc, Score score, Track track, double yTop, bool isFirstSystem,
        int firstMeasure, int measureCount, double staffTabExtraPx, double stemEndDownReserveInSpaces)
    {
        double left = PageMetrics.MarginLeft;
        double right = PageMetrics.PageWidth - PageMetrics.MarginRight;
        double dpi = Dpi;
        double ss = PageMetrics.StaffSpace;
        double tabSpace = PageMetrics.TabSpace;
        double staffTop = yTop;
        // The tab block starts below the staff by the fixed staff-to-tab gap plus this system's
        // extra pixels.
        double tabTop = yTop + PageMetrics.StaffHeight + PageMetrics.StaffToTabGap + staffTabExtraPx;
        // The extra gap and stem reserve are kept on the instance in staff spaces, and the same
        // values are written to the SystemHit below.
        _currentSystemExtraStaffTabGapInSpaces = staffTabExtraPx / ss;
        _currentSystemStemEndDownReserveInSpaces = stemEndDownReserveInSpaces;

        // Key shown at the start of the system, adjusted for capo and concert pitch.
        int capo = track?.CapoFret ?? 0;
        KeySignature writtenKey = track != null
            ? track.EffectiveKeySignatureAt(score.KeySignature, firstMeasure)
            : score.KeySignature;
        // The header key reflects any key change at or before firstMeasure, then passes through
        // the capo and concert-key conversion.
        KeySignature systemKey = PitchConverter.EffectiveKey(writtenKey, capo, score.AutoConcertKey);

        // The tab block spans five tab spaces below its top line, and the opening barline runs
        // from the staff top to the tab bottom so both staves are joined.
        double tabBottom = tabTop + tabSpace * 5d;
        dc.DrawLine(_barPen, new Point(left, staffTop), new Point(left, tabBottom));

        double x = left + RenderConstants.SystemLeftPadding;
        // Each header drawer returns the x just past what it drew, so clefs, key and time
        // signature chain left to right and x ends where measure content may start.
        x = DrawClefs(dc, x, staffTop, tabTop, dpi);
        x = DrawKeySignature(dc, x, staffTop, systemKey, dpi);
        // Only the first system shows the time signature in its header. Later systems show a time
        // signature only where a measure changes it.
        if (isFirstSystem)
        {
            TimeSignature timeSignature = track != null
                ? track.EffectiveTimeSignatureAt(score.TimeSignature, firstMeasure)
                : score.TimeSignature;
            x = DrawTimeSignature(dc, x + RenderConstants.ClefToTimeSigGap, staffTop, timeSignature, dpi);
        }

        // Measures share whatever is left between the header and the right margin.
        double availableWidth = right - x;
        // SystemBottom includes the lyric band height only when the system reserves that band, so
        // the vertical extent stored for the system matches what is drawn below the tab.
        var systemHit = new SystemHit
        {
            FirstMeasure = firstMeasure,
            MeasureCount = measureCount,
            StaffTop = staffTop,
            TabTop = tabTop,
            TabBottom = tabBottom,
            SystemTop = yTop,
            SystemBottom = tabBottom + (SystemReservesLyricBand(track, firstMeasure, measureCount) ? LyricLayerHeight() : 0d),
            ExtraStaffTabGapInSpaces = staffTabExtraPx / ss,
            StemEndDownReserveInSpaces = stemEndDownReserveInSpaces,
            Measures = new List<MeasureHit>(measureCount)
        };

        // Each measure reports the width it needs (DemandPx), including any gap before it. Only
        // the first measure in the system is flagged, through the last argument.
        var demands = new MeasureLayoutDemand[measureCount];
        double totalDemand = 0d;
        for (int i = 0; i < measureCount; i++)
        {
            int measureIndex = firstMeasure + i;
            TimeSignature measureTime = track != null
                ? track.EffectiveTimeSignatureAt(score.TimeSignature, measureIndex)
                : score.TimeSignature;
            KeySignature measureKey = EffectiveKeyForMeasure(score, track, measureIndex);
            demands[i] = ComputeMeasureLayoutDemand(score, track, measureIndex, measureTime, measureKey, ss, Dpi, i == 0);
            totalDemand += demands[i].DemandPx;
        }

        // A short final system keeps the spacing of a full one instead of stretching to the margin.
        int measuresPerSystem = Math.Max(1, PageMetrics.MeasuresPerSystem);
        int trackMeasureCount = track?.Measures.Count ?? 0;
        // A system is the short last one when the track has measures, this system reaches the
        // track's end, and it holds fewer measures than a full system. Example: 10 measures, 4 per
        // system, last system starting at 8 with 2 measures: 8+2 >= 10 and 2 < 4.
        bool isShortLastSystem = trackMeasureCount > 0
            && firstMeasure + measureCount >= trackMeasureCount
            && measureCount < measuresPerSystem;

        var widths = new double[measureCount];
        if (measureCount > 0)
        {
            // When demands fit, each measure gets its demand plus an equal share of the slack.
            // Example: available 600, demands 100 and 120: a normal system adds 190 each (290,
            // 310, filling 600). As a short last system with 4 per system, it adds 380/4 = 95 each
            // (195, 215), keeping full-system spacing. When demands exceed the space or total
            // zero, measures split the width evenly regardless of demand.
            if (totalDemand <= availableWidth && totalDemand > 0d)
            {
                int divisor = isShortLastSystem ? Math.Max(measureCount, measuresPerSystem) : measureCount;
                double extra = (availableWidth - totalDemand) / divisor;
                for (int i = 0; i < measureCount; i++)
                {
                    widths[i] = demands[i].DemandPx + extra;
                }
            }
            else
            {
                double evenWidth = availableWidth / measureCount;
                for (int i = 0; i < measureCount; i++)
                {
                    widths[i] = evenWidth;
                }
            }
        }

        double usedWidth = 0d;
        for (int i = 0; i < measureCount; i++)
        {
            usedWidth += widths[i];
        }
        // On a short last system the staff lines stop where the measures end. Min keeps that point
        // from passing the right margin.
        double lineRight = isShortLastSystem ? Math.Min(right, x + usedWidth) : right;

        // Horizontal ranges where staff and tab lines are left blank, one per measure that asks
        // for a gap before it.
        var skipRanges = new List<(double Start, double End)>();

        // Draws one line from the system's left edge to lineRight, jumping over each skip range.
        // This relies on ranges being listed left to right, which holds because gapX only grows. A
        // range that starts at or before the current point draws nothing and only advances the
        // start.
        void DrawHorizontalLineWithSkips(double y)
        {
            double from = left;
            foreach ((double start, double end) in skipRanges)
            {
                if (start > from)
                {
                    dc.DrawLine(_staffPen, new Point(from, y), new Point(start, y));
                }
                from = end;
            }
            if (from < lineRight)
            {
                dc.DrawLine(_staffPen, new Point(from, y), new Point(lineRight, y));
            }
        }

        // Each gap sits at the start of its measure's allocated width, so gapX walks the same
        // widths the barline loop uses.
        double gapX = x;
        for (int i = 0; i < measureCount; i++)
        {
            double gap = demands[i].PrecedingGapPx;
            if (gap > 0d)
            {
                skipRanges.Add((gapX, gapX + gap));
            }
            gapX += widths[i];
        }

        for (int line = 0; line < PageMetrics.StandardStaffLineCount; line++)
        {
            DrawHorizontalLineWithSkips(staffTop + line * ss);
        }
        for (int line = 0; line < PageMetrics.TabLineCount; line++)
        {
            DrawHorizontalLineWithSkips(tabTop + line * tabSpace);
        }

        // Barlines on the standard staff run from the top line to four staff spaces below it.
        double staffBottom = staffTop + ss * 4d;
        double cursor = x;
        for (int i = 0; i < measureCount; i++)
        {
            int measureIndex = firstMeasure + i;
            double gap = demands[i].PrecedingGapPx;
            if (gap > 0d)
            {
                // After a gap the measure reopens with a plain barline on both staff and tab, at
                // the gap's right edge.
                double gapBarX = cursor + gap;
                dc.DrawLine(_barPen, new Point(gapBarX, staffTop), new Point(gapBarX, staffBottom));
                dc.DrawLine(_barPen, new Point(gapBarX, tabTop), new Point(gapBarX, tabBottom));
            }

            // The gap comes out of the measure's own width, so measureRight equals cursor plus the
            // full width and the next measure starts exactly there.
            double measureLeft = cursor + gap;
            double measureRight = measureLeft + widths[i] - gap;
            cursor = measureRight;

            int count = track?.Measures.Count ?? 0;
            bool isLastMeasure = count > 0 && measureIndex == count - 1;
            Measure? measure = track != null && measureIndex < track.Measures.Count
                ? track.Measures[measureIndex]
                : null;
            // nextInSystem is null for the system's last measure, so a repeat start on the next
            // system's first measure is not drawn here. It is drawn at that system's left edge
            // instead. next ignores the system boundary, so a section break still doubles the
            // barline at the system's end.
            Measure? nextInSystem = i != measureCount - 1 && track != null && measureIndex + 1 < track.Measures.Count
                ? track.Measures[measureIndex + 1]
                : null;
            Measure? next = !isLastMeasure && track != null && measureIndex + 1 < track.Measures.Count
                ? track.Measures[measureIndex + 1]
                : null;
            // On the track's last measure the final barline wins over any repeat-end or
            // repeat-start flag.
            bool repeatEnd = !isLastMeasure && (measure?.RepeatEnd ?? false);
            bool repeatStartNext = !isLastMeasure && (nextInSystem?.RepeatStart ?? false);
            bool sectionBreak = next != null && next.Markers.Any(mm =>
                (mm.Kind == MeasureMarkerKind.SectionName || mm.Kind == MeasureMarkerKind.RehearsalLetter)
                && !string.IsNullOrEmpty(mm.Text));

            // Barline precedence: final, then repeat on both sides, repeat end, repeat start,
            // section double bar, then a plain barline.
            if (isLastMeasure)
            {
                double thick = PageMetrics.FinalBarLineThickThickness;
                double separation = PageMetrics.FinalBarLineSeparation;
                // The thick line is centred half its thickness inside measureRight, and the thin
                // line sits left of it by half the thick line, the separation and half a normal
                // barline. Example: thick 5, separation 3, barline 1: thickX = right - 2.5 and
                // thinX = right - 8.5.
                double thickX = measureRight - thick * 0.5;
                double thinX = thickX - thick * 0.5 - separation - PageMetrics.BarLineThickness * 0.5;
                dc.DrawLine(_barPen, new Point(thinX, staffTop), new Point(thinX, staffBottom));
                dc.DrawLine(_barPen, new Point(thinX, tabTop), new Point(thinX, tabBottom));
                dc.DrawLine(_finalBarPen, new Point(thickX, staffTop), new Point(thickX, staffBottom));
                dc.DrawLine(_finalBarPen, new Point(thickX, tabTop), new Point(thickX, tabBottom));
            }
            else if (repeatEnd && repeatStartNext)
            {
                DrawRepeatBothBarline(dc, measureRight, staffTop, staffBottom, tabTop, tabBottom, ss, tabSpace);
                // repeatEnd can only be true when measure is non-null, which the null-forgiving
                // access depends on.
                DrawRepeatEndPassesLabel(dc, measureRight, staffTop, measure!.RepeatEndPasses, ss, Dpi);
            }
            else if (repeatEnd)
            {
                DrawRepeatEndBarline(dc, measureRight, staffTop, staffBottom, tabTop, tabBottom, ss, tabSpace);
                DrawRepeatEndPassesLabel(dc, measureRight, staffTop, measure!.RepeatEndPasses, ss, Dpi);
            }
            else if (repeatStartNext)
            {
                DrawRepeatStartBarline(dc, measureRight, staffTop, staffBottom, tabTop, tabBottom, ss, tabSpace);
            }
            else if (sectionBreak)
            {
                // Double barline before a measure that opens a new section.
                double firstX = measureRight - ss * 0.4;
                double secondX = measureRight;
                dc.DrawLine(_barPen, new Point(firstX, staffTop), new Point(firstX, staffBottom));
                dc.DrawLine(_barPen, new Point(firstX, tabTop), new Point(firstX, tabBottom));
                dc.DrawLine(_barPen, new Point(secondX, staffTop), new Point(secondX, staffBottom));
                dc.DrawLine(_barPen, new Point(secondX, tabTop), new Point(secondX, tabBottom));
            }
            else
            {
                dc.DrawLine(_barPen, new Point(measureRight, staffTop), new Point(measureRight, staffBottom));
                dc.DrawLine(_barPen, new Point(measureRight, tabTop), new Point(measureRight, tabBottom));
            }

            // A repeat start on the system's first measure is drawn at its left edge, because the
            // previous system's closing barline does not look past its own last measure.
            if (i == 0 && measure?.RepeatStart == true)
            {
                DrawRepeatStartBarline(dc, measureLeft, staffTop, staffBottom, tabTop, tabBottom, ss, tabSpace);
            }

            // A measure that opens a repeat pushes its content right to clear the repeat-start
            // barline, on top of the usual front padding.
            double contentX = measure?.RepeatStart == true
                ? measureLeft + PageMetrics.FinalBarLineThickThickness + ss * 1.38 + ss * RenderConstants.MeasureFrontPaddingInSpaces
                : measureLeft + ss * RenderConstants.MeasureFrontPaddingInSpaces;

            // Key changes are drawn only inside a system. On a system's first measure the header
            // key already includes the change, because writtenKey is resolved at firstMeasure.
            // Both keys use the same capo and concert conversion as the header.
            if (track != null && measure?.KeySignatureChange is KeySignature changedKey
                && measureIndex > 0 && measureIndex != firstMeasure)
            {
                KeySignature toKey = PitchConverter.EffectiveKey(changedKey, capo, score.AutoConcertKey);
                KeySignature fromKey = PitchConverter.EffectiveKey(
                    track.EffectiveKeySignatureBefore(score.KeySignature, measureIndex), capo, score.AutoConcertKey);
                contentX = DrawKeySignatureChange(dc, contentX, staffTop, fromKey, toKey, dpi);
            }

            // A time change is drawn after any key change, starting from the x that key change
            // returned.
            if (measure?.TimeSignatureChange is TimeSignature changedTime && measureIndex > 0)
            {
                contentX = DrawTimeSignature(dc, contentX, staffTop, changedTime, dpi);
            }

            MeasureLayoutDemand demand = demands[i];
            int slotCount = demand.TimePositions.Length;
            double measureWidth = measureRight - measureLeft;
            // Slots share the measure width minus the demand's front and back pads. The area is
            // clamped at zero when the pads exceed the width.
            double slotArea = Math.Max(0d, measureWidth - demand.FrontPadPx - demand.BackPadPx);
            double[] slotWidths = LayoutHelpers.AllocateSlotWidths(demand.Weights, demand.TotalWeight, slotArea, demand.MinSlotWidths);
            var slots = new SlotPosition[slotCount];
            double slotX = measureLeft + demand.FrontPadPx;
            // The measure's capacity is the fallback time for a slot and is stored in whole notes
            // on the MeasureHit.
            Rational capacity = (track != null
                ? track.EffectiveTimeSignatureAt(score.TimeSignature, measureIndex)
                : score.TimeSignature).Capacity();
            for (int slot = 0; slot < slotCount; slot++)
            {
                // A slot with no matching envelope gets the notehead half-width as its right
                // reach.
                Rational time = slot < demand.TimePositions.Length ? demand.TimePositions[slot] : capacity;
                double reach = slot < demand.Envelopes.Length ? demand.Envelopes[slot].RightReachInSpaces : RenderConstants.NoteheadHalfWidthInSpaces;
                slots[slot] = new SlotPosition
                {
                    LeftX = slotX,
                    Width = slotWidths[slot],
                    TimePosition = time,
                    RightReachInSpaces = reach
                };
                // Slots are laid end to end from the front pad, each starting where the previous
                // one ended.
                slotX += slotWidths[slot];
            }

            // This stored geometry is what the above-layer drawers read back. They place text at
            // slot LeftX and test slot TimePosition against the measure's beats.
            systemHit.Measures.Add(new MeasureHit
            {
                MeasureIndex = measureIndex,
                Left = measureLeft,
                Right = measureRight,
                SlotCount = slotCount,
                Slots = slots,
                CapacityWholeNotes = capacity.ToDouble()
            });
        }

        // The SystemHit is only added after every measure is recorded, so its Measures list is
        // complete when it is read back.
        _systemHits.Add(systemHit);
    }

    /// <summary>
    /// Draws the above-staff layers of a system that DrawSystem has already laid out. Stem-up
    /// extents are registered before any layer is drawn, and each layer runs only when its scan
    /// finds material in the system's measures.
    /// </summary>
    private void DrawSystemAboveLayers(IRenderSurface dc, Score score, Track track, SystemHit systemHit)
    {
        double staffTop = systemHit.StaffTop;
        double ss = PageMetrics.StaffSpace;
        double dpi = Dpi;
        double left = PageMetrics.MarginLeft;
        int firstMeasure = systemHit.FirstMeasure;

        if (track != null)
        {
            RegisterStemUpAboveOutermostToLedger(score, track, systemHit, staffTop, ss);
        }
        if (track != null && SystemHasFermata(track, systemHit))
        {
            DrawSystemFermatas(dc, track, systemHit, staffTop, ss, dpi);
        }
        if (track != null && SystemHasCejilla(track, systemHit))
        {
            DrawSystemCejilla(dc, track, systemHit, staffTop, ss, dpi);
        }
        if (track != null && SystemHasLetRing(track, systemHit))
        {
            DrawSystemLetRings(dc, track, systemHit, staffTop, ss, dpi);
        }
        if (track != null && SystemHasChordSymbol(track, systemHit))
        {
            DrawSystemChordSymbols(dc, track, systemHit, staffTop, ss, dpi);
        }
        if (track != null && SystemHasVolta(track, systemHit))
        {
            DrawSystemVoltas(dc, track, systemHit, staffTop, ss, dpi);
        }
        if (track != null && SystemHasMeasureMarkers(track, systemHit))
        {
            DrawMeasureMarkers(dc, track, systemHit, staffTop, ss, dpi);
        }

        // Measure number at the start of every system but the first.
        if (firstMeasure > 0)
        {
            // The number shown is 1-based, so a system starting at index 8 is labelled "9".
            FormattedText number = TextHelpers.Make((firstMeasure + 1).ToString(), FontResources.TextFont, RenderConstants.MeasureNumberFontSize, MutedBrush, dpi,
                null, null, TextAlignment.Left);
            double baselineY = staffTop - ss * RenderConstants.MeasureNumberOffsetFromStaffInSpaces;
            // DrawText takes the top-left corner, so the text's baseline offset is subtracted to
            // put its baseline at baselineY.
            dc.DrawText(number, new Point(left, baselineY - number.Baseline));
        }
    }

    /// <summary>
    /// True when any measure in the system carries volta numbers. Measure indices outside the track
    /// are ignored.
    /// </summary>
    private static bool SystemHasVolta(Track track, SystemHit systemHit)
    {
        foreach (MeasureHit mh in systemHit.Measures)
        {
            if (mh.MeasureIndex >= 0 && mh.MeasureIndex < track.Measures.Count
                && track.Measures[mh.MeasureIndex].VoltaNumbers.Count > 0)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// True when any in-range measure has a section mark, a marker with text, a swing change, a
    /// tempo change on a beat in any voice, a jump directive or a to-coda directive. Marks and
    /// directives equal to their default value count as absent.
    /// </summary>
    private static bool SystemHasMeasureMarkers(Track track, SystemHit systemHit)
    {
        foreach (MeasureHit mh in systemHit.Measures)
        {
            if (mh.MeasureIndex < 0 || mh.MeasureIndex >= track.Measures.Count)
            {
                continue;
            }

            Measure measure = track.Measures[mh.MeasureIndex];
            if (measure.SectionMark != default)
            {
                return true;
            }
            if (measure.Markers.Any(mm => !string.IsNullOrEmpty(mm.Text)))
            {
                return true;
            }
            if (measure.SwingFeelChange.HasValue)
            {
                return true;
            }
            foreach (Voice voice in AllVoices)
            {
                if (measure.GetBeats(voice).Any(b => b.TempoChange.HasValue))
                {
                    return true;
                }
            }
            if (measure.JumpDirective != default)
            {
                return true;
            }
            if (measure.ToCodaDirective != default)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// True when any beat in any voice of the system's measures has non-empty cejilla text.
    /// </summary>
    private static bool SystemHasCejilla(Track track, SystemHit systemHit)
    {
        foreach (MeasureHit mh in systemHit.Measures)
        {
            if (mh.MeasureIndex < 0 || mh.MeasureIndex >= track.Measures.Count)
            {
                continue;
            }

            Measure measure = track.Measures[mh.MeasureIndex];
            foreach (Voice voice in AllVoices)
            {
                if (measure.GetBeats(voice).Any(b => !string.IsNullOrEmpty(b.CejillaText)))
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// True when any beat in any voice of the system's measures has a non-empty chord symbol.
    /// </summary>
    private static bool SystemHasChordSymbol(Track track, SystemHit systemHit)
    {
        foreach (MeasureHit mh in systemHit.Measures)
        {
            if (mh.MeasureIndex < 0 || mh.MeasureIndex >= track.Measures.Count)
            {
                continue;
            }

            Measure measure = track.Measures[mh.MeasureIndex];
            foreach (Voice voice in AllVoices)
            {
                if (measure.GetBeats(voice).Any(b => !string.IsNullOrEmpty(b.ChordSymbol)))
                {
                    return true;
                }
            }
        }
        return false;
    }

    private static string FormatChordSymbolForDisplay(string raw)
    {
        return ChordSymbolFormatter.ToDisplay(raw);
    }

    /// <summary>
    /// Collects one chord label per slot whose time matches a beat start carrying a chord symbol,
    /// at that slot's left x. The set of measures involved picks the shared base height and
    /// receives the resulting top.
    /// </summary>
    private void DrawSystemChordSymbols(IRenderSurface dc, Track track, SystemHit systemHit, double staffTop, double ss, double dpi)
    {
        var chords = new List<(double X, string Text)>();
        var chordMeasures = new HashSet<int>();
        foreach (MeasureHit mh in systemHit.Measures)
        {
            if (mh.MeasureIndex < 0 || mh.MeasureIndex >= track.Measures.Count)
            {
                continue;
            }

            Measure measure = track.Measures[mh.MeasureIndex];
            foreach (SlotPosition slot in mh.Slots)
            {
                string chord = FindChordSymbolAtSlot(measure, slot.TimePosition);
                if (!string.IsNullOrEmpty(chord))
                {
                    chords.Add((slot.LeftX, FormatChordSymbolForDisplay(chord)));
                    chordMeasures.Add(mh.MeasureIndex);
                }
            }
        }

        // With no labels nothing is drawn and nothing is pushed to the ledger.
        if (chords.Count == 0)
        {
            return;
        }

        double baseY = ComputeDynamicAboveYBaseForMeasures(track, chordMeasures, staffTop, ss, RenderConstants.ChordSymbolOffsetFromStaffInSpaces);
        double topmost = double.PositiveInfinity;
        foreach ((double x, string text) in chords)
        {
            FormattedText formatted = TextHelpers.Make(text, FontSizes.AboveStaff.ChordName, InkBrush, dpi, TextAlignment.Left);
            Rect bounds = GlyphPlacement.GetVisualBounds(formatted);
            // Each label is lifted so the bottom of its visible ink sits on baseY. Example:
            // bounds.Y 3, height 10, baseY 100: drawn at y 87, ink spans 90 to 100, and its top of
            // 90 feeds topmost.
            double y = baseY - (bounds.Y + bounds.Height);
            dc.DrawText(formatted, new Point(x, y));
            double top = y + bounds.Y;
            if (top < topmost)
            {
                topmost = top;
            }
        }

        if (!double.IsInfinity(topmost))
        {
            PushAboveLayerTopToLedger(track, chordMeasures, topmost);
        }
    }

    /// <summary>
    /// Returns the tempo change of a beat that starts exactly at slotTime, checking voices in
    /// AllVoices order, and the first match wins. Start times accumulate beat lengths, and the scan
    /// of a voice stops once it has passed slotTime. Example: two quarters with slotTime 1/4
    /// matches the second beat.
    /// </summary>
    private static double? FindTempoChangeAtSlot(Measure measure, Rational slotTime)
    {
        foreach (Voice voice in AllVoices)
        {
            Rational position = Rational.Zero;
            foreach (Beat beat in measure.GetBeats(voice))
            {
                if (position == slotTime && beat.TempoChange.HasValue)
                {
                    return beat.TempoChange;
                }
                position += beat.Duration.Length();
                if (position > slotTime)
                {
                    break;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Same start-time walk as FindTempoChangeAtSlot, returning the first non-empty chord symbol of
    /// a beat starting at slotTime, or null.
    /// </summary>
    private static string FindChordSymbolAtSlot(Measure measure, Rational slotTime)
    {
        foreach (Voice voice in AllVoices)
        {
            Rational position = Rational.Zero;
            foreach (Beat beat in measure.GetBeats(voice))
            {
                if (position == slotTime && !string.IsNullOrEmpty(beat.ChordSymbol))
                {
                    return beat.ChordSymbol;
                }
                position += beat.Duration.Length();
                if (position > slotTime)
                {
                    break;
                }
            }
        }
        return null;
    }

    // Bravura glyph extents above and below the baseline, in staff spaces, cached per glyph and size.
    private GlyphVisualMetricSs GetBravuraGlyphMetricSs(string glyph, double glyphSize)
    {
        // An empty glyph yields zero extents and is not cached.
        if (string.IsNullOrEmpty(glyph))
        {
            return default;
        }

        // Entries are keyed by glyph and size together, since extents scale with size.
        var key = (glyph, glyphSize);
        if (_glyphMetricCache.TryGetValue(key, out GlyphVisualMetricSs cached))
        {
            return cached;
        }

        FormattedText formatted = TextHelpers.Make(glyph, FontResources.Bravura, glyphSize, InkBrush, Dpi, null, null, TextAlignment.Left);
        Rect bounds = GlyphPlacement.GetVisualBounds(formatted);
        double ss = PageMetrics.StaffSpace;
        // Screen y grows downward, so the ascent is baseline minus ink top and the descent is ink
        // bottom minus baseline. Example: baseline 20, ink top 5, ink bottom 28, staff space 10
        // give 1.5 above and 0.8 below.
        var metric = new GlyphVisualMetricSs(
            (formatted.Baseline - bounds.Y) / ss,
            (bounds.Bottom - formatted.Baseline) / ss);
        _glyphMetricCache[key] = metric;
        return metric;
    }

    /// <summary>
    /// How far a flag glyph extends from its baseline in staff spaces: above for stem-up flags,
    /// below for stem-down. Durations with no flag glyph give zero.
    /// </summary>
    private double FlagVisualReachSs(DurationBase d, bool stemUp)
    {
        string glyph = FlagGlyphFor(d, stemUp);
        if (string.IsNullOrEmpty(glyph))
        {
            return 0d;
        }

        GlyphVisualMetricSs metric = GetBravuraGlyphMetricSs(glyph, RenderConstants.FlagGlyphSize);
        return stemUp ? metric.AboveBaseline : metric.BelowBaseline;
    }

    /// <summary>
    /// Half of the glyph's full visible height, in staff spaces at articulation size.
    /// </summary>
    private double ArticulationGlyphHalfHeightSs(string glyph)
    {
        if (string.IsNullOrEmpty(glyph))
        {
            return 0d;
        }

        GlyphVisualMetricSs metric = GetBravuraGlyphMetricSs(glyph, RenderConstants.ArticulationGlyphSize);
        return (metric.AboveBaseline + metric.BelowBaseline) * 0.5;
    }

    private static double MeasureHeadLayerLeftX(MeasureHit mh, double ss)
    {
        return mh.Left + ss * RenderConstants.MeasureHeadLayerLeftPadInSpaces;
    }

    /// <summary>
    /// True when any beat in any voice of the system's measures has a non-default LetRing value.
    /// </summary>
    private static bool SystemHasLetRing(Track track, SystemHit systemHit)
    {
        foreach (MeasureHit mh in systemHit.Measures)
        {
            if (mh.MeasureIndex < 0 || mh.MeasureIndex >= track.Measures.Count)
            {
                continue;
            }

            Measure measure = track.Measures[mh.MeasureIndex];
            foreach (Voice voice in AllVoices)
            {
                if (measure.GetBeats(voice).Any(b => b.LetRing != default))
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Merges consecutive let-ring slots into dashed spans, each opening with a "let ring" label.
    /// The spans share one base height, and their highest point goes to the ledger.
    /// </summary>
    private void DrawSystemLetRings(IRenderSurface dc, Track track, SystemHit systemHit, double staffTop, double ss, double dpi)
    {
        double penWidth = ss * RenderConstants.DashedRangeLineThicknessInSpaces;
        var dashPen = new Pen(InkBrush, penWidth)
        {
            DashStyle = new DashStyle(RenderConstants.DashedRangeLinePattern, 0d)
        };
        // The pen is frozen once and reused for every span in this system.
        dashPen.Freeze();

        var spans = new List<(double Start, double End, HashSet<int> Measures, bool ShowLabel)>();
        double? spanStart = null;
        double spanEnd = 0d;
        HashSet<int>? spanMeasures = null;
        bool showLabel = true;
        Measure? previousMeasure = null;

        foreach (MeasureHit mh in systemHit.Measures)
        {
            if (mh.MeasureIndex < 0 || mh.MeasureIndex >= track.Measures.Count)
            {
                continue;
            }

            Measure measure = track.Measures[mh.MeasureIndex];

            // A span ends at the barline unless the previous measure lets it ring on.
            bool closedAtBarline = false;
            // At each barline an open span is closed unless the measure before it lets the ring
            // carry past its end. closedAtBarline remembers that a span was cut there.
            if (spanStart.HasValue && previousMeasure != null && !previousMeasure.LetRingCarriesPastEnd())
            {
                spans.Add((spanStart.Value, spanEnd, spanMeasures!, showLabel));
                spanStart = null;
                spanMeasures = null;
                closedAtBarline = true;
            }
            previousMeasure = measure;

            for (int i = 0; i < mh.Slots.Length; i++)
            {
                SlotPosition slot = mh.Slots[i];
                bool hasLetRing = SlotHasLetRing(measure, slot.TimePosition);
                // A slot reaches to the next slot's left edge, or to the measure's right edge for
                // the last slot.
                double slotRight = i + 1 < mh.Slots.Length ? mh.Slots[i + 1].LeftX : mh.Right;
                if (hasLetRing)
                {
                    if (!spanStart.HasValue)
                    {
                        // If the first slot after such a cut has let ring again, the new span is
                        // an unlabelled continuation that already reaches the slot's right edge.
                        // Otherwise the span starts at zero length and grows only as following
                        // slots also ring.
                        bool continuation = closedAtBarline && i == 0;
                        spanStart = slot.LeftX;
                        spanEnd = continuation ? slotRight : slot.LeftX;
                        spanMeasures = new HashSet<int>();
                        showLabel = !continuation;
                    }
                    else
                    {
                        spanEnd = slotRight;
                    }
                    spanMeasures!.Add(mh.MeasureIndex);
                }
                else if (spanStart.HasValue)
                {
                    spans.Add((spanStart.Value, spanEnd, spanMeasures!, showLabel));
                    spanStart = null;
                    spanMeasures = null;
                }
            }
        }

        // A span still open at the end of the system is closed there. Spans never cross into the
        // next system.
        if (spanStart.HasValue)
        {
            spans.Add((spanStart.Value, spanEnd, spanMeasures!, showLabel));
        }

        var allMeasures = new HashSet<int>();
        foreach (var span in spans)
        {
            allMeasures.UnionWith(span.Measures);
        }

        double baseY = ComputeDynamicAboveYBaseForMeasures(track, allMeasures, staffTop, ss, RenderConstants.LetRingOffsetFromStaffInSpaces);
        double topmost = double.PositiveInfinity;
        foreach (var span in spans)
        {
            // The label is measured for every span, even unlabelled ones, because the dashed
            // line's height comes from its bounds. This keeps continuations level with labelled
            // spans.
            FormattedText label = TextHelpers.Make("let ring", FontSizes.AboveStaff.LetRing, InkBrush, dpi, TextAlignment.Left);
            Rect bounds = GlyphPlacement.GetVisualBounds(label);
            double labelY = baseY - (bounds.Y + bounds.Height);
            if (span.ShowLabel)
            {
                dc.DrawText(label, new Point(span.Start, labelY));
            }

            double lineY = labelY + bounds.Y + bounds.Height * 0.5;
            // On a labelled span the line starts after the label's ink plus a gap. A span too
            // short for that, such as a single ringing slot, shows only its label.
            double lineStart = span.ShowLabel ? span.Start + bounds.Right + ss * RenderConstants.DashedRangeLineGapAfterLabelInSpaces : span.Start;
            if (lineStart < span.End)
            {
                dc.DrawLine(dashPen, new Point(lineStart, lineY), new Point(span.End, lineY));
            }

            // The ledger top is the label's ink top, or the line's upper edge when no label is
            // drawn.
            double top = span.ShowLabel ? labelY + bounds.Y : lineY - penWidth / 2d;
            if (top < topmost)
            {
                topmost = top;
            }
        }

        if (!double.IsInfinity(topmost))
        {
            PushAboveLayerTopToLedger(track, allMeasures, topmost);
        }
    }

    /// <summary>
    /// Returns true when, in some voice, the beat sounding at slotTime satisfies flag, using the
    /// beat's half-open range from start to end. Unlike the start-only matches above, a half note
    /// at 0 covers slotTime 1/4. If the covering beat fails the flag, the search moves on to the
    /// next voice.
    /// </summary>
    private static bool SlotHasBeatFlag(Measure measure, Rational slotTime, Func<Beat, bool> flag)
    {
        foreach (Voice voice in AllVoices)
        {
            Rational start = Rational.Zero;
            foreach (Beat beat in measure.GetBeats(voice))
            {
                Rational end = start + beat.Duration.Length();
                if (start <= slotTime && slotTime < end)
                {
                    if (!flag(beat))
                    {
                        break;
                    }
                    return true;
                }
                start = end;
                if (start > slotTime)
                {
                    break;
                }
            }
        }
        return false;
    }
}
