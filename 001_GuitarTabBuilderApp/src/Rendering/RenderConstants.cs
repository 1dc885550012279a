using System.Windows;
using System.Windows.Media;
using GuitarTabBuilder.App.Rendering;

namespace GuitarTabBuilder.App.Rendering;

// Single source of truth for visual metrics. All sizes are expressed in unit multiples so
// they scale uniformly with the zoom coefficient. No rendering magic numbers belong anywhere
// else in the project.
public static class RenderConstants
{
    #region Clef layout

    // --- Clef layout ---

    // The TAB clef occupies this fraction of the gap between the staff's right edge and the
    // first note.
    public const double TabClefMarginRatio = 0.2;

    /// <summary>
    /// These gaps are fixed physical lengths in millimetres through PageMetrics.Mm, unlike most
    /// metrics here, which are staff-space multiples.
    /// </summary>
    public static double ClefToTimeSigGap => PageMetrics.Mm(2.0);
    public static double AfterClefGap => PageMetrics.Mm(2.0);
    public static double AfterTimeSigGap => PageMetrics.Mm(3.0);
    public static double AfterKeySigGap => PageMetrics.Mm(2.0);

    #endregion

    #region Note glyphs

    public const double TimeSigSizeRatio = 0.875;
    /// <summary>
    /// Base glyph size spans four staff spaces, the height of a five-line staff, so every glyph
    /// derived from it scales with zoom through PageMetrics.StaffSpace.
    /// </summary>
    public static double GlyphSize => PageMetrics.StaffSpace * 4.0;
    /// <summary>
    /// Sized from TabSpace rather than StaffSpace, so the TAB clef follows the tablature line
    /// spacing even when it differs from the notation staff spacing.
    /// </summary>
    public static double TabClefTargetHeight => PageMetrics.TabSpace * 4.6;
    /// <summary>
    /// Time signature digits are 0.875 of the base glyph size, which is four staff spaces; at a 10
    /// px staff space that gives 40 × 0.875 = 35 px.
    /// </summary>
    public static double TimeSigGlyphSize => GlyphSize * TimeSigSizeRatio;
    public static double AccidentalGlyphSize => PageMetrics.StaffSpace * 3.0;
    public static double FlagGlyphSize => PageMetrics.StaffSpace * 3.4;

    // Horizontal reach of the beamed stem's flag glyph measured from the stem's right edge, in
    // unit multiples. Shared by the notehead shrink decision so a neighbour within this reach is
    // treated as a beam merge partner.
    public const double FlagHorizontalReachInSpaces = 1.2;
    public const double LedgerHalfWidthInSpaces = 0.8;
    /// <summary>
    /// Half width is measured from the notehead centre, so a full ledger line is 1.6 staff spaces
    /// wide, which is 16 px at a 10 px staff space.
    /// </summary>
    public static double LedgerHalfWidth => PageMetrics.StaffSpace * LedgerHalfWidthInSpaces;

    // Minimum absolute staff-step delta between the stacked onsets of two voices that still lets
    // accidentals share one column. Render-only visual heuristic; alteration semantics are
    // untouched.
    public const int AccidentalSameColumnMinStepDelta = 5;

    // Notehead glyph bounding-box half extents (Bravura). The horizontal half extent drives the
    // accidental column width (which must clear the widest glyph); the vertical half (centre to
    // top stave line) drives the invisible hit target height. Glyph-relative, not voice-relative.
    public const double NoteheadHalfWidthInSpaces = 0.59;
    /// <summary>
    /// Half a staff space from centre to edge makes a notehead exactly one staff space tall, so it
    /// fills one gap between adjacent stave lines.
    /// </summary>
    public const double NoteheadHalfHeightInSpaces = 0.5;

    public static double AccidentalLeftOffset => PageMetrics.StaffSpace * 1.3;
    /// <summary>
    /// Kept at 1.2 spaces, slightly wider than twice NoteheadHalfWidthInSpaces (1.18), so a column
    /// clears the widest notehead.
    /// </summary>
    public static double AccidentalColumnWidth => PageMetrics.StaffSpace * 1.2;

    // Bravura articulation glyph horizontal reach from the notehead centre (right extent of
    // ufal/stroke), in unit multiples. Used to clear cross-voice noteheads when sizing beam stems.
    public const double CrossVoiceBeamNoteheadClearanceInSpaces = 0.5;

    // Floor for how far a beamed note on the other voice must extend its stem beyond ours so the
    // shared beam does not visually attach to that voice's beam (clearance alone handles larger
    // separations between cross-voice beamed stems).
    public const double CrossVoiceBeamMinStemInSpaces = 1.0;

    // Horizontal reach from note anchor (onset X) to the rightmost glyph for a single note,
    // dot, or cluster of noteheads (second tick of tight seconds + augmentation dot).
    public const double NoteheadClusterReachInSpaces = 1.77;

    // --- Augmentation dot ---
    public const double AugmentationDotOffsetInSpaces = 0.5;
    /// <summary>
    /// Successive augmentation dots step 0.4 spaces apart after the first dot's 0.5-space offset; a
    /// double dot ends at 0.9 spaces past the anchor.
    /// </summary>
    public const double AugmentationDotSpacingInSpaces = 0.4;

