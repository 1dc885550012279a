/*
 * Draws beats on the standard notation staff, along with the tuplet brackets that span several
 * beats. DrawBeatOnStandardStaff is the per-beat entry point. A rest goes straight to DrawRest.
 * Otherwise each note is turned into a staff step through PitchConverter, its accidental is
 * resolved against the shared _measureAccidentals state, and notehead X offsets are laid out for
 * clusters and cross-voice collisions. Then ledger lines, accidentals, noteheads, grace notes and
 * slides are drawn per note, followed by dots, the stem, the flag and articulations. Beamed beats
 * read their stem end from a precomputed BeamGroup, while unbeamed beats size their own stem and
 * flag.
 */
using System.Windows;
using System.Windows.Media;
using GuitarTabBuilder.Core.Models;
using GuitarTabBuilder.Core.Music;
using GuitarTabBuilder.Core.Style;

namespace GuitarTabBuilder.App.Rendering;

/// <summary>
/// WPF display surface for the score. This part draws the standard staff: tuplet brackets,
/// noteheads, accidentals, grace notes, slides, augmentation dots, rests, stems, flags and articulations.
/// </summary>
public sealed partial class ScoreView : FrameworkElement
{
    // ════════════════════════════════════════════════════════════════════════
    //  Standard-staff drawing
    // ════════════════════════════════════════════════════════════════════════

    private double? ComputeBracketEdgeIfTuplet(
        Track track, List<Beat> voiceBeats, int[] beatToSlot, BeamGroup?[] beatToGroup,
        MeasureHit mh, int beatIdx, double staffTop, double ss,
        KeySignature key, bool autoConcertKey, bool stemUp)
    {
        // Returns null when this beat is not part of a tuplet group. In that case there is no
        // bracket for a label to avoid, and the caller gets null rather than a Y value.
        var tupletRange = FindTupletGroupRange(voiceBeats, beatToGroup, beatIdx);
        if (tupletRange is null) return null;

        // The bracket Y depends on the whole tuplet group (first to last beat), so every beat in
        // the group gets the same bracket line.
        var bracketY = ComputeTupletBracketY(track, voiceBeats, beatToSlot, beatToGroup,
            mh, tupletRange.Value.Item1, tupletRange.Value.Item2,
            staffTop, ss, key, autoConcertKey, stemUp);

        // Outer edge Y of the bracket, on the side facing away from the notes.
        var arm = ss * RenderConstants.TupletBracketDigitHalfHeightInSpaces;
        // Screen Y grows downward, so for stem-up beats the bracket sits above the notes and its
        // outer edge is the smaller Y. For stem-down beats it is the larger Y.
        return stemUp ? bracketY - arm : bracketY + arm;
    }

    /// <summary>
    /// Keeps a label's visual bounds clear of a tuplet bracket edge: above it when stemUp,
    /// below it when stemDown. Only ever moves the label away from the bracket (Math.Min/Max).
    /// </summary>
    private static double ClampLabelCenterToBracket(
        double centerY, FormattedText ft, double bracketEdgeY, double ss, bool stemUp)
    {
        // Visual (ink) bounds are used instead of the advance box, so the clearance is measured
        // from the glyph's actual drawn height.
        Rect vis = GlyphPlacement.GetVisualBounds(ft);
        var halfVisHeight = vis.Height * 0.5;
        var margin = ss * RenderConstants.LabelGapFromTupletBracketInSpaces;
        // Worked example: a visual height of 10 px and a margin of 2 px give a minimum centre
        // distance of 7. With the edge at Y=100 and stemUp, a centre at 98 is moved to min(98, 93)
        // = 93, while a centre already at 90 stays at 90.
        double minCenterDistance = halfVisHeight + margin;

        // stemUp: the text center must stay at or above (lower Y than) edge - distance.
        // stemDown is the mirror image: larger center-Y.
        return stemUp
            ? Math.Min(centerY, bracketEdgeY - minCenterDistance)
            : Math.Max(centerY, bracketEdgeY + minCenterDistance);
    }

    /// <summary>
    /// Draws the tuplet number centred at (midpoint of x1..x2, y), plus a horizontal line with a
    /// gap for the number and a short hook at each end. The hooks bend toward the notes: down when
    /// stemUp, up otherwise.
    /// </summary>
    private void DrawTupletBracket(IRenderSurface dc, double x1, double x2, double y, double ss,
        int number, double dpi, bool stemUp)
    {
        // A positive arm extends downward on screen, which is toward the notes when the bracket
        // sits above a stem-up group. The sign flip points the hooks upward for stem-down groups.
        var arm = stemUp ? ss * RenderConstants.TupletBracketHookHeightInSpaces : -ss * RenderConstants.TupletBracketHookHeightInSpaces;
        var cx = (x1 + x2) * 0.5;

        var ft = TextHelpers.Make(Smufl.TupletNumber(number), FontResources.Bravura,
            RenderConstants.TupletNumberGlyphSize, InkBrush, dpi);
        GlyphPlacement.DrawSmuflCentered(dc, ft, cx, y);

        // When the span is narrower than the gap reserved for the number, only the number is drawn
        // and the bracket lines are skipped, since there would be no room for line segments on
        // either side.
        if (x2 - x1 < ss * RenderConstants.TupletNumberGapInSpaces) return;

        var pen = MakePen(InkBrush, ss * RenderConstants.TupletBracketThicknessRatio);
        var gap = ss * RenderConstants.TupletNumberGapInSpaces;
        var gapL = cx - gap * 0.5;
        var gapR = cx + gap * 0.5;

        // The four segments draw, in order: left hook, left half up to the gap, right half from
        // the gap, and right hook.
        dc.DrawLine(pen, new Point(x1, y + arm), new Point(x1, y));
        dc.DrawLine(pen, new Point(x1, y), new Point(gapL, y));
        dc.DrawLine(pen, new Point(gapR, y), new Point(x2, y));
        dc.DrawLine(pen, new Point(x2, y), new Point(x2, y + arm));
    }

