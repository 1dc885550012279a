using GuitarTabBuilder.Core.Models;
using GuitarTabBuilder.Core.Music;
using GuitarTabBuilder.App.Playback;
using GuitarTabBuilder.Core.Style;
using System.Collections.Generic;
using System.Linq;

namespace GuitarTabBuilder.App.Rendering;

public sealed partial class ScoreView
{
	// Double repeat barline: a thick barline through staff and TAB, with repeat
	// dots on both sides of it.
	private void DrawRepeatBothBarline(IRenderSurface dc, double centerX, double staffTop, double staffBottom, double tabTop, double tabBottom, double ss, double tss)
	{
		double lineHalf = PageMetrics.FinalBarLineThickThickness / 2.0;
		double dotOffset = lineHalf + ss * RenderConstants.RepeatDotInsetFromThinInSpaces;
		double leftX = centerX - dotOffset;
		double rightX = centerX + dotOffset;
		double dotR = ss * RenderConstants.RepeatDotRadiusInSpaces;
		// Staff + TAB barlines.
		dc.DrawLine(_finalBarPen, new System.Windows.Point(centerX, staffTop), new System.Windows.Point(centerX, staffBottom));
		dc.DrawLine(_finalBarPen, new System.Windows.Point(centerX, tabTop), new System.Windows.Point(centerX, tabBottom));
		// The dots sit a fixed 0.7 spaces beyond the thick line's half-thickness on each side, so
		// they clear it regardless of pen width.
		DrawRepeatDotsForStaff(dc, leftX, staffTop, ss, dotR);
		DrawRepeatDotsForStaff(dc, rightX, staffTop, ss, dotR);
		DrawRepeatDotsForTab(dc, leftX, tabTop, tss, dotR);
		DrawRepeatDotsForTab(dc, rightX, tabTop, tss, dotR);
	}

	private void DrawRepeatDotsForStaff(IRenderSurface dc, double cx, double staffTop, double ss, double r)
	{
		// These are the middles of the second and third staff spaces, around the middle line.
		double t1 = staffTop + ss * RenderConstants.RepeatDotStaffUpperYInSpaces;
		double b1 = staffTop + ss * RenderConstants.RepeatDotStaffLowerYInSpaces;
		dc.DrawEllipse(InkBrush, null, new System.Windows.Point(cx, t1), r, r);
		dc.DrawEllipse(InkBrush, null, new System.Windows.Point(cx, b1), r, r);
	}

	private void DrawRepeatDotsForTab(IRenderSurface dc, double cx, double tabTop, double tss, double r)
	{
		// These are the middles of the second and fourth TAB spaces. The spacing differs from the
		// staff because the TAB has six lines.
		double t1 = tabTop + tss * RenderConstants.RepeatDotTabUpperYInSpaces;
		double b1 = tabTop + tss * RenderConstants.RepeatDotTabLowerYInSpaces;
		dc.DrawEllipse(InkBrush, null, new System.Windows.Point(cx, t1), r, r);
		dc.DrawEllipse(InkBrush, null, new System.Windows.Point(cx, b1), r, r);
	}

