/*
 * Saves a score with several fields changed from their defaults to a temp file, loads it back, and
 * compares both serialized forms and a sample of the fields directly. The fields cover tuning, a
 * time signature change, beats, rests and nested stylesheet values.
 */
using GuitarTabBuilder.Core.IO;
using GuitarTabBuilder.Core.Music;
using static GuitarTabBuilder.Core.Tests.Build;

namespace GuitarTabBuilder.Core.Tests;

public class ScoreFileTests
{
    [Fact]
    public void Save_then_Load_keeps_every_field()
    {
        var score = Score(
            Measure(Beat(DurationBase.Half, (5, 0), (0, 3)), Beat(DurationBase.Half, (2, 2))),
            Measure(Beat(DurationBase.Quarter, (1, 1)), Beat(DurationBase.Half), Beat(DurationBase.Quarter, (4, 7))));
        // A tuning that matches no preset, stored high to low with 38 as the lowest string.
        score.Tracks[0].Tuning = Tuning.Custom(new[] { 62, 57, 55, 50, 45, 38 }.Select(m => new Pitch(m)), "Custom");
        score.Tracks[0].Measures[1].TimeSignatureChange = new TimeSignature(3, 4);
        score.Stylesheet.MeasuresPerSystem = 3;
        score.Stylesheet.FermataMultiplierLong = 4;
        score.Stylesheet.FontSizes.Header.Title.Size = 24;

        using var dir = new TempDir();
        var path = dir.File("score" + ScoreFile.Extension);
        ScoreFile.Save(score, path);
        var loaded = ScoreFile.Load(path);

        // Equal output shows that everything written was read back the same way.
        Assert.Equal(ScoreFile.Serialize(score), ScoreFile.Serialize(loaded));
        // Serialize would match too if a field were never written, so check that each one came back.
        var track = loaded.Tracks[0];
        // Index 5 is the lowest string, so 38 shows the custom tuning came back in order.
        Assert.Equal(38, track.Tuning.StringPitches[5].MidiNumber);
        Assert.Equal(new TimeSignature(3, 4), track.Measures[1].TimeSignatureChange);
        Assert.Equal(7, track.Measures[1].MelodyBeats[2].Notes[0].Fret);
        Assert.Equal(24, loaded.Stylesheet.FontSizes.Header.Title.Size);
    }
}
