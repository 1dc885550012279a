using System.Windows;
using System.Windows.Media;
using GuitarTabBuilder.App.Documents;
using GuitarTabBuilder.Core.Models;
using GuitarTabBuilder.Core.Music;

namespace GuitarTabBuilder.App.Rendering;

/// <summary>
/// FrameworkElement that renders a Score with one or more systems.
/// </summary>
public sealed partial class ScoreView : FrameworkElement
{
    /// <summary>
    /// Draws tie / hammer-on / pull-off arcs between consecutive beats on the staff, plus the
    /// hammer/pull labels at the arc apex, and records the arc and label extents in the outside-staff ledger.
    /// </summary>
    private void DrawStaffLegatoArcs(
        IRenderSurface dc,
        Track track,
        List<Beat> voiceBeats,
        int[] beatToSlot,
        BeamGroup[] beatToGroup,
        MeasureHit mh,
        double staffTop,
        double ss,
        KeySignature key,
        bool autoConcertKey,
        bool[] effectiveStemUp,
        Voice voice,
        Brush brush)
    {
        // The DPI is read once and reused for every label in the measure.
        double dpi = Dpi;

        for (int b = 0; b + 1 < voiceBeats.Count; b++)
        {
            bool stemUp = effectiveStemUp[b];
            StaffSide arcSide = stemUp ? StaffSide.Above : StaffSide.Below;
            int slotA = beatToSlot[b];
            int slotB = beatToSlot[b + 1];

            // A beat whose slot mapping is negative or past the slot array cannot be positioned,
            // so the whole pair is skipped.
            if (slotA < 0 || slotA >= mh.Slots.Length || slotB < 0 || slotB >= mh.Slots.Length)
            {
                continue;
            }

            Beat beatA = voiceBeats[b];
            Beat beatB = voiceBeats[b + 1];

            if (beatA.IsRest || beatB.IsRest)
            {
                continue;
            }

            double xA = mh.Slots[slotA].LeftX;
            double xB = mh.Slots[slotB].LeftX;
            var labels = new List<(string Text, double X, double Y)>();

            foreach (Note note in beatA.Notes)
            {
                NoteEffects effects = note.Effects;

                if (!effects.Tie && !effects.HammerOn && !effects.PullOff)
                {
                    continue;
                }

                // Notes are paired by string only. If several notes share a string, the first one
                // is used.
                Note? next = beatB.Notes.FirstOrDefault(n => n.StringIndex == note.StringIndex);

                if (next is null)
                {
                    continue;
                }

                // Item1 of the tuple is the staff step used for vertical placement. Both notes use
                // the same tuning, capo and key so that their steps are comparable.
                int stepA = PitchConverter.ToStaffPosition(note.StringIndex, note.Fret, note.Effects.Harmonic, note.Effects.HarmonicTouchFret, track.Tuning, track.CapoFret, autoConcertKey, key).Item1;
                int stepB = PitchConverter.ToStaffPosition(next.StringIndex, next.Fret, next.Effects.Harmonic, next.Effects.HarmonicTouchFret, track.Tuning, track.CapoFret, autoConcertKey, key).Item1;
                double yA = StaffPitch.StepToY(stepA, staffTop, ss);
                double yB = StaffPitch.StepToY(stepB, staffTop, ss);
                bool below = !stemUp;
                // The arc ends sit 0.85 spaces off the noteheads on the same side as the arc.
                double offset = ss * RenderConstants.LegatoArcStaffAnchorOffsetRatio;

                if (below)
                {
                    yA += offset;
                    yB += offset;
                }
                else
                {
                    yA -= offset;
                    yB -= offset;
                }

                var start = new Point(xA, yA);
                var end = new Point(xB, yB);
                LegatoArcRenderer.DrawArc(dc, brush, start, end, below, ss);

                double apexY = LegatoArcRenderer.ComputeArcApexY(start, end, below, ss);
                // The apex is recorded for both beats, so later outside-staff items placed at
                // either end of the arc clear it.
                _outsideLedger.Update(StaffArea.Staff, arcSide, voice, mh.MeasureIndex, b, apexY);
                _outsideLedger.Update(StaffArea.Staff, arcSide, voice, mh.MeasureIndex, b + 1, apexY);

                string? label = HammerPullLabel(effects, note, next);

                if (label == null)
                {
                    continue;
                }

                double dx = xB - xA;
                double dy = yB - yA;
                double length = Math.Sqrt((dx * dx) + (dy * dy));

                // Pairs closer than half a space get an arc but no label. This also keeps length
                // away from zero before it is used as a divisor.
                if (length < RenderConstants.LegatoArcMinChordLengthInSpaces * ss)
                {
                    continue;
                }

                double arcHeight = LegatoArcRenderer.ComputeArcHeight(length, ss);
                double sign = below ? 1.0 : -1.0;
                // The unit normal is the chord rotated a quarter turn, with its sign flipped by
                // side so the label lands on the arc's bulge. For example, a flat chord with dx =
                // 20 and dy = 0 drawn below gives a normal of (0, 1), which pushes the label
                // arcHeight downward.
                double normalX = -dy / length * sign;
                double normalY = dx / length * sign;
                double midX = (xA + xB) * 0.5;
                double midY = (yA + yB) * 0.5;
                labels.Add((label, midX + (normalX * arcHeight), midY + (normalY * arcHeight)));
            }

            bool labelsBelow = !stemUp;

            foreach (var (text, apexX, apexLabelY) in CollapseHpLabels(labels, labelsBelow))
            {
                FormattedText ft = TextHelpers.Make(text, FontResources.TextFont, FontSizes.Tab.LegatoLabel, brush, dpi, FontWeights.SemiBold, null, TextAlignment.Left);
                Rect bounds = GlyphPlacement.GetVisualBounds(ft);
                double halfHeight = bounds.Height * 0.5;
                double gap = PageMetrics.TabSpace * RenderConstants.LegatoLabelGapRatio;
                double labelY = labelsBelow ? apexLabelY + gap + halfHeight : apexLabelY - gap - halfHeight;
                double? stemTipA = ComputeStemTipY(beatA, beatToGroup[b], xA, staffTop, ss, track, key, autoConcertKey, stemUp);
                double? stemTipB = ComputeStemTipY(beatB, beatToGroup[b + 1], xB, staffTop, ss, track, key, autoConcertKey, stemUp);
                double stemClearance = halfHeight + (ss * 0.1);

                if (labelsBelow)
                {
                    double lowestTip = double.NegativeInfinity;

                    if (stemTipA.HasValue)
                    {
                        lowestTip = Math.Max(lowestTip, stemTipA.Value);
                    }

                    if (stemTipB.HasValue)
                    {
                        lowestTip = Math.Max(lowestTip, stemTipB.Value);
                    }

                    // Negative infinity stays only when neither beat has a stem tip, and then the
                    // arc-based position is kept.
                    if (!double.IsNegativeInfinity(lowestTip))
                    {
                        // Y grows downward, so Max moves the label below the lower of the two stem
                        // tips, with clearance of half the label height plus a tenth of a space.
                        labelY = Math.Max(labelY, lowestTip + stemClearance);
                    }
                }
                else
                {
                    double highestTip = double.PositiveInfinity;

                    if (stemTipA.HasValue)
                    {
                        highestTip = Math.Min(highestTip, stemTipA.Value);
                    }

                    if (stemTipB.HasValue)
                    {
                        highestTip = Math.Min(highestTip, stemTipB.Value);
                    }

                    // Positive infinity stays only when neither beat has a stem tip. Otherwise Min
                    // lifts the label above the higher tip.
                    if (!double.IsPositiveInfinity(highestTip))
                    {
                        labelY = Math.Min(labelY, highestTip - stemClearance);
                    }
                }

                double? bracketEdge = ComputeTupletBracketEdgeForLabel(track, voiceBeats, beatToSlot, beatToGroup, mh, b, b + 1, staffTop, ss, key, autoConcertKey, !labelsBelow);

                if (bracketEdge.HasValue)
                {
                    // This runs after the stem adjustment, so the bracket limit has the last say
                    // on the vertical position.
                    labelY = ClampLabelCenterToBracket(labelY, ft, bracketEdge.Value, ss, !labelsBelow);
                }

                double labelX = apexX;

                if (stemTipA.HasValue || stemTipB.HasValue)
                {
                    // When a stem exists, the label moves 0.59 spaces sideways, right for stems up
                    // and left for stems down.
                    labelX += ss * RenderConstants.NoteheadHalfWidthInSpaces * (stemUp ? 1.0 : -1.0);
                }

                GlyphPlacement.DrawSmuflCentered(dc, ft, labelX, labelY);

                // Only labels above the staff write their top into the ledger. Labels placed below
                // leave just the arc's apex recorded.
                if (!labelsBelow)
                {
                    double labelTop = labelY - halfHeight;
                    _outsideLedger.Update(StaffArea.Staff, StaffSide.Above, voice, mh.MeasureIndex, b, labelTop);
                    _outsideLedger.Update(StaffArea.Staff, StaffSide.Above, voice, mh.MeasureIndex, b + 1, labelTop);
                }
            }
        }
    }

