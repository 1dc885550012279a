/*
 * Three values, with None as the zero default.
 */
namespace GuitarTabBuilder.Core.Models;

public enum GolpeKind
{
    None, Finger, Thumb
}
