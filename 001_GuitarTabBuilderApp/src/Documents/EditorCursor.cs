using GuitarTabBuilder.Core.Models;
using GuitarTabBuilder.Core.Music;

namespace GuitarTabBuilder.App.Documents;

/// The caret position + default durations entry uses. One per open document: each tab gets its own editor state,
/// so switching between score tabs doesn't stomp another tab's caret.
public sealed class EditorCursor
{
    // Defaults for a freshly created document: caret at the start, quarter-note entry on the first voice.
    public int MeasureIndex { get; set; } = 0;
    public int BeatIndex { get; set; } = 0;        // RHYTHM-SLOT index within Measures[MeasureIndex].GetBeats(CurrentVoice).
    public int StringIndex { get; set; } = 0;      // 0..5, string 1 first
    public DurationBase CurrentDuration { get; set; } = DurationBase.Quarter;
    public int CurrentDots { get; set; } = 0; // 0 = no dot, 1 = dotted, 2 = double-dotted
    public Tuplet? CurrentTuplet { get; set; } = null; // ratio context for entering tuplet notes; null = straight
    public Voice CurrentVoice { get; set; } = Voice.Melody; // which polyphonic layer entry/selection targets

    public bool ShowAllVoices { get; set; } = false;

    public event Action? Changed;
    /// <summary>
    /// Only the supplied coordinates change. Measure and beat are floored at 0 but not capped
    /// above, and string is clamped to 0..5, so Set(stringIndex: 9) gives 5. Changed fires even
    /// when nothing was passed.
    /// </summary>
    public void Set(int? measureIndex = null, int? beatIndex = null, int? stringIndex = null)
    {
        if (measureIndex is not null) MeasureIndex = Math.Max(0, measureIndex.Value);
        if (beatIndex is not null) BeatIndex = Math.Max(0, beatIndex.Value);
        if (stringIndex is not null) StringIndex = Math.Clamp(stringIndex.Value, 0, 5);
        Changed?.Invoke();
    }

    /// <summary>
    /// The plain property setters raise nothing, so writes made through them are announced only by
    /// calling this.
    /// </summary>
    public void NotifyChanged() => Changed?.Invoke();
}