    /// <summary>
    /// Draws slur arcs on the staff, from each note flagged SlurStart to the next note flagged
    /// SlurEnd in the voice, placed like the tie arcs.
    /// </summary>
    private void DrawStaffSlurArcs(IRenderSurface dc, Track track, List<Beat> voiceBeats, int[] beatToSlot, MeasureHit mh, double staffTop, double ss,
        KeySignature key, bool autoConcertKey, bool[] effectiveStemUp, Voice voice, Brush brush, OutsideStaffLedger ledger) =>
        DrawNoteArcs(dc, EnumerateSlurs(voiceBeats), n => StaffPitch.StepToY(StaffStep(track, n, key, autoConcertKey), staffTop, ss), ss * RenderConstants.LegatoArcStaffAnchorOffsetRatio, ss, StaffArea.Staff,
            beatToSlot, mh, effectiveStemUp, voice, brush, ledger);

    /// <summary>
    /// Draws the arc of each legato slide (legato or glissando kind) to the next note on the same
    /// string, over the slide line that DrawStaffSlides draws, placed like the tie arcs.
    /// </summary>
    private void DrawStaffLegatoSlideArcs(IRenderSurface dc, Track track, List<Beat> voiceBeats, int[] beatToSlot, MeasureHit mh, double staffTop, double ss,
        KeySignature key, bool autoConcertKey, bool[] effectiveStemUp, Voice voice, Brush brush, OutsideStaffLedger ledger) =>
        DrawNoteArcs(dc, EnumerateLegatoSlides(voiceBeats), n => StaffPitch.StepToY(StaffStep(track, n, key, autoConcertKey), staffTop, ss), ss * RenderConstants.LegatoArcStaffAnchorOffsetRatio, ss, StaffArea.Staff,
            beatToSlot, mh, effectiveStemUp, voice, brush, ledger);

