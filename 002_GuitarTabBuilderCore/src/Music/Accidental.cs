/*
 * Four accidental values, with None as the zero default.
 */
namespace GuitarTabBuilder.Core.Music;

public enum Accidental
{
    None,
    Sharp,
    Flat,
    Natural
}
