/*
 * Sealed exception that carries only a message, with no inner exception.
 */
namespace GuitarTabBuilder.Core.IO;

public sealed class MusicXmlImportException : Exception
{
    public MusicXmlImportException(string message) : base(message) { }
}
