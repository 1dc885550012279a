/*
 * Drives a NoteEditor over small scores and checks frets, cursor position, selections and undo
 * depth after each command. ClipboardData is static, so the constructor empties it. Because xUnit
 * builds a new class instance per test, each test starts with an empty clipboard. Frets reduces a
 * voice of a measure to one number per beat, so one assert can compare a whole measure.
 */
namespace GuitarTabBuilder.App.Tests;

/// <summary>Undo/redo, the in-app clipboard and deleting selections. ClipboardData is static: its tests stay in this class.</summary>
public class ClipboardTests
{
    private const DurationBase Q = DurationBase.Quarter;

    public ClipboardTests() => ClipboardData.Clear();

    private static (ScoreDocument, NoteEditor) FourFrets() =>
        Open(Measure(Beat(Q, (0, 1)), Beat(Q, (0, 2)), Beat(Q, (0, 3)), Beat(Q, (0, 4))));

    /// <summary>
    /// A beat with no notes reads -1, so an emptied beat shows in the list apart from any fret.
    /// </summary>
    private static IEnumerable<int> Frets(ScoreDocument doc, int measure, Voice voice = Voice.Melody) =>
        doc.Beats(measure, voice).Select(b => b.Notes.Count == 0 ? -1 : b.Notes[0].Fret);

    [Fact]
    public void Undo_and_redo_restore_the_score_and_cursor_and_a_new_edit_drops_the_redo()
    {
        var (doc, ed) = Open(new Measure());
        ed.InputFretDigit(5);
        ed.MoveCursorString(2);
        ed.InputFretDigit(3);
        ed.ToggleAccent();
        // The window follows the replaced score through these two events.
        var (scoreSwaps, cursorMoves) = (0, 0);
        doc.PropertyChanged += (_, e) => scoreSwaps += e.PropertyName == nameof(doc.Score) ? 1 : 0;
        doc.Cursor.Changed += () => cursorMoves++;

        // Three steps were recorded: the fret 5, the fret 3 and the accent. The string move made
        // no step of its own, so three undos reach the empty measure.
        ed.Undo();
        Assert.False(doc.Fx(0, 0, 2).Accent);
        // One undo raises exactly one of each event.
        Assert.Equal((1, 1), (scoreSwaps, cursorMoves));
        ed.Undo();
        Assert.Equal(5, doc.Note(0, 0).Fret);
        Assert.Equal(2, doc.Cursor.StringIndex);
        ed.Undo();
        Assert.Empty(doc.Beats(0));
        Assert.Equal(0, doc.Cursor.StringIndex);
        Assert.False(ed.CanUndo);
        Assert.True(doc.IsModified);
        ed.Redo();
        Assert.Equal(5, doc.Note(0, 0).Fret);
        Assert.True(ed.CanRedo);

        // A fresh edit after a redo clears the redo stack, and the next undo steps back to the
        // redone fret 5.
        ed.InputFretDigit(7);
        Assert.False(ed.CanRedo);
        ed.Undo();
        Assert.Equal(5, doc.Note(0, 0).Fret);
    }

    [Fact]
    public void A_command_that_changes_nothing_records_no_undo_step()
    {
        var (doc, ed) = FourFrets();
        doc.At(0, 0, 3);

        // The clipboard is empty here, and none of these commands may push an undo step.
        ed.ToggleAccent();
        ed.ToggleTie();
        ed.SetSlideNone();
        ed.PasteOverwrite();
        ed.PasteInsert();
        ed.MoveCursorBeat(-1);
        // The beat is removed straight from the list, outside the editor, so this records no step
        // either.
        doc.Beats(0).RemoveAt(3);
        doc.At(0, 3);
        Assert.False(ed.CanInsertBlankBeat());
        ed.InsertBlankBeatBefore();
        Assert.Equal(0, doc.UndoDepth());
        doc.At(0, 0);
        ed.SetDynamics(DynamicsKind.F);
        Assert.Equal(1, doc.UndoDepth());
    }

    [Fact]
    public void Copy_then_paste_overwrites_the_same_length_and_paste_insert_pushes_beats_on()
    {
        var (doc, ed) = FourFrets();
        doc.At(0, 1);
        Assert.True(ed.CopySelection());
        Assert.True(ClipboardData.HasBeats);

        doc.At(0, 3);
        // The clipboard holds beat 1 (fret 2). Overwriting at beat 3 gives 1, 2, 3, 2, leaves the
        // cursor on beat 3 and stores a copy rather than the same object.
        ed.PasteOverwrite();
        Assert.Equal([1, 2, 3, 2], Frets(doc, 0));
        Assert.Equal(3, doc.Cursor.BeatIndex);
        Assert.NotSame(doc.Beats(0)[1], doc.Beats(0)[3]);

        doc.At(0, 0);
        // Inserting at beat 0 pushes the beats right and moves the cursor past the pasted beat, to
        // 1.
        ed.PasteInsert();
        Assert.Equal([2, 1, 2, 3, 2], Frets(doc, 0));
        Assert.Equal(1, doc.Cursor.BeatIndex);

        // With a selection on the cursor measure the overwrite replaces exactly the selected beats.
        doc.Selection = SelectionRange.FromTwoPoints(0, 2, 0, 4);
        // Beats 2 to 4 of the five give way to the one clipboard beat, so 2, 1, 2, 3, 2 becomes 2,
        // 1, 2.
        ed.PasteOverwrite();
        Assert.Equal([2, 1, 2], Frets(doc, 0));
        Assert.Null(doc.Selection);
    }