    // --- Note articulations ---
    public const double ArticulationOffsetInSpaces = 1.0;
    public const double ArticulationStackStepInSpaces = 0.8;
    public const double ArticulationStemGapInSpaces = 0.3;
    public const double ArticulationSizeRatio = 0.75;
    /// <summary>
    /// Articulation glyphs are three quarters of the base glyph, which is 3 staff spaces.
    /// </summary>
    public static double ArticulationGlyphSize => GlyphSize * ArticulationSizeRatio;

    // --- Fermata ---
    public const double FermataSizeRatio = 0.85;
    public const double FermataGlyphVisualHeightInSpaces = 1.5;
    public const double FermataBaseOffsetInSpaces = 2.0;
    public const double FermataSafetyGapInSpaces = 0.4;
    /// <summary>
    /// The fermata glyph is 0.85 × 4 = 3.4 staff spaces; its visual height and base offset below
    /// are separate values and must be kept consistent by hand if the ratio changes.
    /// </summary>
    public static double FermataGlyphSize => GlyphSize * FermataSizeRatio;

    // --- Palm mute / Golpe ---
    public const double GolpeGapInSpaces = 0.5;

    // --- Vibrato ---
    public const double VibratoSizeRatio = 0.7;
    public const double VibratoOffsetInSpaces = 1.0;
    /// <summary>
    /// Vibrato glyph is 0.7 × 4 = 2.8 staff spaces; the segment count controls how many wave
    /// repeats are drawn, not the glyph size.
    /// </summary>
    public static double VibratoGlyphSize => GlyphSize * VibratoSizeRatio;
    public const int VibratoSegmentCount = 3;

    // --- Trill ---
    public const double TrillLabelSizeInSpaces = 1.4;
    public const int TrillWiggleSegmentCount = 2;
    public const double TrillLabelWiggleGapInSpaces = 0.2;
    public const double TrillAuxNoteGapInSpaces = 0.25;
    public const double TrillAuxNoteheadScale = 0.5;
    public const double TrillNoteGapInSpaces = 0.4;
    /// <summary>
    /// The label font size is in staff spaces, so the trill "tr" scales with zoom, unlike the
    /// fixed-point fonts used for headers and markers.
    /// </summary>
    public static double TrillLabelFontSize => PageMetrics.StaffSpace * TrillLabelSizeInSpaces;

    #endregion

    #region Vertical layout and annotations

    public const double OutsideLedgerSafetyGapInSpaces = 0.5;
    /// <summary>
    /// Used together with the ledger safety gap to estimate how far a stem's flag or beam can reach
    /// past the outermost note when reserving vertical room.
    /// </summary>
    public const double FlagOrBeamMaxExtensionInSpaces = 1.5;

    // --- Vertical system layout ---
    public const double MinSystemHeadroomInSpaces = 2.0;
    /// <summary>
    /// Each per-beat layer below reserves a fixed band height in staff spaces; the total band is
    /// the sum of the layers actually in use, so changing one shifts every layer stacked above it.
    /// </summary>
    public const double PerBeatLabelLayerHeightInSpaces = 1.5;

    // Vertical band reserved above the beat-band stroke arrows for tuplet brackets and numbers.
    public const double PerBeatTupletBracketHeightInSpaces = 1.5;
    public const double PerBeatStrokeLayerHeightInSpaces = 1.0;
    public const double PerBeatVibratoLayerHeightInSpaces = 0.7;
    public const double PerBeatAccentLayerHeightInSpaces = 0.5;
    public const double PerBeatFingerLayerHeightInSpaces = 0.5;
    public const double PerBeatRightFingerLayerHeightInSpaces = 0.5;
    public const double TextLayerHeightInSpaces = 1.5;

    // --- Title block / header ---
    public const double HeaderSecondRowOffsetY = 36.0;
    /// <summary>
    /// Header offsets, line heights and marker font sizes in this group are plain
    /// device-independent units and do not scale with staff spacing.
    /// </summary>
    public const double HeaderInfoBlockOffsetY = 22.0;
    public const double HeaderInfoLineHeight = 14.0;
    public const double HeaderCreditLineHeight = 16.0;
    public const double TempoGlyphTextGap = 2.0;
    public const double MeasureMarkerNoteGlyphSize = 13.0;
    public const double MeasureMarkerTextFontSize = 11.0;

    // --- Swing feel ---
    public const double SwingFeelLeadGap = 12.0;
    public const double SwingFeelGlyphSpacing = 2.0;
    public const double SwingFeelTripletDigitSize = 9.0;
    public const double SwingFeelTripletBracketHookHeight = 2.5;
    public const double SwingFeelTripletGap = 1.0;
    public const double SwingFeelTripletDigitGap = 1.5;
    public const double SwingFeelDottedDotGap = 1.0;

    // --- Footer ---
    public const double MeasureNumberOffsetFromStaffInSpaces = 0.5;

