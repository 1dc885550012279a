/*
 * Arpeggio values; any value other than None makes loading clear the beat's Cutting.
 */
namespace GuitarTabBuilder.Core.Models;

public enum ArpeggioDirection
{
    None,
    Up,
    Down
}