    /// <summary>
    /// The slurs of one voice in one measure: each note flagged SlurStart with the first note
    /// flagged SlurEnd in a later beat.
    /// </summary>
    private static IEnumerable<(int First, Note StartNote, int Last, Note EndNote)> EnumerateSlurs(List<Beat> voiceBeats)
    {
        for (int first = 0; first < voiceBeats.Count; first++)
        {
            foreach (Note startNote in voiceBeats[first].Notes.Where(n => n.Effects.SlurStart))
            {
                for (int last = first + 1; last < voiceBeats.Count; last++)
                {
                    if (voiceBeats[last].Notes.FirstOrDefault(n => n.Effects.SlurEnd) is Note endNote)
                    {
                        yield return (first, startNote, last, endNote);
                        break;
                    }
                }
            }
        }
    }

    /// <summary>
    /// The legato slides of one voice in one measure: each note whose slide is of legato kind with
    /// the note on the same string in the next beat.
    /// </summary>
    private static IEnumerable<(int First, Note StartNote, int Last, Note EndNote)> EnumerateLegatoSlides(List<Beat> voiceBeats)
    {
        for (int b = 0; b + 1 < voiceBeats.Count; b++)
        {
            foreach (Note note in voiceBeats[b].Notes)
            {
                Note? next = voiceBeats[b + 1].Notes.FirstOrDefault(n => n.StringIndex == note.StringIndex);

                // As with the slide line, a slide to the same fret draws nothing.
                if (note.Effects.Slide.IsLegatoKind() && next is not null && next.Fret != note.Fret)
                {
                    yield return (b, note, b + 1, next);
                }
            }
        }
    }

    /// <summary>
    /// Draws one arc per note pair, from beat First to beat Last, bowing away from the stem with its
    /// ends <paramref name="offset"/> off the notes (at <paramref name="noteY"/>), and records its
    /// apex in the ledger for every beat it spans. Pairs whose beats have no slot are skipped.
    /// </summary>
    private static void DrawNoteArcs(IRenderSurface dc, IEnumerable<(int First, Note StartNote, int Last, Note EndNote)> pairs,
        Func<Note, double> noteY, double offset, double space, StaffArea area,
        int[] beatToSlot, MeasureHit mh, bool[] effectiveStemUp, Voice voice, Brush brush, OutsideStaffLedger ledger)
    {
        foreach (var (first, startNote, last, endNote) in pairs)
        {
            int slotA = beatToSlot[first];
            int slotB = beatToSlot[last];

            if (slotA < 0 || slotA >= mh.Slots.Length || slotB < 0 || slotB >= mh.Slots.Length)
            {
                continue;
            }

            bool curveDown = !effectiveStemUp[first];
            double shift = curveDown ? offset : -offset;
            var start = new Point(mh.Slots[slotA].LeftX, noteY(startNote) + shift);
            var end = new Point(mh.Slots[slotB].LeftX, noteY(endNote) + shift);
            LegatoArcRenderer.DrawArc(dc, brush, start, end, curveDown, space);
            double apexY = LegatoArcRenderer.ComputeArcApexY(start, end, curveDown, space);
            ledger.UpdateRange(area, curveDown ? StaffSide.Below : StaffSide.Above, voice,
                Enumerable.Range(first, last - first + 1).Select(b => (mh.MeasureIndex, b)), apexY);
        }
    }