    // --- Measure markers ---
    public const double MeasureNumberFontSize = 9.0;
    public const double MeasureMarkerRehearsalFontSize = 12.0;
    public const double RehearsalMarkBoxHeightInSpaces = 2.0;
    public const double SectionMarkHeightInSpaces = 2.5;
    public const double MeasureMarkerOffsetFromStaffInSpaces = 2.5;
    public const double HeaderToMarkerSafetyGapInSpaces = 0.5;
    public const double MeasureMarkerBoxPaddingRatio = 0.2;
    public const double MeasureMarkerBoxStrokeThicknessInSpaces = 0.1;
    public const double MeasureMarkerHorizontalGapInSpaces = 0.6;
    public const double CejillaOffsetFromStaffInSpaces = 0.5;
    public const double ChordSymbolOffsetFromStaffInSpaces = 0.5;
    public const double MeasureHeadLayerLeftPadInSpaces = 0.3;
    /// <summary>
    /// Written as a property, yet it always returns the fixed 11.0 and does not follow zoom.
    /// </summary>
    public static double ChordSymbolFontSize => 11.0;

    // --- Arpeggio directions ---
    public const double ArpeggioStaffGapFromChordInSpaces = 1.0;
    /// <summary>
    /// Stored as the raw double 0.16000000000000003 rather than 0.16; it equals 0.16 for layout
    /// purposes, but equality checks against a literal 0.16 would fail.
    /// </summary>
    public const double ArpeggioStaffClearanceInSpaces = 0.16000000000000003;
    public const double ArpeggioTabGapFromChordInSpaces = 0.9;
    public const double ArpeggioExtensionInSpaces = 0.3;
    public const double ArpeggioWaveAmplitudeInSpaces = 0.25;
    public const double ArpeggioWaveLengthInSpaces = 0.55;
    public const double ArpeggioLineThicknessInSpaces = 0.12;
    public const double ArpeggioArrowHalfWidthInSpaces = 0.3;
    public const double ArpeggioArrowLengthInSpaces = 0.45;

    // --- Slides ---
    public const double SlideThicknessInSpaces = 0.15;
    public const double SlideEndpointGapInSpaces = 0.4;
    public const double SlideLabelGapRatio = 0.3;
    public const double SlideSlashHalfHeightRatio = 0.4;
    public const double SlideInOutLengthInSpaces = 0.9;
    public const double SlideInOutHalfHeightInSpaces = 0.5;
    public const double SlideInOutGapInSpaces = 0.25;

    // Scales slideInFromAbove/Below far-end cross-string half height so the converging end
    // sits well off-center from the source (visual difference from a flat slide between
    // adjacent strings without modifying SlideInOutHalfHeightInSpaces semantics).
    public const double SlideInStaffFarEndHalfHeightMultiplier = 3.0;

    /// <summary>
    /// Together with the maximum, this sets an inclusive range of staff-step distances, from 2 to
    /// 3, used by the left-hand fingering hide rule.
    /// </summary>
    public const int LhfHideMinStepDistance = 2;
    public const int LhfHideMaxStepDistance = 3;

    // --- Bends ---
    public const double BendCurveThicknessInSpaces = 0.15;
    public const double BendCurveHeightInSpaces = 1.5;
    public const double BendCurveWidthInSpaces = 1.2;
    public const double BendArrowHeadLengthInSpaces = 0.5;
    public const double BendArrowHeadWidthInSpaces = 0.4;
    public const double BendLabelGapRatio = 0.15;

    // --- Harmonics ---
    public const double HarmonicBracketGapRatio = 0.15;

    // --- Stroke markers ---
    public const double StrokeMarkerWidthInSpaces = 0.65;
    public const double StrokeMarkerHeightInSpaces = 0.65;
    public const double StrokeMarkerThicknessInSpaces = 0.18;
    public const double StrokeMarkerOffsetInSpaces = 1.5;

    // --- Left-hand fingering ---
    public const double LeftFingerCapHeightRatio = 0.7;
    public const double LeftFingerLeftGapInSpaces = 0.25;
    public const double LeftFingerObstacleVerticalPadInSpaces = 0.25;
    public const double LeftFingerFallbackOffsetInSpaces = 0.5;

    // --- Right-hand (picking-hand) fingering ---
    public const double RightFingerOffsetInSpaces = 1.0;
    public const double RightFingerCapHeightRatio = 0.7;

    // --- Tuplets ---
    public const double TupletBracketStemClearanceInSpaces = 1.0;
    public const double TupletBracketStaffMinClearanceInSpaces = 1.0;
    public const double TupletBracketStaffFallbackOffsetInSpaces = 5.5;
    public const double TupletBracketHookHeightInSpaces = 0.5;
    public const double TupletBracketThicknessRatio = 0.1;
    public const double TupletNumberGapInSpaces = 1.4;
    public const double TupletBracketDigitHalfHeightInSpaces = 0.7;

    // Gap between the tuplet bracket's top band and any text label anchored above it.
    public const double LabelGapFromTupletBracketInSpaces = 0.25;

