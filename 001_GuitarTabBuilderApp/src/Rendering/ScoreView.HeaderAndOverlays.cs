/*
 * Draws the page furniture, the score header and the selection overlays for the score view. The
 * header puts a centred title at the top of the content area. It then places right-aligned credit
 * lines, the tempo marking and the swing-feel indicator on the second row, and stacks tuning, capo
 * and key lines in the info block, all offset from the content top by positions from
 * HeaderLayout.Compute. The two overlay builders walk _systemHits measure by measure, turn measure
 * and beat indices into slot geometry, and hand rectangles to _overlayComposer on a layer whose
 * brush depends on ActiveOverlayVoice. The swing-feel drawing threads a running x through helpers
 * that each return the x just after what they drew.
 */
using System;
using System.Windows;
using System.Windows.Media;
using GuitarTabBuilder.Core.Models;
using GuitarTabBuilder.Core.Music;
using GuitarTabBuilder.Core.Style;

namespace GuitarTabBuilder.App.Rendering;

public sealed partial class ScoreView : FrameworkElement
{
    private void DrawRunningHeader(IRenderSurface dc, Score score, double pageTopY)
    {
        // Null, empty or whitespace-only text draws nothing, which is what makes the
        // null-forgiving operator on the next line hold.
        if (string.IsNullOrWhiteSpace(score.RunningHeader)) return;
        var ft = TextHelpers.Make(score.RunningHeader!, FontSizes.PageFurniture.RunningHeader,
                                  MutedBrush, Dpi, TextAlignment.Right);
        // The text is drawn from MarginLeft, and with its width capped at the content width, right
        // alignment lines it up against the right content edge.
        ft.MaxTextWidth = PageMetrics.ContentWidth;
        // Sit just above the content margin, in the top page margin (2 mm gap).
        double gap = PageMetrics.Mm(RenderConstants.RunningHeaderClearanceFromContentTopMm);
        // Puts the text's bottom edge gap above the content top; e.g. with pageTopY 0, MarginTop
        // 60, gap 8 and text height 12, y = 60 - 8 - 12 = 40.
        double y = pageTopY + PageMetrics.MarginTop - gap - ft.Height;
        dc.DrawText(ft, new Point(PageMetrics.MarginLeft, y));
    }

    /// <summary>
    /// Places the footer in the bottom margin, centred in the content width; this method does not
    /// check which page it is drawing on, so that choice rests with the caller.
    /// </summary>
    private void DrawFirstPageFooter(IRenderSurface dc, Score score, double pageTopY)
    {
        if (string.IsNullOrWhiteSpace(score.FirstPageFooter)) return;
        var ft = TextHelpers.Make(score.FirstPageFooter!, FontSizes.PageFurniture.FirstPageFooter,
                                  MutedBrush, Dpi, TextAlignment.Center);
        ft.MaxTextWidth = PageMetrics.ContentWidth;
        double gap = PageMetrics.Mm(RenderConstants.FirstPageFooterClearanceFromContentBottomMm);
        // contentBottomY is the lower content edge of this page, and the footer's top edge is
        // placed gap below it.
        double contentBottomY = pageTopY + PageMetrics.PageHeight - PageMetrics.MarginBottom;
        dc.DrawText(ft, new Point(PageMetrics.MarginLeft, contentBottomY + gap));
    }

    /// <summary>Right X of a beat = left edge of the first later slot that starts at or after
    /// the beat's end, or the right edge of the measure's last slot.</summary>
    private static double ComputeBeatRightX(MeasureHit mh, int startSlotIdx, Rational beatEndTime)
    {
        // Scans the slots after the beat's own slot and relies on them being ordered by time; e.g.
        // with slots at 0, 1/4 and 1/2 and a beat from slot 0 ending at 1/2, slot 1 is skipped and
        // slot 2's LeftX is returned.
        for (int k = startSlotIdx + 1; k < mh.Slots.Length; k++)
        {
            if (mh.Slots[k].TimePosition >= beatEndTime)
                return mh.Slots[k].LeftX;
        }
        // Reached when no later slot starts by the beat's end, so the beat extends to the measure
        // end; Slots[^1] needs a non-empty array, which the callers check before calling.
        var last = mh.Slots[^1];
        return last.LeftX + last.Width;
    }

