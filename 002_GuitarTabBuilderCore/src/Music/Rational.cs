/*
 * Keeps an exact fraction in lowest terms. The constructor moves any sign to the numerator and
 * divides both parts by their greatest common divisor. Every arithmetic operator builds its result
 * through that constructor, so results come out reduced too. Comparison cross-multiplies, and
 * equality compares the reduced parts directly.
 */
namespace GuitarTabBuilder.Core.Music;

/// <summary>
/// An exact fraction of a whole note, always in lowest terms with a positive denominator.
/// <c>default(Rational)</c> is 0: an unset denominator reads as 1.
/// </summary>
public readonly struct Rational : IComparable<Rational>, IEquatable<Rational>
{
    /// <summary>
    /// This is zero only in default(Rational), which Denominator reads as 1, so the default equals
    /// 0/1.
    /// </summary>
    private readonly long _den;

    public long Numerator { get; }
    public long Denominator => _den == 0 ? 1 : _den;

    public static Rational Zero => default;

    public Rational(long numerator, long denominator)
    {
        if (denominator == 0) throw new DivideByZeroException("Rational denominator is 0.");
        // Example: new(6, -8) becomes -6/8 here, and then the divisor 2 gives -3/4.
        if (denominator < 0) { numerator = -numerator; denominator = -denominator; }
        long g = Gcd(Math.Abs(numerator), denominator);
        Numerator = numerator / g;
        _den = denominator / g;
    }

    /// <summary>
    /// Euclid's algorithm. For 0/5 it returns 5, so a zero numerator with any positive denominator
    /// reduces to 0/1.
    /// </summary>
    private static long Gcd(long a, long b)
    {
        while (b != 0) (a, b) = (b, a % b);
        return a == 0 ? 1 : a;
    }

    public double ToDouble() => (double)Numerator / Denominator;

    /// <summary>
    /// Cross-multiplying keeps the order right because both denominators are positive: 1/3 against
    /// 1/4 compares 1*4 with 1*3.
    /// </summary>
    public int CompareTo(Rational other) =>
        (Numerator * other.Denominator).CompareTo(other.Numerator * Denominator);

    public bool Equals(Rational other) => Numerator == other.Numerator && Denominator == other.Denominator;
    public override bool Equals(object? obj) => obj is Rational r && Equals(r);
    public override int GetHashCode() => HashCode.Combine(Numerator, Denominator);
    public override string ToString() => $"{Numerator}/{Denominator}";

    public static implicit operator Rational(long value) => new(value, 1);

    /// <summary>
    /// Example: 1/4 + 1/8 is (1*8 + 1*4)/(4*8) = 12/32, which the constructor reduces to 3/8.
    /// </summary>
    public static Rational operator +(Rational a, Rational b) =>
        new(a.Numerator * b.Denominator + b.Numerator * a.Denominator, a.Denominator * b.Denominator);
    public static Rational operator -(Rational a, Rational b) =>
        new(a.Numerator * b.Denominator - b.Numerator * a.Denominator, a.Denominator * b.Denominator);
    public static Rational operator *(Rational a, Rational b) =>
        new(a.Numerator * b.Numerator, a.Denominator * b.Denominator);
    public static Rational operator /(Rational a, Rational b) =>
        new(a.Numerator * b.Denominator, a.Denominator * b.Numerator);

    public static bool operator ==(Rational a, Rational b) => a.Equals(b);
    public static bool operator !=(Rational a, Rational b) => !a.Equals(b);
    public static bool operator <(Rational a, Rational b) => a.CompareTo(b) < 0;
    public static bool operator >(Rational a, Rational b) => a.CompareTo(b) > 0;
    public static bool operator <=(Rational a, Rational b) => a.CompareTo(b) <= 0;
    public static bool operator >=(Rational a, Rational b) => a.CompareTo(b) >= 0;
}
