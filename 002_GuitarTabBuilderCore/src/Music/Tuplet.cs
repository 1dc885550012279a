namespace GuitarTabBuilder.Core.Music;

/// <summary>
/// A tuplet multiplier: ActualCount notes played in the time of NormalCount notes.
/// Example: new Tuplet(3, 2) = triplet (3 in time of 2).
/// </summary>
public readonly record struct Tuplet(int ActualCount, int NormalCount)
{
    /// <summary>
    /// A note's length is scaled by NormalCount/ActualCount; a sextuplet gives 4/6 = 2/3.
    /// </summary>
    public static Tuplet Triplet   => new(3, 2);
    public static Tuplet Quintuplet => new(5, 4);
    public static Tuplet Sextuplet  => new(6, 4);
    public static Tuplet Septuplet  => new(7, 4);
}
