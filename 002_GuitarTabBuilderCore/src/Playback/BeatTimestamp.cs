using GuitarTabBuilder.Core.Models;

namespace GuitarTabBuilder.Core.Playback;

/// <summary>
/// Maps a MIDI playback window onto a specific beat in the tablature (measure, voice, and beat index).
/// Milliseconds are relative to the start of the generated sequence.
/// </summary>
public sealed record BeatTimestamp(
    int MeasureIndex,
    Voice Voice,
    int BeatIndex,
    double StartTimeMs,
    double EndTimeMs);
