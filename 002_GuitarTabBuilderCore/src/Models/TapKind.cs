/*
 * Tap values, with None as the zero default.
 */
namespace GuitarTabBuilder.Core.Models;

public enum TapKind
{
    None,
    RightHand,
    LeftHand
}