	// Cejilla (barre) ranges of one system: the barre text above the staff at
	// the range start, followed by a dashed line up to the range end.
	private void DrawSystemCejilla(IRenderSurface dc, Track track, SystemHit systemHit, double staffTop, double ss, double dpi)
	{
		double lineThickness = ss * RenderConstants.DashedRangeLineThicknessInSpaces;
		var dashedPen = new System.Windows.Media.Pen(InkBrush, lineThickness) { DashStyle = new System.Windows.Media.DashStyle(RenderConstants.DashedRangeLinePattern, 0) };
		dashedPen.Freeze();

		// 1. Collect the ranges (startX, endX, text, measures covered) on the
		//    system. A range is closed by a beat marked as cejilla end, by the
		//    next cejilla start, or by the end of the system.
		var ranges = new List<(double StartX, double EndX, string Text, HashSet<int> Measures)>();
		double? currentStart = null;
		double currentEnd = 0.0;
		string currentText = null;
		HashSet<int> currentMeasures = null;
		foreach (var mh in systemHit.Measures)
		{
			// Measure indices outside the track are skipped rather than thrown on.
			if (mh.MeasureIndex < 0 || mh.MeasureIndex >= track.Measures.Count) continue;
			var measure = track.Measures[mh.MeasureIndex];

			for (int si = 0; si < mh.Slots.Length; si++)
			{
				var sp = mh.Slots[si];
				double slotRightX = si + 1 < mh.Slots.Length ? mh.Slots[si + 1].LeftX : mh.Right;
				string startText = FindCejillaStartAtSlot(measure, sp.TimePosition);
				bool endHere = FindCejillaEndAtSlot(measure, sp.TimePosition);
				if (startText != null)
				{
					// A new start closes any open range at the end reached so far. That end is the
					// last slot's right edge, not the left edge of this new start.
					if (currentStart.HasValue)
						ranges.Add((currentStart.Value, currentEnd, currentText, currentMeasures));
					currentStart = sp.LeftX;
					currentText = startText;
					currentMeasures = new HashSet<int> { mh.MeasureIndex };
					// A range that starts and ends on the same slot keeps its end equal to its
					// start, so it has zero length and gets no dashed line.
					currentEnd = sp.LeftX;
				}
				else if (currentStart.HasValue)
				{
					// Extend the range to the right edge of this slot.
					currentEnd = slotRightX;
					currentMeasures.Add(mh.MeasureIndex);
				}
				// The end check runs after the start check. A beat can therefore open a range and
				// close it at once, and that one-beat range is still recorded.
				if (endHere && currentStart.HasValue)
				{
					ranges.Add((currentStart.Value, currentEnd, currentText, currentMeasures));
					currentStart = null;
					currentText = null;
					currentMeasures = null;
				}
			}
		}
		// A range still open when the system ends is closed at the last covered slot's right edge.
		// It is never carried over to the next system.
		if (currentStart.HasValue)
			ranges.Add((currentStart.Value, currentEnd, currentText, currentMeasures));

		// 2. Measure the text of each range together with its visual bounds.
		var textInfos = new List<(System.Windows.Media.FormattedText Ft, System.Windows.Rect Bounds)>(ranges.Count);
		var xRanges = new List<(double Left, double Right)>(ranges.Count);
		foreach (var rg in ranges)
		{
			double startX = rg.StartX;
			var ft = TextHelpers.Make(rg.Text, FontSizes.AboveStaff.Cejilla, InkBrush, dpi);
			var t = GlyphPlacement.GetVisualBounds(ft);
			textInfos.Add((ft, t));
			// xRanges hold only the text's ink span. The dashed line is not included, so only
			// beats under the text itself lift the baseline.
			xRanges.Add((startX + t.X, startX + t.Right));
		}

		// 3. Place the texts above whatever is drawn over the beats they cover.
		var reservedBeats = CollectBeatsUnderXRanges(track, systemHit.Measures, xRanges);
		// The 0.5 argument is the extra margin passed to the baseline calculation for cejilla
		// text.
		double yBaseFret = ComputeDynamicAboveYBaseForBeats(track, reservedBeats, staffTop, ss, RenderConstants.CejillaOffsetFromStaffInSpaces);

		// 4. Draw each range and track the topmost text edge.
		var rangeMeasureSet = new HashSet<int>();
		foreach (var rg in ranges) rangeMeasureSet.UnionWith(rg.Measures);

		double minMarkerTopY = double.PositiveInfinity;
		for (int i = 0; i < ranges.Count; i++)
		{
			var (startX, endX, _, _) = ranges[i];
			var (_, tBounds) = textInfos[i];
			// Subtracting the ink bottom (Y + Height) puts the lowest ink of every cejilla text on
			// yBaseFret, so texts with and without descenders share one visual bottom line.
			double textY = yBaseFret - (tBounds.Y + tBounds.Height);
			dc.DrawText(textInfos[i].Ft, new System.Windows.Point(startX, textY));

			// Dashed line at the vertical middle of the text, from just after
			// the text up to the range end.
			double fretLineY = textY + tBounds.Y + tBounds.Height * 0.5;
			double fretX = startX + tBounds.Right + ss * RenderConstants.DashedRangeLineGapAfterLabelInSpaces;
			// A text wider than its range leaves fretX at or past endX, and then no dashed line is
			// drawn at all.
			if (fretX < endX)
				dc.DrawLine(dashedPen, new System.Windows.Point(fretX, fretLineY), new System.Windows.Point(endX, fretLineY));

			double textTop = textY + tBounds.Y;
			if (textTop < minMarkerTopY) minMarkerTopY = textTop;
		}

		// Push the layer top to the ledger of the measures covered by the ranges.
		if (!double.IsInfinity(minMarkerTopY))
			PushAboveLayerTopToLedger(track, rangeMeasureSet, minMarkerTopY);
	}

