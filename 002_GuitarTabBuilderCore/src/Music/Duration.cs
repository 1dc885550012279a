/*
 * Computes a note value's length as a fraction of a whole note from its base value, dots and
 * optional tuplet.
 */
namespace GuitarTabBuilder.Core.Music;

public sealed record Duration
{
    public DurationBase Base { get; init; } = DurationBase.Quarter;
    public int Dots { get; init; }
    public Tuplet? Tuplet { get; init; }

    public Rational Length()
    {
        var baseDenom = Base switch
        {
            DurationBase.Whole        => 1,
            DurationBase.Half         => 2,
            DurationBase.Quarter      => 4,
            DurationBase.Eighth       => 8,
            DurationBase.Sixteenth    => 16,
            DurationBase.ThirtySecond => 32,
            DurationBase.SixtyFourth  => 64,
            _                         => 4,
        };
        // Each dot adds half the previous addition, so one dot on a quarter gives 3/(4*2) = 3/8.
        long dotMul = 1L << Dots;
        long dotSum = (1L << (Dots + 1)) - 1;
        var len = new Rational(dotSum, baseDenom * dotMul);
        // A triplet eighth scales by 2/3, so 1/8 becomes 1/12.
        if (Tuplet is { } t) len *= new Rational(t.NormalCount, t.ActualCount);
        return len;
    }
}