    /// <summary>
    /// Only whole and half durations have open noteheads; quarter and every shorter value use the
    /// filled black head.
    /// </summary>
    private static string NoteheadGlyphFor(DurationBase d) => d switch
    {
        DurationBase.Whole   => Smufl.NoteheadWhole,
        DurationBase.Half    => Smufl.NoteheadHalf,
        _                    => Smufl.NoteheadBlack
    };

    /// <summary>
    /// Dead notes take precedence: an X head is used even when the note also has a harmonic.
    /// Diamond heads are used for any harmonic, or when the caller says a natural harmonic is
    /// inherited through a tie. Otherwise the plain head for the duration is returned.
    /// </summary>
    private static string NoteheadGlyphForNote(DurationBase d, NoteEffects effects, bool inheritNaturalHarmonic = false)
    {
        if (effects.Dead)
        {
            return d switch
            {
                DurationBase.Whole => Smufl.NoteheadXWhole,
                DurationBase.Half  => Smufl.NoteheadXHalf,
                _                  => Smufl.NoteheadXBlack
            };
        }

        if (effects.Harmonic != HarmonicType.None || inheritNaturalHarmonic)
        {
            return d switch
            {
                DurationBase.Whole => Smufl.NoteheadDiamondWhole,
                DurationBase.Half  => Smufl.NoteheadDiamondHalf,
                _                  => Smufl.NoteheadDiamondBlack
            };
        }

        return NoteheadGlyphFor(d);
    }

