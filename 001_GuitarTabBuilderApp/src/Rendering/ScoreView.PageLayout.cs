/*
 * Works out the vertical layout of the score view and paints it. For each system it scans that
 * system's measures to find four things: the headroom, the extra staff-to-tab gap that stem-down
 * stems and tab-top labels need, the tab overhang below the system, and the lyric band height.
 * ComputePageLayout packs systems onto pages with those figures and shares out the spare height
 * between them. RenderContent follows that layout to draw pages, headers, systems, notes and
 * per-system layers. OnRender adds overlays and lyrics on top, and RenderForExport adds lyrics
 * only. _systemHits is cleared at the start of RenderContent and read after the systems are drawn,
 * by the layer pass, DrawLyrics and GetLyricEditBox.
 */
using GuitarTabBuilder.App.Export;
using GuitarTabBuilder.App.Playback;
using GuitarTabBuilder.Core.Models;
using GuitarTabBuilder.Core.Music;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.TextFormatting;

namespace GuitarTabBuilder.App.Rendering;

public sealed partial class ScoreView : FrameworkElement
{
    /// <summary>
    /// Makes two passes over the system's measures. The first records which tab-top markings occur:
    /// hammer or tap arcs, slides, harmonic and tap labels, bends, hairpins and palm mutes. The
    /// second finds the deepest point, in staff spaces below the top staff line, that any stem-down
    /// beat's stem, beam, flag or tuplet bracket reaches. Each needed reserve is added to that
    /// depth and measured against the tab top, and the largest result becomes the extra gap. The
    /// largest reserve applied is returned alongside it.
    /// </summary>
    private StaffTabGapRequirement ComputeRequiredStaffTabExtraGapInSpaces(
        Track? track,
        int firstMeasure,
        int measureCount,
        KeySignature songKey,
        TimeSignature songTimeSignature,
        bool autoConcertKey,
        double slideLabelReserveInSpaces,
        TabPerBeatLabelReserve perBeatLabelReserve)
    {
        // A null track needs no extra gap and gets the default 0.5-space reserve, the same
        // fallback ComputePageLayout uses when there is no score.
        if (track == null) return new StaffTabGapRequirement(0.0, 0.5);
        bool needsHammer = false, needsSlide = false, needsHairpin = false, needsPalmMute = false;
        bool needsHarmonicLabel = false; bool needsTapAbove = false, needsTapBelow = false;
        // A bend's upper reserve depends on which wire the bend comes off and on the stem
        // direction, so it is tracked per note rather than as a flat floor.
        double maxBendUpperReserveInSpaces = 0.0;
        for (int barOffsetScan = 0; barOffsetScan < measureCount; barOffsetScan++)
        {
            int measureIndexScan = firstMeasure + barOffsetScan;
            // Indices outside the track are skipped, so a window that runs past the last measure
            // simply adds nothing.
            if (measureIndexScan < 0 || measureIndexScan >= track.Measures.Count) continue;
            var scanMeasure = track.Measures[measureIndexScan];
            var scanMeasureTimeSignature = track.EffectiveTimeSignatureAt(songTimeSignature, measureIndexScan);
            foreach (var voice in AllVoices)
            {
                var beats = scanMeasure.GetBeats(voice);
                // The bend reserve reads this per-position stem array, while the hammer check
                // below uses LayoutHelpers.StemUp on the single beat; both are indexed by
                // beatIndex.
                var effectiveStemUp = LayoutHelpers.ComputeEffectiveStemUp(beats, scanMeasureTimeSignature, voice);
                for (int beatIndex = 0; beatIndex < beats.Count; beatIndex++)
                {
                    var beat = beats[beatIndex];
                    if (!needsHairpin && beat.HairpinStart != HairpinKind.None) needsHairpin = true;
                    if (!needsPalmMute && beat.PalmMute) needsPalmMute = true;
                    bool stemUp = LayoutHelpers.StemUp(voice, beat);
                    bool needsTapLeftOnBeat = false, needsTapRightOnBeat = false;
                    foreach (var note in beat.Notes)
                    {
                        var effects = note.Effects;
                        if (effects.Bend is { } bend)
                            maxBendUpperReserveInSpaces = Math.Max(maxBendUpperReserveInSpaces,
                                ComputeTabBendUpperReserveInSpaces(bend, note.StringIndex, effectiveStemUp[beatIndex]));
                        if (effects.Tap == TapKind.LeftHand) needsTapLeftOnBeat = true;
                        else if (effects.Tap == TapKind.RightHand) needsTapRightOnBeat = true;
                        // Only artificial and tap harmonics carry a label, and a note that
                        // IsTieTargetNote reports as a tie target does not force the reserve.
                        if (!needsHarmonicLabel
                            && (effects.Harmonic == HarmonicType.Artificial || effects.Harmonic == HarmonicType.Tap)
                            && !IsTieTargetNote(track, measureIndexScan, voice, beats, beatIndex, note))
                            needsHarmonicLabel = true;
                        // Notes whose StringIndex exceeds TabUpperArcMaxStringIndex skip the
                        // hammer and slide checks; the bend, tap and harmonic checks above have
                        // already seen them.
                        if (note.StringIndex > RenderConstants.TabUpperArcMaxStringIndex) continue;
                        // A hammer-on, pull-off or tap arc only counts on a stem-up beat.
                        if (stemUp && (effects.HammerOn || effects.PullOff || effects.Tap != TapKind.None)) needsHammer = true;
                        if (effects.Slide != SlideType.None) needsSlide = true;
                    }
                    // A left-hand tap takes precedence: when a beat has both kinds, only
                    // needsTapAbove is set for it.
                    if (needsTapLeftOnBeat) needsTapAbove = true;
                    else if (needsTapRightOnBeat) needsTapBelow = true;
                }
            }
        }
        // Second pass: the largest y, in staff spaces with the top line at 0 and growing downward,
        // reached by any stem-down closing element.
        double maxRequiredY2InSpaces = 0.0;
        for (int barOffset = 0; barOffset < measureCount; barOffset++)
        {
            int measureIndex = firstMeasure + barOffset;
            if (measureIndex < 0 || measureIndex >= track.Measures.Count) continue;
            var measure = track.Measures[measureIndex];
            var localKey = PitchConverter.EffectiveKey(track.EffectiveKeySignatureAt(songKey, measureIndex),
                track.CapoFret, autoConcertKey);
            foreach (var voice in AllVoices)
            {
                foreach (var beat in measure.GetBeats(voice))
                {
                    bool stemUp = LayoutHelpers.StemUp(voice, beat);
                    // Stem-up beats, rests and empty beats are skipped; only downward stems grow
                    // toward the tab.
                    if (stemUp || beat.IsRest || beat.Notes.Count == 0) continue;
                    int lowestPosition = int.MaxValue, highestPosition = int.MinValue;
                    foreach (var note in beat.Notes)
                    {
                        var (position, _) = PitchConverter.ToStaffPosition(
                            note.StringIndex, note.Fret, note.Effects.Harmonic, note.Effects.HarmonicTouchFret, track.Tuning, track.CapoFret, autoConcertKey, localKey);
                        if (position < lowestPosition) lowestPosition = position;
                        if (position > highestPosition) highestPosition = position;
                    }
                    if (lowestPosition == int.MaxValue) continue;
                    // Staff positions are half-space steps, so y = (TopLineStep - position) * 0.5.
                    // For example, a note two steps below the top line gets y = 1.0.
                    double highestY = (StaffPitch.TopLineStep - highestPosition) * 0.5;
                    double lowestY = (StaffPitch.TopLineStep - lowestPosition) * 0.5;
                    double innerMargin = 3.5;
                    double availableLength = 10.0;
                    double minOffset = 1.5;
                    // The stem extends a preferred 3.5 spaces past the lowest note, shortened so
                    // chord span plus stem fits in 10 spaces, but never below 1.5. A span of 7
                    // gives min(3.5, 3) = 3; a span of 9 gives 1, which is raised to 1.5.
                    double maxOffsetForBox = availableLength - (lowestY - highestY);
                    double stemOffsetInSpaces = Math.Max(Math.Min(innerMargin, maxOffsetForBox), minOffset);
                    double minStemTop = 4.0;
                    // The stem end is clamped between y = 4 (the bottom line of a five-line staff
                    // starting at 0) and half a space above the tab top.
                    double maxStemTop = minStemTop + PageMetrics.StaffToTabGapInStaffSpaces - 0.5;
                    double clampedStemEndY = Math.Min(Math.Max(lowestY + stemOffsetInSpaces, minStemTop), maxStemTop);
                    // The stem must still show at least 2.5 spaces beyond the highest note when it
                    // carries beams or flags, or 2 otherwise. A single note at y 6 therefore ends
                    // at least at 8.5 even if clamping would stop it earlier.
                    double minStemVisibleLength = BeamCountFor(beat.Duration.Base) > 0 ? 2.5 : 2.0;
                    double minStemBottomYForVisibleLength = Math.Max(lowestY, highestY + minStemVisibleLength);
                    double effectiveStemBottomY = Math.Max(clampedStemEndY, minStemBottomYForVisibleLength);
                    var closingExtentInSpaces = effectiveStemBottomY + BeamOrFlagReachInSpaces(beat.Duration.Base);
                    // A tuplet bracket needs at least 1.0 + 0.7 spaces below the stem end,
                    // whichever is larger than the beam or flag reach.
                    if (beat.Duration.Tuplet.HasValue)
                        closingExtentInSpaces = Math.Max(closingExtentInSpaces, effectiveStemBottomY + 1.0 + 0.7);
                    if (closingExtentInSpaces > maxRequiredY2InSpaces) maxRequiredY2InSpaces = closingExtentInSpaces;
                }
            }
        }
        // With no stem-down beat nothing reaches toward the tab, so the defaults are returned.
        if (maxRequiredY2InSpaces <= 0.0) return new StaffTabGapRequirement(0.0, 0.5);
        // The tab top sits the configured staff-to-tab gap below the bottom staff line at y 4.
        double tabTopInSpaces = 4.0 + PageMetrics.StaffToTabGapInStaffSpaces;
        double extraGapInSpaces = 0.0, stemEndDownReserveInSpaces = 0.0;

        // Each reserve must fit between the deepest stem element and the tab top. Example: depth
        // 9, reserve 0.5 and tab top 8 require 1.5 extra spaces. The largest gap and the largest
        // reserve seen are both kept.
        void RequireReserveInSpaces(double reserveInSpaces)
        {
            double requiredGapInSpaces = maxRequiredY2InSpaces + reserveInSpaces - tabTopInSpaces;
            if (requiredGapInSpaces > extraGapInSpaces) extraGapInSpaces = requiredGapInSpaces;
            if (reserveInSpaces > stemEndDownReserveInSpaces) stemEndDownReserveInSpaces = reserveInSpaces;
        }

        if (needsHammer) RequireReserveInSpaces(RenderConstants.TabUpperArcReserveInSpaces);
        if (needsSlide) RequireReserveInSpaces(slideLabelReserveInSpaces);
        if (needsHarmonicLabel) RequireReserveInSpaces(perBeatLabelReserve.HarmonicLabel);
        if (needsTapAbove) RequireReserveInSpaces(perBeatLabelReserve.TapRight);
        if (needsTapBelow) RequireReserveInSpaces(perBeatLabelReserve.TapLeft);
        if (maxBendUpperReserveInSpaces > 0.0) RequireReserveInSpaces(maxBendUpperReserveInSpaces);

        // The half-space baseline reserve is always applied, so any result reaching this point
        // reserves at least 0.5.
        RequireReserveInSpaces(0.5);

        // Hairpins and palm mutes share one reserve: 7.0 when both occur, otherwise 1.5 or 5.2
        // alone.
        if (needsHairpin && needsPalmMute) RequireReserveInSpaces(7.0);
        else if (needsHairpin) RequireReserveInSpaces(1.5);
        else if (needsPalmMute) RequireReserveInSpaces(5.2);
        return new StaffTabGapRequirement(extraGapInSpaces > 0.0 ? extraGapInSpaces : 0.0, stemEndDownReserveInSpaces);
    }