    // Note range (tuplet) or multiple-beat range — selected notes get a highlight
    // rectangle on their string in the overlay layer.
    private void AddNoteHighlightOverlay(Score score, Track track)
    {
        if (track is null) return;
        // The "All" strip does not render note highlights.
        if (ActiveOverlayVoice == OverlayVoiceKind.All) return;

        // The selections are read once into locals so that every later test in this pass sees the
        // same values.
        var noteSel = NoteSelection;
        var beatSel = Selection;
        bool hasNote = noteSel is not null;
        // A note selection takes precedence, and a beat selection counts only when it spans
        // several beats, so a single-beat selection gets no highlight from this method.
        bool hasBeat = !hasNote && beatSel is not null && beatSel.HasMultipleBeats;
        if (!hasNote && !hasBeat) return;

        var highlight = OverlayBrushPalette.Get(OverlayLayer.NoteHighlight, ActiveOverlayVoice);
        double spacing = PageMetrics.TabSpace;
        // Without an edit cursor the melody voice is highlighted.
        var activeVoice = EditCursor?.CurrentVoice ?? Voice.Melody;
        int firstMeasure = hasNote ? noteSel!.StartMeasureIndex : beatSel!.StartMeasureIndex;
        int lastMeasure = hasNote ? noteSel!.EndMeasureIndex : beatSel!.EndMeasureIndex;

        foreach (var sh in _systemHits)
        {
            for (int localMi = 0; localMi < sh.MeasureCount; localMi++)
            {
                int absMi = sh.FirstMeasure + localMi;
                if (absMi < firstMeasure || absMi > lastMeasure) continue;
                // Skips measures that a system shows but the track's measure list does not
                // contain, so the GetBeats call below never indexes past its end.
                if (absMi >= track.Measures.Count) continue;

                var mh = sh.Measures[localMi];
                if (mh.Slots.Length == 0) continue;

                var beats = track.Measures[absMi].GetBeats(activeVoice);
                // Maps each beat index in the active voice to a slot index; entries that are
                // negative or past the slot array mean the beat has no drawable slot and are
                // skipped below.
                var voiceBeatToSlot = MapVoiceBeatsToSlots(beats, mh);
                for (int bi = 0; bi < beats.Count; bi++)
                {
                    int si = voiceBeatToSlot[bi];
                    if (si < 0 || si >= mh.Slots.Length) continue;
                    var beat = beats[bi];
                    // Rests and beats without notes have no string to mark.
                    if (beat.IsRest || beat.Notes.Count == 0) continue;

                    foreach (var note in beat.Notes)
                    {
                        // The test uses only the measure and the slot, so it gives the same answer
                        // for every note of a beat: either all of its notes are highlighted or
                        // none are.
                        bool include = hasNote
                            ? noteSel!.ContainsBeat(absMi, si)
                            : beatSel!.Contains(absMi, si);
                        if (!include) continue;

                        var slot = mh.Slots[si];
                        double beatRightX = ComputeBeatRightX(mh, si, slot.TimePosition + beat.Duration.Length());
                        // The width is at least the slot's own width; e.g. slot LeftX 100, width
                        // 20, next qualifying slot at 160 gives beatWidth 60, cx 130 and w 54,
                        // leaving a margin of 3 on each side.
                        double beatWidth = Math.Max(slot.Width, beatRightX - slot.LeftX);
                        double cx = slot.LeftX + beatWidth * 0.5;
                        double w = beatWidth * 0.9;
                        // The string line lies at TabTop plus one tab spacing per string index,
                        // and the rectangle is one spacing tall, centred on that line.
                        double cy = sh.TabTop + note.StringIndex * spacing;
                        _overlayComposer.Add(OverlayLayer.NoteHighlight,
                            new Rect(cx - w * 0.5, cy - spacing * 0.5, w, spacing),
                            highlight);
                    }
                }
            }
        }
    }

