using System.Text.Json.Serialization;

namespace GuitarTabBuilder.Core.Music;

/// <summary>
/// A pitch as a MIDI number, with scientific octaves: E2 (the low E string) is 40, C4 is 60.
/// </summary>
public readonly record struct Pitch(int MidiNumber)
{
    [JsonIgnore]
    public NoteName NoteName => (NoteName)(((MidiNumber % 12) + 12) % 12);

    [JsonIgnore]
    public int Octave => (int)Math.Floor(MidiNumber / 12.0) - 1;

    public static Pitch FromNoteName(NoteName name, int octave) => new((octave + 1) * 12 + (int)name);
}