    /// <summary>
    /// Clearance a slide ("S") legato label needs, in staff spaces. Derived from the label text's
    /// measured height at the configured font size via `TextHelpers.Make`, so a font/size change
    /// re-derives the reserve automatically.
    /// </summary>
    private double ComputeTabUpperSlideLabelReserveInSpaces()
    {
        var probe = TextHelpers.Make("S", FontResources.TextFont, FontSizes.Tab.LegatoLabel, InkBrush, Dpi, FontWeights.SemiBold);
        double spaceToTabRatio = PageMetrics.TabToStaffSpaceRatio;
        // The sum is 0.7 tab spaces converted to staff spaces, plus the measured glyph height,
        // plus the half-space margin.
        return 0.7 * spaceToTabRatio + probe.Height / PageMetrics.StaffSpace + 0.5;
    }

    /// <summary>
    /// Headroom a tab bend from wire <paramref name="stringIndex"/> needs above the tab top, in staff
    /// spaces: how far its arrow tip and amount label (as `DrawTabBends` places them) reach over the
    /// top line, plus the same half-space margin the other label reserves keep. A stem-down bend
    /// drops below its wire and needs none.
    /// </summary>
    private double ComputeTabBendUpperReserveInSpaces(BendInfo bend, int stringIndex, bool stemUp)
    {
        // A stem-down bend, or a peak of zero or less, needs no headroom.
        if (!stemUp || bend.PeakQuarter <= 0) return 0.0;
        double tss = PageMetrics.TabSpace;
        var label = MakeBendLabel(bend.PeakQuarter, InkBrush);
        // Wire 0 lies on the tab top, so a bend from a lower wire starts stringIndex tab spaces
        // further down and its reach is reduced by that amount. A negative reach is clamped to
        // zero after the margin is added.
        double reachAboveTabTop = tss * 0.5 + TabBendRise(bend.PeakQuarter, tss) + tss * RenderConstants.BendLabelGapRatio
            + GlyphPlacement.GetVisualBounds(label).Height - stringIndex * tss;
        return Math.Max(0.0, reachAboveTabTop / PageMetrics.StaffSpace + 0.5);
    }