    private void DrawBeatOnStandardStaff(
        IRenderSurface dc, Beat beat, Track track, int measureIdx, Voice voice,
        List<Beat> voiceBeats, int beatIdx,
        double slotX, double staffTop, double ss, double bravuraSize, double dpi,
        KeySignature key, bool autoConcertKey, bool voiceStemUp, int restVoiceOffset,
        BeamGroup? beamGroup = null, int slotIdx = -1,
        Dictionary<(Voice voice, int slotIdx), SlotStepInfo>? slotStepInfos = null)
    {
        // Rests are drawn by DrawRest using the voice's vertical offset and skip all note logic,
        // including stems and articulations.
        if (beat.IsRest)
        {
            DrawRest(dc, beat.Duration.Base, beat.Duration.Dots, slotX, staffTop, ss, bravuraSize, dpi, restVoiceOffset);
            return;
        }

        // A non-rest beat with no notes draws nothing. The min/max step indexing below relies on
        // at least one note.
        if (beat.Notes.Count == 0) return;

        // Per-note staff positions, accidentals and notes.
        var noteInfo = new List<(int ast, Accidental accidental, Note note)>(beat.Notes.Count);
        // Per note: whether it inherits a natural harmonic from the note it is tied from.
        var inheritedNaturalHarmonic = beat.Notes.Count > 0 ? new Dictionary<Note, bool>(beat.Notes.Count, ReferenceEqualityComparer.Instance) : null;
        // For each note: a note without its own harmonic, whose tie predecessor is a natural
        // harmonic, is drawn and pitched as a natural harmonic too. The per-note flag is stored by
        // reference so the notehead loop can look it up later.
        foreach (var note in beat.Notes)
        {
            var inheritNatural = note.Effects.Harmonic == HarmonicType.None
                && GetTiePredecessor(track, measureIdx, voice, voiceBeats, beatIdx, note) is { } tiePredecessor
                && tiePredecessor.Effects.Harmonic == HarmonicType.Natural;
            inheritedNaturalHarmonic![note] = inheritNatural;
            var harmonicType = inheritNatural ? HarmonicType.Natural : note.Effects.Harmonic;
            // An inherited natural harmonic is pitched with touch fret 0. Otherwise the note's own
            // HarmonicTouchFret is passed through.
            var fretForPitch = inheritNatural ? 0 : note.Effects.HarmonicTouchFret;
            var (ast, rawAccidental) = PitchConverter.ToStaffPosition(
                note.StringIndex, note.Fret, harmonicType, fretForPitch,
                track.Tuning, track.CapoFret, autoConcertKey, key);
            // The raw accidental is filtered through the measure's accidental state, so whether
            // this note shows an accidental depends on what earlier beats on the same string have
            // already set.
            var accidental = MeasureAccidentalDisplay.Lookup(_measureAccidentals, beat, note.StringIndex, rawAccidental);
            noteInfo.Add((ast, accidental, note));
        }

        // Sort top→bottom (ascending AST)
        noteInfo.Sort((a, b) => a.ast.CompareTo(b.ast));

        // After the ascending sort, minStep comes from the first entry and maxStep from the last.
        // The stem helpers use these two steps as the chord's outer noteheads.
        int minStep = noteInfo[0].ast;
        int maxStep = noteInfo[^1].ast;

        // Determine stem side and base notehead offset state
        bool stemUp = beamGroup?.StemUp ?? voiceStemUp;
        // The notehead half-width is the unit for shifting noteheads sideways and for offsetting
        // stems and dots.
        var noteH = ss * RenderConstants.NoteheadHalfWidthInSpaces;
        // Returns one offset in staff spaces per note, in the same sorted order, so clusterSI[i]
        // lines up with noteInfo[i] and noteXs[i].
        var clusterSI = SlotEnvelopeCalculator.ComputeClusterNoteheadOffsetsInSpaces(
            noteInfo.Select(n => n.ast).ToList(), stemUp);

        // Per-note X screen positions
        var noteXs = new double[noteInfo.Count];
        for (int i = 0; i < noteInfo.Count; i++)
            noteXs[i] = slotX + ss * clusterSI[i];

        // ── Cross-voice chromatic-collision fallback ─────────────────────────
        var useSeconds2 = false;
        // The fallback only applies to unbeamed Bass or Melody beats when per-slot step data and a
        // valid slot index were supplied. Beamed beats keep their cluster offsets untouched.
        if (voice is Voice.Bass or Voice.Melody
            && beamGroup is null && slotStepInfos is not null
            && slotIdx >= 0)
        {
            // Collects the staff steps used by other voices in the same slot. Melody skips Bass,
            // so only a Bass beat ever reacts to a Melody collision, and the Melody beat never
            // shifts because of Bass.
            var otherSteps = new HashSet<int>();
            foreach (var other in AllVoices)
            {
                if (other == voice) continue;
                if (voice == Voice.Melody && other == Voice.Bass) continue;
                if (slotStepInfos.TryGetValue((other, slotIdx), out var info))
                    foreach (var s2 in info.Steps)
                        otherSteps.Add(s2);
            }

            foreach (var (ast, _, _) in noteInfo)
            {
                // A single colliding note is enough to shift the whole chord, so the chord's
                // internal cluster spacing is kept.
                if (LayoutHelpers.HasChromaticCollision(ast, otherSteps))
                {
                    useSeconds2 = true;
                    break;
                }
            }

            // Two half-widths equal one full notehead width. For example, with ss=10 and a
            // half-width of 0.6 spaces, every head moves 12 px right.
            if (useSeconds2)
            {
                // Shift all noteheads right by two notehead half-widths.
                for (int i = 0; i < noteXs.Length; i++)
                    noteXs[i] += 2.0 * noteH;
            }
        }
        // ────────────────────────────────────────────────────────────────────

        var accidentalXPositions = ComputeAccidentalXPositions(noteInfo, slotX, ss,
            SlotEnvelopeCalculator.NoteheadLeftShiftInSpaces(clusterSI));

        // Ledger lines are drawn at slotX, not at the shifted per-note X. Each note's index in
        // noteInfo picks its X from noteXs and accidentalXPositions.
        foreach (var (ast, accidental, note) in noteInfo)
        {
            int     stepIdx = ast;
            double  y       = StaffPitch.StepToY(stepIdx, staffTop, ss);

            // Ledger lines
            DrawLedgerLines(dc, slotX, staffTop, ss, stepIdx);

            // Accidental left of notehead — per-note X
            if (accidental != Accidental.Natural && !double.IsNaN(accidentalXPositions[noteInfo.IndexOf((ast, accidental, note))]))
                DrawAccidentalAt(dc, accidental, accidentalXPositions[noteInfo.IndexOf((ast, accidental, note))], y, dpi);

            // Notehead — per-note X
            bool inheritedNatural = inheritedNaturalHarmonic is not null && inheritedNaturalHarmonic[note];
            // Dead, harmonic (own or inherited) and plain heads are chosen per note, while the
            // head shape for open or filled comes from the beat's shared duration.
            string nhGlyph = NoteheadGlyphForNote(beat.Duration.Base, note.Effects, inheritedNatural);
            // Ghost notes get a smaller notehead, and their parentheses below keep the full
            // bravuraSize.
            var nhSize = note.Effects.Ghost ? bravuraSize * RenderConstants.GhostNoteheadScale : bravuraSize;
            DrawNotehead(dc, nhGlyph, noteXs[noteInfo.IndexOf((ast, accidental, note))], y, nhSize, dpi);
            if (note.Effects.Ghost)
            {
                // Each parenthesis sits outside the head by the scaled half-width plus a fixed
                // gap. For example, with a half-width of 6 px, a scale of 0.8 and a 2 px gap, the
                // centres land 6.8 px left and right of the head.
                var offset = ss * RenderConstants.GhostParenthesisGapInSpaces;
                var parenSize = noteH * RenderConstants.GhostNoteheadScale;
                DrawNotehead(dc, Smufl.NoteheadParenthesisLeft, noteXs[noteInfo.IndexOf((ast, accidental, note))] - parenSize - offset, y, bravuraSize, dpi);
                DrawNotehead(dc, Smufl.NoteheadParenthesisRight, noteXs[noteInfo.IndexOf((ast, accidental, note))] + parenSize + offset, y, bravuraSize, dpi);
            }

            // Grace note — per-note X
            if (note.Effects.GraceFret.HasValue)
                DrawStaffGraceNote(dc, note, noteXs[noteInfo.IndexOf((ast, accidental, note))], y, staffTop, ss, bravuraSize, dpi, stemUp, track, key, autoConcertKey);

            // Slide — per-note X
            if (note.Effects.SlideIn != SlideInType.None || note.Effects.SlideOut != SlideOutType.None)
                DrawStaffSlideInOut(dc, note, noteXs[noteInfo.IndexOf((ast, accidental, note))], y, ss, dpi, InkBrush);
        }

        // Augmentation dots — placed right of the rightmost notehead.
        if (beat.Duration.Dots > 0)
        {
            // Dots go right of the rightmost notehead, so a chord shifted for a cluster or
            // collision still keeps every dot clear of all heads.
            var dotX = noteXs[0];
            for (int n = 1; n < noteXs.Length; n++)
                if (noteXs[n] > dotX) dotX = noteXs[n];
            // Extra clearance (0.5 ss) keeps the dot clear of the stem.
            var dotCx  = dotX + noteH + ss * RenderConstants.AugmentationDotOffsetInSpaces;
            // Each note gets its own row of dots, all in one shared column. A note on a line moves
            // its dots up one step into the space (ast + 1).
            foreach (var (ast, _, _) in noteInfo)
            {
                // A dot on a staff line hides it, so move it to the adjacent space.
                var dotCy = StaffPitch.IsOnLine(ast)
                    ? StaffPitch.StepToY(ast + 1, staffTop, ss)
                    : StaffPitch.StepToY(ast, staffTop, ss);
                // Multiple dots step rightwards.
                var nextDotCx = dotCx;
                // Multiple dots use a fixed spacing: two dots with a spacing of 0.5 spaces at
                // ss=10 sit 5 px apart.
                for (int d = 0; d < beat.Duration.Dots; d++)
                {
                    DrawAugmentationDot(dc, nextDotCx, dotCy, bravuraSize, dpi);
                    nextDotCx += ss * RenderConstants.AugmentationDotSpacingInSpaces;
                }
            }
        }

        // When Voice 2's noteheads were shifted for a chromatic collision, limit its stem to
        // one staff space above the Y of Voice 1's highest step in this slot.
        double? edgeOverride = null;
        // This applies only to a shifted Bass beat when Melody has steps in the same slot. The
        // stem/flag end is then pinned one staff space above the Y of Melody's highest step.
        if (useSeconds2 && voice == Voice.Bass && slotStepInfos is not null && slotIdx >= 0
            && slotStepInfos.TryGetValue((Voice.Melody, slotIdx), out var v1Info))
        {
            edgeOverride = StaffPitch.StepToY(v1Info.Max, staffTop, ss) - ss;
        }

        // Stem & flag (standard staff)
        if (beat.Duration.Base != DurationBase.Whole)
        {
            // Whole notes never get a stem. Beamed beats run the stem to the group's beam line
            // instead of a computed stem length.
            if (beamGroup is not null)
            {
                DrawStemToBeam(dc, slotX, ss, staffTop, minStep, maxStep, beamGroup);
            }
            else
            {
                // The stem X must be computed from the beat's final (shifted) notehead
                // positions — max high/low X offset — not derived separately.
                var stemX = ScoreView.ComputeDynamicStemX(noteXs, stemUp, noteH, slotX);
                // Whether a flag will be drawn is passed to DrawStem so the stem length can
                // account for it. The flag itself is drawn in the separate block below.
                var hasFlag = !string.IsNullOrEmpty(FlagGlyphFor(beat.Duration.Base, stemUp));
                DrawStem(dc, slotX, ss, staffTop, minStep, maxStep, stemUp, stemX, edgeOverride, hasFlag);
            }
        }

        // Flag for non-beamed notes
        if (beamGroup is null)
        {
            // Only unbeamed beats get a flag, because beams replace flags. The stem X is
            // recomputed from the same shifted noteXs so the flag meets the stem drawn above.
            var flagGlyph = FlagGlyphFor(beat.Duration.Base, stemUp);
            if (!string.IsNullOrEmpty(flagGlyph))
            {
                var flagStemX = ScoreView.ComputeDynamicStemX(noteXs, stemUp, noteH, slotX);
                DrawFlag(dc, flagGlyph, slotX, ss, staffTop, minStep, maxStep, stemUp, dpi,
                    flagStemX, edgeOverride);
            }
        }

        // Articulations (staccato, accent), stacked outward past the stem end, flag or beam.
        var hasAccent    = beat.Notes.Any(n => n.Effects.Accent);
        // One articulation glyph of each kind is drawn for the beat if any of its notes carries
        // it. Articulations are placed on the stem side at slotX.
        var hasStaccato  = beat.Notes.Any(n => n.Effects.Staccato);
        if (hasAccent || hasStaccato)
        {
            // -1 screen-up for stem-up beats, +1 screen-down for stem-down beats.
            var dir = stemUp ? -1.0 : 1.0;
            // This is the Y at the stem's far end (beam stack or flag end) from which the
            // articulations stack outward.
            double stemYAtAnnotX;
            // The beam Y at slotX is linearly interpolated between the beam's ends. For example,
            // BeamX1=100, BeamX2=200 and slotX=150 give frac 0.5; with BeamY1=40 and BeamY2=60
            // that gives beamY=50. A zero-width beam uses BeamY1.
            if (beamGroup is not null)
            {
                // Beamed: anchor past the beam stack at this slot, so articulations
                // clear the beam instead of floating mid-stem.
                var frac = (beamGroup.BeamX2 - beamGroup.BeamX1) is var bDx && Math.Abs(bDx) >= double.Epsilon
                    ? (slotX - beamGroup.BeamX1) / bDx : 0.0;
                var beamY = beamGroup.BeamY1 + frac * (beamGroup.BeamY2 - beamGroup.BeamY1);
                var bCount = ScoreView.BeamCountFor(beamGroup.MinDuration);
                var bStroke = ss * RenderConstants.BeamThicknessInSpaces;
                var bSpacing = ss * RenderConstants.BeamSpacingInSpaces;
                var beamStack = ScoreView.BeamStackThicknessPx(bCount, bStroke, bSpacing);
                // The anchor is moved past the full beam stack in the stem direction, so
                // articulations clear every beam line rather than just the main one.
                stemYAtAnnotX = beamY + dir * beamStack;
            }
            else
            {
                var hasFlagA = !string.IsNullOrEmpty(FlagGlyphFor(beat.Duration.Base, stemUp));
                // The stem ends are recomputed without overrides, so any edgeOverride applied to
                // the drawn stem is not reflected in the articulation anchor.
                var (stemTopY, stemBottomY, _) = ComputeStemEnds(slotX, ss, staffTop, minStep, maxStep, stemUp, null, null, hasFlagA);
                stemYAtAnnotX = stemUp ? stemTopY : stemBottomY;
                // Anchor past the flag end so an articulation never overlaps the flag.
                stemYAtAnnotX += dir * ss * FlagVisualReachSs(beat.Duration.Base, stemUp);
            }
            var artFontSize = RenderConstants.ArticulationGlyphSize;
            // The same gap separates the stem end from the first glyph and each glyph from the
            // next, on both stem sides.
            var spaceGap = ss * RenderConstants.ArticulationStackStepInSpaces;   // clear space after every articulation glyph, both stem sides
            var annotY = stemYAtAnnotX + dir * ss * RenderConstants.ArticulationStemGapInSpaces;

            // Staccato is stacked first, closest to the stem end. Its centre is half its height
            // past annotY, and annotY then advances by the full glyph height plus the gap.
            if (hasStaccato)
            {
                var art = stemUp ? Smufl.ArticStaccatoAbove : Smufl.ArticStaccatoBelow;
                var stacHW = ArticulationGlyphHalfHeightSs(art);
                var stacY = annotY + dir * ss * stacHW;
                var stacFt = TextHelpers.Make(art, FontResources.Bravura, artFontSize, InkBrush, dpi);
                GlyphPlacement.DrawSmuflCentered(dc, stacFt, slotX, stacY);
                annotY = stacY + dir * ss * stacHW + dir * spaceGap;
            }
            // The accent is placed after the staccato (if any), so it always ends up further from
            // the notes.
            if (hasAccent)
            {
                var art = stemUp ? Smufl.ArticAccentAbove : Smufl.ArticAccentBelow;   // above-accent / below-accent
                var accHW = ArticulationGlyphHalfHeightSs(art);
                var accY = annotY + dir * ss * accHW;
                var accFt = TextHelpers.Make(art, FontResources.Bravura, artFontSize, InkBrush, dpi);
                GlyphPlacement.DrawSmuflCentered(dc, accFt, slotX, accY);
            }
        }
    }

