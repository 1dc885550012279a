/*
 * Cutting values; loading clears Cutting on beats that also carry an arpeggio.
 */
namespace GuitarTabBuilder.Core.Models;

public enum CuttingDirection
{
    None,
    Down,
    Up
}