	// Collects (MeasureIndex, BeatIndex) of the beats, in every voice, whose
	// slot [slotX, nextSlotX) overlaps any of the given xRanges. A voice
	// without beats reports beat 0.
	private static List<(int, int)> CollectBeatsUnderXRanges(Track track, IEnumerable<MeasureHit> measures, IReadOnlyList<(double Left, double Right)> xRanges)
	{
		var result = new List<(int, int)>();
		// An empty xRanges returns no beats and skips the measure walk.
		if (xRanges.Count == 0) return result;
		foreach (var mh in measures)
		{
			if (mh.MeasureIndex < 0 || mh.MeasureIndex >= track.Measures.Count) continue;
			var measure = track.Measures[mh.MeasureIndex];
			for (int si = 0; si < mh.Slots.Length; si++)
			{
				var sp = mh.Slots[si];
				double slotRightX = si + 1 < mh.Slots.Length ? mh.Slots[si + 1].LeftX : mh.Right;
				bool covered = false;
				foreach (var (rs, re) in xRanges)
				{
					// The test uses half-open intervals on both sides. A slot that only touches a
					// range at one edge does not count as covered.
					if (sp.LeftX < re && slotRightX > rs) { covered = true; break; }
				}
				if (!covered) continue;
				for (int vi = 0; vi < AllVoices.Length; vi++)
				{
					var beats = measure.GetBeats(AllVoices[vi]);
					// An empty voice still reserves beat 0 of the measure, so a covered measure
					// always contributes at least one entry.
					if (beats.Count == 0) { result.Add((mh.MeasureIndex, 0)); continue; }
					Rational acc = Rational.Zero;
					for (int bi = 0; bi < beats.Count; bi++)
					{
						Rational end = acc + beats[bi].Duration.Length();
						// A slot time falls in the beat whose [start, start + duration) contains
						// it. A time past the voice's total length adds nothing for that voice.
						if (sp.TimePosition >= acc && sp.TimePosition < end) { result.Add((mh.MeasureIndex, bi)); break; }
						acc = end;
					}
				}
			}
		}
		return result;
	}

	// Cejilla text of the beat starting exactly at `slotTime`. Voices are
	// searched in order; the first text found wins.
	private static string FindCejillaStartAtSlot(Measure measure, Rational slotTime)
	{
		for (int vi = 0; vi < AllVoices.Length; vi++)
		{
			Rational acc = Rational.Zero;
			foreach (var beat in measure.GetBeats(AllVoices[vi]))
			{
				// The comparison is exact Rational equality. Only a beat that starts at slotTime
				// matches, never one that merely spans it.
				if (acc == slotTime && !string.IsNullOrEmpty(beat.CejillaText))
					return beat.CejillaText;
				acc += beat.Duration.Length();
				// Beats are in time order, so once the running time passes slotTime no later beat
				// can start there, and the search moves to the next voice.
				if (acc > slotTime) break;
			}
		}
		return null;
	}

	// True if on any voice, the beat starting exactly at `slotTime` ends a
	// cejilla range.
	private static bool FindCejillaEndAtSlot(Measure measure, Rational slotTime)
	{
		for (int vi = 0; vi < AllVoices.Length; vi++)
		{
			Rational acc = Rational.Zero;
			foreach (var beat in measure.GetBeats(AllVoices[vi]))
			{
				// Any voice is enough to end the range, unlike the start text, where the first
				// voice with text wins.
				if (acc == slotTime && beat.CejillaEnd) return true;
				acc += beat.Duration.Length();
				if (acc > slotTime) break;
			}
		}
		return false;
	}

