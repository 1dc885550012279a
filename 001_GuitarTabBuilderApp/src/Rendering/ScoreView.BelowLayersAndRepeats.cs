using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using GuitarTabBuilder.Core.Models;
using GuitarTabBuilder.Core.Music;
using GuitarTabBuilder.Core.Style;

namespace GuitarTabBuilder.App.Rendering;

public sealed partial class ScoreView : FrameworkElement
{
    /// <summary>Does any beat in any voice at <paramref name="slotTime"/> carry a let-ring?</summary>
    private static bool SlotHasLetRing(Measure measure, Rational slotTime) =>
        SlotHasBeatFlag(measure, slotTime, b => b.LetRing != LetRingKind.None);

    /// <summary>
    /// Draw the layers below the staff: first the stem-down extent is registered in the
    /// below-staff ledger, then dynamics (when shown and present) and hairpins (when present).
    /// </summary>
    private void DrawSystemBelowStaffLayers(
        IRenderSurface dc,
        Score score,
        Track track,
        SystemHit systemHit)
    {
        // Without a track there is nothing to draw and nothing is recorded in the ledger.
        if (track is null) return;
        double staffTop = systemHit.StaffTop;
        double ss = PageMetrics.StaffSpace;
        double dpi = Dpi;

        // (1) Stems down: seed the below-staff ledger.
        RegisterStemDownBelowOutermostToLedger(score, track, systemHit, staffTop, ss);

        // (2) Dynamic glyphs.
        if (score.ShowDynamics && SystemHasDynamics(track, systemHit))
        {
            // This runs before the hairpins, and any bottom it pushes is already in the ledger
            // when the hairpin layer computes its base.
            DrawSystemDynamics(dc, track, systemHit, staffTop, ss, dpi);
        }

        // (3) Hairpin wedges.
        if (SystemHasHairpin(track, systemHit))
        {
            DrawSystemHairpins(dc, track, systemHit, staffTop, ss, dpi);
        }
    }