    /// <summary>
    /// The tuplet number glyph size borrows RepeatStartMeasureFrontPadInSpaces as its multiplier,
    /// so changing the repeat-start front pad also resizes tuplet digits; with 2.6 the glyph is 2.6
    /// staff spaces tall.
    /// </summary>
    public static double TupletNumberGlyphSize => PageMetrics.StaffSpace * RepeatStartMeasureFrontPadInSpaces;

    // --- Voltas and section marks ---
    public const double VoltaBracketHeightInSpaces = 1.4;
    public const double VoltaBracketLineThicknessInSpaces = 0.12;
    public const double VoltaBracketBottomOffsetFromStaffInSpaces = 1.1;
    public const double VoltaLabelFontSize = 10.0;
    public const double VoltaLabelLeftPaddingInSpaces = 0.4;
    public const double VoltaLabelTopPaddingInSpaces = 0.1;
    public const double VoltaBracketRightGapInSpaces = 0.6;
    public const double SectionMarkSegnoGlyphSize = 18.0;
    public const double SectionMarkCodaGlyphSize = 14.0;

    // --- Let ring ---
    public const double LetRingOffsetFromStaffInSpaces = 1.5;

    // --- Hairpins ---
    public const double HairpinBelowStaffOffsetInSpaces = 1.5;
    public const double HairpinOpeningHalfHeightInSpaces = 0.5;
    public const double HairpinLineThicknessInSpaces = 0.12;

    // --- Palm mute ---
    public const double PalmMuteGapAboveTabInSpaces = 3.0;
    public const double PalmMuteLabelHeightInSpaces = 2.0;
    public const double PalmMuteSafetyAboveLabelInSpaces = 0.2;
    public const double PalmMuteBelowStaffOffsetInSpaces = 1.5;

    // --- Tapping ---
    public const double TapLabelFontSize = 11.0;
    public const double TapLabelGapAboveTabInSpaces = 1.0;
    public const double TapCircledFontSizeMultiplier = 0.7;
    public const double TapCircleRadiusMultiplier = 1.6;
    public const double TapCircleStrokeThicknessInSpaces = 0.09;
    public const double LeftHandTapArcWidthInSpaces = 1.1;
    public const double LeftHandTapArcRiseInSpaces = 0.4;
    public const double LeftHandTapArcGapInSpaces = 0.15;
    public const double LeftHandTapArcLiftInSpaces = 0.25;
    public const double LeftHandTapArcThicknessInSpaces = 0.09;

    // --- Dashed range lines ---
    public const double DashedRangeLineThicknessInSpaces = 0.08;
    public const double DashedRangeLineLabelCenterRatio = 0.5;
    public const double DashedRangeLineGapAfterLabelInSpaces = 0.3;

    #endregion

    #region Stems and TAB markers

    // --- Stems ---
    public const double StemLengthInSpaces = 3.5;
    /// <summary>
    /// Stem lengths are bounded between MinStemTotalInSpaces and this maximum; notes with
    /// MinStemShortThresholdBeamCount or more beams use the shorter 1.0-space minimum, since extra
    /// beams already add length.
    /// </summary>
    public const double MaxStemTotalInSpaces = 10.0;
    public const double MinStemExtensionInSpaces = 1.5;
    public const double MinStemTotalInSpaces = 2.0;
    public const double MinStemForFlagInSpaces = 2.5;
    public const double MinStemTotalInSpacesHighBeamCount = 1.0;
    public const int MinStemShortThresholdBeamCount = 3;
    public const double StemTabMarginInSpaces = 0.5;

    /// <summary>
    /// Measured in staff steps, so this is a step threshold and not a staff-space distance.
    /// </summary>
    public const int StemDownThresholdStep = 34;
    #endregion

    #region Phrasing arcs

    public const double LegatoArcThicknessRatio = 0.12;
    public const double LegatoArcHeightRatio = 0.18;
    /// <summary>
    /// The arc height is 0.18 of the chord length, clamped to the range 0.7 to 2.0 spaces; a
    /// 5-space chord gives 0.9, while a 20-space chord is capped at 2.0.
    /// </summary>
    public const double LegatoArcMinHeightInSpaces = 0.7;
    public const double LegatoArcMaxHeightInSpaces = 2.0;
    public const double LegatoArcMinChordLengthInSpaces = 0.5;
    /// <summary>
    /// Bezier control points sit at 30% and 70% of the arc's chord, which keeps the curve
    /// symmetric; they must stay within 0 to 1 to keep the curve between its endpoints.
    /// </summary>
    public const double LegatoArcControlPointStart = 0.3;
    public const double LegatoArcControlPointEnd = 0.7;
    public const double LegatoArcTabAnchorOffsetRatio = 0.55;
    public const double LegatoArcStaffAnchorOffsetRatio = 0.85;
    public const double LegatoLabelGapRatio = 0.1;
    public const double LegatoArcSystemBreakExtensionInSpaces = 2.0;

    // Minimum clearance (staff spaces) from the opening barline before a trailing legato
    // arc's start crosses. When the target note sits closer to the barline than this, the
    // arc-start is pushed to start here and the rest of the span extends across the barline.
    public const double LegatoArcLeadStartMinFromBarlineInSpaces = 0.3;