    /// <summary>
    /// Measures the harmonic and tap label glyphs and returns three reserves in staff spaces. Each
    /// is the label gap above the tab, plus the glyph extent, plus a shared 0.5-space margin.
    /// </summary>
    private TabPerBeatLabelReserve ComputeTabPerBeatLabelReserve()
    {
        double staffSpace = PageMetrics.StaffSpace;
        double spaceToTabRatio = PageMetrics.TabToStaffSpaceRatio;
        double labelGapAboveTabInSpaces = spaceToTabRatio * RenderConstants.TapLabelGapAboveTabInSpaces;
        double harmonicLabelReserve = 0.5;
        double harmonicGlyphDescent = 0.0;
        // The harmonic reserve takes the larger distance, across both label texts, from the ink's
        // top to the baseline.
        foreach (string harmonicLabelText in new string[] { "A.H.", "T.H." })
        {
            var probe = MakeTabHarmonicLabel(harmonicLabelText, InkBrush);
            var visual = GlyphPlacement.GetVisualBounds(probe);
            harmonicGlyphDescent = Math.Max(harmonicGlyphDescent, probe.Baseline - visual.Y);
        }
        // TapLeft is sized from the plain "T" probe's ink height. TapRight is sized from the
        // circle drawn around the enlarged probe made with leftHand: true.
        var tapLeftProbe = MakeTapLabelText(leftHand: false, InkBrush);
        var tapLeftVisual = GlyphPlacement.GetVisualBounds(tapLeftProbe);
        var tapRightProbe = MakeTapLabelText(leftHand: true, InkBrush);
        var tapRightVisual = GlyphPlacement.GetVisualBounds(tapRightProbe);
        double tapCircleActualRadius = TapCircleRadius(tapRightVisual);
        // The circle's full diameter, converted to staff spaces, plus half the stroke thickness,
        // which is given in tab spaces and converted.
        double tapCircleExtentInSpaces = 2.0 * tapCircleActualRadius / staffSpace + spaceToTabRatio * RenderConstants.TapCircleStrokeThicknessInSpaces / 2.0;
        return new TabPerBeatLabelReserve(
            HarmonicLabel: labelGapAboveTabInSpaces + harmonicGlyphDescent / staffSpace + harmonicLabelReserve,
            TapLeft: labelGapAboveTabInSpaces + tapLeftVisual.Height / staffSpace + harmonicLabelReserve,
            TapRight: labelGapAboveTabInSpaces + tapCircleExtentInSpaces + harmonicLabelReserve);
    }

    /// <summary>
    /// Builds the semibold harmonic label text ("A.H." / "T.H.") at `FontSizes.Tab.HarmonicLabel`.
    /// </summary>
    private FormattedText MakeTabHarmonicLabel(string label, Brush brush)
    {
        return TextHelpers.Make(label, FontResources.TextFont, FontSizes.Tab.HarmonicLabel, brush, Dpi, FontWeights.SemiBold);
    }