    /// <summary>Does any measure in this system have a dynamic marking on any beat?</summary>
    private static bool SystemHasDynamics(Track track, SystemHit systemHit)
    {
        foreach (var mh in systemHit.Measures)
        {
            // Measure hits whose index falls outside the track are skipped, and the same guard is
            // used in every walk.
            if (mh.MeasureIndex < 0 || mh.MeasureIndex >= track.Measures.Count) continue;
            var measure = track.Measures[mh.MeasureIndex];
            foreach (var v in AllVoices)
            {
                if (measure.GetBeats(v).Any(b => b.Dynamics.HasValue)) return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Per-system dynamic-glyph renderer. Walks each measure's slots and, for each slot where a
    /// beat carries a dynamic, paints its label left-aligned at the slot, vertically centred on
    /// the below-staff dynamic baseline. Pushes the lowest glyph bottom to the ledger so a
    /// following layer slides below.
    /// </summary>
    private void DrawSystemDynamics(
        IRenderSurface dc,
        Track track,
        SystemHit systemHit,
        double staffTop,
        double ss,
        double dpi)
    {
        // Four staff spaces below the top line is the bottom line of the five-line staff.
        double staffBottomY = staffTop + ss * 4.0;
        double innerMaxY = ComputeDynamicBelowYBase(track, systemHit, staffBottomY, ss, 1.5);

        var glyphFont = FontSizes.AboveStaff.Dynamics;
        double lowestInkBottomY = innerMaxY;
        foreach (var mh in systemHit.Measures)
        {
            if (mh.MeasureIndex < 0 || mh.MeasureIndex >= track.Measures.Count) continue;
            var measure = track.Measures[mh.MeasureIndex];
            for (int si = 0; si < mh.Slots.Length; si++)
            {
                var slot = mh.Slots[si];
                var instance = FindDynamicsAtSlot(measure, slot.TimePosition);
                if (instance is null) continue;
                var glyph = TextHelpers.Make(instance.Value.ToLatinLabel(), glyphFont, InkBrush, dpi);
                var glyphBounds = GlyphPlacement.GetVisualBounds(glyph);
                double gx = slot.LeftX;
                // glyphBounds.Y is the ink's offset from the text origin, so this puts the ink's
                // vertical centre on innerMaxY. For example, with Y = 4 and Height = 10, gy =
                // innerMaxY − 9, and the ink spans innerMaxY − 5 to innerMaxY + 5.
                double gy = innerMaxY - (glyphBounds.Y + glyphBounds.Height / 2.0);
                dc.DrawText(glyph, new Point(gx, gy));
                double slotBottomY = gy + glyphBounds.Bottom;
                if (slotBottomY > lowestInkBottomY) lowestInkBottomY = slotBottomY;
            }
        }

        // lowestInkBottomY starts at innerMaxY and only grows when a glyph's ink reaches lower. When no
        // glyph reaches below the base, or none is drawn, nothing is pushed and the ledger keeps
        // its earlier values.
        if (lowestInkBottomY > innerMaxY)
            PushBelowLayerBottomToLedger(track, systemHit, lowestInkBottomY);

    }

    /// <summary>The dynamic marking of the first beat (in voice order) that starts at
    /// <paramref name="slotTime"/> and carries one, or null when there is none.</summary>
    private static DynamicsKind? FindDynamicsAtSlot(Measure measure, Rational slotTime)
    {
        foreach (var v in AllVoices)
        {
            var beats = measure.GetBeats(v);
            Rational acc = Rational.Zero;
            foreach (var b in beats)
            {
                // A beat's start time is the running sum of the earlier durations in its voice.
                // The first voice in AllVoices order that has a dynamic at this time wins, and
                // later voices are not looked at.
                if (acc == slotTime && b.Dynamics is { } k) return k;
                acc = acc + b.Duration.Length();
            }
        }
        return null;
    }

    /// <summary>
    /// Layers of the tab-adjacent zone: palm-mute "P.M." labels with their dashed lines.
    /// </summary>
    private void DrawSystemTabAdjacentLayers(
        IRenderSurface dc,
        Track track,
        SystemHit systemHit)
    {
        if (track is null) return;
        double ss = PageMetrics.StaffSpace;
        double dpi = Dpi;

        if (SystemHasPalmMute(track, systemHit))
        {
            DrawSystemPalmMutes(dc, track, systemHit, ss, dpi);
        }
    }

    /// <summary>Does any beat in this system have palm mute?</summary>
    private static bool SystemHasPalmMute(Track track, SystemHit systemHit)
    {
        foreach (var mh in systemHit.Measures)
        {
            if (mh.MeasureIndex < 0 || mh.MeasureIndex >= track.Measures.Count) continue;
            var measure = track.Measures[mh.MeasureIndex];
            foreach (var v in AllVoices)
            {
                if (measure.GetBeats(v).Any(b => b.PalmMute)) return true;
            }
        }
        return false;
    }

    /// <summary>Does any beat carry a hairpin start? Mirrors the walk used by <c>DrawSystemHairpins</c>.</summary>
    private static bool SystemHasHairpin(Track track, SystemHit systemHit)
    {
        foreach (var mh in systemHit.Measures)
        {
            if (mh.MeasureIndex < 0 || mh.MeasureIndex >= track.Measures.Count) continue;
            var measure = track.Measures[mh.MeasureIndex];
            foreach (var v in AllVoices)
            {
                if (measure.GetBeats(v).Any(b => b.HairpinStart != HairpinKind.None)) return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Per-system hairpin renderer. A range starts at a slot whose beat carries a hairpin start
    /// and runs to the left edge of the slot after the one carrying the hairpin end (or the
    /// next start, or the end of the system). Each range is drawn as a two-stroke wedge on the
    /// below-staff dynamic baseline; the wedge's bottom is pushed to the ledger.
    /// </summary>
    private void DrawSystemHairpins(
        IRenderSurface dc,
        Track track,
        SystemHit systemHit,
        double staffTop,
        double ss,
        double dpi)
    {
        double staffBottomY = staffTop + ss * 4.0;

        // A frozen pen cannot be changed and is cheaper for WPF to draw with repeatedly.
        var hairpinPen = new Pen(InkBrush, ss * RenderConstants.HairpinLineThicknessInSpaces);
        hairpinPen.Freeze();
        var pending = new List<(double startX, double endX, HairpinKind kind)>();
        double? curRangeLeftX = null;
        double curRangeRightX = 0;
        HairpinKind curKind = HairpinKind.None;
        foreach (var mh in systemHit.Measures)
        {
            if (mh.MeasureIndex < 0 || mh.MeasureIndex >= track.Measures.Count) continue;
            var measure = track.Measures[mh.MeasureIndex];
            for (int si = 0; si < mh.Slots.Length; si++)
            {
                var slot = mh.Slots[si];
                // The last slot of a measure has no following slot, so the measure's right edge
                // closes it.
                double nextX = si + 1 < mh.Slots.Length ? mh.Slots[si + 1].LeftX : mh.Right;
                var kind = FindHairpinStartAtSlot(measure, slot.TimePosition);
                bool end = FindHairpinEndAtSlot(measure, slot.TimePosition);
                if (kind != HairpinKind.None)
                {
                    // Start anchor: new hairpin from this slot's left edge.
                    if (curRangeLeftX.HasValue) pending.Add((curRangeLeftX.Value, curRangeRightX, curKind));
                    // The right edge starts equal to the left edge. A start with no following slot
                    // in the range gives zero width and is skipped when drawing.
                    curRangeLeftX = slot.LeftX;
                    curKind = kind;
                    curRangeRightX = slot.LeftX;
                }
                else if (curRangeLeftX.HasValue)
                {
                    // Each slot after the start extends the wedge to the left edge of the next
                    // slot, or to the measure's right edge.
                    curRangeRightX = nextX;
                }
                // This is checked after the start branch, so a beat that both starts and ends a
                // hairpin gives a one-slot wedge that reaches nextX.
                if (end && curRangeLeftX.HasValue)
                {
                    curRangeRightX = nextX;
                    pending.Add((curRangeLeftX.Value, curRangeRightX, curKind));
                    curRangeLeftX = null;
                    curKind = HairpinKind.None;
                }
            }
        }
        // A range still open at the end of the system is closed at the furthest edge it reached,
        // so a wedge never runs onto the next system.
        if (curRangeLeftX.HasValue) pending.Add((curRangeLeftX.Value, curRangeRightX, curKind));
        if (pending.Count == 0)
        {
            return;
        }
        // The base is computed only once at least one range exists.
        double innerBottomY = ComputeDynamicBelowYBase(track, systemHit, staffBottomY, ss, RenderConstants.HairpinBelowStaffOffsetInSpaces);
        double openingHalfHeight = ss * RenderConstants.HairpinOpeningHalfHeightInSpaces;

        foreach (var (x0, x1, kind) in pending)
        {
            // Zero-width or inverted ranges are not drawn, for example a start on the last slot
            // reached before the system ends.
            if (x1 <= x0) continue;

            if (kind == HairpinKind.Crescendo)
            {
                // A crescendo is closed at x0 and opens to ±0.5 staff space at x1, so its mouth is
                // one staff space tall.
                dc.DrawLine(hairpinPen, new Point(x0, innerBottomY), new Point(x1, innerBottomY - openingHalfHeight));
                dc.DrawLine(hairpinPen, new Point(x0, innerBottomY), new Point(x1, innerBottomY + openingHalfHeight));
            }
            else
            {
                // Diminuendo: open at start, narrows to closed lines at end.
                dc.DrawLine(hairpinPen, new Point(x0, innerBottomY - openingHalfHeight), new Point(x1, innerBottomY));
                dc.DrawLine(hairpinPen, new Point(x0, innerBottomY + openingHalfHeight), new Point(x1, innerBottomY));
            }
        }

        // Ledger: the wedge's lower stroke reaches half its opening below the baseline.
        double hairpinBottomY = innerBottomY + openingHalfHeight;
        // One bottom is pushed for the whole system, whichever wedges were drawn.
        PushBelowLayerBottomToLedger(track, systemHit, hairpinBottomY);
    }

    /// <summary>Start anchor: the <c>HairpinKind</c> of a beat starting at the measure's
    /// <paramref name="slotTime"/>. Sentinel <c>None</c> when no beat in the measure starts a
    /// hairpin at this slot.</summary>
    private static HairpinKind FindHairpinStartAtSlot(Measure measure, Rational slotTime)
    {
        foreach (var v in AllVoices)
        {
            var beats = measure.GetBeats(v);
            Rational acc = Rational.Zero;
            foreach (var beat in beats)
            {
                if (acc == slotTime && beat.HairpinStart != HairpinKind.None) return beat.HairpinStart;
                acc = acc + beat.Duration.Length();
                // Beats are laid out in time order, so once the running start passes slotTime no
                // later beat in this voice can start at it.
                if (acc > slotTime) break;
            }
        }
        return HairpinKind.None;
    }

    /// <summary>Does a beat starting at <paramref name="slotTime"/> end a hairpin?</summary>
    private static bool FindHairpinEndAtSlot(Measure measure, Rational slotTime)
    {
        foreach (var v in AllVoices)
        {
            var beats = measure.GetBeats(v);
            Rational acc = Rational.Zero;
            foreach (var beat in beats)
            {
                if (acc == slotTime && beat.HairpinEnd) return true;
                acc = acc + beat.Duration.Length();
                if (acc > slotTime) break;
            }
        }
        return false;
    }

    /// <summary>
    /// Push a below-staff layer's bottom edge to the ledger for every beat (at least one slot
    /// per measure) of every voice in every measure of this system.
    /// </summary>
    private void PushBelowLayerBottomToLedger(Track track, SystemHit systemHit, double layerBottomY)
    {
        if (track is null) return;
        foreach (var v in AllVoices)
        {
            foreach (var mh in systemHit.Measures)
            {
                if (mh.MeasureIndex < 0 || mh.MeasureIndex >= track.Measures.Count) continue;
                int beatsInMeasure = track.Measures[mh.MeasureIndex].GetBeats(v).Count;
                // A measure with no beats in this voice still gets an entry at index 0.
                int outers = Math.Max(1, beatsInMeasure);
                for (int outer = 0; outer < outers; outer++)
                {
                    // Every beat index in the measure receives the same layer bottom, so any slot
                    // a later layer reads sees it.
                    _outsideLedger.Update(StaffArea.Staff, StaffSide.Below, v, mh.MeasureIndex, outer, layerBottomY);
                } // outer
            } // mh
        } // v
    }

    /// <summary>
    /// Palm-mute renderer: groups consecutive palm-muted slots into segments, paints a "P.M."
    /// label at each segment's start and a dashed line from the label to the segment's end.
    /// The label's bottom sits below the dynamic zone but never below three staff spaces above
    /// the tab; that bottom is pushed to the ledger.
    /// </summary>
    private void DrawSystemPalmMutes(
        IRenderSurface dc,
        Track track,
        SystemHit systemHit,
        double ss,
        double dpi)
    {
        var dashedRangePen = new Pen(InkBrush, ss * RenderConstants.DashedRangeLineThicknessInSpaces)
            { DashStyle = new DashStyle(RenderConstants.DashedRangeLinePattern, 0) };
        dashedRangePen.Freeze();

        var segments = new List<(double start, double end)>();
        double? curStart = null;
        double curEnd = 0;
        foreach (var mh in systemHit.Measures)
        {
            if (mh.MeasureIndex < 0 || mh.MeasureIndex >= track.Measures.Count) continue;
            var measure = track.Measures[mh.MeasureIndex];
            for (int si = 0; si < mh.Slots.Length; si++)
            {
                var slot = mh.Slots[si];
                bool active = SlotHasPalmMute(measure, slot.TimePosition);
                double nextX = si + 1 < mh.Slots.Length ? mh.Slots[si + 1].LeftX : mh.Right;
                if (active)
                {
                    // A segment starts at the first palm-muted slot with its end equal to its
                    // start. A single-slot segment therefore shows only the label, because no
                    // dashed line fits.
                    if (curStart is null) { curStart = slot.LeftX; curEnd = slot.LeftX; }
                    else curEnd = nextX;
                }
                else if (curStart is not null)
                {
                    // The first slot without palm mute closes the segment. Runs continue across
                    // measure boundaries within the system.
                    segments.Add((curStart.Value, curEnd));
                    curStart = null;
                }
            }
        }
        if (curStart is not null) segments.Add((curStart.Value, curEnd));

        // This is the line the staff-to-tab gap puts above the tab, and it is where the
        // dynamic-base search starts.
        double belowStaffY = systemHit.TabTop - ss * PageMetrics.StaffToTabGapInStaffSpaces;
        double maxLabelBottom = systemHit.TabTop - ss * RenderConstants.PalmMuteGapAboveTabInSpaces;
        var probeBounds = GlyphPlacement.GetVisualBounds(TextHelpers.Make("P.M.", FontSizes.Tab.PalmMute, InkBrush, dpi));
        // Smaller y is higher, so Math.Min keeps the label bottom at or above TabTop − 3 staff
        // spaces. For example, with ss = 10 and TabTop = 300, the bottom never goes lower than y =
        // 270.
        double labelBaseline = Math.Min(ComputeDynamicBelowYBase(track, systemHit, belowStaffY, ss, 1.5) + probeBounds.Height, maxLabelBottom);

        foreach (var (start, end) in segments)
        {
            var label = TextHelpers.Make("P.M.", FontSizes.Tab.PalmMute, InkBrush, dpi);
            var labelBounds = GlyphPlacement.GetVisualBounds(label);
            // The label's ink bottom sits on labelBaseline.
            double labelY = labelBaseline - (labelBounds.Y + labelBounds.Height);
            dc.DrawText(label, new Point(start, labelY));

            // The dashed line runs through the vertical middle of the label's ink.
            double lineY = labelY + labelBounds.Y + labelBounds.Height * 0.5;
            // The line starts 0.3 staff space past the label's right ink edge. When the label is
            // wider than the segment, no line is drawn.
            double lineStart = start + labelBounds.Right + ss * RenderConstants.DashedRangeLineGapAfterLabelInSpaces;
            if (lineStart < end)
                dc.DrawLine(dashedRangePen, new Point(lineStart, lineY), new Point(end, lineY));
        }

        PushBelowLayerBottomToLedger(track, systemHit, labelBaseline);
    }

    private static bool SlotHasPalmMute(Measure measure, Rational slotTime) =>
        SlotHasBeatFlag(measure, slotTime, b => b.PalmMute);

    /// <summary>Returns the fermata kind with the highest precedence at the given slot, or
    /// <see cref="FermataKind.None"/> when no beat in any voice carries a fermata at this slot's time.</summary>
    private static FermataKind GetSlotFermata(Measure measure, Rational slotTime)
    {
        var best = FermataKind.None;
        foreach (var v in AllVoices)
        {
            var beats = measure.GetBeats(v);
            Rational acc = Rational.Zero;
            foreach (var b in beats)
            {
                // Only one beat per voice can start at slotTime, so the walk stops here either
                // way. A kind replaces best only when its precedence is strictly higher, so on a
                // tie the earlier voice wins.
                if (acc == slotTime)
                {
                    if (PrecedenceOfFermata(b.Fermata) <= PrecedenceOfFermata(best)) break;
                    best = b.Fermata;
                    break;
                }
                acc = acc + b.Duration.Length();
                if (acc > slotTime) break;
            }
        }
        return best;
    }

    private static int PrecedenceOfFermata(FermataKind k) => k.Precedence();

    /// <summary>Does any beat in this system carry a fermata?</summary>
    private static bool SystemHasFermata(Track track, SystemHit systemHit)
    {
        foreach (var mh in systemHit.Measures)
        {
            if (mh.MeasureIndex < 0 || mh.MeasureIndex >= track.Measures.Count) continue;
            var measure = track.Measures[mh.MeasureIndex];
            foreach (var v in AllVoices)
            {
                if (measure.GetBeats(v).Any(b => b.Fermata != FermataKind.None)) return true;
            }
        }
        return false;
    }

    /// <summary>Topmost above-staff ledger entry among the beats (one per voice) that cover
    /// <paramref name="slotTime"/>, or null when none has been recorded.</summary>
    private double? GetSlotTopAboveY(Measure measure, int measureIdx, Rational slotTime)
    {
        double top = double.PositiveInfinity;
        foreach (var v in AllVoices)
        {
            var beats = measure.GetBeats(v);
            Rational acc = Rational.Zero;
            for (int bi = 0; bi < beats.Count; bi++)
            {
                Rational next = acc + beats[bi].Duration.Length();
                // This finds the beat that covers the slot, not only one that starts there. A slot
                // in the middle of a long beat reads that beat's ledger entry.
                if (acc <= slotTime && slotTime < next)
                {
                    double? recorded = _outsideLedger.Get(StaffArea.Staff, StaffSide.Above, v, measureIdx, bi);
                    // Above the staff, the smallest y is the topmost ink.
                    if (recorded is double y && y < top) top = y;
                    break;
                }
                acc = next;
                if (acc > slotTime) break;
            }
        }
        // Infinity means no voice had a recorded entry.
        return double.IsInfinity(top) ? null : top;
    }

    /// <summary>Per-system fermata renderer.
    /// Walks each slot on this system, finds the fermata kind with the highest precedence, and
    /// draws its SMuFL glyph centred horizontally on the slot, two staff spaces above the staff
    /// top or just above the slot's topmost recorded above-staff ink, whichever is higher.
    /// Slots without a fermata stay empty.</summary>
    private void DrawSystemFermatas(
        IRenderSurface dc,
        Track track,
        SystemHit systemHit,
        double staffTop,
        double ss,
        double dpi)
    {
        // By default the fermata is centred two staff spaces above the staff top.
        double baseY = staffTop - RenderConstants.FermataBaseOffsetInSpaces * ss;
        double tGap = ss * RenderConstants.FermataSafetyGapInSpaces;
        // When Score is null, the fixed glyph size is used.
        double fontSize = Score?.Stylesheet.FontSizes.AboveStaff.Fermata ?? RenderConstants.FermataGlyphSize;
        foreach (var mh in systemHit.Measures)
        {
            if (mh.MeasureIndex < 0 || mh.MeasureIndex >= track.Measures.Count) continue;
            var measure = track.Measures[mh.MeasureIndex];
            for (int si = 0; si < mh.Slots.Length; si++)
            {
                var slot = mh.Slots[si];
                var kind = GetSlotFermata(measure, slot.TimePosition);
                if (kind == FermataKind.None) continue;
                string glyph = kind switch
                {
                    FermataKind.Short            => Smufl.FermataShortAbove,
                    FermataKind.Long             => Smufl.FermataLongAbove,
                    FermataKind.VeryLong         => Smufl.FermataVeryLongAbove,
                    _                            => Smufl.FermataAbove,
                };
                var ft = TextHelpers.Make(glyph, FontResources.Bravura, fontSize, InkBrush, dpi);
                var fb = GlyphPlacement.GetVisualBounds(ft);
                double fcenterY = baseY;
                double? slotTop = GetSlotTopAboveY(measure, mh.MeasureIndex, slot.TimePosition);
                // Math.Min picks the higher of the two positions. The fermata is lifted to 0.4
                // staff space above the recorded ink only when that ink reaches above the default.
                if (slotTop is double st) fcenterY = Math.Min(fcenterY, st - tGap);
                // fy is the top of the glyph box. DrawSmuflCentered centres the glyph horizontally
                // on slot.LeftX.
                double fy = fcenterY - fb.Height / 2.0;
                GlyphPlacement.DrawSmuflCentered(dc, ft, slot.LeftX, fy);
                // Record the fermata's top edge in the above-staff ledger for every beat covering this slot.
                double fermataTopY = fcenterY - fb.Height;
                // The recorded top is centre − height, which is half a height above the ink's real
                // top. This entry goes to every voice's covering beat, so a later above-staff
                // layer clears the fermata at this slot.
                foreach (var v in AllVoices)
                {
                    var beats = measure.GetBeats(v);
                    Rational acc = Rational.Zero;
                    for (int bi = 0; bi < beats.Count; bi++)
                    {
                        Rational next = acc + beats[bi].Duration.Length();
                        if (acc <= slot.TimePosition && slot.TimePosition < next) { _outsideLedger.Update(StaffArea.Staff, StaffSide.Above, v, mh.MeasureIndex, bi, fermataTopY); break; }
                        acc = next;
                        if (acc > slot.TimePosition) break;
                    }
                }
            }
        }
    }


    /// <summary>
    /// Any kind not listed yields an empty label.
    /// </summary>
    private static string JumpDirectiveLabel(JumpDirectiveKind kind) => kind switch
    {
        JumpDirectiveKind.DaCapo                     => "D.C.",
        JumpDirectiveKind.DaCapoAlFine               => "D.C. al Fine",
        JumpDirectiveKind.DaCapoAlCoda               => "D.C. al Coda",
        JumpDirectiveKind.DaCapoAlDoubleCoda         => "D.C. al Double Coda",
        JumpDirectiveKind.DalSegno                   => "D.S.",
        JumpDirectiveKind.DalSegnoAlFine             => "D.S. al Fine",
        JumpDirectiveKind.DalSegnoAlCoda             => "D.S. al Coda",
        JumpDirectiveKind.DalSegnoAlDoubleCoda       => "D.S. al Double Coda",
        JumpDirectiveKind.DalDoubleSegno             => "D.S.S.",
        JumpDirectiveKind.DalDoubleSegnoAlFine       => "D.S.S. al Fine",
        JumpDirectiveKind.DalDoubleSegnoAlCoda       => "D.S.S. al Coda",
        JumpDirectiveKind.DalDoubleSegnoAlDoubleCoda => "D.S.S. al Double Coda",
        JumpDirectiveKind.Fine                       => "Fine",
        _ => "",
    };

    private static string ToCodaDirectiveLabel(ToCodaDirectiveKind kind) => kind switch
    {
        ToCodaDirectiveKind.ToCoda       => "to Coda",
        ToCodaDirectiveKind.ToDoubleCoda => "to Double Coda",
        _ => "",
    };

    /// <summary>
    /// Per-system volta renderer. One bracket spans each run of consecutive measures on the
    /// system whose VoltaNumbers match. The bracket's top line sits 1.4 staff spaces above the
    /// above-staff base of the volta measures, a tick at its left end drops to that base, and the
    /// label <c>N.</c> sits just inside the left edge below the top line.
    /// </summary>
    private void DrawSystemVoltas(
        IRenderSurface dc,
        Track track,
        SystemHit systemHit,
        double staffTop,
        double ss,
        double dpi)
    {
        var voltaSegments = new List<int>();
        foreach (var mh in systemHit.Measures)
            if (mh.MeasureIndex >= 0 && mh.MeasureIndex < track.Measures.Count
                && track.Measures[mh.MeasureIndex].VoltaNumbers.Count > 0)
                voltaSegments.Add(mh.MeasureIndex);
        // The base is computed over the volta measures only. Every bracket on the system shares
        // this one height, so brackets in the same system line up.
        double voltaBaseY = ComputeDynamicAboveYBaseForMeasures(track, voltaSegments, staffTop, ss, RenderConstants.VoltaBracketBottomOffsetFromStaffInSpaces);
        double bracketTop = voltaBaseY - ss * RenderConstants.VoltaBracketHeightInSpaces;
        var voltaPen = MakePen(InkBrush, ss * RenderConstants.VoltaBracketLineThicknessInSpaces);
        double labelInset = ss * RenderConstants.VoltaLabelLeftPaddingInSpaces;
        double labelDy = ss * RenderConstants.VoltaLabelTopPaddingInSpaces;
        int si = 0;
        while (si < systemHit.Measures.Count)
        {
            var mh = systemHit.Measures[si];
            if (mh.MeasureIndex < 0 || mh.MeasureIndex >= track.Measures.Count) { si++; continue; }
            var nums = track.Measures[mh.MeasureIndex].VoltaNumbers;
            if (nums.Count == 0) { si++; continue; }
            int runStart = si;
            int runEnd = si;
            while (runEnd + 1 < systemHit.Measures.Count)
            {
                var next = systemHit.Measures[runEnd + 1];
                if (next.MeasureIndex < 0 || next.MeasureIndex >= track.Measures.Count) break;
                var nextNums = track.Measures[next.MeasureIndex].VoltaNumbers;
                // The comparison is order-sensitive, so [1,2] and [2,1] start separate brackets.
                // An out-of-range measure also ends the run.
                if (!nums.SequenceEqual(nextNums)) break;
                runEnd++;
            }
            double left = systemHit.Measures[runStart].Left;
            // The bracket stops 0.6 staff space short of the run's last measure, so brackets of
            // adjacent runs stay apart.
            double right = systemHit.Measures[runEnd].Right - ss * RenderConstants.VoltaBracketRightGapInSpaces;
            dc.DrawLine(voltaPen, new Point(left, bracketTop), new Point(right, bracketTop));
            // Only the left end gets a tick, dropping from the top line to the base. The right end
            // stays open.
            dc.DrawLine(voltaPen, new Point(left, bracketTop), new Point(left, voltaBaseY));
            // Numbers are joined with spaces, each followed by a dot, so {1, 2} becomes "1. 2.".
            var label = TextHelpers.Make(string.Join(" ", nums.Select(n => n.ToString() + ".")),
                FontSizes.AboveStaff.Volta, InkBrush, dpi);
            dc.DrawText(label, new Point(left + labelInset, bracketTop + labelDy));
            si = runEnd + 1;
        }

        // The shared top line is recorded for all volta measures, so later above-staff layers
        // stack above the brackets.
        PushAboveLayerTopToLedger(track, voltaSegments, bracketTop);
    }

    /// <summary>
    /// Repeat-end barline: thick line at the right edge, a thin line half a staff space to its
    /// left, and the repeat dots 0.7 staff spaces left of the thin line on staff and tab.
    /// </summary>
    private void DrawRepeatEndBarline(
        IRenderSurface dc,
        double rightX,
        double staffTop,
        double staffBottom,
        double tabTop,
        double tabBottom,
        double ss,
        double tss)
    {
        double thickT = PageMetrics.FinalBarLineThickThickness;
        double thinGap = ss * RenderConstants.RepeatThinThickGapInSpaces;
        // The thick line is centred half its thickness inside rightX, so its outer edge meets
        // rightX. For example, with a thickness of 4 it is centred at rightX − 2.
        double thickX = rightX - thickT * 0.5;
        double thinX = thickX - thinGap;
        // The dot centres sit 0.7 staff space inside the thin line, and each dot has a radius of
        // 0.18 staff space.
        double dotX = thinX - ss * RenderConstants.RepeatDotInsetFromThinInSpaces;
        double dotR = ss * RenderConstants.RepeatDotRadiusInSpaces;
        dc.DrawLine(_barPen, new Point(thinX, staffTop), new Point(thinX, staffBottom));
        dc.DrawLine(_barPen, new Point(thinX, tabTop), new Point(thinX, tabBottom));
        dc.DrawLine(_finalBarPen, new Point(thickX, staffTop), new Point(thickX, staffBottom));
        dc.DrawLine(_finalBarPen, new Point(thickX, tabTop), new Point(thickX, tabBottom));
        DrawRepeatDotsForStaff(dc, dotX, staffTop, ss, dotR);
        DrawRepeatDotsForTab(dc, dotX, tabTop, tss, dotR);
    }

    /// <summary>"×N" label above the staff, right-aligned to the barline, when passes >= 3.</summary>
    private void DrawRepeatEndPassesLabel(
        IRenderSurface dc,
        double rightX,
        double staffTop,
        int passes,
        double ss,
        double dpi)
    {
        // One or two passes get no label. From three passes up, "×N" is shown.
        if (passes < MusicConstants.RepeatEndPassesMinForLabel) return;
        string label = "\u00D7" + passes.ToString();
        double fontSize = ss * RenderConstants.RepeatEndPassesLabelFontSizeInSpaces;
        var ft = TextHelpers.Make(label, FontResources.TextFont, fontSize, InkBrush, dpi);
        var fb = GlyphPlacement.GetVisualBounds(ft);
        // The text box's right edge sits 0.2 staff space left of rightX. The layout width is used
        // here, not the ink bounds.
        double labelLeftX = rightX - ft.Width - ss * RenderConstants.RepeatEndPassesLabelRightInsetInSpaces;
        // The ink bottom sits 0.3 staff space above the staff top.
        double labelY = staffTop - ss * RenderConstants.RepeatEndPassesLabelGapAboveStaffInSpaces - (fb.Y + fb.Height);
        dc.DrawText(ft, new Point(labelLeftX, labelY));
    }

    /// <summary>
    /// Mirror of <see cref="DrawRepeatEndBarline"/>: thick line at the left edge, thin line
    /// half a staff space to its right, and the repeat dots 0.7 staff spaces right of the thin line.
    /// </summary>
    private void DrawRepeatStartBarline(
        IRenderSurface dc,
        double leftX,
        double staffTop,
        double staffBottom,
        double tabTop,
        double tabBottom,
        double ss,
        double tss)
    {
        double thickT = PageMetrics.FinalBarLineThickThickness;
        double thinGap = ss * RenderConstants.RepeatThinThickGapInSpaces;
        // This mirrors the end barline: the thick line's outer edge meets leftX.
        double thickX = leftX + thickT * 0.5;
        double thinX = thickX + thinGap;
        double dotX = thinX + ss * RenderConstants.RepeatDotInsetFromThinInSpaces;
        double dotR = ss * RenderConstants.RepeatDotRadiusInSpaces;
        dc.DrawLine(_finalBarPen, new Point(thickX, staffTop), new Point(thickX, staffBottom));
        dc.DrawLine(_finalBarPen, new Point(thickX, tabTop), new Point(thickX, tabBottom));
        dc.DrawLine(_barPen, new Point(thinX, staffTop), new Point(thinX, staffBottom));
        dc.DrawLine(_barPen, new Point(thinX, tabTop), new Point(thinX, tabBottom));
        DrawRepeatDotsForStaff(dc, dotX, staffTop, ss, dotR);
        DrawRepeatDotsForTab(dc, dotX, tabTop, tss, dotR);
    }
}