    /// <summary>Adds the multi-beat (or tuplet note range) selection to the overlay layer,
    /// one rectangle per measure spanning the selected slots over the tab staff.</summary>
    private void AddSelectionOverlay(Score score)
    {
        // "All" strip does not render note highlights (as with AddNoteHighlightOverlay).
        if (ActiveOverlayVoice == OverlayVoiceKind.All) return;
        // Unlike AddNoteHighlightOverlay, this method tests the multi-beat Selection before
        // NoteSelection, so when both are present the beat range wins here.
        int startMi, startBi, endMi, endBi;
        if (Selection is { HasMultipleBeats: true } sel)
        {
            startMi = sel.StartMeasureIndex;
            startBi = sel.StartBeatIndex;
            endMi   = sel.EndMeasureIndex;
            endBi   = sel.EndBeatIndex;
        }
        else if (NoteSelection is { } ns)
        {
            // Tuplet note range — the same overlay treatment as multi-beat selection.
            startMi = ns.StartMeasureIndex;
            startBi = ns.StartBeatIndex;
            endMi   = ns.EndMeasureIndex;
            endBi   = ns.EndBeatIndex;
        }
        else return;
        var selBrush = OverlayBrushPalette.Get(OverlayLayer.SelectionRange, ActiveOverlayVoice);

        foreach (var sh in _systemHits)
        {
            for (int localMi = 0; localMi < sh.MeasureCount; localMi++)
            {
                int absMi = sh.FirstMeasure + localMi;
                if (absMi < startMi || absMi > endMi) continue;
                var mh = sh.Measures[localMi];
                int slotCount = mh.SlotCount;
                // Measures with no slots are skipped, because both clamps below would then have an
                // upper bound of -1.
                if (slotCount == 0 || mh.Slots.Length == 0) continue;

                // Only the first and last measures of the range use the stored beat indices;
                // measures strictly in between are covered from slot 0 to their last slot.
                int from = absMi == startMi ? startBi : 0;
                int to   = absMi == endMi   ? endBi   : slotCount - 1;
                // Indices past the measure's slot count are pulled into range; e.g. a start index
                // of 5 in a measure with 4 slots becomes 3.
                from = Math.Clamp(from, 0, slotCount - 1);
                to   = Math.Clamp(to,   0, slotCount - 1);
                // After clamping, a start that still lies after the end, as in a single-measure
                // range whose start index exceeds its end index, draws nothing for that measure.
                if (from > to) continue;

                double x1 = mh.Slots[from].LeftX;
                // The rectangle runs from the first slot's left edge to the last slot's right edge
                // and covers the whole height of the tab staff.
                double x2 = mh.Slots[to].LeftX + mh.Slots[to].Width;
                _overlayComposer.Add(OverlayLayer.SelectionRange,
                    new Rect(x1, sh.TabTop,
                        x2 - x1, sh.TabBottom - sh.TabTop),
                    selBrush);
            }
        }
    }