    /// <summary>Staff step of a note as drawn: tuning, capo, harmonic and key applied.</summary>
    private static int StaffStep(Track track, Note note, KeySignature key, bool autoConcertKey) =>
        PitchConverter.ToStaffPosition(note.StringIndex, note.Fret, note.Effects.Harmonic, note.Effects.HarmonicTouchFret, track.Tuning, track.CapoFret, autoConcertKey, key).Step;

    /// <summary>Draws a fret number on its tab string over a white mask.</summary>
    private void DrawTabFretNumber(IRenderSurface dc, Note note, double x, double tabTop, double tss, double fontSize, double dpi, Brush brush, bool tiedFromPrevMeasure = false)
    {
        double y = tabTop + (note.StringIndex * tss);
        // Dead takes precedence over ghost, and ghost over tied-from-previous-measure. Ghost and
        // tied notes both print the fret in parentheses.
        string label = note.Effects.Dead ? RenderConstants.DeadNoteGlyph : note.Effects.Ghost ? $"({note.Fret})" : tiedFromPrevMeasure ? $"({note.Fret})" : note.Fret.ToString();
        FormattedText ft = TextHelpers.Make(label, FontResources.TextFont, fontSize, brush, dpi, FontWeights.SemiBold, null, TextAlignment.Left);
        double textX = x - (ft.Width / 2);
        // This is an approximate vertical centring of the digits on the string line, lifted by a
        // further 15% of the baseline.
        double textY = y - (ft.Baseline / 2) - (ft.Baseline * RenderConstants.FretBaselineAdjustRatio);
        // The mask is 2 units wider than the text but never narrower than the minimum, so a single
        // digit still hides the line.
        double maskWidth = Math.Max(ft.Width + RenderConstants.FretMaskWidthExtra, RenderConstants.FretMaskMinWidth);
        double maskHeight = RenderConstants.FretMaskHeight;
        // The mask is drawn before the text so the string line is hidden behind the number and not
        // over it.
        dc.DrawRectangle(MaskBrush, null, new Rect(x - (maskWidth / 2), y - (maskHeight / 2), maskWidth, maskHeight));
        dc.DrawText(ft, new Point(textX, textY));
    }

    /// <summary>Draws a grace fret left of the main note, joined by a slide line or a legato arc.</summary>
    private void DrawTabGraceNote(IRenderSurface dc, Note note, double slotX, double tabTop, double tss, double mainFontSize, double dpi, Brush brush)
    {
        if (note.Effects.GraceFret is not int graceFret)
        {
            return;
        }

        double y = tabTop + (note.StringIndex * tss);
        // The grace note sits 1.4 tab spaces left of the main slot.
        double graceX = slotX - (tss * RenderConstants.GraceTabOffsetInSpaces);
        double graceFontSize = mainFontSize * FontSizes.Tab.GraceFretScale;
        FormattedText ft = TextHelpers.Make(graceFret.ToString(), FontResources.TextFont, graceFontSize, brush, dpi, FontWeights.SemiBold, null, TextAlignment.Left);
        double textX = graceX - (ft.Width / 2);
        double textY = y - (ft.Baseline / 2) - (ft.Baseline * RenderConstants.FretBaselineAdjustRatio);
        double maskWidth = Math.Max(ft.Width + RenderConstants.FretMaskWidthExtra, RenderConstants.FretMaskMinWidth);
        double maskHeight = RenderConstants.FretMaskHeight;
        dc.DrawRectangle(MaskBrush, null, new Rect(graceX - (maskWidth / 2), y - (maskHeight / 2), maskWidth, maskHeight));
        dc.DrawText(ft, new Point(textX, textY));

        if (note.Effects.GraceTransition == GraceTransition.Slide)
        {
            var pen = new Pen(brush, tss * 0.15);
            pen.Freeze();
            double rise = tss * RenderConstants.GraceSlideHalfHeightInSpaces;
            Point from;
            Point to;

            // Y grows downward, so a slide up to a higher fret starts below the line and ends
            // above it.
            if (graceFret < note.Fret)
            {
                from = new Point(graceX, y + rise);
                to = new Point(slotX, y - rise);
            }
            else
            {
                from = new Point(graceX, y - rise);
                to = new Point(slotX, y + rise);
            }

            dc.DrawLine(pen, from, to);

            FormattedText slideLabel = TextHelpers.Make("S", FontResources.TextFont, FontSizes.Tab.LegatoLabel, brush, dpi, FontWeights.SemiBold, null, TextAlignment.Left);
            double labelX = ((graceX + slotX) * 0.5) - (slideLabel.Width * 0.5);
            double labelY = Math.Min(from.Y, to.Y) - (tss * 0.3) - slideLabel.Height;
            dc.DrawText(slideLabel, new Point(labelX, labelY));

            // A slide replaces the arc, so no legato arc or H/P label is drawn for it.
            return;
        }

        // The grace arc runs half a space under the string and is drawn as a below-side arc.
        double arcY = y + (tss * RenderConstants.GraceTabSlurDropInSpaces);
        LegatoArcRenderer.DrawArc(dc, brush, new Point(graceX, arcY), new Point(slotX, arcY), true, tss);

        // Equal frets get an arc with no label, because neither hammer-on nor pull-off applies.
        if (note.Effects.GraceTransition == GraceTransition.HammerPull && graceFret != note.Fret)
        {
            string label = graceFret < note.Fret ? "H" : "P";
            (double apexX, double apexY) = ComputeArcApex(graceX, arcY, slotX, arcY, tss, true);
            DrawArcApexLabel(dc, label, apexX, apexY, tss, true, brush, dpi, FontSizes.Tab.LegatoLabel);
        }
    }