    /// <summary>
    /// Enlarges the "T" for the circled variant by scaling a clone, not the shared
    /// FontSizes.AboveStaff.TapLabel instance.
    /// </summary>
    private FormattedText MakeTapLabelText(bool leftHand, Brush brush)
    {
        var font = FontSizes.AboveStaff.TapLabel;
        var adjusted = font.Clone();
        if (leftHand) adjusted.Size = font.Size * RenderConstants.TapCircledFontSizeMultiplier;
        return TextHelpers.Make("T", adjusted, brush, Dpi, TextAlignment.Left);
    }

    /// <summary>
    /// Uses half the larger side of the glyph's ink box, scaled by the multiplier. An 8 by 10 box
    /// gives 5 times TapCircleRadiusMultiplier.
    /// </summary>
    private static double TapCircleRadius(Rect innerVisual)
    {
        return Math.Max(innerVisual.Width, innerVisual.Height) / 2.0 * RenderConstants.TapCircleRadiusMultiplier;
    }

    /// <summary>
    /// Returns the staff spaces that stem-down hammer, pull-off and slide markings on low wires
    /// hang below the bottom tab wire (index 5), plus a half-space margin. The overhang in tab
    /// spaces is stringIndex + 1.25 - 5: wire 5 gives 1.25, while wire 3 gives -0.75 and adds
    /// nothing.
    /// </summary>
    private static double ComputeRequiredBelowSystemGapInSpaces(Track? track, int firstMeasure, int measureCount)
    {
        if (track == null) return 0.0;
        double maxGlyphOverhang = 0.0, wireBottomIndex = 5.0;
        for (int barOffset = 0; barOffset < measureCount; barOffset++)
        {
            int measureIndex = firstMeasure + barOffset;
            if (measureIndex < 0 || measureIndex >= track.Measures.Count) continue;
            var measure = track.Measures[measureIndex];
            foreach (var voice in AllVoices)
            {
                foreach (var beat in measure.GetBeats(voice))
                {
                    bool stemUp = LayoutHelpers.StemUp(voice, beat);
                    if (stemUp) continue;
                    foreach (var note in beat.Notes)
                    {
                        var effects = note.Effects;
                        // Only hammer-on, pull-off and slide notes produce this overhang.
                        if (!(effects.HammerOn || effects.PullOff || effects.Slide != SlideType.None)) continue;
                        double glyphOverhang = note.StringIndex + 0.55 + 0.7 - wireBottomIndex;
                        if (glyphOverhang > maxGlyphOverhang) maxGlyphOverhang = glyphOverhang;
                    }
                }
            }
        }
        // Zero when no marking reaches past the bottom wire; otherwise the overhang is converted
        // from tab spaces to staff spaces.
        if (maxGlyphOverhang <= 0.0) return 0.0;
        return maxGlyphOverhang * PageMetrics.TabToStaffSpaceRatio + 0.5;
    }

    /// <summary>
    /// Builds one layout demand per measure of the given track, each with that measure's effective
    /// time signature and key; an empty track yields an empty array.
    /// </summary>
    private MeasureLayoutDemand[] ComputeAllMeasureDemands(Score score, Track track)
    {
        int measureCount = track.Measures.Count;
        if (measureCount <= 0) return Array.Empty<MeasureLayoutDemand>();
        double staffSpace = PageMetrics.StaffSpace;
        var demands = new MeasureLayoutDemand[measureCount];
        for (int measureIndex = 0; measureIndex < measureCount; measureIndex++)
        {
            var timeSignature = track.EffectiveTimeSignatureAt(score.TimeSignature, measureIndex);
            var effectiveKey = EffectiveKeyForMeasure(score, track, measureIndex);
            demands[measureIndex] = ComputeMeasureLayoutDemand(score, track, measureIndex, timeSignature, effectiveKey, staffSpace, Dpi);
        }
        return demands;
    }

    private static double EstimateSystemHeaderWidthPx(KeySignature key, bool isFirstSystem)
    {
        // The header width is a fixed pixel part plus a part in staff spaces, scaled here by the
        // current staff space.
        var (fixedWidthPx, keySignatureWidthInSpaces) = DecomposeSystemHeaderWidth(key, isFirstSystem);
        return fixedWidthPx + PageMetrics.StaffSpace * keySignatureWidthInSpaces;
    }

    /// <summary>
    /// The clef region is always counted. Key signature glyphs and their trailing gap are added
    /// only when the key has any sharps or flats, and the time signature only on the first system.
    /// Example: three flats on a later system give the clef width plus 3 glyph spacings, plus
    /// AfterKeySigGap in pixels.
    /// </summary>
    private static (double FixedWidthPx, double KeySignatureWidthInSpaces) DecomposeSystemHeaderWidth(KeySignature key, bool isFirstSystem)
    {
        double fixedWidthPx = PageMetrics.MarginLeft + RenderConstants.SystemLeftPadding + RenderConstants.AfterClefGap;
        double keySignatureWidthInSpaces = RenderConstants.EstimatedClefRegionWidthInSpaces;
        int accidentalCount = key.SharpCount + key.FlatCount;
        if (accidentalCount > 0)
        {
            keySignatureWidthInSpaces += accidentalCount * RenderConstants.KeySigGlyphSpacingInSpaces;
            fixedWidthPx += RenderConstants.AfterKeySigGap;
        }
        if (isFirstSystem)
        {
            keySignatureWidthInSpaces += RenderConstants.EstimatedTimeSigWidthInSpaces;
            fixedWidthPx += RenderConstants.ClefToTimeSigGap + RenderConstants.AfterTimeSigGap;
        }
        return (fixedWidthPx, keySignatureWidthInSpaces);
    }

