using GuitarTabBuilder.App.Playback;
using GuitarTabBuilder.Core.Playback;

namespace GuitarTabBuilder.App.Tests;

public class PlaybackPositionMapTests
{
    [Fact]
    public void A_playback_time_maps_to_its_measure_and_the_position_of_its_beat()
    {
        // 120 BPM: a quarter is 500 ms. |: q q h :| w  plays measure 0 twice, then measure 1.
        var first = Measure(Beat(DurationBase.Quarter, (0, 0)), Beat(DurationBase.Quarter, (0, 2)), Beat(DurationBase.Half, (0, 3)));
        first.RepeatStart = first.RepeatEnd = true;
        var score = Score(first, Measure(Beat(DurationBase.Whole, (0, 5))));
        score.Tempo = 120;
        var map = new PlaybackPositionMap(MidiSequenceBuilder.Build(score, SoundFontProfile.For(SoundFontKind.FluidR3)), score);

        (int, double) At(double ms) => map.TryQuery(ms, out var m, out var pos) ? (m, pos) : (-1, double.NaN);

        Assert.Equal((0, 0.25), At(500));
        Assert.Equal((0, 0.75), At(1500));
        // The second pass of the repeat is measure 0 again.
        Assert.Equal((0, 0.25), At(2500));
        Assert.Equal((1, 0.5), At(5000));
        // Outside the song the map clamps to its first and last measure.
        Assert.Equal((0, 0.0), At(-10));
        Assert.Equal((1, 1.0), At(9000));
        Assert.False(new PlaybackPositionMap(new MidiSequence(), score).TryQuery(0, out var none, out _));
        Assert.Equal(-1, none);
    }
}
