using System.Collections.Generic;

namespace GuitarTabBuilder.Core.Music;

/// <summary>
/// Traditional key signature: sharps or flats, major or minor.
/// </summary>
public readonly record struct KeySignature(int Sharps, KeyMode Mode = KeyMode.Major)
{
    public const int MaxSharps = 7;

    public static KeySignature CMajor  => new(0, KeyMode.Major);
    public static KeySignature AMinor  => new(0, KeyMode.Minor);

    /// <summary>All 30 possible key signatures: 7 flats, 7 sharps, C/Am for each mode.</summary>
    public static IReadOnlyList<KeySignature> All { get; } = BuildAll();

    /// <summary>
    /// Per mode the order is 0, then 1 to 7 sharps, then 1 to 7 flats: 15 entries each, majors
    /// first.
    /// </summary>
    private static KeySignature[] BuildAll()
    {
        var result = new List<KeySignature>();
        foreach (var mode in new[] { KeyMode.Major, KeyMode.Minor })
        {
            result.Add(new KeySignature(0, mode));
            for (var s = 1; s <= MaxSharps; s++)
                result.Add(new KeySignature(s, mode));
            for (var s = -1; s >= -MaxSharps; s--)
                result.Add(new KeySignature(s, mode));
        }
        return result.ToArray();
    }
    public bool IsFlat => Sharps < 0;
    public int FlatCount => Sharps < 0 ? -Sharps : 0;
    public int SharpCount => Sharps > 0 ? Sharps : 0;

    /// <summary>
    /// Returns the tonic note name as used in the key signature (e.g., "C", "G♭").
    /// </summary>
    public string TonicName => Mode == KeyMode.Major
        ? MajorTonicNames[Sharps + MaxSharps]
        : MinorTonicNames[Sharps + MaxSharps];

    /// <summary>
    /// Indexed by Sharps + MaxSharps, so Sharps must lie in -7..7 or the lookup throws
    /// IndexOutOfRangeException.
    /// </summary>
    private static readonly string[] MajorTonicNames = { "C♭", "G♭", "D♭", "A♭", "E♭", "B♭", "F", "C", "G", "D", "A", "E", "B", "F♯", "C♯" };
    private static readonly string[] MinorTonicNames = { "A♭", "E♭", "B♭", "F", "C", "G", "D", "A", "E", "B", "F♯", "C♯", "G♯", "D♯", "A♯" };

    private static readonly int[] MajorTonicChromaticBySharps = { 11, 6, 1, 8, 3, 10, 5, 0, 7, 2, 9, 4, 11, 6, 1 };

    /// <summary>
    /// Chromatic pitch class of the tonic for this signature and mode (0–11, C = 0).
    /// Enharmonic keys share a value (e.g. C♭ and B → 11).
    /// </summary>
    public int TonicSemitone
    {
        get
        {
            var majorTonic = MajorTonicChromaticBySharps[Sharps + MaxSharps];
            // The minor tonic sits 3 semitones below its relative major; adding 12 keeps it
            // non-negative, so C (0) gives 9.
            return Mode == KeyMode.Minor
                ? (majorTonic - 3 + 12) % 12
                : majorTonic;
        }
    }

    /// <summary>
    /// Transposes the key according to <paramref name="semitones"/>.
    /// Positive moves upward (C → D♭), negative moves downward (C → B).
    /// Returns a signature with at most 6 flats or 5 sharps, keeping the mode.
    /// </summary>
    public KeySignature Transpose(int semitones)
    {
        // Folds any shift into 0..11, so -1 becomes 11 and 13 becomes 1.
        var s = ((semitones % 12) + 12) % 12;
        // Only a whole-octave shift can keep 6 or 7 sharps or 7 flats; any other shift lands in
        // -6..5.
        if (s == 0)
            return this;

        var major = MajorTonicChromaticBySharps[Sharps + MaxSharps];
        var newMajor = (major + s + 12) % 12;
        // Minor keys move with their relative major, so this map serves both modes; pitch class 6
        // always becomes six flats.
        var newSharps = newMajor switch
        {
            0 => 0,
            1 => -5,
            2 => 2,
            3 => -3,
            4 => 4,
            5 => -1,
            6 => -6,
            7 => 1,
            8 => -4,
            9 => 3,
            10 => -2,
            11 => 5,
            _ => 0,
        };

        return new KeySignature(newSharps, Mode);
    }
}