    /// <summary>
    /// Measures every system first, then fills pages greedily up to TargetSystemsPerPage, and
    /// finally spreads each page's leftover height between its systems.
    /// </summary>
    private List<PageLayout> ComputePageLayout()
    {
        var layouts = new List<PageLayout>();
        var assignments = ComputeSystemAssignments();
        // There is at least one system even with no assignments; that system has measure window 0
        // and 0, which adds no reserves.
        int systemCount = Math.Max(1, assignments.Length);
        var score = Score;
        // Only the first track drives vertical spacing.
        var track = score?.Tracks.Count > 0 ? score.Tracks[0] : null;
        double headerHeight = score != null ? HeaderLayout.Compute(score, track, Dpi).Height : 0;
        // The first page loses the header's height from its content area; later pages use the full
        // area between margins.
        double contentHeightFirst = PageMetrics.PageHeight - PageMetrics.MarginTop - headerHeight - PageMetrics.MarginBottom;
        double contentHeightCont = PageMetrics.PageHeight - PageMetrics.MarginTop - PageMetrics.MarginBottom;
        double systemHeight = PageMetrics.SystemHeight;
        double staffSpace = PageMetrics.StaffSpace;

        var headrooms = new double[systemCount];
        var extraGaps = new SystemExtraGap[systemCount];
        for (int i = 0; i < systemCount; i++)
        {
            int f = i < assignments.Length ? assignments[i].FirstMeasure : 0;
            int n = i < assignments.Length ? assignments[i].MeasureCount : 0;
            // A system that does not start at measure 0 is flagged as having a predecessor for the
            // headroom calculation.
            bool hasPredecessor = f > 0;
            headrooms[i] = staffSpace * ComputeRequiredHeadroomInSpaces(score, track, f, n, hasPredecessor);
            var staffTabRequirement = score != null
                ? ComputeRequiredStaffTabExtraGapInSpaces(track, f, n, score.KeySignature, score.TimeSignature, score.AutoConcertKey, ComputeTabUpperSlideLabelReserveInSpaces(), ComputeTabPerBeatLabelReserve())
                : new StaffTabGapRequirement(0.0, 0.5);
            double requiredStaffTabExtraGap = staffSpace * staffTabRequirement.ExtraInSpaces;
            double requiredBelowSystemGap = staffSpace * ComputeRequiredBelowSystemGapInSpaces(track, f, n);
            bool lyricInSystem = SystemReservesLyricBand(track, f, n);
            double systemLyricExtraGap = lyricInSystem ? LyricLayerHeight() : 0;
            extraGaps[i] = new SystemExtraGap(requiredStaffTabExtraGap, requiredBelowSystemGap, systemLyricExtraGap, staffTabRequirement.StemEndDownReserveInSpaces);
        }

        int maxPerPage = Math.Max(1, PageMetrics.TargetSystemsPerPage);
        int index = 0;
        double y = 0;
        bool first = true;
        while (index < systemCount)
        {
            double contentHeight = first ? contentHeightFirst : contentHeightCont;
            int onPage = 0;
            double usedHeight = 0;
            // Each system adds its height, headroom, staff-tab extra and lyric band. It also adds
            // the part of its tab-bottom overhang that the next system's headroom does not already
            // cover: an overhang of 12 above a headroom of 8 adds 4.
            while (onPage < maxPerPage && index + onPage < systemCount)
            {
                int absIndex = index + onPage;
                double nextHeadroom = absIndex + 1 < systemCount ? headrooms[absIndex + 1] : 0.0;
                double heightContribution = systemHeight + headrooms[absIndex] + extraGaps[absIndex].StaffTabExtra + extraGaps[absIndex].LyricExtra
                    + Math.Max(0.0, extraGaps[absIndex].TabBottomExtra - nextHeadroom);
                if (onPage > 0) heightContribution += PageMetrics.MinSystemGap;
                // The first system on a page is always accepted even if it is too tall, so every
                // outer iteration makes progress.
                if (usedHeight + heightContribution > contentHeight && onPage > 0) break;
                usedHeight += heightContribution;
                onPage++;
            }
            if (onPage == 0) onPage = 1;

            double freeSpace = Math.Max(0, contentHeight - usedHeight);
            var pageHeadrooms = new double[onPage];
            var pageExtraGaps = new SystemExtraGap[onPage];
            for (int i = 0; i < onPage; i++)
            {
                pageHeadrooms[i] = headrooms[index + i];
                pageExtraGaps[i] = extraGaps[index + i];
            }

            var pageGaps = new double[Math.Max(0, onPage - 1)];
            if (onPage > 1)
            {
                // Every adjacent pair is given the same pitch, the largest minimum needed by any
                // pair. Pairs needing ink of 10 and 20 with a minimum gap of 20 share a pitch of
                // 40, which gives gaps of 30 and 20.
                double commonPairPitch = 0.0;
                for (int gapIndex = 0; gapIndex < onPage - 1; gapIndex++)
                {
                    double aboveInk = pageExtraGaps[gapIndex].StaffTabExtra + pageExtraGaps[gapIndex].LyricExtra;
                    double belowClearance = Math.Max(pageExtraGaps[gapIndex].TabBottomExtra, pageHeadrooms[gapIndex + 1]);
                    double pairMinPitch = PageMetrics.MinSystemGap + aboveInk + belowClearance;
                    if (pairMinPitch > commonPairPitch) commonPairPitch = pairMinPitch;
                }
                double naturalFill = 0.0;
                for (int gapIndex = 0; gapIndex < onPage - 1; gapIndex++)
                {
                    double aboveInk = pageExtraGaps[gapIndex].StaffTabExtra + pageExtraGaps[gapIndex].LyricExtra;
                    double belowClearance = Math.Max(pageExtraGaps[gapIndex].TabBottomExtra, pageHeadrooms[gapIndex + 1]);
                    pageGaps[gapIndex] = commonPairPitch - aboveInk - belowClearance;
                    naturalFill += pageGaps[gapIndex];
                }
                // When equal pitch would overflow the free space, the gaps fall back to equal
                // sizes of free space divided by gap count, but no smaller than MinSystemGap.
                if (naturalFill > freeSpace)
                {
                    double minimumSimpleAllocation = Math.Max(freeSpace / (onPage - 1), PageMetrics.MinSystemGap);
                    for (int gapIndex = 0; gapIndex < onPage - 1; gapIndex++)
                        pageGaps[gapIndex] = minimumSimpleAllocation;
                    naturalFill = minimumSimpleAllocation * (onPage - 1);
                }
                // Pages are justified unless the stylesheet sets VerticalJustify to false; a null
                // score counts as enabled. A final page holding fewer than maxPerPage systems
                // keeps natural spacing, while a full final page is justified.
                bool isLastSystemOfAllContent = index + onPage >= systemCount;
                bool atNaturalPageBoundary = isLastSystemOfAllContent && !(onPage < maxPerPage);
                if (score?.Stylesheet.VerticalJustify != false && (!isLastSystemOfAllContent || atNaturalPageBoundary))
                {
                    // The free space left after the natural gaps is spread evenly; a negative
                    // remainder changes nothing.
                    double uniformWidenBy = (freeSpace - naturalFill) / (onPage - 1);
                    if (uniformWidenBy > 0)
                    {
                        for (int gapIndex = 0; gapIndex < onPage - 1; gapIndex++) pageGaps[gapIndex] += uniformWidenBy;
                    }
                }
            }
            layouts.Add(new PageLayout
            {
                TopY = y,
                IsFirst = first,
                FirstSystemIndex = index,
                SystemCount = onPage,
                SystemGaps = pageGaps,
                SystemHeadrooms = pageHeadrooms,
                SystemExtraGaps = pageExtraGaps,
            });
            index += onPage;
            // Pages are stacked vertically in view coordinates, each InterPageGapPx below the
            // previous page.
            y += PageMetrics.PageHeight + RenderConstants.InterPageGapPx;
            first = false;
        }
        return layouts;
    }

