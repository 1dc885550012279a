/*
 * Three voices, with Melody as the zero default value.
 */
namespace GuitarTabBuilder.Core.Models;

public enum Voice
{
    Melody,
    Bass,
    Other
}