    /// <summary>Draws the short slide-in / slide-out strokes beside a fret number.</summary>
    private void DrawTabSlideInOut(IRenderSurface dc, Note note, double slotX, double tabTop, double tss, double mainFontSize, double dpi, Brush brush)
    {
        double y = tabTop + (note.StringIndex * tss);
        double halfTextWidth = TextHelpers.Make(note.Fret.ToString(), FontResources.TextFont, mainFontSize, brush, dpi, FontWeights.SemiBold, null, TextAlignment.Left).Width / 2;
        var pen = new Pen(brush, tss * 0.15);
        pen.Freeze();
        double length = tss * RenderConstants.SlideInOutLengthInSpaces;
        double rise = tss * RenderConstants.SlideInOutHalfHeightInSpaces;
        double gap = tss * RenderConstants.SlideInOutGapInSpaces;

        if (note.Effects.SlideIn != SlideInType.None)
        {
            double endX = slotX - halfTextWidth - gap;
            double startX = endX - length;
            // The slide-in starts three times as far from the line as it ends. With rise at 0.5
            // spaces, it runs from 1.5 to 0.5 spaces off the line.
            double startRise = rise * RenderConstants.SlideInStaffFarEndHalfHeightMultiplier;

            if (note.Effects.SlideIn == SlideInType.FromBelow)
            {
                dc.DrawLine(pen, new Point(startX, y + startRise), new Point(endX, y + rise));
            }
            else
            {
                dc.DrawLine(pen, new Point(startX, y - startRise), new Point(endX, y - rise));
            }
        }

        if (note.Effects.SlideOut != SlideOutType.None)
        {
            double startX = slotX + halfTextWidth + gap;
            double endX = startX + length;

            // A downward slide-out goes from above the line to below it, and the return skips the
            // upward stroke.
            if (note.Effects.SlideOut == SlideOutType.Downwards)
            {
                dc.DrawLine(pen, new Point(startX, y - rise), new Point(endX, y + rise));

                return;
            }

            dc.DrawLine(pen, new Point(startX, y + rise), new Point(endX, y - rise));
        }
    }

    /// <summary>Draws the small arc left of a fret number marking a left-hand tap.</summary>
    private void DrawTabLeftHandTapArc(IRenderSurface dc, Note note, double slotX, double tabTop, double tss, double mainFontSize, double dpi, Brush brush)
    {
        double y = tabTop + (note.StringIndex * tss);
        double halfTextWidth = TextHelpers.Make(note.Fret.ToString(), FontResources.TextFont, mainFontSize, brush, dpi, FontWeights.SemiBold, null, TextAlignment.Left).Width / 2;
        double rightX = slotX - halfTextWidth - (tss * RenderConstants.LeftHandTapArcGapInSpaces);
        double leftX = rightX - (tss * RenderConstants.LeftHandTapArcWidthInSpaces);
        double baseY = y - (tss * RenderConstants.LeftHandTapArcLiftInSpaces);
        // The control point is 0.8 spaces above the base. A quadratic curve peaks halfway to its
        // control point, so the arc rises 0.4 spaces.
        double controlY = baseY - (2 * tss * RenderConstants.LeftHandTapArcRiseInSpaces);
        var geometry = new StreamGeometry();

        using (StreamGeometryContext ctx = geometry.Open())
        {
            ctx.BeginFigure(new Point(leftX, baseY), false, false);
            ctx.QuadraticBezierTo(new Point((leftX + rightX) / 2, controlY), new Point(rightX, baseY), true, false);
        }

        geometry.Freeze();
        var pen = new Pen(brush, tss * RenderConstants.LeftHandTapArcThicknessInSpaces);
        pen.Freeze();
        dc.DrawGeometry(null, pen, geometry);
    }

