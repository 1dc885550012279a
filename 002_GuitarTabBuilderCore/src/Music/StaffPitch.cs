/*
 * Converts MIDI pitches to diatonic staff steps (7 per octave, middle C at 28) and steps to
 * vertical positions on a five-line staff. The staff runs from step 30 on the bottom line up to
 * step 38 on the top line, which is the E4–F5 span that StepToY and IsOnLine measure from.
 */
using GuitarTabBuilder.Core.Models;

namespace GuitarTabBuilder.Core.Music;

public static class StaffPitch
{
    public const double StepsPerStaffSpace = 2.0;
    public const int TopLineStep = 38;
    public const int MiddleLineStep = 34;
    public const int BottomLineStep = 30;
    public const int MiddleCStep = 28;
    public const int LedgerAboveStartStep = 40;
    public const int LedgerBelowStartStep = 28;
    public const int WholeRestHangStep = 36;
    public const int HalfRestSitStep = 34;

    public const int RestVoiceOffsetMelody = 4;
    public const int RestVoiceOffsetBass = -4;
    public const int RestVoiceOffsetOther = 0;

    private static readonly int[] StepInOctave = { 0, 0, 1, 1, 2, 3, 3, 4, 4, 5, 5, 6 };

    public static int MidiToStep(int midi)
    {
        int pc = ((midi % 12) + 12) % 12;
        int oct = (midi - pc) / 12 - 1;
        return oct * 7 + StepInOctave[pc];
    }

    /// <summary>
    /// Each step is half a staff space and y grows downward, so step 36 lies one space below the
    /// top line.
    /// </summary>
    public static double StepToY(int step, double staffTop, double staffSpace)
        => staffTop + (TopLineStep - step) / StepsPerStaffSpace * staffSpace;

    /// <summary>
    /// Lines fall an even number of steps from the top line, and this also holds above the staff,
    /// where the remainder is negative.
    /// </summary>
    public static bool IsOnLine(int step) => (TopLineStep - step) % 2 == 0;

    /// <summary>
    /// These are the staff steps for each key-signature accidental, in the order sharps and flats
    /// are added. The first sharp is at 38, which is F on the top line.
    /// </summary>
    public static readonly int[] SharpKeySigSteps = { 38, 35, 39, 36, 33, 37, 34 };
    public static readonly int[] FlatKeySigSteps = { 34, 37, 33, 36, 32, 35, 31 };
}
