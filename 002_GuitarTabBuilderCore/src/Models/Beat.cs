/*
 * Holds one rhythmic slot in a measure: its duration, the notes sounding together in it, and the
 * per-beat notation marks drawn above or below it, such as strokes, let ring, palm mute, fermata,
 * cejilla, chord symbol, hairpins, dynamics and tempo. A newly created beat is not a rest, has no
 * notes and carries no marks.
 */
using GuitarTabBuilder.Core.Music;

namespace GuitarTabBuilder.Core.Models;

public sealed class Beat
{
    public Duration Duration { get; set; } = new Duration();
    /// <summary>
    /// Starts empty, and IsRest is a separate flag rather than something derived from this list.
    /// </summary>
    public List<Note> Notes { get; set; } = new List<Note>();
    public StemDirection Stem { get; set; } = StemDirection.Auto;
    public bool IsRest { get; set; }
    public StrokeDirection Stroke { get; set; } = StrokeDirection.None;
    public ArpeggioDirection Arpeggio { get; set; } = ArpeggioDirection.None;
    public CuttingDirection Cutting { get; set; } = CuttingDirection.None;
    public bool HideRestGlyph { get; set; }
    public LetRingKind LetRing { get; set; } = LetRingKind.None;
    public bool PalmMute { get; set; }
    public FermataKind Fermata { get; set; } = FermataKind.None;
    public GolpeKind Golpe { get; set; } = GolpeKind.None;
    public string? CejillaText { get; set; }
    public bool CejillaEnd { get; set; }
    public bool BeamBreakBefore { get; set; }
    public string? ChordSymbol { get; set; }
    public HairpinKind HairpinStart { get; set; } = HairpinKind.None;
    public bool HairpinEnd { get; set; }
    /// <summary>
    /// Null means the beat carries no dynamics mark or tempo change, unlike the enum marks above,
    /// which use their None member.
    /// </summary>
    public DynamicsKind? Dynamics { get; set; }
    public double? TempoChange { get; set; }
}