    /// <summary>
    /// Draws a "T" above the tab over each tapped beat. A left-hand tap is drawn smaller inside a
    /// circle; a beat with both kinds shows only that one, as the staff-tab gap reserve assumes.
    /// </summary>
    private void DrawTabTapLabels(IRenderSurface dc, List<Beat> voiceBeats, int[] beatToSlot, MeasureHit mh, double tabTop, double tss, Brush brush)
    {
        double bottomY = tabTop - (tss * RenderConstants.TapLabelGapAboveTabInSpaces);

        for (int b = 0; b < voiceBeats.Count; b++)
        {
            int slot = beatToSlot[b];
            List<Note> notes = voiceBeats[b].Notes;

            if (slot < 0 || slot >= mh.Slots.Length || notes.All(n => n.Effects.Tap == TapKind.None))
            {
                continue;
            }

            double x = mh.Slots[slot].LeftX;
            bool leftHand = notes.Any(n => n.Effects.Tap == TapKind.LeftHand);
            FormattedText ft = MakeTapLabelText(leftHand, brush);

            if (!leftHand)
            {
                GlyphPlacement.DrawSmuflCenteredX(dc, ft, x, bottomY, BravuraAnchor.VisualBottom);

                continue;
            }

            double radius = TapCircleRadius(GlyphPlacement.GetVisualBounds(ft));
            var pen = new Pen(brush, tss * RenderConstants.TapCircleStrokeThicknessInSpaces);
            pen.Freeze();
            var center = new Point(x, bottomY - radius);
            dc.DrawEllipse(null, pen, center, radius, radius);
            GlyphPlacement.DrawSmuflCentered(dc, ft, center.X, center.Y);
        }
    }

    /// <summary>Adds the editor cursor (slot background and string bar) to the overlay layer.</summary>
    private void AddCursorOverlay(Score score)
    {
        EditorCursor? cursor = EditCursor;

        if (cursor == null)
        {
            return;
        }

        // The cursor is placed using the first track only.
        Track? track = score.Tracks.Count > 0 ? score.Tracks[0] : null;

        if (track is null)
        {
            return;
        }

        // A cursor past the last measure draws nothing.
        if (cursor.MeasureIndex >= track.Measures.Count)
        {
            return;
        }

        double tss = PageMetrics.TabSpace;
        Brush slotBrush = OverlayBrushPalette.Get(OverlayLayer.CursorSlotBackground, ActiveOverlayVoice);

        if (ActiveOverlayVoice == OverlayVoiceKind.All)
        {
            AddAllVoicesMeasureCursor(cursor, tss, slotBrush);

            return;
        }

        Brush stringBrush = OverlayBrushPalette.Get(OverlayLayer.CursorStringBar, ActiveOverlayVoice);
        TimeSignature timeSignature = track.EffectiveTimeSignatureAt(score.TimeSignature, cursor.MeasureIndex);
        Rational cursorTime = LayoutHelpers.CursorTimeAt(track, cursor.MeasureIndex, timeSignature, cursor.BeatIndex);
        List<Beat> beats = track.Measures[cursor.MeasureIndex].GetBeats(cursor.CurrentVoice);
        int beatIndex = LayoutHelpers.SlotToBeatIndex(track, cursor.MeasureIndex, cursor.CurrentVoice, timeSignature, cursor.BeatIndex);
        // beatEnd is null when the slot maps to no beat, and the highlight then covers just the
        // slot width.
        Rational? beatEnd = beatIndex < 0 || beatIndex >= beats.Count ? null : cursorTime + beats[beatIndex].Duration.Length();

        foreach (SystemHit system in _systemHits)
        {
            if (cursor.MeasureIndex < system.FirstMeasure || cursor.MeasureIndex >= system.FirstMeasure + system.MeasureCount)
            {
                continue;
            }

            MeasureHit mh = system.Measures[cursor.MeasureIndex - system.FirstMeasure];

            if (mh.Slots.Length == 0)
            {
                // A measure lives in only one system, so an empty slot grid there ends the search.
                return;
            }

            int slotIndex = FindSlotByTime(mh, cursorTime);

            if (slotIndex < 0)
            {
                // If no slot starts at the cursor time, the cursor's own slot index is used,
                // clamped into the slot array.
                slotIndex = Math.Clamp(cursor.BeatIndex, 0, mh.Slots.Length - 1);
            }

            SlotPosition slot = mh.Slots[slotIndex];
            double left = slot.LeftX;
            double width;

            if (beatEnd.HasValue)
            {
                double beatRightX = ComputeBeatRightX(mh, slotIndex, beatEnd.Value);
                // The highlight spans the beat's full duration, but is never narrower than its
                // slot.
                width = Math.Max(slot.Width, beatRightX - left);
            }
            else
            {
                width = slot.Width;
            }

            double centerX = left + (width * 0.5);
            // Five tab spaces cover the distance between the six string lines.
            _overlayComposer.Add(OverlayLayer.CursorSlotBackground, new Rect(left, system.TabTop, width, tss * 5), slotBrush);

            // Rows are clamped to the six strings, 0 through 5.
            int stringRow = Math.Clamp(cursor.StringIndex, 0, 5);
            double stringY = system.TabTop + (stringRow * tss);
            double barWidth = width * RenderConstants.CursorStringWidthRatio;
            _overlayComposer.Add(OverlayLayer.CursorStringBar, new Rect(centerX - (barWidth * 0.5), stringY - (tss * 0.5), barWidth, tss), stringBrush);

            return;
        }
    }