    #endregion

    #region Slurs and per-beat bands

    public const double CrossMeasureSlideLabelOffsetInSpaces = 0.5;
    public const double BeamThicknessInSpaces = 0.4;
    public const double BeamSpacingInSpaces = 0.25;
    /// <summary>
    /// The beam slope is capped at a rise of half its run; a beam 4 spaces long can rise or fall by
    /// at most 2 spaces.
    /// </summary>
    public const double MaxBeamSlopeRatio = 0.5;

    #endregion

    #region Tablature markers

    public const double TabUpperArcReserveInSpaces = 3.6;
    /// <summary>
    /// Only strings with index 0 and 1 get the upper arc reserve, so arcs above the top two tab
    /// strings have room above the tablature.
    /// </summary>
    public const int TabUpperArcMaxStringIndex = 1;
    /// <summary>
    /// Fret mask width is based on the digit count; a two-digit fret gets 1.26 tab spaces plus
    /// FretMaskWidthExtra, and never less than FretMaskMinWidth.
    /// </summary>
    public const double TabDigitWidthPerDigitInTabSpaces = 0.63;
    public const double FretMaskWidthExtra = 2.0;
    public static double FretFontSize => PageMetrics.TabSpace * 1.15;
    public static double FretMaskMinWidth => PageMetrics.TabSpace * 0.7;
    public static double FretMaskHeight => PageMetrics.TabSpace * 0.95;

    // --- Dead notes ---
    public const string DeadNoteGlyph = "×";

    // --- Ghost notes ---
    public const double GhostNoteheadScale = 0.85;
    public const double GhostParenthesisGapInSpaces = 0.3;
    public const double GhostParenthesisHalfWidthInSpaces = 0.15;

    #endregion

    #region Grace notes

    public const double GraceNoteheadScale = 0.5;
    public const double GraceTabOffsetInSpaces = 1.4;
    public const double GraceStaffOffsetInSpaces = 1.7;
    public const double GraceStemLengthInSpaces = 1.7;
    public const double GraceStemThicknessInSpaces = 0.1;
    public const double GraceSlashLengthInSpaces = 1.0;
    public const double GraceSlideHalfHeightInSpaces = 0.4;
    public const double GraceTabSlurDropInSpaces = 0.5;
    /// <summary>
    /// Grace flags are scaled by the same 0.5 factor as grace noteheads, which gives 1.7 staff
    /// spaces.
    /// </summary>
    public static double GraceFlagGlyphSize => FlagGlyphSize * GraceNoteheadScale;

    #endregion

    #region Colors and themes

    /// <summary>
    /// Kept as raw tuples so callers can combine them with the overlay alpha bytes below; the Color
    /// fields further down are built from these same tuples, so edit only the tuple.
    /// </summary>
    public static readonly (byte r, byte g, byte b) OverlayVoiceRgbMelody = (0x3C, 0x82, 0xDC);
    public static readonly (byte r, byte g, byte b) OverlayVoiceRgbBass = (0x3C, 0xB4, 0x64);
    public static readonly (byte r, byte g, byte b) OverlayVoiceRgbOther = (0xE6, 0x8C, 0x32);
    public static readonly (byte r, byte g, byte b) OverlayVoiceRgbAll = (0xA0, 0x5A, 0xC8);
    /// <summary>
    /// Alpha bytes go from 0 to 255; the order, with cursor slot below selection below string bar
    /// below note highlight, makes the more specific overlays stand out more.
    /// </summary>
    public const byte OverlayAlphaCursorSlot = 35;
    public const byte OverlayAlphaSelectionRange = 55;
    public const byte OverlayAlphaCursorStringBar = 110;
    public const byte OverlayAlphaNoteHighlight = 130;
    public static readonly Color OverlayVoiceColorMelody = Color.FromRgb(OverlayVoiceRgbMelody.r, OverlayVoiceRgbMelody.g, OverlayVoiceRgbMelody.b);
    public static readonly Color OverlayVoiceColorBass = Color.FromRgb(OverlayVoiceRgbBass.r, OverlayVoiceRgbBass.g, OverlayVoiceRgbBass.b);
    public static readonly Color OverlayVoiceColorOther = Color.FromRgb(OverlayVoiceRgbOther.r, OverlayVoiceRgbOther.g, OverlayVoiceRgbOther.b);
    public static readonly Color OverlayVoiceColorAll = Color.FromRgb(OverlayVoiceRgbAll.r, OverlayVoiceRgbAll.g, OverlayVoiceRgbAll.b);
    public static readonly Color ShortMeasureColor = Color.FromRgb(0xC9, 0x70, 0x70);
    public static readonly Color HiddenRestColor = Color.FromRgb(0xC0, 0xC0, 0xC0);
    public static readonly Color HelpTextColorLight = Color.FromRgb(0x44, 0x44, 0x44);
    public static readonly Color HelpTextColorDark = Color.FromRgb(0xBB, 0xBB, 0xBB);
    public static readonly Color ChordSuggestionHighlightColor = Color.FromRgb(0x4C, 0x8B, 0xF5);
    public static readonly Color DialogTabBorderColorLight = Color.FromRgb(0xA0, 0xA0, 0xA0);
    public static readonly Color DialogTabBorderColorDark = Color.FromRgb(0x6E, 0x6E, 0x6E);

