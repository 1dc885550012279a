/*
 * Holds single-character glyph strings for a music notation font, each a constant the renderer can
 * draw as text, plus three helpers that turn integers into glyph strings. TimeSigDigit maps 0–9
 * onto the TimeSig constants, TimeSigNumber builds multi-digit numbers from it one character at a
 * time, and TupletNumber maps 0–9 onto its own inline glyphs. The class keeps no state, so its
 * members can be used in any order.
 */
namespace GuitarTabBuilder.App.Rendering;

/// <summary>
/// Each constant is a one-character string, so glyphs can be joined end to end without separators,
/// as TimeSigNumber does for multi-digit numbers.
/// </summary>
public static class Smufl
{
    public const string GClef = "\uE050";
    public const string FClef = "\uE062";
    /// <summary>Guitar 6-line tab clef.</summary>
    public const string TabClef6Line = "\uE06D";
    /// <summary>4-line tab clef.</summary>
    public const string TabClef = "\uE06E";
    /// <summary>
    /// TimeSigDigit chooses among these ten by digit value, so TimeSig0 must stay the glyph for
    /// zero and so on up to TimeSig9.
    /// </summary>
    public const string TimeSig0 = "\uE080";
    public const string TimeSig1 = "\uE081";
    public const string TimeSig2 = "\uE082";
    public const string TimeSig3 = "\uE083";
    public const string TimeSig4 = "\uE084";
    public const string TimeSig5 = "\uE085";
    public const string TimeSig6 = "\uE086";
    public const string TimeSig7 = "\uE087";
    public const string TimeSig8 = "\uE088";
    public const string TimeSig9 = "\uE089";
    public const string TimeSigCommon = "\uE08A";
    public const string TimeSigCut = "\uE08B";
    public const string NoteheadWhole = "\uE0A2";
    public const string NoteheadHalf = "\uE0A3";
    public const string NoteheadBlack = "\uE0A4";
    /// <summary>
    /// Flags come in stem-up and stem-down pairs for each duration from 8th to 64th.
    /// </summary>
    public const string Flag8thUp = "\uE240";
    public const string Flag8thDown = "\uE241";
    public const string Flag16thUp = "\uE242";
    public const string Flag16thDown = "\uE243";
    public const string Flag32ndUp = "\uE244";
    public const string Flag32ndDown = "\uE245";
    public const string Flag64thUp = "\uE246";
    public const string Flag64thDown = "\uE247";
    /// <summary>
    /// Rests cover whole down to 64th, the same shortest duration as the flags.
    /// </summary>
    public const string RestWhole = "\uE4E3";
    public const string RestHalf = "\uE4E4";
    public const string RestQuarter = "\uE4E5";
    public const string Rest8th = "\uE4E6";
    public const string Rest16th = "\uE4E7";
    public const string Rest32nd = "\uE4E8";
    public const string Rest64th = "\uE4E9";
    public const string Sharp = "\uE262";
    public const string Flat = "\uE260";
    public const string Natural = "\uE261";
    /// <summary>SMuFL metronome mark note, quarter up.</summary>
    public const string MetNoteQuarterUp = "\uECA5";
    /// <summary>8th note up.</summary>
    public const string MetNote8thUp = "\uECA7";
    public const string AugmentationDot = "\uE1E7";
    public const string ArticAccentAbove = "\uE4A0";
    public const string ArticAccentBelow = "\uE4A1";
    public const string ArticStaccatoAbove = "\uE4A2";
    public const string ArticStaccatoBelow = "\uE4A3";
    /// <summary>SMuFL notehead diamond white (whole).</summary>
    public const string NoteheadDiamondWhole = "\uE0D8";

    /// <summary>SMuFL notehead diamond white (half).</summary>
    public const string NoteheadDiamondHalf = "\uE0D9";

    /// <summary>SMuFL notehead diamond black (quarter).</summary>
    public const string NoteheadDiamondBlack = "\uE0DB";

    /// <summary>SMuFL notehead X (whole).</summary>
    public const string NoteheadXWhole = "\uE0A7";

    /// <summary>SMuFL notehead X (half).</summary>
    public const string NoteheadXHalf = "\uE0A8";

    /// <summary>SMuFL notehead X black (quarter…).</summary>
    public const string NoteheadXBlack = "\uE0A9";

    /// <summary>SMuFL left parenthesis notehead.</summary>
    public const string NoteheadParenthesisLeft = "\uE0F5";
    /// <summary>SMuFL right parenthesis notehead.</summary>
    public const string NoteheadParenthesisRight = "\uE0F6";
    public const string WiggleVibrato = "\uEAA4";
    public const string Segno = "\uE047";
    public const string Coda = "\uE048";
    public const string FermataAbove = "\uE4C0";
    public const string FermataShortAbove = "\uE4C4";
    public const string FermataLongAbove = "\uE4C6";
    public const string FermataVeryLongAbove = "\uE4C8";
    /// <summary>SMuFL metNoteWholeUp (U+E1D2).</summary>
    public const string MetNoteWholeUp = "\uE1D2";
    public const string MetNoteHalfUp = "\uE1D3";
    public const string MetNote16thUp = "\uE1D9";
    public const string MetNote32ndUp = "\uE1DB";
    public const string MetNote64thUp = "\uE1DD";
    /// <summary>SMuFL stringsDownBow — U+E610, down-stroke.</summary>
    public const string StringsDownBow = "\uE610";
    /// <summary>SMuFL stringsUpBow — U+E612, up-stroke.</summary>
    public const string StringsUpBow = "\uE612";
    /// <summary>SMuFL wiggleArpeggiatoUp — U+EAA9, up arpeggio.</summary>
    public const string WiggleArpeggiatoUp = "\uEAA9";
    /// <summary>
    /// Any value outside 0–9 yields an empty string, so a negative or two-digit argument produces
    /// nothing to draw.
    /// </summary>
    public static string TimeSigDigit(int d) => d switch { 0 => TimeSig0, 1 => TimeSig1, 2 => TimeSig2, 3 => TimeSig3, 4 => TimeSig4, 5 => TimeSig5, 6 => TimeSig6, 7 => TimeSig7, 8 => TimeSig8, 9 => TimeSig9, _ => "" };
    public static string TimeSigNumber(int n)
    {
        // Values below 10, including negatives, go straight to TimeSigDigit, so a negative number
        // returns an empty string rather than a minus sign.
        if (n < 10) return TimeSigDigit(n);
        // Larger numbers are formatted with the invariant culture so each character is an ASCII
        // digit; subtracting '0' gives its value, e.g. 12 becomes TimeSig1 followed by TimeSig2.
        return string.Concat(n.ToString(System.Globalization.CultureInfo.InvariantCulture).Select(c => TimeSigDigit(c - '0')));
    }
    public static string TupletNumber(int n)
    {
        // Only 0–9 map to glyphs; any other value, e.g. 12 or -3, falls back to n.ToString(),
        // which gives ordinary text digits in the current culture instead of glyphs.
        return n switch
        {
            0 => "\uE880", 1 => "\uE881", 2 => "\uE882", 3 => "\uE883", 4 => "\uE884",
            5 => "\uE885", 6 => "\uE886", 7 => "\uE887", 8 => "\uE888", 9 => "\uE889",
            _ => n.ToString(),
        };
    }
}