    private void DrawHeader(IRenderSurface dc, Score score, double pageTopY)
    {
        double leftX = PageMetrics.MarginLeft;
        double contentTopY = pageTopY + PageMetrics.MarginTop;

        double dpi = Dpi;
        double contentWidth = PageMetrics.ContentWidth;
        var display = score.HeaderDisplay;
        // The first track supplies tuning, capo and key; a score with no tracks leaves it null,
        // and all three info lines are then skipped.
        Track? tabTrackForDocHeader = score.Tracks.Count > 0 ? score.Tracks[0] : null;
        var layout = HeaderLayout.Compute(score, tabTrackForDocHeader, dpi);

        if (display.ShowTitle && !string.IsNullOrWhiteSpace(score.Title))
        {
            var titleText = TextHelpers.Make(score.Title!, FontSizes.Header.Title,
                                             InkBrush, dpi, TextAlignment.Center);
            // The title is wrapped to the content width and centred within it, with its top at the
            // content top.
            TextHelpers.WrapAt(titleText, contentWidth);
            dc.DrawText(titleText, new Point(leftX, contentTopY));
        }

        // Second row (tempo indicator + credit rows) anchored in content-space.
        double topRowY = contentTopY + layout.SecondRowY;

        // Visible credit lines, one per row, right-aligned in the content width.
        double leftColY = topRowY;
        double tempoBaselineY = topRowY;
        // Credits stack down from the second row, one HeaderCreditLineHeight apart; hidden or
        // blank credits are skipped without using up a row.
        foreach (var credit in score.Credits)
        {
            if (!credit.Visible) continue;
            var line = credit.Format();
            if (string.IsNullOrWhiteSpace(line)) continue;
            var creditText = TextHelpers.Make(line, FontSizes.Header.Composer,
                                              InkBrush, dpi, TextAlignment.Right);
            creditText.MaxTextWidth = contentWidth;
            dc.DrawText(creditText, new Point(leftX, leftColY));
            leftColY += RenderConstants.HeaderCreditLineHeight;
        }

        // This placeholder text is only measured for its baseline, so the tempo baseline is the
        // same whether or not the tempo is shown, and the swing-feel indicator can rely on it
        // either way.
        var numberText = TextHelpers.Make(" = 0", FontSizes.Header.TempoText,
                                          InkBrush, dpi, TextAlignment.Left);
        tempoBaselineY += numberText.Baseline;

        double tempoX = leftX;
        if (display.ShowTempo)
        {
            var noteGlyph      = TextHelpers.Make(Smufl.MetNoteQuarterUp, FontResources.Bravura, FontSizes.Header.TempoNote,
                                                  InkBrush, dpi, null, null, TextAlignment.Left);
            var tempoNumberText = TextHelpers.Make($" = {score.Tempo:0}", FontSizes.Header.TempoText,
                                                  InkBrush, dpi, TextAlignment.Left);
            double tempoNumberTopY = topRowY;
            // The note glyph's visual bottom sits on the text baseline, while the number text is
            // drawn with its top at topRowY, just past the glyph's tight right edge plus a gap.
            var noteTight = GlyphPlacement.DrawSmufl(dc, noteGlyph, leftX, tempoBaselineY,
                                                     BravuraAnchor.VisualBottom);
            var tempoNumberOrigin = new Point(noteTight.Right + RenderConstants.TempoGlyphTextGap, tempoNumberTopY);
            dc.DrawText(tempoNumberText, tempoNumberOrigin);
            // tempoX ends at the right end of the tempo number; when the tempo is hidden it stays
            // at the left margin and the swing-feel indicator starts there.
            tempoX = tempoNumberOrigin.X + tempoNumberText.Width;
        }

        // Swing-feel: (<pair> = <pair>) format.
        if (score.SwingFeel != SwingFeelKind.Straight)
        {
            // Placed to the right of the tempo marking.
            double swingFeelX = tempoX + RenderConstants.SwingFeelLeadGap;
            // The swing-feel indicator shares the tempo baseline, so its glyphs line up with the
            // quarter-note glyph.
            DrawSwingFeelIndicator(dc, score.SwingFeel, swingFeelX, tempoBaselineY, dpi,
                                   FontSizes.Header.SwingFeelNote, FontSizes.Header.SwingFeelText);
        }

        // Additional info stacked in the info block: tuning, capo, key.
        double infoTopY = contentTopY + layout.InfoBlockY;
        // Each info line is optional and moves infoY down only when it is drawn, so hidden lines
        // leave no gaps.
        double infoX = leftX;
        double infoY = infoTopY;
        if (tabTrackForDocHeader is not null && display.ShowTuning)
        {
            var line = TextHelpers.Make(Localization.Strings.Get("NewScore.Field.Tuning") + ": " + FormatTuningName(tabTrackForDocHeader.Tuning.Name),
                                        FontSizes.Header.Tuning, MutedBrush, dpi, TextAlignment.Left);
            dc.DrawText(line, new Point(infoX, infoY));
            infoY += RenderConstants.HeaderInfoLineHeight;
        }
        // The capo line is shown only for a capo above fret 0.
        if (tabTrackForDocHeader is not null && display.ShowCapo && tabTrackForDocHeader.CapoFret > 0)
        {
            var line = TextHelpers.Make(string.Format(Localization.Strings.Get("Header.Capo"), tabTrackForDocHeader.CapoFret),
                                        FontSizes.Header.Capo, MutedBrush, dpi, TextAlignment.Left);
            dc.DrawText(line, new Point(infoX, infoY));
            infoY += RenderConstants.HeaderInfoLineHeight;
        }
        if (tabTrackForDocHeader is not null && display.ShowKey)
        {
            // The key is the track's effective signature at position 0, with the score signature
            // passed as the fallback, then adjusted for the capo and the AutoConcertKey setting.
            var key = PitchConverter.EffectiveKey(tabTrackForDocHeader.EffectiveKeySignatureAt(score.KeySignature, 0),
                                                  tabTrackForDocHeader.CapoFret, score.AutoConcertKey);
            var label = Localization.Strings.Get("Header.Key");
            var keyText = label + ": " + Localization.KeySignatureFormatter.Display(key);
            var line = TextHelpers.Make(keyText, FontSizes.Header.Key, MutedBrush, dpi, TextAlignment.Left);
            dc.DrawText(line, new Point(infoX, infoY));
        }

        // _headerBottomY is set only when the layout reports a positive bottom; otherwise it keeps
        // whatever value it already had.
        if (layout.ContentBottom > 0) _headerBottomY = contentTopY + layout.ContentBottom;
    }