	private (double CursorX, double TopY) DrawHeadMarkerItems(
		IRenderSurface dc,
		Measure measure,
		MeasureHit mh,
		double startX,
		double yBase,
		double ss,
		double dpi,
		double horizGap,
		double boxStroke,
		List<(double Left, double Right)> itemXRanges = null)
	{
		string rehearsalText = FindMarkerText(measure.Markers, MeasureMarkerKind.RehearsalLetter);
		string nameText = FindMarkerText(measure.Markers, MeasureMarkerKind.SectionName);
		bool sectionMarkActive = measure.SectionMark != SectionMarkKind.None;

		double cursorX = startX;
		double minTopY = double.PositiveInfinity;

		if (sectionMarkActive)
		{
			// Segno (U+E047) or coda (U+E048). Secondary marks are drawn as
			// two glyphs side by side.
			string sectionLabel;
			double sectionFontSize;
			switch (measure.SectionMark)
			{
				case SectionMarkKind.Segno:
				case SectionMarkKind.DoubleSegno:
					sectionLabel = Smufl.Segno;
					sectionFontSize = FontSizes.AboveStaff.Segno;
					break;
				case SectionMarkKind.Coda:
				case SectionMarkKind.DoubleCoda:
					sectionLabel = Smufl.Coda;
					sectionFontSize = FontSizes.AboveStaff.Coda;
					break;
				default:
					sectionLabel = string.Empty;
					sectionFontSize = 0;
					break;
			}
			// A secondary mark draws the same glyph twice, advancing cursorX by glyph width plus
			// horizGap each time.
			bool isSecondary = measure.SectionMark is SectionMarkKind.DoubleCoda or SectionMarkKind.DoubleSegno;
			int copies = isSecondary ? 2 : 1;
			for (int i = 0; i < copies; i++)
			{
				var ft = TextHelpers.Make(sectionLabel, FontResources.Bravura, sectionFontSize, InkBrush, dpi);
				var bounds = GlyphPlacement.GetVisualBounds(ft);
				double textY = yBase - bounds.Bottom;
				dc.DrawText(ft, new System.Windows.Point(cursorX, textY));
				double itemTop = textY + bounds.Y;
				if (itemTop < minTopY) minTopY = itemTop;
				itemXRanges?.Add((cursorX, cursorX + bounds.Right));
				cursorX += bounds.Right + horizGap;
			}
		}

		if (rehearsalText != null)
		{
			var ftBare = TextHelpers.Make(rehearsalText, FontSizes.AboveStaff.RehearsalMark, InkBrush, dpi);
			var bounds = GlyphPlacement.GetVisualBounds(ftBare);
			// The padding is 20% of the ink height on each side. The box is square, sized by the
			// larger of ink width and height: a 10×12 ink box gives 12 + 2.4×2 = 16.8.
			double glyphPad = bounds.Height * RenderConstants.MeasureMarkerBoxPaddingRatio;
			double boxSize = System.Math.Max(bounds.Width, bounds.Height) + glyphPad * 2;
			double boxLeftX = cursorX;
			// The rehearsal box sits on yBase like its neighbours.
			double boxTopY = yBase - boxSize;
			var boxRect = new System.Windows.Rect(boxLeftX, boxTopY, boxSize, boxSize);
			dc.DrawRectangle(null, new System.Windows.Media.Pen(InkBrush, boxStroke), boxRect);
			// Center the ink of the text in the box, horizontally and vertically.
			double inkCenterX = bounds.X + bounds.Width * 0.5;
			double inkCenterY = bounds.Y + bounds.Height * 0.5;
			double boxCenterX = boxLeftX + boxSize * 0.5;
			double boxCenterY = boxTopY + boxSize * 0.5;
			// The offset of the ink centre inside the formatted text is subtracted from the box
			// centre. This puts the ink, not the layout box, in the middle.
			double labelX = boxCenterX - inkCenterX;
			double labelY = boxCenterY - inkCenterY;
			dc.DrawText(ftBare, new System.Windows.Point(labelX, labelY));
			if (boxTopY < minTopY) minTopY = boxTopY;
			itemXRanges?.Add((boxLeftX, boxLeftX + boxSize));
			cursorX = boxLeftX + boxSize + horizGap;
		}

		if (nameText != null)
		{
			var ftName = TextHelpers.Make(nameText, FontSizes.AboveStaff.SectionName, InkBrush, dpi);
			// The BASELINE is anchored on yBase (so items in the same head
			// line up), using ft.Baseline and NOT the glyph bounds (which
			// would include the descent of a 'g'/'y' and push the text up).
			double textY = yBase - ftName.Baseline;
			dc.DrawText(ftName, new System.Windows.Point(cursorX, textY));
			var ftBounds = GlyphPlacement.GetVisualBounds(ftName);
			double nameTopY = textY + ftBounds.Y;
			if (nameTopY < minTopY) minTopY = nameTopY;
			// The range and the advance use the layout width (ftName.Width), not the ink bounds.
			// Trailing side bearings are therefore kept in the spacing.
			itemXRanges?.Add((cursorX, cursorX + ftName.Width));
			cursorX += ftName.Width + horizGap;
		}

		if (measure.SwingFeelChange.HasValue)
		{
			var swingFeel = measure.SwingFeelChange.Value;
			double swingRightX = DrawSwingFeelIndicator(dc, swingFeel, cursorX, yBase, dpi, FontSizes.AboveStaff.SwingFeelChangeNote, FontSizes.AboveStaff.SwingFeelChangeText);
			// Approximate block height: top ≈ yBase - 2 sp.
			double swingTopY = yBase - ss * 2.0;
			if (swingTopY < minTopY) minTopY = swingTopY;
			itemXRanges?.Add((cursorX, swingRightX));
			cursorX = swingRightX + horizGap;
		}

		// Tempo change: ♩ = N at its slot, but not left of the previous items.
		for (int i = 0; i < mh.Slots.Length; i++)
		{
			var sp = mh.Slots[i];
			double? tempo = FindTempoChangeAtSlot(measure, sp.TimePosition);
			if (tempo == null) continue;
			// A tempo mark never starts left of earlier head items. When it is pushed right it may
			// end up past its own slot.
			double tempoX = System.Math.Max(cursorX, sp.LeftX);
			double tempoRightX = DrawMeasureTempoChange(dc, tempo.Value, tempoX, yBase, dpi);
			// The same two-space height approximation is used as for the swing indicator.
			double tempoTopY = yBase - ss * 2.0;
			if (tempoTopY < minTopY) minTopY = tempoTopY;
			itemXRanges?.Add((tempoX, tempoRightX));
			cursorX = tempoRightX + horizGap;
		}

		return (cursorX, minTopY);
	}

