namespace GuitarTabBuilder.Core.Playback;

/// <summary>
/// Note on/off timeline for one track plus beat-level timing metadata for score synchronization.
/// </summary>
public sealed class MidiSequence
{
    /// <summary>
    /// Stays 0 unless set at initialization.
    /// </summary>
    public double TotalDurationMs { get; init; }

    /// <summary>
    /// Defaults to an empty array, so a sequence built without events enumerates as empty instead
    /// of null.
    /// </summary>
    public IReadOnlyList<MidiEvent> Events { get; init; } = Array.Empty<MidiEvent>();

    /// <summary>
    /// One entry per generated beat slice, in sequence order.
    /// </summary>
    public IReadOnlyList<BeatTimestamp> BeatTimestamps { get; init; } = Array.Empty<BeatTimestamp>();

    /// <summary>Measure boundaries in sequence order (for highlighting the current measure during playback).</summary>
    public IReadOnlyList<MeasureTimeSpan> MeasureTimeline { get; init; } = Array.Empty<MeasureTimeSpan>();
}
