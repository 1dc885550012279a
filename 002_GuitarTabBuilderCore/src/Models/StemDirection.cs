/*
 * Stem direction choices, with Auto as the zero default.
 */
namespace GuitarTabBuilder.Core.Models;

public enum StemDirection
{
    Auto,
    Up,
    Down
}
