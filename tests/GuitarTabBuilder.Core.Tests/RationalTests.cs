using GuitarTabBuilder.Core.Music;

namespace GuitarTabBuilder.Core.Tests;

public class RationalTests
{
    [Fact]
    public void Fractions_are_kept_in_lowest_terms_and_compare_exactly()
    {
        var r = new Rational(40, -24);
        Assert.Equal(-5, r.Numerator);
        Assert.Equal(3, r.Denominator);
        Assert.Equal(new Rational(1, 4), new Rational(1, 8) + new Rational(1, 8));
        Assert.Equal(new Rational(0, 7), default(Rational));
        Assert.Equal(new Rational(1, 12), new Rational(1, 8) * new Rational(2, 3));
        Assert.True(new Rational(1, 3) < new Rational(1, 2));
        Assert.Equal(new Rational(5, 3), new Rational(5, 8) / new Rational(3, 8));
        Assert.Throws<DivideByZeroException>(() => new Rational(1, 0));
    }
}