	// Draws the markers above the staff of a system: head items at the start
	// of each measure and jump / to-coda directives right-aligned at its end.
	// A dry run first collects the beats under these items to find a common
	// baseline.
	private void DrawMeasureMarkers(IRenderSurface dc, Track track, SystemHit systemHit, double staffTop, double ss, double dpi)
	{
		double boxStroke = ss * RenderConstants.MeasureMarkerBoxStrokeThicknessInSpaces;
		double horizGap = ss * RenderConstants.MeasureMarkerHorizontalGapInSpaces;
		var reservedBeats = new List<(int measureIdx, int beatIdx)>();

		foreach (var mh in systemHit.Measures)
		{
			if (mh.MeasureIndex < 0 || mh.MeasureIndex >= track.Measures.Count) continue;
			var measure = track.Measures[mh.MeasureIndex];
			bool hasText = measure.Markers.Any(mm => !string.IsNullOrEmpty(mm.Text));
			bool hasSwingChange = measure.SwingFeelChange.HasValue;
			bool hasSegnoBox = measure.SectionMark != SectionMarkKind.None;
			bool hasMeasureMarkers = hasText || hasSwingChange || hasSegnoBox;
			bool hasJumpDirective = measure.JumpDirective != JumpDirectiveKind.None
				|| measure.ToCodaDirective != ToCodaDirectiveKind.None;

			if (hasMeasureMarkers)
				reservedBeats.Add((mh.MeasureIndex, 0));

			// Tempo change marker on any beat of any voice (within this
			// measure).
			for (int vi = 0; vi < AllVoices.Length; vi++)
			{
				var beats = measure.GetBeats(AllVoices[vi]);
				for (int bi = 0; bi < beats.Count; bi++)
				{
					if (beats[bi].TempoChange.HasValue)
						reservedBeats.Add((mh.MeasureIndex, bi));
				}
			}

			// Dry run of the head items to find the beats under them.
			var itemXRanges = new List<(double, double)>();
			double dryStartX = MeasureHeadLayerLeftX(mh, ss);
			// The dry run draws onto NullRenderSurface with yBase 0. Only the X ranges matter
			// here, because the real baseline is not known yet.
			DrawHeadMarkerItems(NullRenderSurface.Instance, measure, mh, dryStartX, 0, ss, dpi, horizGap, boxStroke, itemXRanges);
			if (itemXRanges.Count > 0)
				reservedBeats.AddRange(CollectBeatsUnderXRanges(track, new[] { mh }, itemXRanges));

			if (hasJumpDirective)
			{
				// Directives sit at the right end of the measure: reserve the
				// second half of the beats of every voice.
				for (int vi = 0; vi < AllVoices.Length; vi++)
				{
					int beatCount = measure.GetBeats(AllVoices[vi]).Count;
					// Integer division reserves the later half of the beats. With 5 beats that is
					// beats 2–4, and with 1 beat that is beat 0.
					for (int bi = beatCount / 2; bi < beatCount; bi++)
						reservedBeats.Add((mh.MeasureIndex, bi));
				}
			}
		}

		double layerTopY = double.PositiveInfinity;
		// The baseline is shared by the whole system, so every measure's markers line up even when
		// only one measure has tall content.
		double markerY = ComputeDynamicAboveYBaseForBeatsClamped(track, reservedBeats, staffTop, ss, RenderConstants.MeasureMarkerOffsetFromStaffInSpaces, 2.0);

		foreach (var mh in systemHit.Measures)
		{
			if (mh.MeasureIndex < 0 || mh.MeasureIndex >= track.Measures.Count) continue;
			var measure = track.Measures[mh.MeasureIndex];
			bool hasText = FindMarkerText(measure.Markers, MeasureMarkerKind.RehearsalLetter) != null
				|| FindMarkerText(measure.Markers, MeasureMarkerKind.SectionName) != null;
			bool hasSwingChange = measure.SwingFeelChange.HasValue;
			bool hasTempoChange = false;
			for (int vi = 0; vi < AllVoices.Length; vi++)
			{
				var beats = measure.GetBeats(AllVoices[vi]);
				if (beats.Any(b => b.TempoChange.HasValue)) { hasTempoChange = true; break; }
			}
			bool sectionMarkActive = measure.SectionMark != SectionMarkKind.None;
			bool hasJumpDirective = measure.JumpDirective != JumpDirectiveKind.None;
			bool hasToCodaDirective = measure.ToCodaDirective != ToCodaDirectiveKind.None;
				// The filter here differs from the first pass. Tempo changes are checked via
				// HasValue on beats, and marker text only counts when it is Rehearsal or
				// SectionName.
				if (!hasText && !hasSwingChange && !hasTempoChange && !sectionMarkActive && !hasJumpDirective && !hasToCodaDirective) continue;

			double startX = MeasureHeadLayerLeftX(mh, ss);
			var (_, topBound) = DrawHeadMarkerItems(dc, measure, mh, startX, markerY, ss, dpi, horizGap, boxStroke);
			if (topBound < layerTopY) layerTopY = topBound;

			// Jump and to-coda directives are right-aligned at the measure's
			// end and stacked upward without overlapping.
			double rightX = mh.Right;
			double dacVerticalGap = ss * RenderConstants.MeasureMarkerVerticalGapInSpaces;
			// Each directive's ink bottom is placed at nextBottomY. The next directive then goes
			// above it with a 0.2-space gap, so the jump directive is the lowest of the stack.
			double nextBottomY = markerY;
			if (measure.JumpDirective != JumpDirectiveKind.None)
			{
				string directiveLabel = JumpDirectiveLabel(measure.JumpDirective);
				if (directiveLabel.Length > 0)
				{
					var ftDirective = TextHelpers.Make(directiveLabel, FontSizes.AboveStaff.JumpDirective, InkBrush, dpi);
					var dirBounds = GlyphPlacement.GetVisualBounds(ftDirective);
					double dirTextY = nextBottomY - (dirBounds.Y + dirBounds.Height);
					dc.DrawText(ftDirective, new System.Windows.Point(rightX - ftDirective.Width, dirTextY));
					double dirTopY = dirTextY + dirBounds.Y;
					if (dirTopY < layerTopY) layerTopY = dirTopY;
					nextBottomY = dirTopY - dacVerticalGap;
				}
			}
			// ToCodaDirective is tested as flags, so both the to-coda and the tras-va-al-coda
			// labels can stack in one measure.
			if ((measure.ToCodaDirective & ToCodaDirectiveKind.ToCoda) != 0)
			{
				string codaLabel = ToCodaDirectiveLabel(ToCodaDirectiveKind.ToCoda);
				if (codaLabel.Length > 0)
				{
					var ftDir = TextHelpers.Make(codaLabel, FontSizes.AboveStaff.JumpDirective, InkBrush, dpi);
					var dirBounds = GlyphPlacement.GetVisualBounds(ftDir);
					double dirTextY = nextBottomY - (dirBounds.Y + dirBounds.Height);
					dc.DrawText(ftDir, new System.Windows.Point(rightX - ftDir.Width, dirTextY));
					double dirTopY = dirTextY + dirBounds.Y;
					if (dirTopY < layerTopY) layerTopY = dirTopY;
					nextBottomY = dirTopY - dacVerticalGap;
				}
			}
			if ((measure.ToCodaDirective & ToCodaDirectiveKind.ToDoubleCoda) != 0)
			{
				string codaLabel = ToCodaDirectiveLabel(ToCodaDirectiveKind.ToDoubleCoda);
				if (codaLabel.Length > 0)
				{
					var ftDir = TextHelpers.Make(codaLabel, FontSizes.AboveStaff.JumpDirective, InkBrush, dpi);
					var dirBounds = GlyphPlacement.GetVisualBounds(ftDir);
					double dirTextY = nextBottomY - (dirBounds.Y + dirBounds.Height);
					dc.DrawText(ftDir, new System.Windows.Point(rightX - ftDir.Width, dirTextY));
					double dirTopY = dirTextY + dirBounds.Y;
					if (dirTopY < layerTopY) layerTopY = dirTopY;
					nextBottomY = dirTopY - dacVerticalGap;
				}
			}
		}

		if (!double.IsInfinity(layerTopY))
		{
			var measuresTouched = new HashSet<int>();
			// Only measures that reserved beats receive the layer top. A measure whose only marker
			// is a directive is included through its reserved second-half beats.
			foreach (var (mi, _) in reservedBeats) measuresTouched.Add(mi);
			PushAboveLayerTopToLedger(track, measuresTouched, layerTopY);
		}
	}

