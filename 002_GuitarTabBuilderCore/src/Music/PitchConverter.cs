/*
 * Turns a string, fret and harmonic choice into MIDI numbers and staff positions. ToSoundingMidi
 * gives concert pitch and always adds the capo. ToWrittenMidi adds an octave and applies the capo
 * only when autoConcertKey is set. Both first ask TryHarmonicSounding whether to swap in a plucked
 * fret plus a table offset. ToStaffPosition passes the written MIDI to MidiToStepAccInKey, which
 * spells it as a diatonic step and decides which accidental must be printed against the key
 * signature.
 */
using GuitarTabBuilder.Core.Models;

namespace GuitarTabBuilder.Core.Music;

public static class PitchConverter
{
    public static int ToWrittenMidi(int stringIndex, int fret, HarmonicType harmonic, int harmonicTouchFret, Tuning tuning, int capoFret, bool autoConcertKey)
    {
        // With autoConcertKey off, notes are written as if fretted from the nut and the capo is
        // ignored. EffectiveKey follows the same switch.
        int capo = autoConcertKey ? capoFret : 0;
        if (TryHarmonicSounding(harmonic, fret, harmonicTouchFret, out int sem, out int pluckFret))
            return tuning.GetPitch(stringIndex, pluckFret + capo).MidiNumber + sem + MusicConstants.GuitarNotationOctaveShift;
        return tuning.GetPitch(stringIndex, fret + capo).MidiNumber + MusicConstants.GuitarNotationOctaveShift;
    }

    public static int ToSoundingMidi(int stringIndex, int fret, HarmonicType harmonic, int harmonicTouchFret, Tuning tuning, int capoFret)
    {
        if (TryHarmonicSounding(harmonic, fret, harmonicTouchFret, out int sem, out int pluckFret))
            return tuning.GetPitch(stringIndex, pluckFret + capoFret).MidiNumber + sem;
        return tuning.GetPitch(stringIndex, fret + capoFret).MidiNumber;
    }

    private static bool TryHarmonicSounding(HarmonicType harmonic, int fret, int touchFret, out int semitones, out int pluckFret)
    {
        // For a natural harmonic, fret is the touch point and the string sounds open. On a string
        // tuned to E4, fret 12 sounds E4 + 12 semitones.
        if (harmonic == HarmonicType.Natural && MusicConstants.NaturalHarmonicFretToSemitones.TryGetValue(fret, out semitones))
        {
            pluckFret = 0;
            return true;
        }
        // For artificial and tap harmonics, the touch point is relative to the fretted note. Fret
        // 3 touched at 15 gives an offset of 12, so the result is the fret-3 pitch plus 12.
        // Offsets not in the table fall through to the plain fret.
        if ((harmonic == HarmonicType.Artificial || harmonic == HarmonicType.Tap)
            && MusicConstants.NaturalHarmonicFretToSemitones.TryGetValue(touchFret - fret, out semitones))
        {
            pluckFret = fret;
            return true;
        }
        // A false result tells callers to use the ordinary fretted pitch.
        semitones = 0;
        pluckFret = 0;
        return false;
    }

    public static KeySignature EffectiveKey(KeySignature storedKey, int capoFret, bool autoConcertKey)
    {
        if (!autoConcertKey) return storedKey;
        return storedKey.Transpose(capoFret);
    }

    public static (int Step, Accidental Acc) ToStaffPosition(
        int stringIndex, int fret, HarmonicType harmonic, int harmonicTouchFret, Tuning tuning, int capoFret, bool autoConcertKey, KeySignature key)
    {
        int writtenMidi = ToWrittenMidi(stringIndex, fret, harmonic, harmonicTouchFret, tuning, capoFret, autoConcertKey);
        return MidiToStepAccInKey(writtenMidi, key);
    }

    public static (int Step, Accidental Acc) MidiToStepAccInKey(int midi, KeySignature key)
    {
        // The double modulo keeps the pitch class in 0–11 even for negative input. The octave
        // follows the convention in which MIDI 60 is octave 4, so 60 gives step 4×7+0 = 28.
        int pc = ((midi % 12) + 12) % 12;
        int oct = (midi - pc) / 12 - 1;

        int step;
        Accidental needed;
        // Keys that are not flat spell a black key as a sharp of the lower step, while flat keys
        // spell it as a flat of the upper step. Pitch class 1 becomes step 0 with a sharp, or step
        // 1 with a flat.
        if (!key.IsFlat)
            (step, needed) = SharpSpelling[pc];
        else
            (step, needed) = FlatSpelling[pc];

        Accidental sig = SignatureAccidentalForStep(step, key);

        Accidental acc;
        // If the signature already supplies the needed accidental, none is printed. A plain note
        // on a step the key alters gets a natural: F in a one-sharp key prints a natural sign.
        if (needed == sig) acc = Accidental.None;
        else if (needed == Accidental.None && sig != Accidental.None) acc = Accidental.Natural;
        else acc = needed;

        return (oct * 7 + step, acc);
    }

    /// <summary>
    /// Step indices run 0 = C to 6 = B. These arrays are the order in which sharps (F C G D A E B)
    /// and flats (B E A D G C F) are added to a key signature.
    /// </summary>
    private static readonly int[] SharpStepOrder = { 3, 0, 4, 1, 5, 2, 6 };
    private static readonly int[] FlatStepOrder = { 6, 2, 5, 1, 4, 0, 3 };

    private static readonly (int, Accidental)[] SharpSpelling = {
        (0, Accidental.None), (0, Accidental.Sharp), (1, Accidental.None), (1, Accidental.Sharp),
        (2, Accidental.None), (3, Accidental.None), (3, Accidental.Sharp), (4, Accidental.None),
        (4, Accidental.Sharp), (5, Accidental.None), (5, Accidental.Sharp), (6, Accidental.None),
    };

    private static readonly (int, Accidental)[] FlatSpelling = {
        (0, Accidental.None), (1, Accidental.Flat), (1, Accidental.None), (2, Accidental.Flat),
        (2, Accidental.None), (3, Accidental.None), (4, Accidental.Flat), (4, Accidental.None),
        (5, Accidental.Flat), (5, Accidental.None), (6, Accidental.Flat), (6, Accidental.None),
    };

    private static Accidental SignatureAccidentalForStep(int stepInOct, KeySignature key)
    {
        // A key with N sharps alters the first N steps of the order. Sharps are checked first, so
        // flats count only when SharpCount is zero.
        if (key.SharpCount > 0)
        {
            for (int i = 0; i < key.SharpCount && i < SharpStepOrder.Length; i++)
                if (SharpStepOrder[i] == stepInOct) return Accidental.Sharp;
        }
        else if (key.FlatCount > 0)
        {
            for (int i = 0; i < key.FlatCount && i < FlatStepOrder.Length; i++)
                if (FlatStepOrder[i] == stepInOct) return Accidental.Flat;
        }
        return Accidental.None;
    }

    public static Accidental SignatureAccidentalForAbsoluteStep(int absoluteStep, KeySignature key)
    {
        // This wraps absolute steps, including negative ones, into 0–6 before the signature
        // lookup.
        int stepInOct = ((absoluteStep % 7) + 7) % 7;
        return SignatureAccidentalForStep(stepInOct, key);
    }
}