    /// <summary>
    /// Returns one <c>TopY</c> per page the score actually paginates to, in order.
    /// </summary>
    public IReadOnlyList<double> GetPageTopYs()
    {
        // Recomputes the full layout on every call, so the result follows the current score.
        var layouts = ComputePageLayout();
        var topYs = new double[layouts.Count];
        for (int i = 0; i < layouts.Count; i++) topYs[i] = layouts[i].TopY;
        return topYs;
    }

    /// <summary>
    /// True when any measure in the window has a non-empty lyric; measure indices outside the track
    /// are ignored.
    /// </summary>
    private bool SystemReservesLyricBand(Track? track, int firstMeasure, int measureCount)
    {
        if (track == null) return false;
        for (int i = 0; i < measureCount; i++)
        {
            int mi = firstMeasure + i;
            if (mi < 0 || mi >= track.Measures.Count) continue;
            if (!string.IsNullOrEmpty(track.Measures[mi].Lyric)) return true;
        }
        return false;
    }

    /// <summary>
    /// Checks every track, not just the first, for any non-empty lyric.
    /// </summary>
    private bool LyricLayerVisible()
    {
        var score = Score;
        if (score == null) return false;
        foreach (var track in score.Tracks)
        {
            foreach (var measure in track.Measures)
            {
                if (!string.IsNullOrEmpty(measure.Lyric)) return true;
            }
        }
        return false;
    }

    private static double LyricLayerHeight()
    {
        return PageMetrics.StaffSpace * RenderConstants.LyricLineHeightInSpaces;
    }

    /// <summary>
    /// Paints the content, then rebuilds and draws the overlays, then paints lyrics above them.
    /// Phase timings are logged only when the total passes the slow threshold; the finally block
    /// logs even on an early return or an exception.
    /// </summary>
    protected override void OnRender(DrawingContext drawingContext)
    {
        var swTotal = System.Diagnostics.Stopwatch.StartNew();
        // Initialized so the `finally`-block log below is valid on every early-`return` path.
        long msRenderContent = 0, msOverlay = 0, msOverlayDraw = 0, msLyrics = 0;
        try
        {
        var size = new Size(ActualWidth, ActualHeight);
        if (size.Width <= 0 || size.Height <= 0) return;
        var dc = new WpfRenderSurface(drawingContext);
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var (score, track) = RenderContent(dc);
        msRenderContent = sw.ElapsedMilliseconds;
        if (score == null) return;

        sw.Restart();
        // Overlays are cleared before being rebuilt, so nothing from the previous render remains.
        _overlayComposer.Reset();
        AddSelectionOverlay(score);
        AddCursorOverlay(score);
        AddNoteHighlightOverlay(score, track);
        msOverlay = sw.ElapsedMilliseconds;

        sw.Restart();
        // Overlays go to the raw WPF context rather than the surface wrapper used for content and
        // lyrics.
        _overlayComposer.Draw(drawingContext);
        msOverlayDraw = sw.ElapsedMilliseconds;

        sw.Restart();
        DrawLyrics(dc, track);
        msLyrics = sw.ElapsedMilliseconds;
        }
        finally
        {
            long msTotal = swTotal.ElapsedMilliseconds;
            if (msTotal > RenderConstants.DiagnosticSlowThresholdMs)
                Diagnostics.Log.Write($"ScoreView.OnRender SLOW: {msTotal}ms (RenderContent={msRenderContent} OverlayBuild={msOverlay} OverlayDraw={msOverlayDraw} Lyrics={msLyrics})");
        }
    }

