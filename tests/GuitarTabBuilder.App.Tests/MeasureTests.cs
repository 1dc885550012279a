/*
 * Drives the note editor's measure-level and score-wide commands on small documents and checks the
 * measure and score model afterwards. Covered areas are inserting and deleting measures, system
 * break flags, tempo, time, key and swing changes, markers, repeats, voltas and jumps, hidden
 * rests, beam breaks, lyrics, and score properties. Several tests read the undo depth before and
 * after repeating a setting, to show that an edit which changes nothing records no undo step. One
 * test also changes the static PageMetrics, so it resets it in a finally block.
 */
using GuitarTabBuilder.App.Rendering;
using GuitarTabBuilder.Core.Style;

namespace GuitarTabBuilder.App.Tests;

/// <summary>Measure-level jobs, score-wide settings and system layout.</summary>
public class MeasureTests
{
    /// <summary>
    /// Short aliases keep the beat lists in the tests readable.
    /// </summary>
    private const DurationBase Q = DurationBase.Quarter, E = DurationBase.Eighth;

    private static Measure[] Bars(int n) => Enumerable.Range(0, n).Select(i => Measure(Beat(Q, (0, i)))).ToArray();

    private static List<Measure> Measures(ScoreDocument doc) => doc.Score.Tracks[0].Measures;

    [Fact]
    public void Measures_are_inserted_at_the_cursor_and_deleting_them_all_keeps_one_empty()
    {
        var (doc, ed) = Open(Bars(2));

        // A new empty measure goes in after the cursor measure at index 1, and the cursor moves
        // onto it.
        ed.InsertMeasureAfter();
        Assert.Equal(3, Measures(doc).Count);
        Assert.Empty(doc.Beats(1));
        Assert.Equal(1, doc.Cursor.MeasureIndex);
        doc.At(2, 0);
        // The cursor is on index 2, which is the original measure 1 with fret 1. Inserting before
        // it pushes that measure to index 3 and leaves the cursor on the new measure at 2.
        ed.InsertMeasureBefore();
        Assert.Equal(4, Measures(doc).Count);
        Assert.Equal((2, 1), (doc.Cursor.MeasureIndex, doc.Note(3, 0).Fret));

        // With no selection set, one measure is removed: 4 becomes 3.
        ed.DeleteSelectedMeasures();
        Assert.Equal(3, Measures(doc).Count);
        // Deleting every remaining measure still leaves the track with one empty measure, and the
        // selection is cleared because it no longer points anywhere.
        doc.Selection = SelectionRange.FromTwoPoints(0, 0, 2, 0);
        ed.DeleteSelectedMeasures();
        Assert.Single(Measures(doc));
        Assert.Empty(doc.Beats(0));
        Assert.Null(doc.Selection);
    }

    [Fact]
    public void System_layout_grows_shrinks_fixes_and_resets_through_measure_flags()
    {
        var (doc, ed) = Open(Bars(8));
        var m = Measures(doc);
        // The arguments to the system calls below are a first measure and a measure count: (4, 2)
        // is the system 4-5 and (0, 3) is the system 0-2.
        bool Break(int i) => m[i].SystemBreakBefore;

        // The system 4-5 takes in measure 6; 7 starts the next one.
        ed.GrowSystemByOne(4, 2);
        Assert.True(Break(4) && m[6].KeepWithPrevious && !Break(6) && Break(7));
        // The system 0-2 gives measure 2 to the next one.
        ed.ShrinkSystemByOne(0, 3);
        Assert.True(Break(2));
        // Resetting the system 4-6 clears the flags inside it (the break at 5 and the keep at 6)
        // but leaves the break at 4 that starts it.
        ed.ResetSystemLayoutFlags(4, 3);
        Assert.True(Break(4) && !Break(5) && !m[6].KeepWithPrevious);

        // ApplyFixedMeasuresPerSystemAll also writes the static PageMetrics, so the finally block
        // must restore it, or later tests would lay out with 3 measures per system.
        try
        {
            ed.ApplyFixedMeasuresPerSystemAll(3);
            // Three per system over 8 measures gives systems 0-2, 3-5 and 6-7. Measure 0 needs no
            // flag, so the breaks are at 3 and 6, and every KeepWithPrevious from the earlier
            // steps is cleared.
            Assert.Equal([3, 6], Enumerable.Range(0, 8).Where(Break));
            Assert.DoesNotContain(m, x => x.KeepWithPrevious);
            Assert.Equal(3, doc.Score.Stylesheet.MeasuresPerSystem);
            Assert.Equal(3, PageMetrics.MeasuresPerSystem);

            // From measure 4 in twos, keeping the system that began at 2 above it.
            ed.ApplyFixedMeasuresPerSystemFromMeasure(4, 2, [2]);
            Assert.Equal([2, 4, 6], Enumerable.Range(0, 8).Where(Break));
            // KeepWithPrevious on 1 and 3 pins the systems 0-1 and 2-3 in front of measure 4, so
            // only 4-5 and 6-7 are laid out in twos.
            Assert.Equal([1, 3], Enumerable.Range(0, 8).Where(i => m[i].KeepWithPrevious));
        }
        finally
        {
            PageMetrics.ApplyStylesheet(new Stylesheet());
        }

        // The return value reports whether any flag was cleared, so a second call on an already
        // clean score returns false.
        Assert.True(ed.ResetAllSystemLayoutFlags());
        Assert.DoesNotContain(m, x => x.SystemBreakBefore || x.KeepWithPrevious);
        Assert.False(ed.ResetAllSystemLayoutFlags());
    }

