using GuitarTabBuilder.Core.Models;
using GuitarTabBuilder.Core.Music;

namespace GuitarTabBuilder.Core.Tests;

public class MusicRuleTests
{
    [Fact]
    public void Capo_raises_sounding_pitch_and_written_pitch_only_in_concert_key()
    {
        var std = TuningPresets.Standard;
        // Open low E (40) with a capo on 2 sounds F#2 (42).
        Assert.Equal(42, PitchConverter.ToSoundingMidi(5, 0, HarmonicType.None, 0, std, 2));
        // Written an octave up; the capo is added only when AutoConcertKey is on.
        Assert.Equal(52, PitchConverter.ToWrittenMidi(5, 0, HarmonicType.None, 0, std, 2, autoConcertKey: false));
        Assert.Equal(54, PitchConverter.ToWrittenMidi(5, 0, HarmonicType.None, 0, std, 2, autoConcertKey: true));
        // A 12th-fret natural harmonic over the capo sounds an octave above the capoed open string.
        Assert.Equal(54, PitchConverter.ToSoundingMidi(5, 12, HarmonicType.Natural, 0, std, 2));
    }
}
