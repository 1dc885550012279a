namespace GuitarTabBuilder.Core.Music;

public enum DurationBase
{
    /// <summary>
    /// Ordered from longest to shortest.
    /// </summary>
    Whole,
    Half,
    Quarter,
    Eighth,
    Sixteenth,
    ThirtySecond,
    SixtyFourth
}
