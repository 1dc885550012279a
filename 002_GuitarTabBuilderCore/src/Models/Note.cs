using GuitarTabBuilder.Core.Music;

namespace GuitarTabBuilder.Core.Models;

public sealed class Note
{
    public int StringIndex { get; set; }
    public int Fret { get; set; }

    public NoteEffects Effects { get; set; } = new();

    // Harmonic state cannot exist without a valid touch anchor: drop the harmonic flag and
    // its touch fret rather than keeping a half-defined harmonic.
    public void NormalizeHarmonic()
    {
        // Natural harmonics are judged on the played fret; artificial and tap harmonics on the
        // touch-fret offset from it.
        var type = Effects.Harmonic;
        if (type == HarmonicType.Natural && !MusicConstants.IsValidNaturalHarmonicFret(Fret))
        {
            Effects.Harmonic = HarmonicType.None;
            Effects.HarmonicTouchFret = 0;
            return;
        }
        if (type is HarmonicType.Artificial or HarmonicType.Tap)
        {
            // Offset is relative to the played fret, e.g. touch fret 17 over fret 5 gives 12.
            var offset = Effects.HarmonicTouchFret - Fret;
            if (!MusicConstants.IsValidHarmonicTouchOffset(offset))
            {
                Effects.Harmonic = HarmonicType.None;
                Effects.HarmonicTouchFret = 0;
            }
        }
    }
}

public sealed class NoteEffects
{
    public bool Tie { get; set; }
    public bool HammerOn { get; set; }
    public bool PullOff { get; set; }
    public SlideType Slide { get; set; }
    /// <summary>
    /// True if any marker points to a following note; the sanitizers use it to skip notes with
    /// nothing to check.
    /// </summary>
    public bool HasForwardConnection => Tie || HammerOn || PullOff || Slide != SlideType.None;

    // Strips the forward-only markers — the kind that describes a transition to a
    // NEXT note. Incoming slides, vibrato, ghost, harmonic stay: those are intrinsic
    // to the note itself and survive removal of its successor.
    public void ClearForwardConnections()
    {
        Tie = false;
        HammerOn = false;
        PullOff = false;
        Slide = SlideType.None;
    }
    public SlideInType SlideIn { get; set; }
    public SlideOutType SlideOut { get; set; }
    public BendInfo? Bend { get; set; }
    public bool Vibrato { get; set; }
    public HarmonicType Harmonic { get; set; }
    public int HarmonicTouchFret { get; set; }
    public Fingering Fingering { get; set; }

    // 1-4 = index/middle/ring/pinky, 0 = unset. Separate from StringIndex.
    public int LeftHandFinger { get; set; }

    public bool Accent { get; set; }
    public bool Staccato { get; set; }
    public bool Dead { get; set; }
    public bool Ghost { get; set; }
    public TapKind Tap { get; set; }
    public bool SlurStart { get; set; }
    public bool SlurEnd { get; set; }

    /// <summary>
    /// Null means no grace note; a value of 0 is a real open-string grace.
    /// </summary>
    public int? GraceFret { get; set; }
    public bool GraceOnBeat { get; set; }
    public GraceTransition GraceTransition { get; set; }

    public int? TrillFret { get; set; }
}

// Helpers for the SlideType enum.
public static class SlideTypeExtensions
{
    public static bool IsShiftKind(this SlideType s) =>
        s is SlideType.ShiftUp or SlideType.ShiftDown;

    public static bool IsLegatoKind(this SlideType s) =>
        s is SlideType.GlissandoUp or SlideType.GlissandoDown or SlideType.LegatoUp or SlideType.LegatoDown;

    public static bool IsConnected(this SlideType s) =>
        s != SlideType.None;

    /// <summary>
    /// Only the three "Up" kinds count as upward; None is neither upward nor connected.
    /// </summary>
    public static bool IsUpward(this SlideType s) => s is
        SlideType.ShiftUp or SlideType.GlissandoUp or SlideType.LegatoUp;
}
