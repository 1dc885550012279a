namespace GuitarTabBuilder.Core.Playback;

/// <summary>A single MIDI event.</summary>
public sealed record MidiEvent(
    double TimeMs,
    int Channel,
    MidiEventKind Kind,
    int Data1,
    int Data2)
{
    /// <summary>Optional link back to the source note; -1 when not applicable.</summary>
    public int NoteId { get; init; } = NoNoteId;
    /// <summary>
    /// Default NoteId; record equality includes NoteId, so linked events differ.
    /// </summary>
    public const int NoNoteId = -1;
}
