/*
 * Each test drives NoteEditor entry commands on a document from Edit.Open and checks the beats,
 * the cursor and the undo history they leave. The cursor is placed by slot, so an index can point
 * at empty time after the last beat, where entry creates beats and rests as needed.
 */
namespace GuitarTabBuilder.App.Tests;

/// <summary>Note entry from the keyboard: frets, cursor, durations, rests and voices.</summary>
public class EntryTests
{
    private const DurationBase Q = DurationBase.Quarter, E = DurationBase.Eighth, H = DurationBase.Half;

    [Fact]
    public void Digits_enter_one_and_two_digit_frets_and_a_move_starts_a_new_fret()
    {
        var (doc, ed) = Open(new Measure());

        // On an empty measure the first digit creates a beat of the cursor's default quarter; the
        // second digit joins the first to make 12.
        ed.InputFretDigit(1);
        ed.InputFretDigit(2);
        Assert.Equal(12, doc.Note(0, 0).Fret);
        Assert.Equal(Q, doc.Beats(0)[0].Duration.Base);
        // 12 then 5 would be 125, past fret 24: the digit starts the fret again.
        ed.InputFretDigit(5);
        Assert.Equal(5, doc.Note(0, 0).Fret);

        ed.MoveCursorString(1);
        ed.InputFretDigit(3);
        ed.MoveCursorString(-1);
        // After moving away and back, 7 replaces the fret instead of joining the 5.
        ed.InputFretDigit(7);
        Assert.Equal(7, doc.Note(0, 0).Fret);
        Assert.Equal(3, doc.Note(0, 0, 1).Fret);
        Assert.True(doc.IsModified);
    }

    [Fact]
    public void Digit_past_the_content_fills_the_gap_with_rests_beat_step_first()
    {
        var (doc, ed) = Open(Measure(Beat(E, (0, 1))));
        // Slots: 0, 1/8 (end of content), 1/4, 1/2, 3/4.
        doc.At(0, 4);
        // The gap from 1/8 to 3/4 is 5/8, filled as quarter, quarter, eighth before the new
        // quarter note.
        ed.InputFretDigit(0);

        var beats = doc.Beats(0);
        Assert.Equal([E, Q, Q, E, Q], beats.Select(b => b.Duration.Base));
        Assert.Equal([false, true, true, true, false], beats.Select(b => b.IsRest));
        Assert.Equal(0, doc.Note(0, 4).Fret);
    }

    [Fact]
    public void Cursor_moves_by_time_into_gaps_and_on_into_a_new_measure()
    {
        var (doc, ed) = Open(Measure(Beat(Q, (0, 0)), Beat(H, (0, 2))));
        var c = doc.Cursor;

        ed.MoveCursorBeat(1);
        Assert.Equal((0, 1), (c.MeasureIndex, c.BeatIndex));
        // Past the half note the cursor stops on the empty last quarter and takes the half's duration.
        ed.MoveCursorBeat(1);
        Assert.Equal((0, 3, H), (c.MeasureIndex, c.BeatIndex, c.CurrentDuration));
        // Moving past the end of the last measure appends a measure, and the entry duration there
        // is Quarter.
        ed.MoveCursorBeat(1);
        Assert.Equal((1, 0, Q), (c.MeasureIndex, c.BeatIndex, c.CurrentDuration));
        Assert.Equal(2, doc.Score.Tracks[0].Measures.Count);
        // Left from an empty measure lands on the last beat of the one before.
        ed.MoveCursorBeat(-1);
        Assert.Equal((0, 1), (c.MeasureIndex, c.BeatIndex));

        // String moves clamp to 0 through 5.
        ed.MoveCursorString(-1);
        Assert.Equal(0, c.StringIndex);
        ed.MoveCursorString(9);
        Assert.Equal(5, c.StringIndex);
    }

    [Fact]
    public void Durations_dots_and_tuplets_change_the_beat_under_the_cursor()
    {
        var (doc, ed) = Open(Measure(Beat(Q, (0, 3)), Beat(Q, (0, 5))));
        var beat = () => doc.Beats(0)[0].Duration;

        ed.SetDuration(E);
        Assert.Equal(E, beat().Base);
        Assert.Equal(E, doc.Cursor.CurrentDuration);
        // Dots go 0, 1, then 2 with the double-dot toggle.
        ed.ToggleDots();
        Assert.Equal(1, beat().Dots);
        ed.ToggleDoubleDot();
        Assert.Equal(2, beat().Dots);
        // A double-dotted beat becomes single-dotted, not plain.
        ed.ToggleDots();
        Assert.Equal(1, beat().Dots);
        // Shorter and longer change the base only and stop at the ends.
        ed.DurationShorter();
        Assert.Equal((DurationBase.Sixteenth, 1), (beat().Base, beat().Dots));
        // Sixteenth reaches Whole after four steps, and the two extra steps have no effect.
        for (int i = 0; i < 6; i++) ed.DurationLonger();
        Assert.Equal(DurationBase.Whole, beat().Base);

        // Toggling the same tuplet twice sets and then removes it.
        ed.ToggleTuplet(Tuplet.Triplet);
        Assert.Equal(Tuplet.Triplet, beat().Tuplet);
        ed.ToggleTuplet(Tuplet.Triplet);
        Assert.Null(beat().Tuplet);
    }

