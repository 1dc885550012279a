using GuitarTabBuilder.App.Editing;
using GuitarTabBuilder.Core.Models;
using GuitarTabBuilder.Core.Music;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;

namespace GuitarTabBuilder.App.Documents;

public sealed class ScoreDocument : INotifyPropertyChanged
{
    private Score _score;
    private string? _filePath;
    private bool _isModified;
    private SelectionRange? _selection;
    private NoteSelection? _noteSelection;
    private bool _isLyricEditMode;

    public EditorCursor Cursor { get; } = new();
    public CommandHistory History { get; } = new();

    public ScoreDocument(Score score, string? filePath = null)
    {
        _score = score;
        _filePath = filePath;
    }

    public SelectionRange? Selection
    {
        get => _selection;
        set
        {
            // Only reassigning the same instance is skipped; an equal but distinct instance still
            // raises SelectionChanged.
            if (ReferenceEquals(_selection, value)) return;
            _selection = value;
            if (value != null) _noteSelection = null; // a beat-range selection replaces any note selection
            SelectionChanged?.Invoke();
        }
    }

    /// The current set of selected notes, if any. Mutually exclusive with `Selection`.
    public NoteSelection? NoteSelection
    {
        get => _noteSelection;
        set
        {
            if (ReferenceEquals(_noteSelection, value)) return;
            _noteSelection = value;
            if (value != null) _selection = null;
            SelectionChanged?.Invoke();
        }
    }

    public event Action? SelectionChanged;
    /// <summary>
    /// A single-beat range does not count as a range selection, while any note selection does.
    /// </summary>
    public bool HasRangeSelection => (_selection?.HasMultipleBeats ?? false) || _noteSelection != null;

    /// Clears both the multi-beat range selection and the note selection, raising `SelectionChanged` only if
    /// anything was selected.
    public void ClearSelections()
    {
        // Fields are written directly so that at most one SelectionChanged is raised.
        bool had = _selection != null || _noteSelection != null;
        _selection = null;
        _noteSelection = null;
        if (had) SelectionChanged?.Invoke();
    }

    public Score Score
    {
        get => _score;
        set { _score = value; Notify(); }
    }

    public string? FilePath
    {
        get => _filePath;
        // DisplayName is derived from the path, so it is re-announced too.
        set { _filePath = value; Notify(); Notify(nameof(DisplayName)); }
    }

    public bool IsModified
    {
        get => _isModified;
        set { _isModified = value; Notify(); Notify(nameof(DisplayName)); }
    }

    /// Lyrics-edit mode: a UI state of the document, off by default so a fresh document opens in plain
    /// note/tablature editing mode.
    public bool IsLyricEditMode
    {
        get => _isLyricEditMode;
        set { if (_isLyricEditMode == value) return; _isLyricEditMode = value; Notify(); }
    }

    public string DisplayName
    {
        get
        {
            // The path's file name wins, then a non-blank title, then the localized untitled text;
            // "songs/riff.gtab" with unsaved changes shows "*riff.gtab".
            string baseName = !string.IsNullOrWhiteSpace(_filePath)
                ? Path.GetFileName(_filePath!)
                : !string.IsNullOrWhiteSpace(_score.Title)
                    ? _score.Title
                    : Localization.Strings.Get("App.Untitled");
            return _isModified ? $"*{baseName}" : baseName;
        }
    }

    /// Returns the duration of the beat at the cursor's rhythm slot in the current voice of the first track; when
    /// there is no such beat, the cursor's default duration, dots and tuplet.
    public Duration GetEffectiveDuration()
    {
        // Only the first track is consulted; a measure past its end falls back to the cursor
        // defaults.
        if (_score.Tracks.Count > 0 && Cursor.MeasureIndex < _score.Tracks[0].Measures.Count)
        {
            var track = _score.Tracks[0];
            var beats = track.Measures[Cursor.MeasureIndex].GetBeats(Cursor.CurrentVoice);
            var ts = track.EffectiveTimeSignatureAt(_score.TimeSignature, Cursor.MeasureIndex);
            // The cursor holds a rhythm-slot index, not a beat index; a negative mapping result
            // means the defaults apply.
            int beatIndex = Rendering.LayoutHelpers.SlotToBeatIndex(track, Cursor.MeasureIndex, Cursor.CurrentVoice, ts, Cursor.BeatIndex);
            if (beatIndex >= 0)
                return beats[beatIndex].Duration;
        }
        return new Duration
        {
            Base = Cursor.CurrentDuration,
            Dots = Cursor.CurrentDots,
            Tuplet = Cursor.CurrentTuplet,
        };
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// CallerMemberName supplies the calling property's name when none is passed.
    /// </summary>
    private void Notify([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
