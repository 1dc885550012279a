using System.Text.Json.Serialization;

namespace GuitarTabBuilder.Core.Music;

/// <summary>
/// Open-string pitches, index 0 = string 1 = the highest string.
/// </summary>
public sealed record Tuning
{
    public string Name { get; init; } = "";
    public IReadOnlyList<Pitch> StringPitches { get; init; } = [];

    public Pitch GetPitch(int stringIndex, int fret) => new(StringPitches[stringIndex].MidiNumber + fret);

    public static Tuning Custom(IEnumerable<Pitch> pitches, string name) =>
        new() { Name = name, StringPitches = pitches.ToArray() };

    /// <summary>The note names read low to high, as in the preset names: "D-A-D-G-A-D".</summary>
    [JsonIgnore]
    public string PitchesText => string.Join("-", StringPitches.Reverse().Select(p => ChordSymbolFormatter.MidiToRootAscii(p.MidiNumber, KeySignature.CMajor)));
}