    [Fact]
    public void Tuplet_on_a_range_is_offered_for_whole_groups_and_toggles_every_beat()
    {
        var (doc, ed) = Open(Measure(Beat(E, (0, 1)), Beat(E, (0, 2)), Beat(E, (0, 3)), Beat(E, (0, 4))));
        doc.Selection = SelectionRange.FromTwoPoints(0, 0, 0, 2);

        // Three eighths make a whole triplet group, but no quintuplet is offered.
        Assert.True(ed.IsTupletEnabledForCurrentSelection(Tuplet.Triplet));
        Assert.False(ed.IsTupletEnabledForCurrentSelection(Tuplet.Quintuplet));
        ed.ToggleTuplet(Tuplet.Triplet);
        // Only the three selected beats get the triplet; beat 3 keeps none.
        Assert.Equal([Tuplet.Triplet, Tuplet.Triplet, Tuplet.Triplet, null], doc.Beats(0).Select(b => b.Duration.Tuplet));
        ed.ToggleTuplet(Tuplet.Triplet);
        Assert.All(doc.Beats(0), b => Assert.Null(b.Duration.Tuplet));
    }

    [Fact]
    public void Rest_toggle_clears_the_notes_and_blank_beat_inserts_a_rest_of_the_same_length()
    {
        var (doc, ed) = Open(Measure(Beat(Q, (0, 3), (1, 5)), Beat(H, (0, 2))));

        ed.ToggleRest();
        // Making a rest removes both notes; toggling back clears the rest flag.
        Assert.True(doc.Beats(0)[0].IsRest);
        Assert.Empty(doc.Beats(0)[0].Notes);
        ed.ToggleRest();
        Assert.False(doc.Beats(0)[0].IsRest);
        // On the empty last quarter a rest beat is created.
        doc.At(0, 3);
        // Slot 3 is the empty last quarter after the quarter and half, so a third beat is created
        // as a rest.
        ed.ToggleRest();
        Assert.Equal(3, doc.Beats(0).Count);
        Assert.True(doc.Beats(0)[2].IsRest);

        doc.At(0, 1);
        // A rest as long as the half note at the cursor is inserted before it, the half moves to
        // index 2 and the cursor stays on the new beat.
        ed.InsertBlankBeatBefore();
        Assert.Equal([Q, H, H, Q], doc.Beats(0).Select(b => b.Duration.Base));
        Assert.True(doc.Beats(0)[1].IsRest);
        Assert.Equal(2, doc.Note(0, 2).Fret);
        Assert.Equal(1, doc.Cursor.BeatIndex);
    }

    [Fact]
    public void Backspace_removes_the_note_then_the_emptied_beat()
    {
        var (doc, ed) = Open(Measure(Beat(Q, (0, 3)), Beat(Q, (0, 5))));

        // The first press removes the only note, leaving a rest; the second removes that beat, and
        // the next one moves to index 0.
        ed.Backspace();
        Assert.True(doc.Beats(0)[0].IsRest);
        ed.Backspace();
        Assert.Single(doc.Beats(0));
        Assert.Equal(5, doc.Note(0, 0).Fret);
    }

    [Fact]
    public void Voices_cycle_bass_melody_other_all_and_can_be_picked_directly()
    {
        var (doc, ed) = Open(Measure(Beat(Q, (0, 3))));
        var c = doc.Cursor;

        // From Melody the order forward is Other, all voices, Bass; backward from Bass wraps to
        // all voices.
        ed.CycleVoice(1);
        Assert.Equal((Voice.Other, false), (c.CurrentVoice, c.ShowAllVoices));
        ed.CycleVoice(1);
        Assert.True(c.ShowAllVoices);
        ed.CycleVoice(1);
        Assert.Equal((Voice.Bass, false), (c.CurrentVoice, c.ShowAllVoices));
        ed.CycleVoice(-1);
        Assert.True(c.ShowAllVoices);

        ed.SetCurrentVoice(Voice.Bass);
        Assert.Equal((Voice.Bass, false), (c.CurrentVoice, c.ShowAllVoices));
        // Entry in the bass voice creates a bass beat and leaves the melody note unchanged.
        ed.InputFretDigit(7);
        Assert.Equal(7, doc.Beats(0, Voice.Bass)[0].Notes[0].Fret);
        Assert.Equal(3, doc.Note(0, 0).Fret);

        doc.Selection = SelectionRange.FromTwoPoints(0, 0, 0, 1);
        // Switching to all voices drops the beat selection.
        ed.SetShowAllVoices();
        Assert.True(c.ShowAllVoices);
        Assert.Null(doc.Selection);
    }

    [Fact]
    public void All_voices_view_refuses_note_edits()
    {
        var (doc, ed) = Open(Measure(Beat(Q, (0, 3))));
        ed.SetShowAllVoices();
        // Undo depth before and after shows that none of the five commands recorded an edit.
        int entries = doc.UndoDepth();

        ed.InputFretDigit(5);
        ed.SetDuration(E);
        ed.ToggleRest();
        ed.ToggleAccent();
        ed.Backspace();

        Assert.Equal(3, doc.Note(0, 0).Fret);
        Assert.Equal(Q, doc.Beats(0)[0].Duration.Base);
        Assert.False(doc.Note(0, 0).Effects.Accent);
        Assert.Equal(entries, doc.UndoDepth());
    }

    [Fact]
    public void Switching_voice_moves_the_cursor_to_the_start_of_the_new_voice_beat()
    {
        var melody = Measure(Beat(Q, (0, 3)), Beat(Q, (0, 5)));
        melody.BassBeats = [Beat(H, (5, 0))];
        var (doc, ed) = Open(melody);
        doc.At(0, 1);

        // Melody beat 1 starts at 1/4, inside the bass half note from 0, so the cursor moves to
        // bass beat 0.
        ed.SetCurrentVoice(Voice.Bass);
        Assert.Equal(0, doc.Cursor.BeatIndex);
    }
}