    /// <summary>
    /// Resets per-render state, or draws one blank page when there is no score. It then lays out
    /// the pages, draws page frames, headers and systems in order, then all notes, then each
    /// recorded system's layers. Returns the score and first track for the caller's later passes.
    /// </summary>
    private (Score? Score, Track? Track) RenderContent(IRenderSurface dc)
    {
        var phaseStopwatch = System.Diagnostics.Stopwatch.StartNew();
        long msInit = 0, msLayout = 0, msPagesLoop = 0, msNotes = 0, msAboveBelow = 0;
        RefreshDynamicPens();
        _systemHits.Clear();
        _outsideLedger.Clear();
        _headerBottomY = double.NegativeInfinity;
        var score = Score;
        if (score == null)
        {
            dc.DrawRectangle(PageBrush, PageBorderPen, new Rect(0, 0, PageMetrics.PageWidth, PageMetrics.PageHeight));
            return (null, null);
        }
        var track = score.Tracks.Count > 0 ? score.Tracks[0] : null;
        msInit = phaseStopwatch.ElapsedMilliseconds;
        phaseStopwatch.Restart();

        var layout = ComputePageLayout();
        var systems = ComputeSystemAssignments();
        double headerHeight = HeaderLayout.Compute(score, track, Dpi).Height;
        msLayout = phaseStopwatch.ElapsedMilliseconds;
        phaseStopwatch.Restart();

        long msHeadersTotal = 0;
        long msDrawSystemTotal = 0;
        int drawSystemCalls = 0;
        long drawSystemMaxMs = 0;
        int drawSystemMaxIndex = -1;
        int drawSystemMaxMeasureFirst = -1, drawSystemMaxMeasureCount = -1;
        var drawSystemStopwatch = new System.Diagnostics.Stopwatch();
        var headerStopwatch = new System.Diagnostics.Stopwatch();

        foreach (var page in layout)
        {
            dc.DrawRectangle(PageBrush, PageBorderPen, new Rect(0, page.TopY, PageMetrics.PageWidth, PageMetrics.PageHeight));
            headerStopwatch.Restart();
            // The first page gets the title header and footer; later pages get the running header.
            if (page.IsFirst) { DrawHeader(dc, score, page.TopY); DrawFirstPageFooter(dc, score, page.TopY); }
            else DrawRunningHeader(dc, score, page.TopY);
            msHeadersTotal += headerStopwatch.ElapsedMilliseconds;
            // Systems start below the top margin, and on the first page also below the header,
            // matching the contentHeightFirst used in pagination.
            double y = page.TopY + PageMetrics.MarginTop + (page.IsFirst ? headerHeight : 0);
            for (int i = 0; i < page.SystemCount; i++)
            {
                int sysIndex = page.FirstSystemIndex + i;
                if (sysIndex >= systems.Length) break;
                var sys = systems[sysIndex];
                double headroom = i < page.SystemHeadrooms.Length ? page.SystemHeadrooms[i] : 0;
                // A missing entry falls back to zero gaps with the default 0.5-space reserve.
                var extraGap = i < page.SystemExtraGaps.Length ? page.SystemExtraGaps[i] : new SystemExtraGap(0, 0, 0, 0.5);
                double staffTop = y + headroom;
                drawSystemStopwatch.Restart();
                DrawSystem(dc, score, track, staffTop, sysIndex == 0, sys.FirstMeasure, sys.MeasureCount, extraGap.StaffTabExtra, extraGap.StemEndDownReserveInSpaces);
                long ms = drawSystemStopwatch.ElapsedMilliseconds;
                msDrawSystemTotal += ms; drawSystemCalls++;
                if (ms > drawSystemMaxMs) { drawSystemMaxMs = ms; drawSystemMaxIndex = sysIndex; drawSystemMaxMeasureFirst = sys.FirstMeasure; drawSystemMaxMeasureCount = sys.MeasureCount; }
                double gap = i < page.SystemGaps.Length ? page.SystemGaps[i] : 0;
                // The next system starts after this one's staff, system height, extra gaps and the
                // page gap assigned to it.
                y = staffTop + PageMetrics.SystemHeight + extraGap.Total + gap;
            }
        }
        // Page numbers are drawn only for multi-page scores.
        if (layout.Count > 1) DrawPageNumbers(dc, layout);
        msPagesLoop = phaseStopwatch.ElapsedMilliseconds;
        phaseStopwatch.Restart();
        DrawNotes(dc, score, track);
        msNotes = phaseStopwatch.ElapsedMilliseconds;
        phaseStopwatch.Restart();
        // Stem context is applied to each system before its layers are drawn.
        foreach (var hit in _systemHits) { ApplySystemStemContext(hit); DrawSystemAboveLayers(dc, score, track, hit); DrawSystemBelowStaffLayers(dc, score, track, hit); DrawSystemTabAdjacentLayers(dc, track, hit); }
        msAboveBelow = phaseStopwatch.ElapsedMilliseconds;

        long msTotal = msInit + msLayout + msPagesLoop + msNotes + msAboveBelow;
        if (msTotal > RenderConstants.DiagnosticSlowThresholdMs)
            Diagnostics.Log.Write($"RenderContent breakdown: total={msTotal} Init={msInit} Layout={msLayout} PagesLoop={msPagesLoop} [Headers={msHeadersTotal} DrawSystem={msDrawSystemTotal}/{drawSystemCalls}calls max={drawSystemMaxMs}@sys{drawSystemMaxIndex}(m{drawSystemMaxMeasureFirst}+{drawSystemMaxMeasureCount})] DrawNotes={msNotes} AboveBelowLayers={msAboveBelow} (pages={layout.Count} systems={_systemHits.Count})");
        return (score, track);
    }