    // --- Voice mute opacity ---
    public const double MutedVoiceOpacity = 0.3;

    // --- Cursor ---
    public const double CursorStringWidthRatio = 0.9;
    public const double CursorStringXMarginRatio = 0.45;

    // --- Playhead (audio playback synchronization) ---
    public const double PlayheadLineThicknessPx = 2.0;

    #endregion

    #region Playback auto-scroll

    // Pixels kept between the playhead and the visible edges before the viewport follows.
    // 72 logical px ≈ 0.5 inch.
    public const double PlaybackScrollMarginPx = 72.0;

    // Fraction of the remaining distance to the target covered per ~16 ms tick. Higher
    // values feel snappier, lower ones make the scroll more "Word-like" while reading.
    public const double PlaybackScrollLerpFactor = 0.18;

    // Below this gap we snap to the target and stop the lerp loop so the final pixel
    // lands cleanly without infinite asymptotic motion.
    public const double PlaybackScrollMinStepPx = 0.5;

    // Threshold at which we emit a Stopwatch diagnostic.
    public const long DiagnosticSlowThresholdMs = 50;

    // Drift threshold at which the playhead clock re-anchors itself to the audio
    // engine's reported playhead position. Lower values stay tighter with the audio
    // but produce more visible snapping; higher values are smoother but let the
    // playhead slide noticeably off the notes during normal render hiccups.
    public const double PlayheadResyncThresholdMs = 250.0;

    // Fraction of the remaining drift the interpolator closes per frame once it has
    // re-anchored. Higher converges faster (snappier but jitterier); lower is smoother
    // but leaves the playhead visibly behind for longer.
    public const double PlayheadDriftCorrection = 0.03;

    #endregion

    #region Rendering geometry

    // Y positions inside DrawClef / DrawTimeSignature / RenderTitleBlock.

    public static readonly double[] DashedRangeLinePattern = { 2.0, 2.0 };
    /// <summary>
    /// The treble G line is three spaces from the top, meaning the second line from the bottom of a
    /// five-line staff.
    /// </summary>
    public const double TrebleGLineFromTopInSpaces = 3.0;
    public const double StaffMiddleLineFromTop = 2.0;
    public const double TimeSigNumeratorYInSpaces = 1.0;
    public const double TimeSigDenominatorYInSpaces = 3.0;
    /// <summary>
    /// The TAB midline is at 2.5 spaces, which centres a six-line tab whose lines run from 0 to 5.
    /// </summary>
    public const double TabMidLineFromTop = 2.5;
    public const double TabHitTestExtraTopRatio = 0.5;
    public const double FretBaselineAdjustRatio = 0.15;
    public const double PageBorderThickness = 0.5;
    public const double InterPageGapPx = 24.0;
    public const double PageScrollTolerancePx = 1.0;

    // --- Horizontal measure spacing ---
    public const double KeySigGlyphSpacingInSpaces = 0.9;
    public const double SystemLeftPadding = 4.0;
    public const double EstimatedClefRegionWidthInSpaces = 3.5;
    public const double EstimatedTimeSigWidthInSpaces = 2.0;
    /// <summary>
    /// A tolerance for comparing the space requested with the space available, so rounding noise
    /// does not count as overflow.
    /// </summary>
    public const double DemandUsableEpsilonInPx = 0.01;
    public const double MeasureFrontPaddingInSpaces = 0.7;
    public const double SlotEnvelopeMarginInSpaces = 0.3;
    public const double BarLineSlotMarginInSpaces = 0.6;
    public const double AccidentalVisualHalfWidthInSpaces = 0.5;
    public const double RestVisualHalfWidthInSpaces = 0.5;
    public const double RestNoteClearanceInSpaces = 0.5;
    public const double AugmentationDotVisualHalfWidthInSpaces = 0.1;
    public const double MeasureBackPaddingInSpaces = 0.7;
    public const double MinSlotWidthInSpaces = 1.5;
    /// <summary>
    /// Weight used when slots fall at the same onset, so a zero duration gap still gets a nonzero
    /// share of the width.
    /// </summary>
    public const double CoincidentSlotFallbackWeight = 1.0;

