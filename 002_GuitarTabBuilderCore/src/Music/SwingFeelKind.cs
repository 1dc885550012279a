/*
 * Names the swing feels: straight, or triplet or dotted swing, plain or sixteenth.
 */
using System.Text.Json;

namespace GuitarTabBuilder.Core.Music;

public enum SwingFeelKind
{
    Straight,
    SwingTriplet,
    SwingDotted,
    SixteenthSwingTriplet,
    SixteenthSwingDotted
}
