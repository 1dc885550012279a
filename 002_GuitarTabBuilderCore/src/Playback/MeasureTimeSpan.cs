namespace GuitarTabBuilder.Core.Playback;

/// <summary>Wall-clock window for one tablature measure within a generated sequence (for score display sync).</summary>
public readonly record struct MeasureTimeSpan(int MeasureIndex, double StartTimeMs, double EndTimeMs);
