/*
 * None is the zero default, followed by four finger names.
 */
namespace GuitarTabBuilder.Core.Models;

public enum Fingering
{
    None, Thumb, Index, Middle, Annular
}