    [Fact]
    public void Tempo_time_key_and_swing_changes_are_stored_and_carry_forward()
    {
        // Measure 0 has two quarters, so its second slot starts at 1/4. The third measure is empty
        // and only gives something to look up "before measure 2".
        var (doc, ed) = Open(Measure(Beat(Q, (0, 0)), Beat(Q, (0, 2))), Measure(Beat(Q, (0, 1))), new Measure());

        // The tempo change is stored on the beat that starts at the slot's time position, here
        // beat 1 of measure 0.
        ed.SetTempoChangeAtTimePosition(0, ed.GetSlotTimePosition(0, 1), 140);
        Assert.Equal(140, doc.Beats(0)[1].TempoChange);
        Assert.Equal(140, ed.GetEffectiveTempoBefore(1));
        // Just before 1/4 in measure 0 the change has not yet taken effect, so the score's
        // starting tempo of 100 applies.
        Assert.Equal(100, ed.GetEffectiveTempoBeforeSlot(0, new Rational(1, 4)));
        // Passing null removes the change at that position rather than storing a value.
        ed.SetTempoChangeAtTimePosition(0, new Rational(1, 4), null);
        Assert.Null(doc.Beats(0)[1].TempoChange);

        ed.SetMeasureTimeSignatureChange(1, new TimeSignature(3, 4));
        ed.SetMeasureKeySignatureChange(1, new KeySignature(2));
        ed.SetMeasureSwingFeelChange(1, SwingFeelKind.SwingTriplet);
        Assert.Equal(new TimeSignature(3, 4), ed.GetEffectiveTimeSignatureBefore(2));
        // Before measure 1 the new 3/4 does not yet apply, so the effective signature is still the
        // score's 4/4.
        Assert.Equal(TimeSignature.FourFour, ed.GetEffectiveTimeSignatureBefore(1));
        Assert.Equal(SwingFeelKind.SwingTriplet, ed.GetEffectiveSwingFeelBefore(2));
        doc.At(1, 0);
        Assert.Equal(new KeySignature(2), ed.CurrentEffectiveKeySignature());

        // Setting what is already there records nothing.
        int depth = doc.UndoDepth();
        ed.SetMeasureSwingFeelChange(1, SwingFeelKind.SwingTriplet);
        ed.SetMeasureTimeSignatureChange(1, new TimeSignature(3, 4));
        // There is no tempo change at 0 in measure 0, so clearing it changes nothing.
        ed.SetTempoChangeAtTimePosition(0, Rational.Zero, null);
        Assert.Equal(depth, doc.UndoDepth());
    }