    /// <summary>Drops a parenthesised note list that only repeats the label,
    /// e.g. "DADGAD (D-A-D-G-A-D)" -> "DADGAD"; otherwise returns the name unchanged.</summary>
    private static string FormatTuningName(string name)
    {
        // parenIdx of 0 or less means there is no " (" or it starts the name; e.g. for "DADGAD
        // (D-A-D-G-A-D)", parenIdx is 6 and the spec spans from index 8 with length 20 - 6 - 3 =
        // 11.
        int parenIdx = name.IndexOf(" (");
        if (parenIdx <= 0 || !name.EndsWith(')')) return name;
        string label = name[..parenIdx];
        string spec = name.Substring(parenIdx + 2, name.Length - parenIdx - 3);
        // The spaces in the label and the dashes in the spec are removed before comparing; e.g.
        // "Drop D (D-A-D-G-B-E)" compares "DropD" with "DADGBE" and is returned unchanged.
        if (label.Replace(" ", "") == spec.Replace("-", "")) return label;
        return name;
    }

    /// <summary>Draws the swing-feel indication into the header in
    /// <c>(&lt;pair&gt; = &lt;pair&gt;)</c> format: the left side repeats one glyph twice, the
    /// right side is a triplet, dotted or straight pair depending on <paramref name="kind"/>.
    /// Returns the x just after the closing parenthesis.</summary>
    private double DrawSwingFeelIndicator(
        IRenderSurface dc,
        SwingFeelKind kind,
        double startX, double baselineY, double dpi,
        double glyphSize,
        FontSpec textSpec)
    {
        const double spacing = RenderConstants.SwingFeelGlyphSpacing;

        var openParen  = TextHelpers.Make("(", textSpec, InkBrush, dpi, TextAlignment.Left);
        var closeParen = TextHelpers.Make(")", textSpec, InkBrush, dpi, TextAlignment.Left);
        var equalsText = TextHelpers.Make(" = ", textSpec, InkBrush, dpi, TextAlignment.Left);

        // Text origins are the top-left corner, so subtracting the text's baseline puts the
        // parenthesis and equals-sign baselines on the glyph baseline.
        double yOrigin = baselineY - openParen.Baseline; // Text shares the glyph baseline
        double x = startX;
        dc.DrawText(openParen, new Point(x, yOrigin));
        x += openParen.Width;

        // Both sixteenth kinds set this flag, which selects sixteenth-note glyphs for the left
        // pair; every other kind uses eighth notes.
        bool rightIsTriplet = kind is SwingFeelKind.SixteenthSwingTriplet or SwingFeelKind.SixteenthSwingDotted;
        // Left side: the same glyph drawn twice.
        var leftPairGlyph = TextHelpers.Make(rightIsTriplet ? Smufl.MetNote16thUp : Smufl.MetNote8thUp,
            FontResources.Bravura, glyphSize, InkBrush, dpi, null, null, TextAlignment.Left);
        var firstLeft  = GlyphPlacement.DrawSmufl(dc, leftPairGlyph, x, baselineY,
                                                  BravuraAnchor.VisualBottom);
        x = firstLeft.Right + spacing;
        var secondLeft = GlyphPlacement.DrawSmufl(dc, leftPairGlyph, x, baselineY,
                                                  BravuraAnchor.VisualBottom);
        x = secondLeft.Right + spacing;

        dc.DrawText(equalsText, new Point(x, yOrigin));
        x += equalsText.Width;

        // Each helper draws the right-hand pair from x and returns the x just after it; an unknown
        // kind draws no right pair and keeps x.
        x = kind switch
        {
            SwingFeelKind.SwingTriplet          => DrawSwingFeelTripletRightPair(dc, x, baselineY, dpi, Smufl.MetNoteQuarterUp, Smufl.MetNote8thUp, glyphSize, spacing),
            SwingFeelKind.SwingDotted           => DrawSwingFeelDottedRightPair(dc, x, baselineY, dpi, Smufl.MetNoteQuarterUp, Smufl.MetNote8thUp, glyphSize, spacing),
            SwingFeelKind.SixteenthSwingTriplet => DrawSwingFeelTripletRightPair(dc, x, baselineY, dpi, Smufl.MetNote8thUp, Smufl.MetNote16thUp, glyphSize, spacing),
            SwingFeelKind.SixteenthSwingDotted  => DrawSwingFeelDottedRightPair(dc, x, baselineY, dpi, Smufl.MetNote8thUp, Smufl.MetNote16thUp, glyphSize, spacing),
            SwingFeelKind.Straight              => DrawSwingFeelStraightRightPair(dc, x, baselineY, dpi, leftPairGlyph, spacing),
            _ => x,
        };

        // Adds the same spacing before the closing parenthesis that separates the glyphs from each
        // other.
        x += spacing;
        dc.DrawText(closeParen, new Point(x, yOrigin));
        x += closeParen.Width;

        return x;
    }