    // --- Repeat barlines ---
    public const double RepeatDotRadiusInSpaces = 0.18;
    public const double RepeatThinThickGapInSpaces = 0.5;
    public const double RepeatDotInsetFromThinInSpaces = 0.7;
    public const double RepeatDotStaffUpperYInSpaces = 1.5;
    public const double RepeatDotStaffLowerYInSpaces = 2.5;
    public const double RepeatDotTabUpperYInSpaces = 1.5;
    /// <summary>
    /// The tab dots are at 1.5 and 3.5, placed around the 2.5 midline, whereas the staff dots sit
    /// at 1.5 and 2.5, around the middle staff line at 2.0.
    /// </summary>
    public const double RepeatDotTabLowerYInSpaces = 3.5;
    public const double RepeatEndPassesLabelFontSizeInSpaces = 1.3;
    public const double RepeatEndPassesLabelRightInsetInSpaces = 0.2;
    public const double RepeatEndPassesLabelGapAboveStaffInSpaces = 0.3;
    public const double MeasureMarkerVerticalGapInSpaces = 0.2;
    /// <summary>
    /// Besides being the repeat-start front pad, this value also sets TupletNumberGlyphSize.
    /// </summary>
    public const double RepeatStartMeasureFrontPadInSpaces = 2.6;
    public const double RepeatEndMeasureBackPadInSpaces = 1.8;
    public const double MeasureTimeSigChangeFrontPadInSpaces = 3.75;
    public const double CodaPrecedingGapInSpaces = 1.0;

    public static readonly Thickness FontTabFamilyComboMargin = new(4);
    public static readonly Thickness FontTabBoldCheckMargin = new(2, 4, 6, 4);
    public static readonly Thickness FontTabItalicCheckMargin = new(2, 4, 4, 4);
    public static readonly Thickness CreditRowMargin = new(0, 2, 0, 2);
    public static readonly Thickness CreditRowFieldMargin = new(6, 0, 0, 0);

    // Gap between the bottom of the measure content and the bottom-left "current/total" page
    // label, in mm. Sized so the digits sit a comfortable distance above the system's lowest
    // TAB digit without crowding the staff.
    public const double PageNumberClearanceFromContentBottomMm = 6.0;

    // Gap between the top of the page content and the bottom-centre running header (page 2+
    // only). Sized so the header floats just above the first staff's tallest annotation
    // (palm-mute rule, slide labels) without colliding with it.
    public const double RunningHeaderClearanceFromContentTopMm = 2.0;

    // Gap between the bottom of the first-page content and the page-bottom-centre footer
    // (author / year). Same shape as the last-page page-number gap so the two footer slots
    // align visually when both grow.
    public const double FirstPageFooterClearanceFromContentBottomMm = 6.0;

    // Generic timeout for transient toolbar status messages and the matching animation
    // duration so a Visibility flip and the opacity-fade ride together cleanly.
    public const int TransientStatusDurationMs = 3000;

    /// <summary>
    /// The playhead and playing-measure highlight share one red; only the alpha differs, with 0xD2
    /// for the line and 0x24 for the faint fill.
    /// </summary>
    public static readonly Color PlayheadLineColor = Color.FromArgb(0xD2, 0xE0, 0x30, 0x30);
    public static readonly Color PlayingMeasureHighlightColor = Color.FromArgb(0x24, 0xE0, 0x30, 0x30);

    // --- Lyrics ---
    public const double LyricLineHeightInSpaces = 2.5;
    public const double LyricFontSize = 12.0;
    public const double LyricLeftPaddingInSpaces = 0.6;
    public const double LyricBaselineFromTabBottomInSpaces = 2.0;
    public const double LyricPlaceholderStrokeThicknessInSpaces = 0.05;
    public const double LyricEditTextBoxPaddingHorizontal = 2.0;
    public const double LyricEditTextBoxBorderThickness = 1.0;
    public const double LyricEditTextBoxMinWidth = 20.0;
    public const double LyricEditTextBoxMinHeight = 16.0;
    public static readonly Color LyricPlaceholderStrokeColor = Color.FromArgb(0x78, 0x82, 0x82, 0x82);
    public static readonly Color LyricEditBandBackground = Color.FromArgb(0x32, 0xFF, 0xEB, 0x96);

    #endregion

    #region Settings dialog

    public static readonly Thickness ToolbarVoiceButtonContentPadding = new(2, 0, 2, 0);
    public const double ToolbarVoiceButtonLabelFontSize = 14.0;

    // Typography tab in SettingsDialog. Width covers the widest row; family combo is fixed
    // because the enumerated font names ("Liberation Sans Narrow", etc.) overflow the row.
    public const double SettingsDialogWidth = 650;
    public const double FontTabFamilyComboWidth = 136;

    #endregion

    #region Forms and dialogs

    // New score dialog (width in dialog units).
    public const double NewScoreDialogWidth = 460;

    // Credit (title-block) dialog row layout.
    public const double CreditDeleteButtonWidth = 26;

    // Measure marker / segno / coda dialog (width in dialog units).
    public const double MeasureMarkerDialogWidth = 420;

    // Volta dialog glyph fonts for the section-mark / segno / coda context menu item headers.
    public const double SectionMarkMenuGlyphFontSize = 18.0;

    public const double ToolbarSegnoGlyphFontSize = 20.0;

    public const double ToolbarCejillaButtonFontSize = 12.0;

    public const double ToolbarPopupMenuFontSize = 14.0;
    public static readonly Thickness ToolbarVoiceButtonSelectedBorderThickness = new(2);
    public static readonly Thickness ToolbarVoiceButtonUnselectedBorderThickness = new(0);
    public static readonly CornerRadius ToolbarVoiceButtonCornerRadius = new(3);
    public const double MenuFermataIconSize = 18.0;
    public const double MenuFermataIconCellSize = 22.0;
    public const double MenuFermataNoneIconSize = 14.0;

