namespace GuitarTabBuilder.Core.Models;

/// <summary>
/// Señales de segno y coda.
/// </summary>
public enum SectionMarkKind
{
    /// <summary>
    /// None is the default value of the enum.
    /// </summary>
    None,
    Segno,
    Coda,
    DoubleCoda,
    DoubleSegno
}