    /// <summary>Triplet pair: <paramref name="leftGlyph"/> and <paramref name="rightGlyph"/> side by
    /// side with an italic "3" centred above them and small hooks from the "3" down to the outer
    /// edges of the pair.
    /// Returns the x coordinate just after the pair.</summary>
    private double DrawSwingFeelTripletRightPair(
        IRenderSurface dc,
        double startX, double baselineY, double dpi,
        string leftGlyph, string rightGlyph,
        double glyphSize, double spacing)
    {
        var leftTriplet = TextHelpers.Make(leftGlyph,
            FontResources.Bravura, glyphSize, InkBrush, dpi, null, null, TextAlignment.Left);
        var rightTriplet = TextHelpers.Make(rightGlyph,
            FontResources.Bravura, glyphSize, InkBrush, dpi, null, null, TextAlignment.Left);

        double x = startX;
        double groupStartX = x;
        var leftTight = GlyphPlacement.DrawSmufl(dc, leftTriplet, x, baselineY,
                                                 BravuraAnchor.VisualBottom);
        x = leftTight.Right + spacing;
        var rightTight = GlyphPlacement.DrawSmufl(dc, rightTriplet, x, baselineY,
                                                  BravuraAnchor.VisualBottom);
        // groupStartX and groupEndX bound the pair from the left glyph's origin to the right
        // glyph's tight right edge, and both the digit and the hooks are placed against them.
        x = rightTight.Right;
        double groupEndX = x;

        // Italic "3", centred above the pair.
        var threeSf = TextHelpers.Make("3", FontResources.TextFont, RenderConstants.SwingFeelTripletDigitSize,
                                       InkBrush, dpi, null, FontStyles.Italic, TextAlignment.Left);
        // 1 px above the taller of the two glyphs.
        double threeY = Math.Min(leftTight.Top, rightTight.Top) - RenderConstants.SwingFeelTripletGap - threeSf.Height;
        // Centres the digit on the midpoint of the pair's full horizontal extent.
        double threeX = (groupStartX + groupEndX) * 0.5 - threeSf.Width * 0.5;
        dc.DrawText(threeSf, new Point(threeX, threeY));

        // Bracket hooks at the vertical middle of the "3", on each side where there is room.
        double hookTopY = threeY + threeSf.Height * 0.5;
        double hookH = RenderConstants.SwingFeelTripletBracketHookHeight;
        // The pen width is a tenth of a staff space; the pen is frozen because it is not changed
        // after creation.
        var hookPen = new Pen(InkBrush, PageMetrics.StaffSpace * 0.1);
        hookPen.Freeze();
        // Keep a 1.5 px gap between the hooks and the "3".
        const double hookGap = RenderConstants.SwingFeelTripletDigitGap;
        double hookLeftX = threeX - hookGap;
        double hookRightX = threeX + threeSf.Width + hookGap;
        // Each hook is drawn only if there is horizontal room between the pair's edge and the
        // digit's gap, so a pair narrower than the digit gets no hooks.
        if (hookLeftX > groupStartX)
        {
            // A vertical tick runs from hookH below the digit's midline up to the midline, then a
            // horizontal stroke runs inward toward the digit.
            dc.DrawLine(hookPen, new Point(groupStartX, hookTopY + hookH), new Point(groupStartX, hookTopY));
            dc.DrawLine(hookPen, new Point(groupStartX, hookTopY), new Point(hookLeftX, hookTopY));
        }
        if (hookRightX < groupEndX)
        {
            dc.DrawLine(hookPen, new Point(hookRightX, hookTopY), new Point(groupEndX, hookTopY));
            dc.DrawLine(hookPen, new Point(groupEndX, hookTopY), new Point(groupEndX, hookTopY + hookH));
        }

        return x;
    }