    [Fact]
    public void Markers_repeats_voltas_jumps_and_signs_are_set_on_the_cursor_measure()
    {
        var (doc, ed) = Open(Bars(2));
        doc.At(1, 0);
        var m = Measures(doc)[1];

        ed.SetCurrentMeasureRehearsalText("A");
        ed.SetCurrentMeasureSectionName("Chorus");
        ed.SetCurrentMeasureRehearsalText("B");
        // A measure keeps one rehearsal letter: setting "B" replaced "A" instead of adding a
        // second marker, while the section name stays as its own marker.
        Assert.Equal([(MeasureMarkerKind.SectionName, "Chorus"), (MeasureMarkerKind.RehearsalLetter, "B")],
            m.Markers.Select(x => (x.Kind, x.Text)));
        // An empty text removes the rehearsal marker, so the getter returns null and the section
        // name is untouched.
        ed.SetCurrentMeasureRehearsalText("");
        Assert.Null(ed.GetCurrentMeasureRehearsalText());
        Assert.Equal("Chorus", ed.GetCurrentMeasureSectionName());

        ed.ToggleCurrentMeasureRepeatStart();
        ed.ToggleCurrentMeasureRepeatEnd();
        // Turning the repeat end on gives the default of 2 passes.
        Assert.Equal((true, true, 2), (m.RepeatStart, m.RepeatEnd, m.RepeatEndPasses));
        ed.SetCurrentMeasureRepeatEnd(3);
        Assert.Equal(3, m.RepeatEndPasses);
        // A pass count of 0 turns the repeat end off, and the stored count falls back to 2.
        ed.SetCurrentMeasureRepeatEnd(0);
        Assert.Equal((false, 2), (m.RepeatEnd, m.RepeatEndPasses));

        ed.ToggleCurrentMeasureVoltaNumber(2);
        ed.ToggleCurrentMeasureVoltaNumber(1);
        // Volta number 0 is ignored, and the numbers are kept in ascending order whatever order
        // they were toggled in.
        ed.ToggleCurrentMeasureVoltaNumber(0);
        Assert.Equal([1, 2], m.VoltaNumbers);
        ed.ToggleCurrentMeasureVoltaNumber(2);
        Assert.Equal([1], ed.CurrentMeasureVoltaNumbers());
        ed.ClearCurrentMeasureVoltaNumbers();
        Assert.Empty(m.VoltaNumbers);

        ed.SetCurrentMeasureJump(JumpDirectiveKind.DalSegnoAlCoda);
        ed.SetCurrentMeasureSectionMark(SectionMarkKind.Segno);
        // The to-coda directive is a flags value, so both targets can be set at once and read back
        // together.
        ed.SetCurrentMeasureToCodaDirective(ToCodaDirectiveKind.ToCoda | ToCodaDirectiveKind.ToDoubleCoda);
        Assert.Equal((JumpDirectiveKind.DalSegnoAlCoda, SectionMarkKind.Segno), (m.JumpDirective, m.SectionMark));
        Assert.Equal(ToCodaDirectiveKind.ToCoda | ToCodaDirectiveKind.ToDoubleCoda, ed.CurrentMeasureToCodaDirective());
        // All of these commands touched only the cursor measure.
        Assert.False(Measures(doc)[0].RepeatStart);
    }

    [Fact]
    public void Rest_glyphs_hide_and_show_per_beat_per_measure_and_per_voice()
    {
        // The melody holds a rest, a note and a rest, and the bass voice gets a half-note rest of
        // its own.
        var m = Measure(Beat(Q), Beat(Q, (0, 2)), Beat(Q));
        m.BassBeats = [Beat(DurationBase.Half)];
        var (doc, ed) = Open(m, Measure(Beat(Q)));
        var (r0, note, r2, bass) = (doc.Beats(0)[0], doc.Beats(0)[1], doc.Beats(0)[2], doc.Beats(0, Voice.Bass)[0]);

        Assert.True(ed.CanHideRestTargets());
        ed.HideRestTargets();
        Assert.True(r0.HideRestGlyph);
        Assert.True(ed.CanShowRestTargets());
        ed.ShowRestTargets();
        Assert.False(r0.HideRestGlyph);

        // Only measure 0 is affected. It hides every rest in both voices, and no beat that carries
        // a note, and nothing in measure 1, is changed.
        ed.HideAllRestsInSelectedMeasures();
        Assert.True(r0.HideRestGlyph && r2.HideRestGlyph && bass.HideRestGlyph);
        Assert.False(note.HideRestGlyph || doc.Beats(1)[0].HideRestGlyph);
        ed.ShowAllHiddenRestsInSelectedMeasures();
        Assert.False(r2.HideRestGlyph);
        // The flag is set directly on a beat outside the selection to show that
        // ClearAllIndividualRestHidden works across the whole score.
        doc.Beats(1)[0].HideRestGlyph = true;
        ed.ClearAllIndividualRestHidden();
        Assert.False(doc.Beats(1)[0].HideRestGlyph);

        // Hiding a voice's rests is a score-wide flag, separate from the per-beat flags, and it is
        // kept per voice.
        ed.SetHideVoiceRests(Voice.Bass, true);
        Assert.True(doc.Score.HideBassRests);
        Assert.False(doc.Score.HideMelodyRests);
    }

