/*
 * Each test opens a document through Edit.Open and reads back state after plain property sets,
 * switching the static Strings language where display text depends on it.
 */
using GuitarTabBuilder.App.Localization;

namespace GuitarTabBuilder.App.Tests;

/// <summary>The document state the window reads: selections, cursor, name and the duration shown.</summary>
public class DocumentTests
{
    [Fact]
    public void Beat_and_note_selections_replace_each_other_and_order_their_ends()
    {
        var (doc, _) = Open(new Measure());
        int changes = 0;
        doc.SelectionChanged += () => changes++;

        // Arguments run measure, beat, measure, beat; the later point comes first here and is
        // swapped, so Start is (2, 7).
        doc.Selection = SelectionRange.FromTwoPoints(4, 0, 2, 7);
        Assert.Equal((2, 7, 4, 0), (doc.Selection.StartMeasureIndex, doc.Selection.StartBeatIndex, doc.Selection.EndMeasureIndex, doc.Selection.EndBeatIndex));
        // Measure 3 lies wholly between the ends, so even beat 99 is inside, while (2, 6) precedes
        // the start beat 7.
        Assert.True(doc.Selection.Contains(3, 99) && !doc.Selection.Contains(2, 6));
        // Points (3, 1, string 5) and (2, 4, string 0) are ordered by time, and the strings become
        // the range 0 to 5; setting this clears the beat selection.
        doc.NoteSelection = NoteSelection.FromTwoPoints(3, 1, 5, 2, 4, 0);
        Assert.Null(doc.Selection);
        Assert.Equal((2, 4, 3, 1, 0, 5), (doc.NoteSelection.StartMeasureIndex, doc.NoteSelection.StartBeatIndex,
            doc.NoteSelection.EndMeasureIndex, doc.NoteSelection.EndBeatIndex, doc.NoteSelection.MinString, doc.NoteSelection.MaxString));
        Assert.True(doc.HasRangeSelection);

        // A one-beat beat selection is no range.
        doc.Selection = SelectionRange.FromTwoPoints(1, 1, 1, 1);
        Assert.Null(doc.NoteSelection);
        Assert.False(doc.HasRangeSelection);
        doc.ClearSelections();
        doc.ClearSelections();
        // Four raises: three selection sets and the first clear; the second clear finds nothing
        // and raises none.
        Assert.Equal(4, changes);
    }

    [Fact]
    public void Duration_shown_is_the_cursor_beat_or_on_an_empty_slot_the_entry_default()
    {
        var (doc, _) = Open(Measure(Beat(DurationBase.Eighth, (0, 1))));
        doc.Beats(0)[0].Duration = doc.Beats(0)[0].Duration with { Dots = 1 };
        doc.Cursor.CurrentDuration = DurationBase.Half;

        Assert.Equal(new Duration { Base = DurationBase.Eighth, Dots = 1 }, doc.GetEffectiveDuration());
        // Slot 1 lies past the only beat, so the cursor's entry duration applies.
        doc.At(0, 1);
        Assert.Equal(new Duration { Base = DurationBase.Half }, doc.GetEffectiveDuration());
        // A measure index beyond the one-measure score falls back to the same default.
        doc.At(5, 0);
        Assert.Equal(new Duration { Base = DurationBase.Half }, doc.GetEffectiveDuration());
    }

    [Fact]
    public void Display_name_prefers_the_file_then_the_title_then_untitled_in_the_current_language()
    {
        var (doc, _) = Open(new Measure());
        Strings.SetLanguage(AppLanguage.English);

        Assert.Equal("Test", doc.DisplayName);
        doc.FilePath = "songs/riff.gtb";
        doc.IsModified = true;
        Assert.Equal("*riff.gtb", doc.DisplayName);
        doc.FilePath = null;
        doc.Score.Title = " ";
        Assert.Equal("*Untitled", doc.DisplayName);

        int switched = 0;
        Strings.LanguageChanged += () => switched++;
        Strings.SetLanguage(AppLanguage.Japanese);
        // Setting the current language again raises no LanguageChanged, hence a count of one.
        Strings.SetLanguage(AppLanguage.Japanese);
        try
        {
            Assert.Equal("*無題", doc.DisplayName);
            Assert.Equal(1, switched);
            Assert.Equal("[No.Such.Key]", Strings.Get("No.Such.Key"));
        }
        finally
        {
            Strings.SetLanguage(AppLanguage.English);
        }
    }
}