    /// <summary>Dotted pair: <paramref name="leftGlyph"/>, an augmentation dot (U+E1E7) just right of it,
    /// then <paramref name="rightGlyph"/>. The dot is placed at the origin derived from the left glyph's
    /// visual bottom.
    /// Returns the x coordinate just after the pair.</summary>
    private double DrawSwingFeelDottedRightPair(
        IRenderSurface dc,
        double startX, double baselineY, double dpi,
        string leftGlyph, string rightGlyph,
        double glyphSize, double spacing)
    {
        var leftNote  = TextHelpers.Make(leftGlyph,  FontResources.Bravura, glyphSize,
                                         InkBrush, dpi, null, null, TextAlignment.Left);
        var rightNote = TextHelpers.Make(rightGlyph, FontResources.Bravura, glyphSize,
                                         InkBrush, dpi, null, null, TextAlignment.Left);
        var dot       = TextHelpers.Make(Smufl.AugmentationDot,   FontResources.Bravura, glyphSize,
                                         InkBrush, dpi, null, null, TextAlignment.Left);

        double x = startX;

        var leftTight = GlyphPlacement.DrawSmufl(dc, leftNote, x, baselineY,
                                                 BravuraAnchor.VisualBottom);

        // Origin Y at which the left glyph was drawn (visual bottom on baselineY); the dot uses it too.
        var leftBounds = GlyphPlacement.GetVisualBounds(leftNote);
        // Recomputes the origin that placed the left glyph's visual bottom on baselineY, so the
        // dot is drawn at the left glyph's vertical position rather than aligning its own bottom
        // to the baseline.
        double dotOriginY = baselineY - leftBounds.Bottom + leftNote.Baseline;

        // 1 px gap between the left glyph's right edge and the dot's visual left edge.
        double nominalDotOffset = leftTight.Right + RenderConstants.SwingFeelDottedDotGap;
        var dotTightAtOrigin = GlyphPlacement.GetVisualBounds(dot); // visual bbox relative to the origin
        // Subtracting the dot's visual Left puts its inked left edge exactly at nominalDotOffset;
        // e.g. leftTight.Right 50, gap 1 and dot Left 2 give origin x 49.
        GlyphPlacement.DrawSmuflAtOrigin(dc, dot, nominalDotOffset - dotTightAtOrigin.Left, dotOriginY);
        // The next x is the dot's visual right edge plus spacing; continuing the example with dot
        // Right 6, x = 49 + 6 + spacing.
        x = nominalDotOffset - dotTightAtOrigin.Left + dotTightAtOrigin.Right + spacing;

        var rightTight = GlyphPlacement.DrawSmufl(dc, rightNote, x, baselineY,
                                                  BravuraAnchor.VisualBottom);
        x = rightTight.Right;
        return x;
    }

    /// <summary>Straight pair: <paramref name="leftNote"/> drawn twice.</summary>
    private double DrawSwingFeelStraightRightPair(
        IRenderSurface dc,
        double startX, double baselineY, double dpi,
        FormattedText leftNote,
        double spacing)
    {
        double x = startX;
        // The caller passes the left-pair glyph it already built, so both glyphs here match the
        // left side of the equation.
        var first = GlyphPlacement.DrawSmufl(dc, leftNote, x, baselineY,
                                             BravuraAnchor.VisualBottom);
        x = first.Right + spacing;
        x = GlyphPlacement.DrawSmufl(dc, leftNote, x, baselineY,
                                     BravuraAnchor.VisualBottom).Right;
        return x;
    }
}
