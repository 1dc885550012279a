using System;

namespace GuitarTabBuilder.Core.Music;

/// <summary>
/// Parses and formats chord symbols for <see cref="ChordEstimator"/> and UI display.
/// </summary>
public static class ChordSymbolFormatter
{
    /// <summary>Roots with sharp spelling, in semitone order.</summary>
    private static readonly (string display, string ascii)[] RootsSharp =
    {
        ("C","C"), ("C♯","C#"), ("D","D"), ("D♯","D#"), ("E","E"),
        ("F","F"), ("F♯","F#"), ("G","G"), ("G♯","G#"), ("A","A"), ("A♯","A#"), ("B","B"),
    };

    /// <summary>Roots for flat keys (uses ♭ display and lowercase ascii 'b').</summary>
    private static readonly (string display, string ascii)[] RootsFlat =
    {
        ("C","C"), ("D♭","Db"), ("D","D"), ("E♭","Eb"), ("E","E"),
        ("F","F"), ("G♭","Gb"), ("G","G"), ("A♭","Ab"), ("A","A"), ("B♭","Bb"), ("B","B"),
    };

    /// <summary>Combined list used for root-prefix detection (longest match wins).</summary>
    private static readonly (string display, string ascii)[] RootsAll =
    {
        ("C","C"), ("C♯","C#"), ("D♭","Db"), ("D","D"), ("D♯","D#"),
        ("E♭","Eb"), ("E","E"), ("F","F"), ("F♯","F#"),
        ("G♭","Gb"), ("G","G"), ("G♯","G#"), ("A♭","Ab"), ("A","A"), ("A♯","A#"),
        ("B♭","Bb"), ("B","B"),
    };

    /// <summary>
    /// Convert a raw ASCII chord symbol (from the parser) into a display symbol using
    /// proper Unicode accidentals: '#' → '♯', 'b' → '♭'.
    /// </summary>
    public static string ToDisplay(string raw)
        => raw.Replace('#', '♯').Replace('b', '♭');

    /// <summary>
    /// Return (display, ascii) pairs for root dropdown entries, respecting key signature.
    /// </summary>
    public static (string DisplayRoot, string AsciiRoot)[] GetRootsForKey(KeySignature key)
        => key.Sharps >= 0 ? RootsSharp : RootsFlat;

    /// <summary>Find a root prefix in a symbol string (ASCII spelling, longest match first).</summary>
    public static string? FindRootPrefix(string s)
    {
        // RootsAll holds every one- and two-character spelling, so "Db" is preferred over "D" for
        // a symbol such as "Dbm7".
        string? best = null;
        foreach (var (_, ascii) in RootsAll)
            if (s.StartsWith(ascii, StringComparison.Ordinal) && ascii.Length > (best?.Length ?? 0))
                best = ascii;
        return best;
    }

    /// <summary>
    /// Convert a MIDI pitch to a root ASCII string using key-preferred spelling.
    /// </summary>
    public static string MidiToRootAscii(int midi, KeySignature key)
    {
        // The double modulo keeps negative MIDI values in 0..11, e.g. -1 gives 11.
        var semitone = ((midi % 12) + 12) % 12;
        // Zero sharps, as in C major, use sharp spellings; only negative counts switch to flats.
        var table = key.Sharps >= 0 ? RootsSharp : RootsFlat;
        return table[semitone].ascii;
    }

    /// <summary>Parse an ASCII root string to a semitone (0 = C).</summary>
    public static int AsciiToSemitone(string ascii) => ascii[0] switch
    {
        'C' => 0,
        'D' => 2,
        'E' => 4,
        'F' => 5,
        'G' => 7,
        'A' => 9,
        'B' => 11,
        _ => -1,
    } switch
    {
        // A natural letter becomes a semitone and is then adjusted for a '#' or 'b' accidental,
        // wrapping "Cb" to 11 and "B#" to 0; anything else gives -1.
        var n when n >= 0 => ascii.Length switch
        {
            1 => n,
            2 when ascii[1] == '#' => (n + 1) % 12,
            2 when ascii[1] == 'b' => (n + 11) % 12,
            _ => -1
        },
        var bad => bad
    };
}