    [Fact]
    public void Cut_removes_the_cursor_beat_or_the_selected_beats_after_copying_them()
    {
        var (doc, ed) = FourFrets();
        doc.At(0, 1);
        ed.CutSelection();
        Assert.Equal([1, 3, 4], Frets(doc, 0));

        doc.Selection = SelectionRange.FromTwoPoints(0, 0, 0, 1);
        ed.CutSelection();
        Assert.Equal([4], Frets(doc, 0));
        // The clipboard keeps the cut beats in order, frets 1 and 3, and the cursor returns to the
        // first beat.
        Assert.Equal([1, 3], ClipboardData.GetBeats().Select(b => b.Notes[0].Fret));
        Assert.Equal((0, 0), (doc.Cursor.MeasureIndex, doc.Cursor.BeatIndex));
    }

    [Fact]
    public void A_selection_across_measures_is_copied_per_measure_and_pasted_into_its_voice()
    {
        var first = Measure(Beat(Q, (0, 1)), Beat(Q, (0, 2)), Beat(Q, (0, 3)), Beat(Q, (0, 4)));
        first.BassBeats = [Beat(DurationBase.Whole, (5, 0))];
        var (doc, ed) = Open(first, Measure(Beat(Q, (0, 5)), Beat(Q, (0, 6))), new Measure());
        // This runs from beat 2 of measure 0 to beat 0 of measure 1: frets 3 and 4, then 5, kept
        // as separate measures of one voice.
        doc.Selection = SelectionRange.FromTwoPoints(0, 2, 1, 0);
        ed.CopySelection();
        Assert.True(ClipboardData.HasSingleVoiceMeasures);

        doc.ClearSelections();
        doc.At(2, 0);
        ed.PasteOverwrite();
        Assert.Equal([3, 4], Frets(doc, 2));
        Assert.Equal([5], Frets(doc, 3));
        // Only the melody voice was copied, so measure 2's bass stays empty although measure 0 has
        // a bass beat.
        Assert.Empty(doc.Beats(2, Voice.Bass));

        // A later one-beat copy replaces the measures on the clipboard.
        doc.At(0, 0);
        ed.CopySelection();
        Assert.False(ClipboardData.HasSingleVoiceMeasures);
        doc.At(3, 0);
        ed.PasteOverwrite();
        Assert.Equal([1], Frets(doc, 3));
    }

    [Fact]
    public void In_the_all_voices_view_whole_measures_are_copied_and_pasted()
    {
        var first = Measure(Beat(Q, (0, 1)), Beat(Q, (0, 2)));
        first.BassBeats = [Beat(DurationBase.Half, (5, 0))];
        var (doc, ed) = Open(first, Measure(Beat(Q, (0, 9))));
        ed.SetShowAllVoices();

        // In this view a copy needs a selection and reports false without one.
        Assert.False(ed.CopySelection());
        doc.Selection = SelectionRange.FromTwoPoints(0, 0, 0, 1);
        Assert.True(ed.CopySelection());
        Assert.True(ClipboardData.HasMeasures);
        doc.ClearSelections();
        doc.At(1, 0);
        ed.PasteOverwrite();
        Assert.Equal([1, 2], Frets(doc, 1));
        Assert.Equal([0], Frets(doc, 1, Voice.Bass));
    }

    [Fact]
    public void Deleting_a_note_selection_empties_its_whole_beats_as_they_are_highlighted()
    {
        var (doc, ed) = Open(Measure(Beat(Q, (0, 1), (1, 2), (2, 3)), Beat(Q, (0, 4), (1, 5), (2, 6)), Beat(Q, (0, 7))));
        doc.NoteSelection = NoteSelection.FromTwoPoints(0, 0, 0, 0, 1, 1);

        // The Delete key with a selection, as MainWindow.TryExecuteCommand sends it.
        Assert.True(doc.HasRangeSelection);
        ed.DeleteSelection();

        // Beats 0 and 1 lose every note, the third one included, while beat 2 keeps fret 7.
        Assert.Equal([-1, -1, 7], Frets(doc, 0));
        Assert.True(doc.Beats(0)[0].IsRest && doc.Beats(0)[1].IsRest);
    }

    [Fact]
    public void Delete_first_empties_the_selection_then_closes_up_the_emptied_beats()
    {
        var (doc, ed) = FourFrets();
        doc.Selection = SelectionRange.FromTwoPoints(0, 1, 0, 2);

        ed.DeleteSelection();
        Assert.Equal([1, -1, -1, 4], Frets(doc, 0));
        Assert.True(doc.Beats(0)[1].IsRest && doc.Beats(0)[2].IsRest);

        // A second delete removes the emptied beats, leaving 1, 4 with the cursor on beat 1.
        ed.DeleteSelection();
        Assert.Equal([1, 4], Frets(doc, 0));
        Assert.Equal((0, 1), (doc.Cursor.MeasureIndex, doc.Cursor.BeatIndex));
    }
}