    // ════════════════════════════════════════════════════════════════════════
    //  Block: Beamed stem & noteheads
    // ════════════════════════════════════════════════════════════════════════

    private void DrawStemToBeam(
        IRenderSurface dc,
        double slotX, double ss, double staffTop,
        int minStep, int maxStep,
        ScoreView.BeamGroup group)
    {
        // A higher step gives a smaller Y, so yTop comes from maxStep and yBottom from minStep.
        var yTop    = StaffPitch.StepToY(maxStep, staffTop, ss);
        var yBottom = StaffPitch.StepToY(minStep, staffTop, ss);
        var noteH   = ss * RenderConstants.NoteheadHalfWidthInSpaces;

        // The stem sits on the right edge of the head for stem-up groups and on the left edge for
        // stem-down groups, one half-width from the slot centre.
        var stemX = group.StemUp ? slotX + noteH : slotX - noteH;

        // Where beam meets this stem
        var frac = (group.BeamX2 - group.BeamX1) is var dx && Math.Abs(dx) >= double.Epsilon
            ? (stemX - group.BeamX1) / dx : 0.0;
        var beamY = group.BeamY1 + frac * (group.BeamY2 - group.BeamY1);

        // The number of stacked beams follows the group's shortest duration, so all stems in a
        // group reach the same outer beam.
        var beamCount  = BeamCountFor(group.MinDuration);
        var beamStroke = ss * RenderConstants.BeamThicknessInSpaces;
        var beamSpacing = ss * RenderConstants.BeamSpacingInSpaces;
        var beamStack  = BeamStackThicknessPx(beamCount, beamStroke, beamSpacing);

        double stemEnd, stemBase;
        // The stem runs from the far beam edge down to the lowest head (stem up), or from the
        // highest head down past the beam stack (stem down), so it spans both the chord and all
        // beams.
        if (group.StemUp)
        {
            stemEnd  = beamY - beamStack;
            stemBase = yBottom;
        }
        else
        {
            stemEnd  = yTop;
            stemBase = beamY + beamStack;
        }

        dc.DrawLine(_stemPen, new Point(stemX, stemEnd), new Point(stemX, stemBase));
    }