	private double DrawMeasureTempoChange(IRenderSurface dc, double tempo, double startX, double baselineY, double dpi)
	{
		// Metronome mark: a quarter note glyph sitting on the baseline,
		// followed by the text " = N" on the same baseline. Returns the
		// right edge of the text.
		var noteFt = TextHelpers.Make(Smufl.MetNoteQuarterUp, FontResources.Bravura, FontSizes.AboveStaff.TempoChangeNote, InkBrush, dpi);
		var textFt = TextHelpers.Make($" = {tempo:0}", FontSizes.AboveStaff.TempoChangeText, InkBrush, dpi);
		double textTopY = baselineY - textFt.Baseline;
		var noteRect = GlyphPlacement.DrawSmufl(dc, noteFt, startX, baselineY, BravuraAnchor.VisualBottom);
		// The text starts a fixed 2 units after the note's ink right edge. Its leading space adds
		// more gap on top of that.
		var textPos = new System.Windows.Point(noteRect.Right + RenderConstants.TempoGlyphTextGap, textTopY);
		dc.DrawText(textFt, textPos);
		return textPos.X + textFt.Width;
	}

	private static string FindMarkerText(List<MeasureMarker> markers, MeasureMarkerKind kind)
	{
		foreach (var m in markers)
			if (m.Kind == kind && !string.IsNullOrEmpty(m.Text)) return m.Text;
		return null;
	}

