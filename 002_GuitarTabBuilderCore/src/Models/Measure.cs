using GuitarTabBuilder.Core.Music;

namespace GuitarTabBuilder.Core.Models;

public sealed class Measure
{
    public TimeSignature? TimeSignatureChange { get; set; }
    public KeySignature? KeySignatureChange { get; set; }

    public List<Beat> MelodyBeats { get; set; } = new();
    public List<Beat> BassBeats { get; set; } = new();
    public List<Beat> OtherBeats { get; set; } = new();

    // Per-voice selector.
    public List<Beat> GetBeats(Voice voice) => voice switch
    {
        Voice.Melody => MelodyBeats,
        Voice.Bass => BassBeats,
        Voice.Other => OtherBeats,
        _ => throw new System.ArgumentOutOfRangeException(nameof(voice)),
    };

    public List<MeasureMarker> Markers { get; set; } = new();

    public bool RepeatStart { get; set; }
    public bool RepeatEnd { get; set; }

    // 2 plays the body twice before falling through to the next barline.
    public int RepeatEndPasses { get; set; } = MusicConstants.DefaultRepeatPasses;

    // Volta picks which passes this measure plays during. An empty list means
    // unbound (the measure plays every pass).
    public List<int> VoltaNumbers { get; set; } = new();

    public JumpDirectiveKind JumpDirective { get; set; }
    public ToCodaDirectiveKind ToCodaDirective { get; set; }

    // Let-ring carries past this measure's barline when the last beat (in any
    // voice) is marked with LetRingKind.AcrossMeasures.
    public bool LetRingCarriesPastEnd()
    {
        // Checks all three voices, so a let-ring on any voice's final beat is enough.
        var allVoices = new[] { MelodyBeats, BassBeats, OtherBeats };
        foreach (var beats in allVoices)
        {
            // An empty voice is skipped instead of indexing past its end; a measure with no beats
            // returns false.
            if (beats.Count == 0) continue;
            if (beats[^1].LetRing == LetRingKind.AcrossMeasures) return true;
        }
        return false;
    }

    public SectionMarkKind SectionMark { get; set; }

    // Measure-level swing-feel change.
    public SwingFeelKind? SwingFeelChange { get; set; }

    public string? Lyric { get; set; }

    public bool SystemBreakBefore { get; set; }

    /// <summary>
    /// Only stored here; the meaning of these layout flags is decided by the renderer.
    /// </summary>
    public bool KeepWithPrevious { get; set; }
}