    // ════════════════════════════════════════════════════════════════════════
    //  Block: Notehead & staff grace notes
    // ════════════════════════════════════════════════════════════════════════

    private void DrawNotehead(IRenderSurface dc, string glyph,
        double slotX, double y, double bravuraSize, double dpi)
    {
        // The glyph is centred on (slotX, y), so callers pass the head centre rather than its left
        // edge.
        var ft = TextHelpers.Make(glyph, FontResources.Bravura, bravuraSize, InkBrush, dpi);
        GlyphPlacement.DrawSmuflCentered(dc, ft, slotX, y);
    }

    /// <summary>
    /// Draws one grace note before a main note whose GraceFret is set: its ledger lines, small
    /// head, stem, flag, optional slash, and then either a slide segment or a legato arc to the
    /// main head.
    /// </summary>
    private void DrawStaffGraceNote(
        IRenderSurface dc, Note note,
        double mainNoteX, double mainNoteY,
        double staffTop, double ss,
        double bravuraSize, double dpi,
        bool stemUp, Track track, KeySignature key, bool autoConcertKey)
    {
        // Without a grace fret there is nothing to draw. The pattern also extracts the fret for
        // the pitch conversion below.
        if (note.Effects.GraceFret is not int gf) return;

        // Small notehead to the left of the main note.
        var graceX   = mainNoteX - ss * 1.7;
        // The grace pitch is computed as an ordinary fretted note on the same string, with no
        // harmonic, so it ignores any harmonic on the main note.
        var (graceAst, _) = PitchConverter.ToStaffPosition(
            note.StringIndex, gf, HarmonicType.None, 0,
            track.Tuning, track.CapoFret, autoConcertKey, key);
        var graceY = StaffPitch.StepToY(graceAst, staffTop, ss);

        // Ledger lines for the grace note if needed
        DrawLedgerLines(dc, graceX, staffTop, ss, graceAst);

        // Grace notehead (black, half size).
        var graceNoteheadSize = bravuraSize * RenderConstants.GraceNoteheadScale;
        DrawNotehead(dc, Smufl.NoteheadBlack, graceX, graceY, graceNoteheadSize, dpi);

        // Grace stem
        var noteH      = ss * RenderConstants.NoteheadHalfWidthInSpaces;
        // The grace stem is offset half the main notehead half-width, to match the smaller head.
        var stemOffset = noteH * 0.5;

        double stemXG, stemEndYG;
        if (stemUp)
        {
            stemXG    = graceX + stemOffset;
            // The grace stem is a fixed 1.7 spaces long in the beat's stem direction, matching the
            // 1.7-space distance to the left of the main note.
            stemEndYG = graceY - ss * 1.7;
        }
        else
        {
            stemXG    = graceX - stemOffset;
            stemEndYG = graceY + ss * 1.7;
        }

        // A new thin pen is made for each grace note; it is shared by the stem and the slash.
        var stemPenG = MakePen(InkBrush, ss * 0.1);
        dc.DrawLine(stemPenG,
            new Point(stemXG, graceY), new Point(stemXG, stemEndYG));

        // Grace flag (flag8thUp / flag8thDown)
        var gfGlyph = stemUp ? Smufl.Flag8thUp : Smufl.Flag8thDown;
        var gfSize  = RenderConstants.GraceFlagGlyphSize;
        var gfFt    = TextHelpers.Make(gfGlyph, FontResources.Bravura, gfSize, InkBrush, dpi);
        // The flag is drawn with its SMuFL origin at the stem end, not centred like the noteheads.
        GlyphPlacement.DrawSmuflAtOrigin(dc, gfFt, stemXG, stemEndYG);

        // Slash for acciaccatura — thin diagonal from lower-left to upper-right
        // across the stem near its end. Skipped for "on the beat" graces.
        if (!note.Effects.GraceOnBeat)
        {
            // The slash spans a square of side one staff space, centred half a space back from the
            // stem end toward the head. Its two endpoints are slashH away in both X and Y.
            var slashH  = ss * 1.0 * 0.5;
            var slashCx = stemXG;
            var slashCy = stemUp ? stemEndYG + slashH : stemEndYG - slashH;
            dc.DrawLine(stemPenG, new Point(slashCx - slashH, slashCy + slashH),
                new Point(slashCx + slashH, slashCy - slashH));
        }

        // Slide segment, or connecting arc to the main note.
        if (note.Effects.GraceTransition == GraceTransition.Slide)
        {
            // A slide is a straight segment between the two noteheads with an "S" label;
            // nothing is drawn when the noteheads are too close together.
            var slidePen = new Pen(InkBrush, ss * 0.15);
            slidePen.Freeze();
            // The segment is trimmed by 0.4 spaces at each end so it does not touch either
            // notehead. The check below requires the heads to be at least twice that trim apart.
            var slideGap = ss * 0.4;
            var dxg = mainNoteX - graceX;
            var dyg = mainNoteY - graceY;
            var segDistance = Math.Sqrt(dxg * dxg + dyg * dyg);
            if (segDistance >= slideGap * 2.0)
            {
                // The unit direction vector from the grace head to the main head is used to pull
                // both segment ends inward by slideGap.
                var unitX = dxg / segDistance;
                var unitY = dyg / segDistance;
                var segStart = new Point(graceX + unitX * slideGap, graceY + unitY * slideGap);
                var segEnd = new Point(mainNoteX - unitX * slideGap, mainNoteY - unitY * slideGap);

                dc.DrawLine(slidePen, segStart, segEnd);

                var slideGlyphFt = TextHelpers.Make("S", FontResources.TextFont,
                    FontSizes.Tab.LegatoLabel, InkBrush, dpi,
                    weight: FontWeights.SemiBold);
                var slideGlyphHalfHeight = GlyphPlacement.GetVisualBounds(slideGlyphFt).Height * 0.5;
                // Extra vertical room for a sloped segment: half the glyph width scaled by the slope.
                var rotatedYExtent = Math.Abs(dyg / dxg) * slideGlyphFt.Width * 0.5;
                var segGap = ss * 0.1;
                var midX = (segStart.X + segEnd.X) * 0.5;
                var midY = (segStart.Y + segEnd.Y) * 0.5;
                // Stem up puts the "S" below the segment (larger Y), stem down puts it above. In
                // each case the label clears both the segment midpoint and the lower or higher of
                // the two heads plus half a space, whichever is further out.
                var labelCenterY = stemUp
                    ? Math.Max(midY + segGap + slideGlyphHalfHeight + rotatedYExtent,
                        Math.Max(graceY, mainNoteY) + ss * 0.5 + segGap + slideGlyphHalfHeight)
                    : Math.Min(midY - segGap - slideGlyphHalfHeight - rotatedYExtent,
                        Math.Min(graceY, mainNoteY) - ss * 0.5 - segGap - slideGlyphHalfHeight);
                GlyphPlacement.DrawSmuflCentered(dc, slideGlyphFt, midX, labelCenterY);
            }
        }
        else
        {
            // Any other transition draws an arc from grace to main head, curving on the stem side
            // given by stemUp.
            LegatoArcRenderer.DrawArc(dc, InkBrush,
                new Point(graceX, graceY), new Point(mainNoteX, mainNoteY), stemUp, ss);
            // The label is "H" when the grace fret is below the main fret and "P" when it is
            // above. Equal frets draw the arc with no label.
            if (note.Effects.GraceTransition == GraceTransition.HammerPull && gf != note.Fret)
            {
                var transGlyph = gf < note.Fret ? "H" : "P";
                var (apexX, apexY) = ComputeArcApex(graceX, graceY, mainNoteX, mainNoteY, ss, stemUp);
                DrawArcApexLabel(dc, transGlyph, apexX, apexY, ss, stemUp, InkBrush, dpi, FontSizes.Tab.LegatoLabel);
            }
        }
    }