    /// <summary>Highlights whole measures (the selection, or the cursor's measure) when editing all voices.</summary>
    private void AddAllVoicesMeasureCursor(EditorCursor cursor, double tss, Brush slotBrush)
    {
        int firstMeasure;
        int lastMeasure;
        SelectionRange? selection = Selection;

        if (selection != null)
        {
            firstMeasure = selection.StartMeasureIndex;
            lastMeasure = selection.EndMeasureIndex;
        }
        else
        {
            firstMeasure = cursor.MeasureIndex;
            lastMeasure = cursor.MeasureIndex;
        }

        double height = tss * 5;

        foreach (SystemHit system in _systemHits)
        {
            for (int i = 0; i < system.MeasureCount; i++)
            {
                int measureIndex = system.FirstMeasure + i;

                // The range is inclusive at both ends, so a single-measure selection highlights
                // that measure.
                if (measureIndex < firstMeasure || measureIndex > lastMeasure)
                {
                    continue;
                }

                MeasureHit mh = system.Measures[i];
                _overlayComposer.Add(OverlayLayer.CursorSlotBackground, new Rect(mh.Left, system.TabTop, mh.Right - mh.Left, height), slotBrush);
            }
        }
    }

    // -------------------------------------------------------------------------
    // Logical HitTest — maps point to measure/beat/string using current layout

    /// <summary>
    /// Maps a page point to the (measureIndex, beatIndex, stringIndex)
    /// tuple if inside this page; <c>false</c> otherwise.
    /// </summary>
    /// <param name="p">Page-relative point to test.</param>
    /// <param name="measureIndex">Selected measure index.</param>
    /// <param name="beatIndex">Nearest slot within the selected measure.</param>
    /// <param name="stringIndex">String index (0..5).</param>
    /// <returns><c>true</c> on a hit; <c>false</c> otherwise.</returns>
    public bool HitTest(Point p, out int measureIndex, out int beatIndex, out int stringIndex)
    {
        measureIndex = beatIndex = stringIndex = -1;
        double tss = PageMetrics.TabSpace;

        foreach (var system in _systemHits)
        {
            // A system spans from its top down to the tab bottom, so clicks on the standard staff
            // still hit.
            if (p.Y < system.SystemTop || p.Y > system.TabBottom)
            {
                continue;
            }

            foreach (MeasureHit mh in system.Measures)
            {
                if (p.X < mh.Left || p.X > mh.Right)
                {
                    continue;
                }

                // Measures without a slot grid cannot be hit-tested by beat.
                int slotCount = mh.SlotCount;

                if (slotCount == 0 || mh.Slots.Length == 0)
                {
                    continue;
                }

                // The default is the last slot, so points right of every slot fall into it.
                int slot = mh.Slots.Length - 1;
                // The running edge starts at the first slot's left and adds widths, which assumes
                // the slots are contiguous. For example, with the first left at 100 and widths 30
                // and 40, x = 125 picks slot 0 and x = 150 picks slot 1.
                double acc = mh.Slots[0].LeftX;

                for (int i = 0; i < mh.Slots.Length; i++)
                {
                    acc += mh.Slots[i].Width;

                    if (p.X <= acc)
                    {
                        slot = i;
                        break;
                    }
                }

                // The index is clamped against SlotCount, which can be smaller than the slot
                // array.
                slot = Math.Clamp(slot, 0, slotCount - 1);

                // More than half a space above the tab staff picks string 0.
                int stringRow;

                // The strip starts half a space above the top string so the top line can be
                // clicked. Rounding picks the nearest line: for example, with a space of 8, a
                // point 13 below TabTop gives 1.6, which rounds to string 2.
                if (p.Y >= system.TabTop - (tss * RenderConstants.TabHitTestExtraTopRatio))
                {
                    stringRow = (int)Math.Round((p.Y - system.TabTop) / tss);
                    stringRow = Math.Clamp(stringRow, 0, 5);
                }
                else
                {
                    // Any point higher in the system, including the standard staff, maps to string
                    // 0.
                    stringRow = 0;
                }

                measureIndex = mh.MeasureIndex;
                beatIndex = slot;
                stringIndex = stringRow;

                return true;
            }
        }

        return false;
    }

    // -------------------------------------------------------------------------
    // Playhead geometry — read from the hit data built while drawing.