	private static double ComputeKeySigChangeFrontPadInSpaces(Score score, Track track, int measureIdx, KeySignature newKeyRaw)
	{
		var newKey = Core.Music.PitchConverter.EffectiveKey(newKeyRaw, track.CapoFret, score.AutoConcertKey);
		int newAccidentalCount = newKey.SharpCount + newKey.FlatCount;
		var prev = Core.Models.TrackChangeExtensions.EffectiveKeySignatureBefore(track, score.KeySignature, measureIdx);
		var prevKey = Core.Music.PitchConverter.EffectiveKey(prev, track.CapoFret, score.AutoConcertKey);
		int prevAccidentalCount = prevKey.SharpCount + prevKey.FlatCount;
		double perAccidentalInSpaces = RenderConstants.KeySigGlyphSpacingInSpaces;
		// This converts a pixel gap into staff spaces, so every return value is in spaces.
		double afterKeySigGapInSpaces = RenderConstants.AfterKeySigGap / PageMetrics.StaffSpace;
		double basePadInSpaces = 0.7;
		// The new key's accidentals decide the width. If it has none, as in a change to no
		// accidentals, the previous key's count is used instead. For example, 3 accidentals give
		// 0.7 + 2.7 + eps.
		if (newAccidentalCount > 0) return basePadInSpaces + newAccidentalCount * perAccidentalInSpaces + afterKeySigGapInSpaces;
		// A change between two keys that both have no accidentals needs no extra pad.
		if (prevAccidentalCount > 0) return basePadInSpaces + prevAccidentalCount * perAccidentalInSpaces + afterKeySigGapInSpaces;
		return 0;
	}