    private void DrawStaffSlideInOut(IRenderSurface dc,
        Note note, double noteX, double y, double ss, double dpi, Brush brush)
    {
        // Uses its own frozen pen of 0.15 spaces, in the brush passed by the caller.
        var pen = new Pen(brush, ss * 0.15);
        pen.Freeze();

        var length   = ss * RenderConstants.SlideInOutLengthInSpaces;
        var noteH    = ss * RenderConstants.NoteheadHalfWidthInSpaces;
        var yOffset  = ss * RenderConstants.SlideInOutHalfHeightInSpaces;
        var stemGap  = ss * RenderConstants.SlideInOutGapInSpaces;

        // Slide-in (approach)
        if (note.Effects.SlideIn != SlideInType.None)
        {
            // The slide-in line ends a gap left of the head's left edge and extends a fixed length
            // further left.
            var x2 = noteX - noteH - stemGap;
            var x1 = x2 - length;
            // FromBelow draws the line below the head centre, rising from its far end toward the
            // head. Every other slide-in type mirrors it above. The multiplier sets how far the
            // far end sits from the centre line.
            var up  = note.Effects.SlideIn == SlideInType.FromBelow;
            var y1  = up ? y + yOffset * RenderConstants.SlideInStaffFarEndHalfHeightMultiplier : y - yOffset * RenderConstants.SlideInStaffFarEndHalfHeightMultiplier;
            var y2  = up ? y + yOffset : y - yOffset;
            dc.DrawLine(pen, new Point(x1, y1), new Point(x2, y2));
        }

        // Slide-out (departure)
        if (note.Effects.SlideOut != SlideOutType.None)
        {
            // The slide-out starts a gap right of the head's right edge. Downwards goes from above
            // the head centre to below it, and every other slide-out type rises instead.
            var x1 = noteX + noteH + stemGap;
            var x2 = x1 + length;
            if (note.Effects.SlideOut == SlideOutType.Downwards)
                dc.DrawLine(pen, new Point(x1, y - yOffset), new Point(x2, y + yOffset));
            else
                dc.DrawLine(pen, new Point(x1, y + yOffset), new Point(x2, y - yOffset));
        }
    }