    [Fact]
    public void Beam_break_is_offered_between_eighths_of_one_beat_and_toggles_them()
    {
        // Four eighths fill two quarter beats, so beats 0-1 and 2-3 are each beamed as a pair.
        var (doc, ed) = Open(Measure(Beat(E, (0, 1)), Beat(E, (0, 2)), Beat(E, (0, 3)), Beat(E, (0, 4))));
        doc.At(0, 1);

        Assert.True(ed.CanShowBeamMenu());
        // The state describes the beam between the cursor beat and the one before it, which is the
        // BeamBreakBefore flag on beat 1.
        Assert.Equal(NoteEditor.BeamBreakState.AllJoined, ed.GetBeamBreakStateInRange());
        ed.SetBeamBreakInRange(true);
        Assert.True(doc.Beats(0)[1].BeamBreakBefore);
        Assert.Equal(NoteEditor.BeamBreakState.AllBroken, ed.GetBeamBreakStateInRange());
        ed.SetBeamBreakInRange(false);
        Assert.False(doc.Beats(0)[1].BeamBreakBefore);
        // The third eighth starts the next quarter: there is no beam to break.
        doc.At(0, 2);
        Assert.False(ed.CanShowBeamMenu());
    }

    [Fact]
    public void Lyrics_are_set_per_measure_and_an_empty_text_clears_them()
    {
        var (doc, ed) = Open(Bars(2));

        ed.SetMeasureLyric(1, "la la");
        Assert.Equal("la la", Measures(doc)[1].Lyric);
        // An empty lyric is stored as null rather than as an empty string.
        ed.SetMeasureLyric(1, "");
        Assert.Null(Measures(doc)[1].Lyric);
        int depth = doc.UndoDepth();
        // The lyric is already null, so setting null records no undo step.
        ed.SetMeasureLyric(1, null);
        Assert.Equal(depth, doc.UndoDepth());
    }

    [Fact]
    public void Score_properties_stylesheet_header_display_and_dynamics_display_are_set_and_undone()
    {
        var (doc, ed) = Open(Bars(1));
        var credits = new List<CreditLine> { new() { Label = "Music by", Name = "Hana Sato" } };

        ed.UpdateScoreProperties(new ScoreSettings("Evening", credits, "Evening by Hana", "(c) 2026", 88,
            new TimeSignature(3, 4), new KeySignature(-1), TuningPresets.DropD, 2, true,
            SwingFeelKind.SwingDotted, GuitarTimbre.Nylon));
        var s = doc.Score;
        Assert.Equal(("Evening", "Evening by Hana", "(c) 2026", 88.0), (s.Title, s.RunningHeader, s.FirstPageFooter, s.Tempo));
        Assert.Equal((new TimeSignature(3, 4), new KeySignature(-1), true, SwingFeelKind.SwingDotted),
            (s.TimeSignature, s.KeySignature, s.AutoConcertKey, s.SwingFeel));
        Assert.Equal((TuningPresets.DropD, 2, GuitarTimbre.Nylon), (s.Tracks[0].Tuning, s.Tracks[0].CapoFret, s.Tracks[0].Timbre));
        Assert.Equal("Hana Sato", s.Credits.Single().Name);
        // The credits are copied into the score, so later edits to the caller's list or its items
        // do not reach it.
        Assert.NotSame(credits[0], s.Credits[0]);

        var style = new Stylesheet { MeasuresPerSystem = 2 };
        ed.SetStylesheet(style);
        // The stylesheet, on the other hand, is stored as the same instance that was passed in.
        Assert.Same(style, doc.Score.Stylesheet);
        ed.SetHeaderDisplay(h => h.ShowTempo = false, "Hide tempo");
        Assert.False(doc.Score.HeaderDisplay.ShowTempo);
        ed.SetShowDynamics(false);
        Assert.False(doc.Score.ShowDynamics);
        int depth = doc.UndoDepth();
        ed.SetShowDynamics(false);
        Assert.Equal(depth, doc.UndoDepth());

        // Four undo steps match the four recorded edits: properties, stylesheet, header display
        // and dynamics. The repeated SetShowDynamics added none, so four undos bring back the
        // title "Test", tempo 100, 4 measures per system and both display flags on.
        for (int i = 0; i < 4; i++) ed.Undo();
        Assert.Equal(("Test", 100.0, 4, true, true), (doc.Score.Title, doc.Score.Tempo,
            doc.Score.Stylesheet.MeasuresPerSystem, doc.Score.HeaderDisplay.ShowTempo, doc.Score.ShowDynamics));
    }
}
