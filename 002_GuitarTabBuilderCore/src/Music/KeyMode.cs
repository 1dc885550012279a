/*
 * Two key modes, with Major as the zero default.
 */
namespace GuitarTabBuilder.Core.Music;

public enum KeyMode
{
    Major,
    Minor
}
