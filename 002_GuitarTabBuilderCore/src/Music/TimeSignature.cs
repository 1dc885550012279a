namespace GuitarTabBuilder.Core.Music;

/// <summary>
/// A meter such as 3/4. Equality is by value, so presets match by their numbers.
/// </summary>
public readonly record struct TimeSignature(int Numerator, int Denominator)
{
    public static TimeSignature FourFour => new(4, 4);

    /// <summary>The first preset is the one a new score gets.</summary>
    public static IReadOnlyList<TimeSignature> CommonPresets { get; } =
    [
        new(4, 4), new(3, 4), new(2, 4), new(6, 8), new(2, 2), new(5, 4), new(7, 8), new(9, 8), new(12, 8),
    ];

    /// <summary>Measure length in whole notes: 6/8 holds 3/4 of a whole note.</summary>
    public Rational Capacity() => new(Numerator, Denominator);

    public override string ToString() => $"{Numerator}/{Denominator}";
}
