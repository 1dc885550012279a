using GuitarTabBuilder.Core.Models;
using GuitarTabBuilder.Core.Music;
using GuitarTabBuilder.Core.Playback;
using static GuitarTabBuilder.Core.Tests.Build;

namespace GuitarTabBuilder.Core.Tests;

public class PlaybackTests
{
    [Fact]
    public void Build_plays_a_repeated_measure_twice_at_the_right_times_and_pitches()
    {
        // Low E open (40) then B string fret 1 (60), repeated, then high E open (64); 120 BPM = 500 ms a quarter.
        var repeated = Measure(Beat(DurationBase.Half, (5, 0)), Beat(DurationBase.Half, (1, 1)));
        repeated.RepeatStart = repeated.RepeatEnd = true;
        var score = Score(repeated, Measure(Beat(DurationBase.Whole, (0, 0))));
        score.Tempo = 120;

        var seq = MidiSequenceBuilder.Build(score, SoundFontProfile.For(SoundFontKind.FluidR3));

        var noteOns = seq.Events.Where(e => e.Kind == MidiEventKind.NoteOn).Select(e => (e.TimeMs, e.Data1));
        Assert.Equal([(0.0, 40), (1000.0, 60), (2000.0, 40), (3000.0, 60), (4000.0, 64)], noteOns);
        Assert.Equal(6000, seq.TotalDurationMs, 6);
    }

    private static Measure M(int volta = 0, JumpDirectiveKind jump = JumpDirectiveKind.None) => new()
    {
        VoltaNumbers = volta > 0 ? [volta] : [],
        JumpDirective = jump,
    };

    [Fact]
    public void Expand_follows_voltas_and_da_capo_al_fine()
    {
        // |: 0 | 1. 1 :| 2. 2 :| 3. 3 | 4  plays 0 1 0 2 0 3 4: a skipped ending does not end a pass.
        var volta = new Track { Measures = [M(), M(volta: 1), M(volta: 2), M(volta: 3), M()] };
        volta.Measures[0].RepeatStart = true;
        volta.Measures[1].RepeatEnd = volta.Measures[2].RepeatEnd = true;
        Assert.Equal([0, 1, 0, 2, 0, 3, 4], PlaybackProgressionExpander.Expand(volta));

        // |: 0 | 1. 1 :| 2. 2 | 3 | 4 :|  plays 0 1 0 2 3 4 3 4: an end barline with no start repeats from after the last loop.
        var implicitStart = new Track { Measures = [M(), M(volta: 1), M(volta: 2), M(), M()] };
        implicitStart.Measures[0].RepeatStart = true;
        implicitStart.Measures[1].RepeatEnd = implicitStart.Measures[4].RepeatEnd = true;
        Assert.Equal([0, 1, 0, 2, 3, 4, 3, 4], PlaybackProgressionExpander.Expand(implicitStart));

        // 0 | 1 Fine | 2 D.C. al Fine: Fine is played through the first time and ends the second.
        var dc = new Track { Measures = [M(), M(jump: JumpDirectiveKind.Fine), M(jump: JumpDirectiveKind.DaCapoAlFine)] };
        Assert.Equal([0, 1, 2, 0, 1], PlaybackProgressionExpander.Expand(dc));
    }
}