    /// <summary>
    /// Returns the X-position and system bounds for a playhead at the given
    /// time position, or <c>false</c> if the measure isn't on this page.
    /// </summary>
    /// <param name="measureIndex">Measure index being queried.</param>
    /// <param name="positionWholeNotes">Time position inside the measure, in whole-note lengths.</param>
    /// <param name="geo">Geometry the caller should redraw at.</param>
    /// <returns><c>true</c> when the measure is on this page, populating <paramref name="geo"/>, otherwise <c>false</c>.</returns>
    public bool TryGetPlayheadLine(int measureIndex, double positionWholeNotes, out PlayheadLineGeometry geo)
    {
        geo = default;

        foreach (SystemHit sys in _systemHits)
        {
            foreach (MeasureHit mh in sys.Measures)
            {
                if (mh.MeasureIndex != measureIndex)
                {
                    continue;
                }

                double x = InterpolatePlayheadX(mh, positionWholeNotes);
                geo = new(x, sys.StaffTop, sys.TabBottom, sys.SystemTop, sys.SystemBottom);

                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Returns the per-measure rectangle (left/right/staffTop/tabBottom) for the
    /// requested measure index, or <c>false</c> if the measure is not on this page.
    /// </summary>
    /// <param name="measureIndex">Measure index being queried.</param>
    /// <param name="geo">Measure rectangle the caller should redraw at.</param>
    /// <returns><c>true</c> when the measure is on this page, populating <paramref name="geo"/>, otherwise <c>false</c>.</returns>
    public bool TryGetMeasureRect(int measureIndex, out MeasureRectGeometry geo)
    {
        geo = default;

        foreach (SystemHit sys in _systemHits)
        {
            foreach (MeasureHit mh in sys.Measures)
            {
                if (mh.MeasureIndex != measureIndex)
                {
                    continue;
                }

                geo = new MeasureRectGeometry(mh.Left, mh.Right, sys.StaffTop, sys.TabBottom);

                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Interpolates the X coordinate of a playhead at the given time position within a measure.
    /// Uses slot positions for note-bearing measures; linear across the measure for empty ones.
    /// </summary>
    private static double InterpolatePlayheadX(MeasureHit mh, double pos)
    {
        SlotPosition[] slots = mh.Slots;

        if (slots.Length == 0)
        {
            // Empty execution measure.
            double capWn = mh.CapacityWholeNotes;
            // A measure with zero capacity puts the playhead at its left edge. Otherwise the
            // position is linear, so half the capacity gives the midpoint.
            double fracByCap = capWn > 0 ? Math.Clamp(pos / capWn, 0, 1) : 0;

            return mh.Left + (fracByCap * (mh.Right - mh.Left));
        }

        double firstPos = slots[0].TimePosition.ToDouble();

        // Times before the first slot stay pinned at that slot.
        if (pos <= firstPos)
        {
            return slots[0].LeftX;
        }

        for (int i = 0; i < slots.Length - 1; i++)
        {
            double slotPos = slots[i].TimePosition.ToDouble();
            double nextSlotPos = slots[i + 1].TimePosition.ToDouble();

            // A time equal to the next slot's position falls through to that slot's own span with
            // a fraction of 0.
            if (pos < nextSlotPos)
            {
                double span = nextSlotPos - slotPos;
                // Slots sharing a time position yield a zero span, which is guarded against
                // division by zero.
                double frac = span > 0 ? (pos - slotPos) / span : 0.0;

                return slots[i].LeftX + (frac * (slots[i + 1].LeftX - slots[i].LeftX));
            }
        }

        // Past the last slot — interpolate towards the measure's right edge.
        double lastPos = slots[^1].TimePosition.ToDouble();
        double tailSpan = mh.CapacityWholeNotes - lastPos;
        // After the last slot, the playhead moves linearly to the right edge by the end of the
        // capacity and is clamped there.
        double tailFrac = tailSpan > 0 ? Math.Clamp((pos - lastPos) / tailSpan, 0, 1) : 0;

        return slots[^1].LeftX + (tailFrac * (mh.Right - slots[^1].LeftX));
    }

    /// <summary>First measure and measure count of one system.</summary>
    private readonly partial record struct SystemAssignment(int FirstMeasure, int MeasureCount);

    private sealed class PageLayout
    {
        public double TopY;
        public bool IsFirst;
        public int FirstSystemIndex, SystemCount;

        public double[] SystemGaps = [];

        public double[] SystemHeadrooms = [];

        public SystemExtraGap[] SystemExtraGaps = [];
    }

    /// <summary>
    /// Per-system extra gap split into staff-tab, tab-bottom and lyric parts, plus the
    /// stem-down reserve in spaces.
    /// </summary>
    private readonly record struct SystemExtraGap(
        double StaffTabExtra,
        double TabBottomExtra,
        double LyricExtra,
        double StemEndDownReserveInSpaces)
    {
        /// <summary>
        /// Total leaves out the stem-down reserve, which is kept separately in spaces.
        /// </summary>
        public double Total => StaffTabExtra + TabBottomExtra + LyricExtra;
    }
}
