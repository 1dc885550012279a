using System.Collections.Generic;

namespace GuitarTabBuilder.App.Editing;

/// <summary>
/// Represents a complete snapshot of edit-related UI state (cursor position,
/// current duration, voice selection, etc.) at a point in time.
/// Used for undo/redo so the user's selection context is restored alongside
/// the actual data changes.
/// </summary>
public readonly record struct CursorSnapshot(
    int MeasureIndex,
    int BeatIndex,
    int StringIndex,
    Core.Music.DurationBase CurrentDuration,
    int CurrentDots,
    Core.Music.Tuplet? CurrentTuplet,
    Core.Models.Voice CurrentVoice,
    bool ShowAllVoices);

/// <summary>
/// A single undoable edit action. Stores the full score JSON before and after
/// for simplicity (scores are small enough for this to be practical). Also
/// captures the cursor state before and after so that undo/redo restores the
/// user's selection context.
/// </summary>
public sealed record EditTransaction(
    string Description,
    string ScoreJsonBefore,
    CursorSnapshot CursorBefore,
    string ScoreJsonAfter,
    CursorSnapshot CursorAfter);

/// <summary>
/// Undo/redo stack. Pushing a new transaction discards any "redo" history
/// (standard editor behaviour).
/// </summary>
public sealed class CommandHistory
{
    private readonly List<EditTransaction> _entries = new();
    private int _position; // points one past the last applied entry

    public bool CanUndo => _position > 0;
    public bool CanRedo => _position < _entries.Count;

    public void Push(EditTransaction tx)
    {
        // Discard any redo entries beyond current position
        if (_position < _entries.Count)
            _entries.RemoveRange(_position, _entries.Count - _position);

        _entries.Add(tx);
        // The trim leaves _position equal to the count, so this keeps it one past the new entry: 5
        // entries at position 2 become 3 at position 3.
        _position++;
    }

    public EditTransaction? Undo()
    {
        if (!CanUndo) return null;
        // Decrement before indexing so the returned entry is the last applied one.
        _position--;
        return _entries[_position];
    }

    public EditTransaction? Redo()
    {
        if (!CanRedo) return null;
        // Read before incrementing, since _position already names the first undone entry.
        var tx = _entries[_position];
        _position++;
        return tx;
    }

    public void Clear()
    {
        _entries.Clear();
        // Reset with the list, or a stale position would let Undo index past the end.
        _position = 0;
    }
}
