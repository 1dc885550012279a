/*
 * Defines a sealed exception carrying only a caller-supplied message.
 */
using System.Text.Json.Serialization;

namespace GuitarTabBuilder.Core.IO;

public sealed class GpDirectImportException : Exception
{
    public GpDirectImportException(string message) : base(message)
    {
    }
}
