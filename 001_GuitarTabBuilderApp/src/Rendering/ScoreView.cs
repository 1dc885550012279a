/*
 * A WPF element that draws a Score on fixed-size pages and works out how its measures break into
 * systems. The score, edit cursor, range selection, note selection and lyric-edit flag are
 * dependency properties, and each one repaints the view when it changes. ComputeSystemAssignments
 * splits the first track's measures into systems greedily, using a per-system measure limit, break
 * flags and estimated width demands. GetSystemRangeContaining and GetSystemFirstsBefore expose
 * that split to callers, and MeasureOverride takes its height from the page layout.
 * ComputeRequiredHeadroomInSpaces estimates the space each system needs above its staff by
 * stacking overlay layers over the highest stem-up extents.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using GuitarTabBuilder.App.Documents;
using GuitarTabBuilder.Core.Models;
using GuitarTabBuilder.Core.Music;
using GuitarTabBuilder.Core.Style;

namespace GuitarTabBuilder.App.Rendering
{
    /// <summary>
    /// Renders a Score. The measures of the first track are grouped into systems (at most
    /// PageMetrics.MeasuresPerSystem measures each, limited by the page width), and the
    /// systems are laid out on pages.
    /// </summary>
    public sealed partial class ScoreView : FrameworkElement
    {
        /// <summary>
        /// The score being rendered. Registered with AffectsMeasure as well as AffectsRender so that
        /// assigning a new score re-measures the view.
        /// </summary>
        public static readonly DependencyProperty ScoreProperty =
            DependencyProperty.Register(
                nameof(Score),
                typeof(Score),
                typeof(ScoreView),
                new FrameworkPropertyMetadata(
                    null,
                    FrameworkPropertyMetadataOptions.AffectsRender |
                    FrameworkPropertyMetadataOptions.AffectsMeasure,
                    static (d, _) => ((ScoreView)d).InvalidateVisual()));

        /// <summary>
        /// CLR wrapper over ScoreProperty. When this is null, FontSizes falls back to defaults and
        /// ComputeSystemAssignments returns a single empty (0, 0) system.
        /// </summary>
        public Score? Score
        {
            get => (Score?)GetValue(ScoreProperty);
            set => SetValue(ScoreProperty, value);
        }

        /// <summary>
        /// Never null: without a score, every call shares the one static default instance.
        /// </summary>
        private FontSizes FontSizes => Score?.Stylesheet.FontSizes ?? DefaultFontSizes;
        private static readonly FontSizes DefaultFontSizes = new();

        /// <summary>
        /// Current editor cursor position.
        /// </summary>
        public static readonly DependencyProperty EditCursorProperty =
            DependencyProperty.Register(
                nameof(EditCursor),
                typeof(EditorCursor),
                typeof(ScoreView),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender,
                    static (d, _) => ((ScoreView)d).InvalidateVisual()));

        /// <summary>
        /// When this is null, ActiveOverlayVoice treats the Melody layer as the voice being edited.
        /// </summary>
        public EditorCursor? EditCursor
        {
            get => (EditorCursor?)GetValue(EditCursorProperty);
            set => SetValue(EditCursorProperty, value);
        }

        /// <summary>
        /// Optional selection range.
        /// </summary>
        public static readonly DependencyProperty SelectionProperty =
            DependencyProperty.Register(
                nameof(Selection),
                typeof(SelectionRange),
                typeof(ScoreView),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender,
                    static (d, _) => ((ScoreView)d).InvalidateVisual()));

        public SelectionRange? Selection
        {
            get => (SelectionRange?)GetValue(SelectionProperty);
            set => SetValue(SelectionProperty, value);
        }

        /// <summary>
        /// Like the cursor and range selection, a change here only repaints and never re-measures,
        /// because selection cannot change the desired size of the view.
        /// </summary>
        public static readonly DependencyProperty NoteSelectionProperty =
            DependencyProperty.Register(
                nameof(NoteSelection),
                typeof(NoteSelection),
                typeof(ScoreView),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender,
                    static (d, _) => ((ScoreView)d).InvalidateVisual()));

        public NoteSelection? NoteSelection
        {
            get => (NoteSelection?)GetValue(NoteSelectionProperty);
            set => SetValue(NoteSelectionProperty, value);
        }

        public static readonly DependencyProperty IsLyricEditModeProperty =
            DependencyProperty.Register(
                nameof(IsLyricEditMode),
                typeof(bool),
                typeof(ScoreView),
                new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender,
                    static (d, _) => ((ScoreView)d).InvalidateVisual()));

        /// <summary>
        /// Defaults to false. Toggling it only repaints the view.
        /// </summary>
        public bool IsLyricEditMode
        {
            get => (bool)GetValue(IsLyricEditModeProperty);
            set => SetValue(IsLyricEditModeProperty, value);
        }

        // Which overlay layer is "the voice being edited"? In single-voice mode it's just the current voice.
        private OverlayVoiceKind ActiveOverlayVoice
            => EditCursor is { } c ? OverlayVoiceKinds.From(c.CurrentVoice, c.ShowAllVoices) : OverlayVoiceKind.Melody;

        // --- Drawing helpers -------------------------------------------------

        private static readonly Brush PageBrush = Brushes.White;
        private static readonly Brush PageBorderBrush = new SolidColorBrush(Color.FromRgb(0xCC, 0xCC, 0xCC));
        private static readonly Brush DefaultInkBrush = Brushes.Black;
        /// <summary>
        /// Per-instance and reassignable. RefreshDynamicPens reads it only for the stem pen.
        /// </summary>
        private Brush InkBrush = DefaultInkBrush; // current glyph colour
        private static readonly Brush ShortMeasureBrush = new SolidColorBrush(RenderConstants.ShortMeasureColor);
        private static readonly Brush HiddenRestBrush = new SolidColorBrush(RenderConstants.HiddenRestColor);
        private static readonly Brush MutedBrush = new SolidColorBrush(Color.FromRgb(0x55, 0x55, 0x55));
        private static readonly Brush MaskBrush = Brushes.White;
        /// <summary>
        /// Must stay below PageBorderBrush, because static field initializers run in textual order;
        /// moved above it, the pen would be built with a null brush.
        /// </summary>
        private static readonly Pen PageBorderPen = MakePen(PageBorderBrush, RenderConstants.PageBorderThickness);

        /// <summary>
        /// Freezing makes the pen unmodifiable, so a change of colour or thickness means building a
        /// new pen, as RefreshDynamicPens does.
        /// </summary>
        private static Pen MakePen(Brush brush, double thickness)
        {
            var pen = new Pen(brush, thickness);
            pen.Freeze();
            return pen;
        }

        /// <summary>
        /// These start black at the initial thicknesses and are replaced wholesale by
        /// RefreshDynamicPens.
        /// </summary>
        private Pen _staffPen = MakePen(Brushes.Black, PageMetrics.StaffLineThickness);
        private Pen _barPen = MakePen(Brushes.Black, PageMetrics.BarLineThickness);
        private Pen _finalBarPen = MakePen(Brushes.Black, PageMetrics.FinalBarLineThickThickness);
        private Pen _stemPen = MakePen(Brushes.Black, PageMetrics.StemThickness);
        // Recompute the pens after the line thicknesses or the ink colour change.
        private void RefreshDynamicPens()
        {
            // Staff, bar and final bar lines always use DefaultInkBrush; only the stem pen follows
            // the current InkBrush.
            _staffPen = MakePen(DefaultInkBrush, PageMetrics.StaffLineThickness);
            _barPen = MakePen(DefaultInkBrush, PageMetrics.BarLineThickness);
            _finalBarPen = MakePen(DefaultInkBrush, PageMetrics.FinalBarLineThickThickness);
            _stemPen = MakePen(InkBrush, PageMetrics.StemThickness);
        }
        private readonly List<SystemHit> _systemHits = new();
        private readonly OutsideStaffLedger _outsideLedger = new();
        private readonly OverlayLayerComposer _overlayComposer = new();
        // Stem-end reserve below the staff for the current system, in staff spaces.
        private double _currentSystemStemEndDownReserveInSpaces = 0.5;
        // Bottom of the rendered header area, in drawing coordinates.
        private double _headerBottomY = double.NegativeInfinity;
        /// <summary>
        /// Keyed by glyph name and size together, so the same glyph at two sizes takes two entries.
        /// </summary>
        private readonly Dictionary<(string Name, double Size), GlyphVisualMetricSs> _glyphMetricCache = new();

        /// <summary>
        /// Focusable lets the view take keyboard focus; a null FocusVisualStyle removes WPF's
        /// default focus rectangle around it.
        /// </summary>
        public ScoreView()
        {
            Focusable = true;
            FocusVisualStyle = null;
        }

        /// <summary>
        /// Read on every access rather than stored, so it follows a DPI change of the element's
        /// visual.
        /// </summary>
        private double Dpi => VisualTreeHelper.GetDpi(this).PixelsPerDip;

        /// <summary>
        /// Applies the precomputed per-system stem context before that system's measures are drawn.
        /// </summary>
        private void ApplySystemStemContext(SystemHit sys)
        {
            // Both fields are overwritten on every call, so a system's values replace those of the
            // previous one; if this is skipped before drawing a system, the previous system's gap
            // and reserve stay in effect.
            _currentSystemExtraStaffTabGapInSpaces = sys.ExtraStaffTabGapInSpaces;
            _currentSystemStemEndDownReserveInSpaces = sys.StemEndDownReserveInSpaces;
        }

        // Current system's extra gap between staff and tab, in staff spaces, set once per system in ApplySystemStemContext.
        private double _currentSystemExtraStaffTabGapInSpaces;

        private IReadOnlyDictionary<Beat, Dictionary<int, Accidental>>? _measureAccidentals;
        private bool _exporting;
        /// <summary>
        /// Fixed order in which the per-measure loops below visit the voices.
        /// </summary>
        private static readonly Voice[] AllVoices = { Voice.Melody, Voice.Bass, Voice.Other };

        /// <summary>
        /// availableSize is ignored: the element always asks for one page width and the full
        /// stacked page height, so a scrolling container can show more than fits.
        /// </summary>
        protected override Size MeasureOverride(Size availableSize)
        {
            // The page layout does not depend on the available space.
            double requiredPageHeight = ComputeRequiredHeight();
            return new Size(PageMetrics.PageWidth, requiredPageHeight);
        }

        /// <summary>
        /// The total height runs from 0 to the bottom of the last page. For example, if the last
        /// page has TopY 2300 and PageHeight is 1100, the result is 3400.
        /// </summary>
        private double ComputeRequiredHeight()
        {
            var pages = ComputePageLayout();
            // An empty layout still reserves one page height.
            if (pages.Count == 0) return PageMetrics.PageHeight;
            var last = pages[^1];
            return last.TopY + PageMetrics.PageHeight;
        }

        // A `KeepWithPrevious` measure joins the open system regardless of the measure count; a measure whose `SystemBreakBefore` is set always starts a new system.
        private static bool TryIncludeMeasureInSystem(Measure measure, int count, int maxPer, out bool keepWithPrevious)
        {
            // The first measure of a system is always accepted, and its KeepWithPrevious and
            // SystemBreakBefore flags are ignored. Example: with maxPer 4 and count 4, a
            // KeepWithPrevious measure still returns true, and the system grows to 5. If a later
            // measure sets both flags, SystemBreakBefore wins and false is returned, although
            // keepWithPrevious is still reported as true.
            bool isFirst = count == 0;
            keepWithPrevious = !isFirst && measure.KeepWithPrevious;
            if (!isFirst && measure.SystemBreakBefore)
            {
                return false;
            }
            if (!keepWithPrevious && count >= maxPer)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns the (FirstMeasure, MeasureCount) of the system containing the given measure
        /// index on the first track. Returns null when measureIdx is out of range or there is no score.
        /// </summary>
        public (int First, int Count)? GetSystemRangeContaining(int measureIdx)
        {
            // Negative indices stop here. Indices past the end fall through the loop and give
            // null, and so does any index when there is no score, because the placeholder (0, 0)
            // system contains nothing.
            if (measureIdx < 0) return null;
            // The assignments are recomputed on every call; nothing is cached.
            foreach (var sys in ComputeSystemAssignments())
            {
                if (measureIdx >= sys.FirstMeasure
                    && measureIdx < sys.FirstMeasure + sys.MeasureCount)
                    return (sys.FirstMeasure, sys.MeasureCount);
            }
            return null;
        }

        /// <summary>
        /// The FirstMeasure value of every system that starts before measureIdx, excluding the
        /// score's first system (which always starts at measure 0).
        /// </summary>
        public IReadOnlyList<int> GetSystemFirstsBefore(int measureIdx)
        {
            // Measure 0 and below always belong to the first system, so there is nothing before
            // them.
            if (measureIdx <= 0) return Array.Empty<int>();
            var result = new List<int>();
            foreach (var sys in ComputeSystemAssignments())
            {
                // Assignments come in ascending FirstMeasure order, so the loop can stop early.
                // Example: with systems starting at 0, 4, 8 and 12, measureIdx 9 gives [4, 8], and
                // measureIdx 8 gives [4].
                if (sys.FirstMeasure >= measureIdx) break;
                if (sys.FirstMeasure > 0)
                    result.Add(sys.FirstMeasure);
            }
            return result;
        }

        /// <summary>
        /// Always returns at least one entry. Without a score, a track or measures, that entry is
        /// the placeholder (0, 0).
        /// </summary>
        private SystemAssignment[] ComputeSystemAssignments()
        {
            var assignments = new List<SystemAssignment>();
            var score = Score;
            if (score is null || score.Tracks.Count == 0)
            {
                assignments.Add(new SystemAssignment(0, 0));
                return assignments.ToArray();
            }
            var track = score.Tracks[0];
            int total = track.Measures.Count;
            if (total <= 0)
            {
                assignments.Add(new SystemAssignment(0, 0));
                return assignments.ToArray();
            }
            // Clamped to at least 1, so a zero or negative MeasuresPerSystem still lets each
            // system take a measure.
            int maxPer = Math.Max(1, PageMetrics.MeasuresPerSystem);
            return ComputeSystemAssignmentsGreedy(score, track, total, maxPer);
        }

        // Greedy line-breaking: measures are added to a system while the sum of their width demands fits
        // the space left after the system header; a lone too-wide measure is its own system.
        private SystemAssignment[] ComputeSystemAssignmentsGreedy(Score score, Track track, int total, int maxPer)
        {
            // The demands are indexed by measure index on the same track, in step with
            // track.Measures.
            var demands = ComputeAllMeasureDemands(score, track);
            double rightMarginX = PageMetrics.PageWidth - PageMetrics.MarginRight;
            int capo = track.CapoFret;

            var assignments = new List<SystemAssignment>();
            int first = 0;
            bool isFirstSystem = true;
            while (first < total)
            {
                // The header width depends on the key in effect at the system's first measure,
                // adjusted through capo and AutoConcertKey, so a key change moves the budget of
                // the system it starts.
                var key = PitchConverter.EffectiveKey(
                    track.EffectiveKeySignatureAt(score.KeySignature, first),
                    capo,
                    score.AutoConcertKey);
                // The first system is estimated separately from the later ones through
                // isFirstSystem.
                double headerWidth = EstimateSystemHeaderWidthPx(key, isFirstSystem);
                // Clamped at zero. If the header alone is wider than the page, only the first
                // measure and any KeepWithPrevious measures after it go into the system.
                double beatBudget = Math.Max(0, rightMarginX - headerWidth);

                int count = 0;
                double demandTotal = 0;
                while (first + count < total)
                {
                    if (!TryIncludeMeasureInSystem(track.Measures[first + count], count, maxPer, out bool keepWithPrevious))
                        break;

                    if (!keepWithPrevious)
                    {
                        // Break when the measure would overflow, unless it is the first one of the system.
                        double next = demandTotal + demands[first + count].DemandPx;
                        // Example: with a budget of 600 and demands of 250, 250 and 120, the third
                        // measure brings the total to 620. If that 20 px overshoot exceeds
                        // DemandUsableEpsilonInPx, the system closes with two measures. The count
                        // > 0 test lets a first measure through whatever its width.
                        if (next > beatBudget + RenderConstants.DemandUsableEpsilonInPx && count > 0) break;
                        demandTotal = next;
                    }
                    else
                    {
                        // A KeepWithPrevious measure is always included, so it never re-checks the width budget.
                        demandTotal += demands[first + count].DemandPx;
                    }
                    count++;
                }

                // Keeps first moving forward, so the outer loop always ends.
                if (count == 0) count = 1;   // a single measure wider than PageWidth still gets its own system

                assignments.Add(new SystemAssignment(first, count));
                first += count;
                isFirstSystem = false;
            }
            return assignments.ToArray();
        }

        // Space needed above the staff of one system, in staff spaces: stem-up beats, the stacked
        // overlay layers (capo text, let ring, chord symbols, voltas, directions), measure numbers and fermatas.
        private double ComputeRequiredHeadroomInSpaces(Score? score, Track? track, int firstMeasure, int measureCount, bool hasMeasureNumber)
        {
            // Y grows downward and 0 is the staff top, so content above the staff is negative. The
            // result is the positive headroom, and it is never below this minimum.
            double minHeadroom = RenderConstants.MinSystemHeadroomInSpaces;
            if (track is null) return minHeadroom;

            bool anyFermata = false;
            // Starts at 0, so only stem extents that reach above the staff top count.
            double highestStemY = 0;
            bool autoConcertKey = score?.AutoConcertKey ?? false;

            for (int i = 0; i < measureCount; i++)
            {
                int measureIdx = firstMeasure + i;
                if (measureIdx < 0 || measureIdx >= track.Measures.Count) continue;
                var measure = track.Measures[measureIdx];
                // The key is needed because a stem's extent depends on the written pitch. Without
                // a score, the default key is used.
                KeySignature key = score is null ? default : EffectiveKeyForMeasure(score, track, measureIdx);

                // Once any fermata has been found, later measures skip this scan.
                if (!anyFermata)
                {
                    foreach (var voice in AllVoices)
                    {
                        if (measure.GetBeats(voice).Any(b => b.Fermata != default))
                        {
                            anyFermata = true;
                            break;
                        }
                    }
                }

                foreach (var voice in AllVoices)
                {
                    var beats = measure.GetBeats(voice);
                    for (int b = 0; b < beats.Count; b++)
                    {
                        var beat = beats[b];
                        // Only stem-up beats can reach above the staff.
                        if (!LayoutHelpers.StemUp(voice, beat)) continue;
                        double? stemY = ComputeStemUpBeatAboveOutermostInSpaces(beat, track, key, autoConcertKey);
                        if (stemY.HasValue && stemY.Value < highestStemY)
                            highestStemY = stemY.Value;
                    }
                }
            }

            // The notes always claim 2.0 spaces above the staff (1.5 plus 0.5 safety), so top is
            // at most -2.0. directionHeight always comes out as 2.5.
            double safety = 0.5;
            double noteClearance = 1.5 + safety;
            double top = Math.Min(highestStemY, -noteClearance);
            double directionHeight = Math.Max(2.0, 2.5);

            bool hasCejilla = false;
            bool hasLetRing = false;
            bool hasVolta = false;
            bool hasChord = false;
            bool hasDirection = false;
            var cejillaMeasures = new List<int>();
            var letRingMeasures = new List<int>();
            var voltaMeasures = new List<int>();
            var chordMeasures = new List<int>();
            var directionBeats = new List<(int Measure, int Beat)>();
            // Carried across measures, so a cejilla that starts in one measure marks every measure
            // up to the one where it ends.
            bool cejillaOpen = false;

            for (int i = 0; i < measureCount; i++)
            {
                int measureIdx = firstMeasure + i;
                if (measureIdx < 0 || measureIdx >= track.Measures.Count) continue;
                var measure = track.Measures[measureIdx];

                // Latest cejilla start and end offsets in this measure, over all voices.
                Rational? cejillaStart = null;
                Rational? cejillaEnd = null;
                foreach (var voice in AllVoices)
                {
                    // Each voice counts its offset from the measure start. The latest start and
                    // end from any voice are then compared as time positions.
                    Rational offset = Rational.Zero;
                    foreach (var beat in measure.GetBeats(voice))
                    {
                        if (!string.IsNullOrEmpty(beat.CejillaText)
                            && (!cejillaStart.HasValue || offset > cejillaStart.Value))
                            cejillaStart = offset;
                        if (beat.CejillaEnd
                            && (!cejillaEnd.HasValue || offset > cejillaEnd.Value))
                            cejillaEnd = offset;
                        offset += beat.Duration.Length();
                    }
                }

                bool wasCejillaOpen = cejillaOpen;
                // Example: a start at 1/2 and an end at 1/4 leave the cejilla open, while an end
                // at 3/4 closes it. A measure with only an end still counts, because it was open
                // on entry.
                if (cejillaStart.HasValue && (!cejillaEnd.HasValue || cejillaStart.Value > cejillaEnd.Value))
                    cejillaOpen = true;
                else if (cejillaEnd.HasValue)
                    cejillaOpen = false;
                if (wasCejillaOpen || cejillaStart.HasValue)
                {
                    hasCejilla = true;
                    cejillaMeasures.Add(measureIdx);
                }

                bool measureLetRing = false;
                foreach (var voice in AllVoices)
                {
                    if (measure.GetBeats(voice).Any(b => b.LetRing != default))
                    {
                        measureLetRing = true;
                        break;
                    }
                }
                if (measureLetRing)
                {
                    hasLetRing = true;
                    letRingMeasures.Add(measureIdx);
                }

                if (measure.VoltaNumbers.Count > 0)
                {
                    hasVolta = true;
                    voltaMeasures.Add(measureIdx);
                }

                bool measureChord = false;
                foreach (var voice in AllVoices)
                {
                    if (measure.GetBeats(voice).Any(b => !string.IsNullOrEmpty(b.ChordSymbol)))
                    {
                        measureChord = true;
                        break;
                    }
                }
                if (measureChord)
                {
                    hasChord = true;
                    chordMeasures.Add(measureIdx);
                }

                // Marker text, a swing-feel change or a section mark counts as section text and is
                // placed at beat 0.
                bool hasSectionText = measure.Markers.Any(mm => !string.IsNullOrEmpty(mm.Text))
                    || measure.SwingFeelChange.HasValue
                    || measure.SectionMark != default;
                bool hasJump = measure.JumpDirective != default || measure.ToCodaDirective != default;

                bool hasTempoChange = false;
                foreach (var voice in AllVoices)
                {
                    var beats = measure.GetBeats(voice);
                    for (int b = 0; b < beats.Count; b++)
                    {
                        // Each tempo change is recorded at its beat index within its own voice.
                        if (beats[b].TempoChange.HasValue)
                        {
                            hasTempoChange = true;
                            directionBeats.Add((measureIdx, b));
                        }
                    }
                }
                if (hasSectionText)
                {
                    hasDirection = true;
                    directionBeats.Add((measureIdx, 0));
                }
                if (hasTempoChange)
                {
                    hasDirection = true;
                }
                if (hasJump)
                {
                    hasDirection = true;
                    foreach (var voice in AllVoices)
                    {
                        int beatCount = measure.GetBeats(voice).Count;
                        // Jumps are attached to the second half of each voice's beats. With 5
                        // beats, the integer division starts at index 2, so beats 2 to 4 are
                        // recorded.
                        for (int b = beatCount / 2; b < beatCount; b++)
                            directionBeats.Add((measureIdx, b));
                    }
                }
            }

            // Highest occupied Y per measure; each stacked layer sits above what is already there.
            var beatPushMap = new Dictionary<int, double>();
            for (int i = 0; i < measureCount; i++)
            {
                int measureIdx = firstMeasure + i;
                if (measureIdx < 0 || measureIdx >= track.Measures.Count) continue;
                // Each measure's starting occupied height is the higher of its stem extent and the
                // -2.0 note clearance.
                beatPushMap[measureIdx] = Math.Min(
                    ComputeMinOuterYInSpacesForMeasures(score, track, new[] { measureIdx }, autoConcertKey),
                    -noteClearance);
            }

            // The highest layer top seen so far. It is only ever lowered, toward more negative
            // values.
            double sysTopY = 0;

            // Returns the most negative occupied Y among the given measures. It is never above 0,
            // and measures missing from the map are ignored.
            double WorstInMeasures(IEnumerable<int> measures)
            {
                double worst = 0;
                foreach (int m in measures)
                {
                    if (beatPushMap.TryGetValue(m, out double y) && y < worst)
                        worst = y;
                }
                return worst;
            }

            // Keeps the minimum, so a layer can only raise a measure's occupied height, never
            // lower it.
            void PushToMeasures(IEnumerable<int> measures, double y)
            {
                foreach (int m in measures)
                    beatPushMap[m] = beatPushMap.TryGetValue(m, out double existing) ? Math.Min(existing, y) : y;
            }

            // Example: a layer with worst -2.0, offset 3 and height 1.5 gets a baseline of -3 and
            // a cleared value of -2.5. The layer top is min(-3, -2.5) - 1.5 = -4.5, and its
            // measures are pushed to -4.5 so that the next layer stacks above.
            void AccumulateLayer(IReadOnlyCollection<int> layerMeasures, double offsetInSpaces, double heightInSpaces)
            {
                double worst = WorstInMeasures(layerMeasures);
                double baseline = -offsetInSpaces;
                double cleared = worst - safety;
                double layerTop = Math.Min(baseline, cleared) - heightInSpaces;
                if (layerTop < sysTopY)
                    sysTopY = layerTop;
                PushToMeasures(layerMeasures, layerTop);
            }

            // The call order sets the stacking from the staff outward: cejilla, let ring, chord
            // symbols, voltas, then directions. Reordering these calls changes which layer ends up
            // higher.
            if (hasCejilla) AccumulateLayer(cejillaMeasures, RenderConstants.CejillaOffsetFromStaffInSpaces, 1.5);
            if (hasLetRing) AccumulateLayer(letRingMeasures, RenderConstants.LetRingOffsetFromStaffInSpaces, 1.5);
            if (hasChord) AccumulateLayer(chordMeasures, RenderConstants.ChordSymbolOffsetFromStaffInSpaces, 1.5);
            if (hasVolta) AccumulateLayer(voltaMeasures, RenderConstants.VoltaBracketBottomOffsetFromStaffInSpaces, RenderConstants.VoltaBracketHeightInSpaces);
            if (hasDirection)
            {
                // Only the measure indices matter here; duplicate measures coming from several
                // beats collapse in the set.
                var directionMeasures = new HashSet<int>();
                foreach (var (measure, _) in directionBeats)
                    directionMeasures.Add(measure);
                AccumulateLayer(directionMeasures, RenderConstants.MeasureMarkerOffsetFromStaffInSpaces, directionHeight);
            }

            if (sysTopY < top) top = sysTopY;
            if (hasMeasureNumber)
            {
                // These fixed tops only apply when they are higher than the stacked layers.
                // Example: with top at -4.5, the fermata's -3.9 leaves it unchanged, and the
                // result is 4.5 unless the minimum is larger.
                double measureNumberTop = -2.0;
                if (measureNumberTop < top) top = measureNumberTop;
            }
            if (anyFermata)
            {
                double fermataTop = -3.9;
                if (fermataTop < top) top = fermataTop;
            }
            return Math.Max(-top, minHeadroom);
        }

        // Highest (most negative) stem-up extent above the staff over the given measures, in staff spaces.
        private double ComputeMinOuterYInSpacesForMeasures(Score? score, Track track, IReadOnlyList<int> measureIndices, bool autoConcertKey)
        {
            // The result is 0 when nothing reaches above the staff, and it is never positive.
            // Invalid indices are skipped.
            double minY = 0;
            if (measureIndices.Count == 0) return minY;
            foreach (int measureIdx in measureIndices)
            {
                if (measureIdx < 0 || measureIdx >= track.Measures.Count) continue;
                var measure = track.Measures[measureIdx];
                KeySignature key = score is null ? default : EffectiveKeyForMeasure(score, track, measureIdx);
                foreach (var voice in AllVoices)
                {
                    foreach (var beat in measure.GetBeats(voice))
                    {
                        if (!LayoutHelpers.StemUp(voice, beat)) continue;
                        double? y = ComputeStemUpBeatAboveOutermostInSpaces(beat, track, key, autoConcertKey);
                        if (y.HasValue && y.Value < minY)
                            minY = y.Value;
                    }
                }
            }
            return minY;
        }

        // Same as ComputeMinOuterYInSpacesForMeasures, restricted to the given (measure, beat index) pairs.
        private double ComputeMinOuterYInSpacesForBeats(Score? score, Track track, IReadOnlyList<(int Measure, int Beat)> beats, bool autoConcertKey)
        {
            // Each beat index is applied to every voice's own beat list separately, so index 2
            // means the third beat of Melody, Bass and Other. Voices with fewer beats are skipped.
            double minY = 0;
            if (beats.Count == 0) return minY;
            foreach (var (measureIdx, beatIdx) in beats)
            {
                if (measureIdx < 0 || measureIdx >= track.Measures.Count) continue;
                var measure = track.Measures[measureIdx];
                KeySignature key = score is null ? default : EffectiveKeyForMeasure(score, track, measureIdx);
                foreach (var voice in AllVoices)
                {
                    var voiceBeats = measure.GetBeats(voice);
                    if (beatIdx < 0 || beatIdx >= voiceBeats.Count) continue;
                    var beat = voiceBeats[beatIdx];
                    if (!LayoutHelpers.StemUp(voice, beat)) continue;
                    double? y = ComputeStemUpBeatAboveOutermostInSpaces(beat, track, key, autoConcertKey);
                    if (y.HasValue && y.Value < minY)
                        minY = y.Value;
                }
            }
            return minY;
        }
    }
}
