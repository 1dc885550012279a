using GuitarTabBuilder.Core.Music;

namespace GuitarTabBuilder.Core.Tests;

public class ChordEstimatorTests
{
    [Fact]
    public void Estimate_names_a_plain_triad_first()
    {
        // G B D in G major (one sharp), and C Eb G in C minor (three flats), each with its root in the bass.
        var g = ChordEstimator.Estimate(new ChordEstimationContext
        {
            PitchClasses = [7, 11, 2], BassPitchClass = 7, Key = new KeySignature(1),
        });
        var cm = ChordEstimator.Estimate(new ChordEstimationContext
        {
            PitchClasses = [0, 3, 7], BassPitchClass = 0, Key = new KeySignature(-3, KeyMode.Minor),
        });

        Assert.Equal("G", g[0].BuildSymbol(new KeySignature(1)));
        Assert.Equal("Cm", cm[0].BuildSymbol(new KeySignature(-3, KeyMode.Minor)));
    }
}
