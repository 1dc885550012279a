/*
 * Declares the kinds of MIDI event and the two sound font choices for playback.
 */
using GuitarTabBuilder.Core.Music;

namespace GuitarTabBuilder.Core.Playback;

public enum MidiEventKind
{
    NoteOn,
    NoteOff,
    ProgramChange,
    PitchBend,
    ControlChange
}

public enum SoundFontKind
{
    FluidR3,
    AcousticGuitarsJN
}