    // ════════════════════════════════════════════════════════════════════════
    //  Block: Augmentation dot & rests
    // ════════════════════════════════════════════════════════════════════════

    private void DrawAugmentationDot(IRenderSurface dc,
        double cx, double cy, double bravuraSize, double dpi)
    {
        // U+E1E7 SMuFL augmentationDot, centered on (cx, cy).
        var ft = TextHelpers.Make(Smufl.AugmentationDot, FontResources.Bravura, bravuraSize, InkBrush, dpi);
        // The dot is centred on the given point, so callers choose the space (not the line) for
        // cy.
        GlyphPlacement.DrawSmuflCentered(dc, ft, cx, cy);
    }

    /// <summary>
    /// Durations not listed here fall back to the quarter rest glyph.
    /// </summary>
    private static string RestGlyphFor(DurationBase d) => d switch
    {
        DurationBase.Whole          => Smufl.RestWhole, // restWhole
        DurationBase.Half           => Smufl.RestHalf, // restHalf
        DurationBase.Quarter        => Smufl.RestQuarter, // restQuarter
        DurationBase.Eighth         => Smufl.Rest8th, // rest8th
        DurationBase.Sixteenth      => Smufl.Rest16th, // rest16th
        DurationBase.ThirtySecond   => Smufl.Rest32nd, // rest32nd
        DurationBase.SixtyFourth    => Smufl.Rest64th, // rest64th
        _                           => Smufl.RestQuarter
    };

