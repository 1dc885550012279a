/*
 * Stroke directions, with None as the zero default.
 */
namespace GuitarTabBuilder.Core.Models;

public enum StrokeDirection
{
    None,
    Down,
    Up
}