    // The "no ornament" menu item glyph — em-dash.
    public const string MenuFermataNoneIconChar = "—";

    #endregion

    #region Controls

    // --- Zoom ---
    public const double ZoomMin = 0.25;
    /// <summary>
    /// Zoom is kept between 0.25 and 4.0 in steps of 0.1; starting from the 1.0 default, reaching
    /// either limit takes a whole number of steps only on the upper side.
    /// </summary>
    public const double ZoomMax = 4.0;
    public const double ZoomStep = 0.1;
    public const double ZoomDefault = 1.0;

    // --- Keyboard-driven vertical scroll -------------------------
    // Per-arrow-press amount of scroll, in DIPs. Over-shooting the top (e.g. Up at scroll
    // = 80) clamps to 0; over-shooting the bottom clamps to ExtentHeight - ViewportHeight.
    public const double KeyboardScrollStep = 150;

    // --- Dialogs ---------------------------------------------------------------

    public const double EffectToolbarDropdownArrowFontSize = 7.0;

    // Exponential ease coefficient. Closer to 1 wins faster per frame; smooths consecutive
    // wheel events without feeling laggy.
    public const double KeyboardScrollAnimationAlpha = 0.20;

    // Frame interval of the animation timer. 16 ms ≈ 60 fps.
    public const int KeyboardScrollAnimationIntervalMs = 16;

    // Snap threshold: once the residual delta drops below this (in DIPs) the timer
    // stops and the scroll jumps to the exact target so the tail of the animation
    // doesn't grind on the last sub-pixel.
    public const double KeyboardScrollAnimationSnapThreshold = 0.5;

    // WPF ComboBox: DropDownOpened runs during the view/registry update; a DropDownClosed
    // in the same gesture with SelectedIndex unchanged must not route into Select
    // (space/esc close). Real reopen + pick is always longer than this window.
    public const int ComboBoxDropDownImmediateSelectGuardMs = 250;
    /// <summary>
    /// This line height matches SectionMarkMenuGlyphFontSize, so each menu row is exactly as tall
    /// as its glyph.
    /// </summary>
    public const double SectionMarkMenuLineHeight = 18.0;
    public const double ChangeDialogWidth = 380;
    public const double AboutDialogWidth = 400;

    // Velocity ratio settings dialog (width in dialog units).
    public const double VelocitySettingsDialogWidth = 520;
    public const double EffectToolbarDynamicsLabelFontSize = 13.0;

    // Soundfont download / Manage Sound Fonts shared guide (width in dialog units).
    public const double SoundFontGuideDialogWidth = 460;
    public const double FileAssociationDialogWidth = 520;
    public const double AboutDialogIconSize = 64;
    public const double AboutDialogTitleFontSize = 22;
    public const double AboutDialogTaglineFontSize = 14;
    public const double AboutDialogCaptionFontSize = 12;

    // "Reset to Defaults" button inside the SettingsDialog General tab. Width is sized to the
    // "Reset to Defaults" English label so the row stays tidy.
    public const double SettingsDialogResetButtonWidth = 140;

    // Keyboard shortcut customization dialog — width / height / minimum dimensions in dialog
    // units; the body uses a scroll for long shortcut lists. Row spacing separates per-row controls.
    public const double ShortcutSettingsDialogWidth = 460;
    public const double ShortcutSettingsDialogHeight = 640;
    public const double ShortcutSettingsDialogMinWidth = 400;
    public const double ShortcutSettingsDialogMinHeight = 320;
    public const double ShortcutGestureButtonMinWidth = 140;
    public const double ShortcutCategoryHeaderMarginTop = 12;
    public const double ShortcutCategoryHeaderMarginBottom = 4;
    public const double ShortcutRowVerticalMargin = 2;
    public const double ShortcutLabelRightMargin = 8;
    public const double ShortcutButtonHorizontalGap = 4;
    public const double ShortcutClearButtonRightMargin = 14;
    public const double ShortcutButtonPaddingX = 8;
    public const double ShortcutButtonPaddingY = 2;
    public const double ShortcutErrorRowBottomMargin = 4;
    public static readonly Brush ShortcutErrorTextBrush = Brushes.Red;

    #endregion

    #region Option numeric formatting

    /// <summary>
    /// "0.##" drops trailing zeros, so 1.50 shows as 1.5 and 2.00 as 2; "0.0" always shows one
    /// decimal; "0.0#" shows one or two.
    /// </summary>
    public const string DecimalDisplayFormat = "0.##";
    public const string DecimalDisplayFormatOneDigit = "0.0";
    public const string DecimalDisplayFormatOneOrTwoDigits = "0.0#";
    /// <summary>
    /// Tolerance for matching a stored double to a preset option value, which absorbs rounding from
    /// parsing and formatting with the formats above.
    /// </summary>
    public const double OptionDoubleMatchEpsilon = 1e-06;

    #endregion
}
