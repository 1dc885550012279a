using System;

namespace GuitarTabBuilder.App.Playback;

/// <summary>Carries the concrete cause of an audio output failure.</summary>
public sealed class AudioOutputException : Exception
{
    /// <summary>
    /// The only constructor, so callers must always supply a message and a cause.
    /// </summary>
    public AudioOutputException(string message, Exception inner)
        : base(message, inner)
    {
    }
}