    /// <summary>
    /// Renders the full composited score straight into <paramref name="dc"/> — the same document
    /// content `OnRender` paints on screen, without the playhead/selection/note-highlight overlays.
    /// </summary>
    internal void RenderForExport(IRenderSurface dc)
    {
        // _exporting stays set for the whole render and is cleared in finally, even if rendering
        // throws.
        _exporting = true;
        try
        {
            var (score, track) = RenderContent(dc);
            if (score == null) return;
            DrawLyrics(dc, track);
        }
        finally
        {
            _exporting = false;
        }
    }

    /// <summary>
    /// Bounding box for an in-place lyric editor over measure <paramref name="measureIndex"/>'s
    /// lyric band — the same rect `DrawLyrics` outlines, so a `TextBox` placed here lines up exactly.
    /// </summary>
    public Rect? GetLyricEditBox(int measureIndex)
    {
        // Reads the system hits from the last render; returns null for a negative index or for a
        // measure not drawn then.
        if (measureIndex < 0) return null;
        foreach (var hit in _systemHits)
        {
            foreach (var measureHit in hit.Measures)
            {
                if (measureHit.MeasureIndex == measureIndex)
                {
                    return new Rect(measureHit.Left, hit.TabBottom, Math.Max(0, measureHit.Right - measureHit.Left), LyricLayerHeight());
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Draws nothing when no track has lyrics. In edit mode, systems with a reserved band get a
    /// background strip and a dashed-free outline per measure, even for measures with empty lyrics.
    /// Text is inset, wrapped to the measure width and aligned on a shared baseline below the tab.
    /// </summary>
    private void DrawLyrics(IRenderSurface dc, Track? track)
    {
        if (track == null) return;
        if (!LyricLayerVisible()) return;
        double staffSpace = PageMetrics.StaffSpace;
        double dpi = Dpi;
        double bandOffset = staffSpace * RenderConstants.LyricBaselineFromTabBottomInSpaces;
        double lyricInset = staffSpace * RenderConstants.LyricLeftPaddingInSpaces;
        bool editMode = IsLyricEditMode;
        // Pen and brush are frozen, which makes these WPF objects immutable for the rest of the
        // draw.
        var placeholderPen = new Pen(new SolidColorBrush(RenderConstants.LyricPlaceholderStrokeColor), staffSpace * RenderConstants.LyricPlaceholderStrokeThicknessInSpaces);
        placeholderPen.Freeze();
        var editBandBackground = new SolidColorBrush(RenderConstants.LyricEditBandBackground);
        editBandBackground.Freeze();
        foreach (var hit in _systemHits)
        {
            double lineBaseline = hit.TabBottom + bandOffset;
            // Whether the band is reserved is recomputed from lyrics in this system's window, as
            // ComputePageLayout did when spacing it.
            bool systemReserved = SystemReservesLyricBand(track, hit.FirstMeasure, hit.MeasureCount);
            if (editMode && systemReserved && hit.Measures.Count > 0)
            {
                double sysLeft = hit.Measures[0].Left;
                double sysRight = hit.Measures[^1].Right;
                var bandRect = new Rect(sysLeft, hit.TabBottom, Math.Max(0, sysRight - sysLeft), LyricLayerHeight());
                dc.DrawRectangle(editBandBackground, null, bandRect);
            }
            foreach (var measureHit in hit.Measures)
            {
                if (measureHit.MeasureIndex < 0 || measureHit.MeasureIndex >= track.Measures.Count) continue;
                string lyric = track.Measures[measureHit.MeasureIndex].Lyric;
                double left = measureHit.Left + lyricInset;
                double right = measureHit.Right - lyricInset;
                double width = Math.Max(0, right - left);
                if (editMode && systemReserved)
                {
                    var measureRect = new Rect(measureHit.Left, hit.TabBottom, Math.Max(0, measureHit.Right - measureHit.Left), LyricLayerHeight());
                    dc.DrawRectangle(null, placeholderPen, measureRect);
                }
                if (string.IsNullOrEmpty(lyric)) continue;
                var formatted = TextHelpers.Make(lyric, FontSizes.Below.Lyric, InkBrush, dpi);
                // Wrapping applies only to a positive width; a measure narrower than twice the
                // inset leaves the text unwrapped.
                if (width > 0) formatted.MaxTextWidth = width;
                // The text is offset by its own baseline so every measure's lyric sits on the same
                // line.
                dc.DrawText(formatted, new Point(left, lineBaseline - formatted.Baseline));
            }
        }
    }

    /// <summary>
    /// Writes "page / total" for each page, centred across the content width, a fixed clearance in
    /// millimetres below the bottom margin.
    /// </summary>
    private void DrawPageNumbers(IRenderSurface dc, List<PageLayout> pages)
    {
        double dpi = Dpi;
        double gap = PageMetrics.Mm(RenderConstants.PageNumberClearanceFromContentBottomMm);
        for (int i = 0; i < pages.Count; i++)
        {
            string text = $"{i + 1} / {pages.Count}";
            var formatted = TextHelpers.Make(text, FontSizes.PageFurniture.PageNumber, MutedBrush, dpi, TextAlignment.Center);
            formatted.MaxTextWidth = PageMetrics.ContentWidth;
            double y = pages[i].TopY + PageMetrics.PageHeight - PageMetrics.MarginBottom + gap;
            dc.DrawText(formatted, new Point(PageMetrics.MarginLeft, y));
        }
    }
}