    /// <summary>
    /// Draws one rest at the voice's vertical offset and returns nothing. The drawn bounds are kept
    /// only to place any dots to the right of the glyph.
    /// </summary>
    private void DrawRest(IRenderSurface dc, DurationBase d, int dots,
        double slotX, double staffTop, double ss, double bravuraSize, double dpi, int voiceOffset)
    {
        var glyph = RestGlyphFor(d);
        // Rest glyphs use the fixed RenderConstants.GlyphSize, while the dots below use the
        // caller's bravuraSize.
        var ft = TextHelpers.Make(glyph, FontResources.Bravura, RenderConstants.GlyphSize, InkBrush, dpi);

        Rect bounds;
        if (d == DurationBase.Whole)
        {
            // Hangs below the line one space above the centre line.
            var y = StaffPitch.StepToY(StaffPitch.WholeRestHangStep + voiceOffset, staffTop, ss);
            // The whole rest is anchored by its visual top, so it hangs from that step.
            // voiceOffset moves the anchor by whole steps for multi-voice layouts.
            bounds = GlyphPlacement.DrawSmuflCenteredX(dc, ft, slotX, y, BravuraAnchor.VisualTop);
        }
        else if (d == DurationBase.Half)
        {
            // Sits on the centre line.
            var y = StaffPitch.StepToY(StaffPitch.HalfRestSitStep + voiceOffset, staffTop, ss);
            // The half rest is anchored by its visual bottom, so it sits on that step.
            bounds = GlyphPlacement.DrawSmuflCenteredX(dc, ft, slotX, y, BravuraAnchor.VisualBottom);
        }
        else
        {
            var y = StaffPitch.StepToY(StaffPitch.MiddleLineStep + voiceOffset, staffTop, ss);
            // All shorter rests are centred on the middle line, shifted by the voice offset.
            bounds = GlyphPlacement.DrawSmuflCentered(dc, ft, slotX, y);
        }

        if (dots > 0)
        {
            var dotGap = ss * RenderConstants.AugmentationDotSpacingInSpaces;
            // Rest dots sit one step above the middle line (plus the voice offset), in a space,
            // whatever the rest type.
            var dotRowY = StaffPitch.StepToY(StaffPitch.MiddleLineStep + voiceOffset + 1, staffTop, ss);
            // If the drawn bounds have no height, the dot column falls back to half the text width
            // right of slotX, then adds the same offset used for note dots.
            var dotX    = (bounds.Height > 0 ? bounds.Right : slotX + ft.Width * 0.5) + ss * RenderConstants.AugmentationDotOffsetInSpaces;
            for (int i = 0; i < dots; i++)
            {
                DrawAugmentationDot(dc, dotX, dotRowY, bravuraSize, dpi);
                dotX += dotGap;
            }
        }
    }
}