	private static MeasureLayoutDemand ComputeMeasureLayoutDemand(
		Score score, Track track, int measureIdx, TimeSignature timeSignature,
		KeySignature effectiveKey, double ss, double pixelsPerDip, bool isFirstOfSystem = false)
	{
		var slotTimes = LayoutHelpers.ComputeSlotTimePositions(track, measureIdx, timeSignature);
		int slotCount = slotTimes.Length;
		double[] weights = LayoutHelpers.SlotWeights(track, measureIdx, timeSignature, slotCount);
		double totalWeight = 0;
		foreach (double w in weights) totalWeight += w;
		SlotHorizontalEnvelope[] envelopes;
		if (track != null && measureIdx < track.Measures.Count)
		{
			envelopes = SlotEnvelopeCalculator.ComputeForMeasure(
				track, measureIdx, effectiveKey, score.AutoConcertKey, timeSignature,
				pixelsPerDip, SlotEnvelopeCalculator.LeftFingerLabelMaxWidthInSpaces(score.Stylesheet.FontSizes.Tab.LeftFinger, pixelsPerDip));
		}
		else
		{
			envelopes = new SlotHorizontalEnvelope[slotCount];
			for (int k = 0; k < slotCount; k++) envelopes[k] = SlotHorizontalEnvelope.Empty;
		}
		double minPerSlot = RenderConstants.SlotEnvelopeMarginInSpaces;
		const double minStartPadEven = 0.6;
		double minStartPad = RenderConstants.MeasureFrontPaddingInSpaces;
		double startPad = 0;
		double endPad = RenderConstants.MeasureBackPaddingInSpaces;
		if (envelopes.Length > 0)
		{
			// The first slot's left reach plus 0.6 spaces becomes startPad. It is later raised to
			// at least minStartPad (0.7).
			startPad = envelopes[0].LeftReachInSpaces + minStartPadEven;
			endPad = System.Math.Max(endPad, envelopes[^1].RightReachInSpaces + minStartPadEven);
		}
		double addStartMargin = 0;
		if (track != null && measureIdx < track.Measures.Count)
		{
			var mNote = track.Measures[measureIdx];
			if (mNote.RepeatStart)
				addStartMargin += RenderConstants.RepeatStartMeasureFrontPadInSpaces;
			// Key changes at the start of a system take no front pad here. A time signature change
			// counts for any measure after the first.
			if (measureIdx > 0 && !isFirstOfSystem)
			{
				if (mNote.KeySignatureChange.HasValue)
				{
					addStartMargin += ComputeKeySigChangeFrontPadInSpaces(score, track, measureIdx, mNote.KeySignatureChange.Value);
				}
			}
			if (measureIdx > 0)
			{
				// A time signature change at the measure start needs room.
				if (mNote.TimeSignatureChange.HasValue)
				{
					addStartMargin += RenderConstants.MeasureTimeSigChangeFrontPadInSpaces;
				}
			}
			if (mNote.RepeatEnd)
			{
				endPad = System.Math.Max(endPad, RenderConstants.RepeatEndMeasureBackPadInSpaces);
			}
		}
		double sPad = System.Math.Max(minStartPad, startPad);
		if (addStartMargin > 0)
		{
			// Only the part of the first slot's left reach beyond 0.59 spaces is added to the
			// start-of-measure items. This keeps them from colliding with the first slot's
			// content.
			double leftEnv = envelopes.Length != 0 ? System.Math.Max(0, envelopes[0].LeftReachInSpaces - RenderConstants.NoteheadHalfWidthInSpaces) : 0.0;
			sPad = System.Math.Max(sPad, addStartMargin + leftEnv);
		}
		if (track != null && measureIdx > 0 && !isFirstOfSystem && measureIdx < track.Measures.Count)
		{
			var sc = track.Measures[measureIdx].SectionMark;
			if (sc == SectionMarkKind.Coda || sc == SectionMarkKind.DoubleCoda)
			{
				// A coda mark inside a system adds one space to the start pad. It also adds 1 ss
				// through precedingGapPx, so that measure grows by two spaces in all.
				sPad += 1;
			}
		}
		double spaceW = ss * RenderConstants.MinSlotWidthInSpaces;
		var natWidths = new double[slotCount];
		double naturalTotal = 0;
		for (int i = 0; i < slotCount; i++)
		{
			double unitWidth = spaceW;
			if (i + 1 < slotCount)
			{
				// Neighbouring slots must fit the right reach of one and the left reach of the
				// next, plus 0.3 spaces. The 1.5-space unit is used only when that sum is smaller.
				// For example, with reaches 0.8 and 0.6, cross = 1.7 ss.
				double cross = ss * (envelopes[i].RightReachInSpaces + envelopes[i + 1].LeftReachInSpaces + minPerSlot);
				if (cross > unitWidth)
				{
					unitWidth = cross;
				}
			}
			natWidths[i] = unitWidth;
			naturalTotal += unitWidth;
		}
		double startPadPx = ss * sPad;
		double endPadPx = ss * endPad;
		double precedingGapPx = 0;
		if (track != null && measureIdx > 0 && !isFirstOfSystem && measureIdx < track.Measures.Count)
		{
			var sectionMark = track.Measures[measureIdx].SectionMark;
			if (sectionMark == SectionMarkKind.Coda || sectionMark == SectionMarkKind.DoubleCoda)
				precedingGapPx = ss * RenderConstants.CodaPrecedingGapInSpaces;
		}
		// The required width is the minimum natural width. The slot weights are returned
		// separately for any distribution of extra space.
		double requiredWidth = startPadPx + endPadPx + naturalTotal + precedingGapPx;
		return new MeasureLayoutDemand(slotTimes, weights, totalWeight, natWidths, startPadPx, endPadPx, requiredWidth, precedingGapPx, envelopes);
	}

	private double DrawClefs(IRenderSurface dc, double x, double staffTop, double tabTop, double dpi)
	{
		double staffSpace = PageMetrics.StaffSpace;
		double tabSpace = PageMetrics.TabSpace;
		const string gClef = Smufl.GClef;
		var clefFt = TextHelpers.Make(gClef, FontResources.Bravura, RenderConstants.GlyphSize, InkBrush, dpi);
		// The G clef is anchored on the second staff line from the bottom and
		// drawn at a fraction of its full size.
		double clefStaffY = staffTop + RenderConstants.TrebleGLineFromTopInSpaces * staffSpace;
		var gClefBounds = GlyphPlacement.DrawSmuflFraction(dc, clefFt, x, clefStaffY, 0.625);
		// The TAB clef is centred horizontally on the G clef.
		double gClefCenterX = gClefBounds.X + gClefBounds.Width / 2.0;

		const string tabClefCodepoint = Smufl.TabClef6Line;
		double fontSize = GlyphPlacement.ComputeFontSizeForVisibleHeight(
			tabClefCodepoint, FontResources.Bravura, RenderConstants.TabClefTargetHeight, dpi);
		var tabClefFt = TextHelpers.Make(tabClefCodepoint, FontResources.Bravura, fontSize, InkBrush, dpi);

		// This is the vertical centre of a six-line TAB staff (5 spaces tall).
		double cy = tabTop + RenderConstants.TabMidLineFromTop * tabSpace;
		var tabClefBounds = GlyphPlacement.DrawSmuflCentered(dc, tabClefFt, gClefCenterX, cy);

		// The clef area ends at whichever clef reaches further right.
		double clefsRightX = System.Math.Max(
			gClefBounds.X + gClefBounds.Width,
			tabClefBounds.X + tabClefBounds.Width);
		return clefsRightX + RenderConstants.AfterClefGap;
	}
}
