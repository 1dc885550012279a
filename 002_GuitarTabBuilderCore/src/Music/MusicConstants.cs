/*
 * Shared constants for pitch arithmetic, bends, swing, guitar range, dots, repeats, and jump and
 * technique labels, plus a table of harmonic touch positions. PitchConverter reads that table both
 * for natural harmonics and for artificial or tap harmonics measured from the fretted note.
 */
using GuitarTabBuilder.Core.Models;

namespace GuitarTabBuilder.Core.Music;

public static class MusicConstants
{
    public const int SemitonesPerOctave = 12;
    public const int DiatonicStepsPerOctave = 7;
    public const int QuarterTonesPerSemitone = 2;
    public const int QuarterTonesPerWholeStep = 4;

    /// <summary>
    /// Bend sizes are counted in quarter tones: 2 is a half step and 4 a whole step, so 6 is one
    /// and a half steps and 8 is two whole steps.
    /// </summary>
    public const int BendHalfStepQuarter = 2;
    public const int BendWholeStepQuarter = 4;
    public const int BendOneHalfStepQuarter = 6;
    public const int BendTwoStepQuarter = 8;

    public const double SwingPeriodEighth = 1.0;
    public const double SwingPeriodSixteenth = 0.5;
    public const double SwingTripletMidRatio = 2.0 / 3.0;
    public const double SwingDottedMidRatio = 3.0 / 4.0;

    public const int GuitarStringCount = 6;
    /// <summary>
    /// This is one octave in semitones; PitchConverter.ToWrittenMidi adds it so that written notes
    /// sit an octave above the sounding pitch.
    /// </summary>
    public const int GuitarNotationOctaveShift = 12;
    public const int MaxFret = 24;
    public const int MaxCapoFret = 13;

    public const int SingleDot = 1;
    public const int DoubleDot = 2;
    public const int MaxDots = 2;

    public const double DefaultTempo = 100;

    public const int GuitarMinOctave = 1;
    public const int GuitarMaxOctave = 4;
    public const int MinLeftHandFinger = 1;
    public const int MaxLeftHandFinger = 5;
    /// <summary>
    /// The thumb shares the value 5 with MaxLeftHandFinger, so the highest finger number is the
    /// thumb, with "T" as its label text.
    /// </summary>
    public const int ThumbLeftHandFinger = 5;
    public const string ThumbLeftHandFingerLabel = "T";
    public const int MaxCejillaFret = 12;
    public const string CejillaFullPrefix = "C.";
    public const string CejillaHalfPrefix = "¢.";
    public const string CejillaMiddlePrefix = "MC.";
    public const string VoltaLabelSuffix = ".";
    public const int DefaultRepeatPasses = 2;
    public const int CompoundMeterMinNumerator = 6;
    public const int CompoundMeterNumeratorFactor = 3;
    public const int RepeatEndPassesMinForLabel = 3;
    public const string RepeatEndPassesLabelPrefix = "×";

    public const string JumpLabelDaCapo = "D.C.";
    public const string JumpLabelDaCapoAlFine = "D.C. al Fine";
    public const string JumpLabelDaCapoAlCoda = "D.C. al Coda";
    public const string JumpLabelDaCapoAlDoubleCoda = "D.C. al Double Coda";
    public const string JumpLabelDalSegno = "D.S.";
    public const string JumpLabelDalSegnoAlFine = "D.S. al Fine";
    public const string JumpLabelDalSegnoAlCoda = "D.S. al Coda";
    public const string JumpLabelDalSegnoAlDoubleCoda = "D.S. al Double Coda";
    public const string JumpLabelDalDoubleSegno = "D.S.S.";
    public const string JumpLabelDalDoubleSegnoAlFine = "D.S.S. al Fine";
    public const string JumpLabelDalDoubleSegnoAlCoda = "D.S.S. al Coda";
    public const string JumpLabelDalDoubleSegnoAlDoubleCoda = "D.S.S. al Double Coda";
    public const string JumpLabelToCoda = "to Coda";
    public const string JumpLabelToDoubleCoda = "to Double Coda";
    public const string JumpLabelFine = "Fine";
    public const string LetRingLabel = "let ring";
    public const string PalmMuteLabel = "P.M.";

    public const string ArtificialHarmonicLabel = "A.H.";
    public const string TapHarmonicLabel = "T.H.";
    public const int DefaultHarmonicTouchOffset = 12;
    /// <summary>
    /// Both checks use the same key set, 3, 4, 5, 7, 9, 12, 16, 19 and 24. For a natural harmonic
    /// that number is the fret touched; for an artificial or tap harmonic it is the touch fret
    /// minus the fretted fret, so DefaultHarmonicTouchOffset of 12 passes.
    /// </summary>
    public static bool IsValidNaturalHarmonicFret(int fret)
        => NaturalHarmonicFretToSemitones.ContainsKey(fret);
    public static bool IsValidHarmonicTouchOffset(int relativeFrets)
        => NaturalHarmonicFretToSemitones.ContainsKey(relativeFrets);

    /// <summary>
    /// Maps a touch distance in frets to the semitones the harmonic sounds above the plucked pitch.
    /// For example, touching at 7 gives 19, an octave plus a fifth. Positions mirrored around fret
    /// 12 share values: 5 and 24 both give 24, 7 and 19 give 19, and 4, 9 and 16 give 28.
    /// </summary>
    public static readonly IReadOnlyDictionary<int, int> NaturalHarmonicFretToSemitones =
        new Dictionary<int, int>
        {
            [3] = 31,   // +2 oct +7 semitones
            [4] = 28,   // +2 oct +4
            [5] = 24,   // +2 oct
            [7] = 19,   // +1 oct +7
            [9] = 28,   // +2 oct +4
            [12] = 12,  // +1 oct (open string octave)
            [16] = 28,  // +2 oct +4
            [19] = 19,  // +1 oct +7
            [24] = 24,  // +2 oct
        };

    public const int DefaultGraceFretInterval = 2;
    public const int DefaultTrillFretInterval = 2;
}
